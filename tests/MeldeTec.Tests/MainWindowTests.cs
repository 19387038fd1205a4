/*
 * Tests the main window: how it lists Windows printers and virtual devices with their images, how
 * it reacts to device change messages, the Exit confirmation, and texts per culture. UsbForm
 * exposes WndProc so a test can send the window device change messages.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MeldeTec.Tests
{
    public class MainWindowTests
    {
        public MainWindowTests()
        {
            Env.Reset();
        }

        /// <summary>
        /// Form1 with WM_DEVICECHANGE delivered as Windows would.
        /// </summary>
        public class UsbForm : Form1
        {
            public void DeviceChange(int change)
            {
                // 0x0219 is WM_DEVICECHANGE; the wParam is the event, e.g. 0x8000 for arrival and
                // 0x8004 for remove complete.
                Message m = Message.Create(Handle, 0x0219, (IntPtr)change, IntPtr.Zero);
                WndProc(ref m);
            }
        }

        [Fact]
        public void StartListsWindowsPrintersAndVirtualDevicesWithOfflineImages()
        {
            Env.Write("printers", "Quanotra Printer\tTCPIP\tQuanotra Printer", "Office\tLPT1\tOther Driver");
            Env.Write("ports", "TCPIP\t127.0.0.1\t9100");
            Env.Write("usb", Env.Usb("SN0001"));
            Env.AddDevice("0000", "COM3", "Model", "PP7C", "DeviceIP", "127.0.0.1");
            Env.AddDevice("0001", "COM4", "Model", "PP7C", "DeviceID", "SN0001");
            Env.AddDevice("0002", "COM5", "Model", "TS4A", "DeviceID", "SN0099");
            Form1 form = Env.Start();

            // Virtual devices come first, then Windows printers; Office, on another driver, is not
            // listed. COM5's serial SN0099 is not in the usb file, so it gets the offline image
            // key TS4A_OL.
            Assert.Equal(new[] {
                "Quanotra PP7-C Printer\nCOM3|PP7C",
                "Quanotra PP7-C Printer\nCOM4|PP7C",
                "Quanotra TS4-A Printer\nCOM5|TS4A_OL",
                "Quanotra Printer|NETPNT" }, Env.Items(form));
            // The offline key has to be in the image list, or the item would show no image.
            Assert.NotEqual(-1, PrintImage.Images.Images.IndexOfKey("TS4A_OL"));

            // Clearing the window's checkbox hides the virtual devices.
            Env.Find<CheckBox>(form).Checked = false;
            Assert.Equal(new[] { "Quanotra Printer|NETPNT" }, Env.Items(form));
            form.Close();
        }

        [Fact]
        public void UsbArrivalRaisesTheEventAndRefreshesTheList()
        {
            Env.AddDevice("0000", "COM4", "Model", "PP7C", "DeviceID", "SN0001");
            UsbForm form = Env.Start<UsbForm>();
            Assert.Equal(new[] { "Quanotra PP7-C Printer\nCOM4|PP7C_OL" }, Env.Items(form));
            int added = 0, removed = 0;
            form.OnUsbAdded += delegate { added++; };
            form.OnUsbRemoved += delegate { removed++; };

            // Once the serial is in the usb file, an arrival message refreshes the item to its
            // online image.
            Env.Write("usb", Env.Usb("SN0001"));
            form.DeviceChange(0x8000);
            Assert.Equal(new[] { "Quanotra PP7-C Printer\nCOM4|PP7C" }, Env.Items(form));
            // No lines empties the file. The 0x0007 message that follows raises neither event, so
            // the counts stay one and one.
            Env.Write("usb");
            form.DeviceChange(0x8004);
            form.DeviceChange(0x0007);
            Assert.Equal(new[] { "Quanotra PP7-C Printer\nCOM4|PP7C_OL" }, Env.Items(form));
            Assert.Equal(new[] { 1, 1 }, new[] { added, removed });
            form.Close();
        }

        [Fact]
        public void ExitAsksFirst()
        {
            Form1 form = Env.Start();
            // No keeps the window; Yes closes and disposes it.
            Assert.Equal(new[] { UI.AskExit }, Env.Drive(DialogResult.No, () => Env.Click(form, UI.ButtonExit)));
            Assert.False(form.IsDisposed);
            Env.Drive(DialogResult.Yes, () => Env.Click(form, UI.ButtonExit));
            Assert.True(form.IsDisposed);
        }

        /// <summary>
        /// English cannot come back once a Chinese set is in, so English is checked first.
        /// </summary>
        [Fact]
        public void TextsFollowTheCulture()
        {
            // Saved and restored in finally, so later tests run under the culture they started
            // with.
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            try
            {
                foreach (string culture in new[] { "en-US", "zh-HK" })
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
                    UI.Init();
                    Assert.Equal("Exit", UI.ButtonExit);
                }
                // LCID 1028 is Traditional Chinese (Taiwan), checked through the controls of a
                // fresh window; 2052 is Simplified Chinese, checked through UI.Init.
                Thread.CurrentThread.CurrentCulture = new CultureInfo(1028);
                Form1 form = Env.Start();
                Assert.NotNull(Env.Find<Button>(form, "離開"));
                Assert.Equal("顯示虛擬印表機", Env.Find<CheckBox>(form).Text);
                form.Close();
                Thread.CurrentThread.CurrentCulture = new CultureInfo(2052);
                UI.Init();
                Assert.Equal("注销", UI.ButtonExit);
                Assert.Equal(2052, UI.Info.LCID);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }
    }
}
