/*
 * Runs the main window of a printer and scale tool: it lists the devices that DeviceClass gathers
 * and has buttons to add, delete, share, test-print and probe for devices. Form1_Load prepares the
 * image list and the log, loads the native library and fills the list only if that load worked;
 * m_loaded then gates every later refresh. Each action changes system state (Windows printers,
 * TCPIP ports, or values under a virtual device's Device Parameters key) and ends by calling
 * RefreshDevices, which rebuilds m_device and redraws the list from it. WM_DEVICECHANGE arrivals
 * and removals raise the two events and refresh the same way.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MeldeTec.Properties;
using Microsoft.Win32;

namespace MeldeTec
{
    /// <summary>
    /// The main window: the device list that DeviceClass.Refresh builds, the log that Debug writes
    /// to, and the buttons.
    /// </summary>
    public class Form1 : DeviceListForm
    {
        /// <summary>
        /// WndProc acts on WM_DEVICECHANGE only when wParam is DBT_DEVICEARRIVAL or
        /// DBT_DEVICEREMOVECOMPLETE; every other wParam of that message passes through untouched.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private CheckBox cbShowVpnt = new CheckBox();
        /// <summary>
        /// One DeviceClass lasts for the window's lifetime. RefreshDevices calls Refresh on it each
        /// time rather than replacing it, and GetDevice hands out this same object.
        /// </summary>
        private DeviceClass m_device = new DeviceClass();
        /// <summary>
        /// Set only in Form1_Load from LoadDll. While it is false, RefreshDevices does nothing, so
        /// a device message that comes before loading, or after a failed load, does not refresh.
        /// </summary>
        private bool m_loaded;

        /// <summary>
        /// Raised when Windows reports that a device arrived or was removed (WM_DEVICECHANGE).
        /// </summary>
        public event EventHandler OnUsbAdded;
        public event EventHandler OnUsbRemoved;

        /// <summary>
        /// Client area is 780 by 560, with a 120-pixel log strip at the bottom.
        /// </summary>
        public Form1()
            : base(new Size(780, 560), 120)
        {
            // The texts are read by InitializeComponent, so the language is picked first.
            UI.Init();
            InitializeComponent();
        }

        /// <summary>
        /// Returns the shared m_device, so its DeviceInfo list reflects the last refresh.
        /// </summary>
        public DeviceClass GetDevice()
        {
            return m_device;
        }

        /// <summary>
        /// The check box is added to the button panel first, so it sits above the buttons, which
        /// stack top-down in the order they are added here. Toggling it only redraws the current
        /// list through ShowDevices, without asking DeviceClass to refresh.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            cbShowVpnt.Text = UI.ChkBoxShowVpnt;
            cbShowVpnt.Checked = true;
            cbShowVpnt.AutoSize = true;
            cbShowVpnt.CheckedChanged += delegate { ShowDevices(); };
            pnButtons.Controls.Add(cbShowVpnt);
            AddButton(UI.ButtonAddWinPrinter, delegate { ShowAddDialog(DeviceMode.WindowsPrinter); });
            AddButton(UI.ButtonAddVirtualPrinter, delegate { ShowAddDialog(DeviceMode.VirtualDevice); });
            AddButton(UI.ButtonDelPrinter, btDelPrinter_Click);
            AddButton(UI.ButtonSharePrinter, btSharePrinter_Click);
            AddButton(UI.ButtonPntPage, btPntPage_Click);
            AddButton(UI.ButtonFind, btFind_Click);
            AddButton(UI.ButtonRefresh, delegate { RefreshDevices(); });
            AddButton(UI.ButtonExit, btExit_Click);

            Text = UI.ProgramName + " " + UI.ProgramVersion;
            StartPosition = FormStartPosition.CenterScreen;
            Load += Form1_Load;
            FormClosed += Form1_FormClosed;
            ResumeLayout(false);
        }

        /// <summary>
        /// The log is bound before LoadDll, so the failure message has a place to appear.
        /// RefreshDevices runs only after m_loaded holds the load result.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // The image size is fixed before PrintImage.Init adds the images.
            PrintImage.Images.ImageSize = new Size(64, 64);
            PrintImage.Images.ColorDepth = ColorDepth.Depth32Bit;
            PrintImage.Init();
            lvPrinter.LargeImageList = PrintImage.Images;
            Debug.Init(tbLog);
            m_loaded = DeviceClass.LoadDll();
            if (m_loaded)
                RefreshDevices();
            else
                Debug.ShowLog("LoadDll failed");
        }

        /// <summary>
        /// Unloads the native library and releases the log when the window closes, pairing with
        /// Form1_Load.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            DeviceClass.UnloadDll();
            Debug.Deinit();
        }

        private void btExit_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(UI.AskExit, UI.MessageQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Close();
        }

        /// <summary>
        /// The dialog is modal and is disposed when ShowDialog returns.
        /// </summary>
        private void ShowAddDialog(DeviceMode mode)
        {
            using (AddDeviceForm dialog = new AddDeviceForm(this, mode))
                dialog.ShowDialog(this);
        }

        /// <summary>
        /// The DeviceInfo that ShowDevices stored in the selected item's Tag, or null when nothing
        /// is selected. MultiSelect is off, so index 0 is the only candidate.
        /// </summary>
        private DeviceInfo SelectedDevice
        {
            get { return lvPrinter.SelectedItems.Count > 0 ? (DeviceInfo)lvPrinter.SelectedItems[0].Tag : null; }
        }

        /// <summary>
        /// Probes for a few seconds for printers not installed yet, then offers to install them.
        /// </summary>
        private void btFind_Click(object sender, EventArgs e)
        {
            FindDevice probe = new FindDevice(this, null, DeviceMode.AllPrinter);
            probe.Open();
            // Polls up to 30 times at 100 ms, about three seconds, and stops as soon as FindNewPnt
            // turns true. DoEvents keeps the window's messages flowing, because the loop runs on
            // the UI thread.
            for (int i = 0; i < 30 && !probe.FindNewPnt; i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            // The probe is closed whether or not anything was found; the add dialog opens in
            // AllPrinter mode only after that.
            probe.Close();
            if (!probe.FindNewPnt)
            {
                probe.ErrorNotFound();
                return;
            }
            ShowAddDialog(DeviceMode.AllPrinter);
        }

        private static void ShowError(string text)
        {
            MessageBox.Show(text, UI.MessageError, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// The instance ID of a virtual device, such as ROOT\PORTS\0001: the ROOT key that holds
        /// its key with its port. Null when none does.
        /// </summary>
        private static string DeviceInstance(DeviceInfo dev)
        {
            // Roots are tried in this order, and a key counts only if its PortName equals the
            // device's. For example, Port 0001 with PortName COM3 skips ROOT\PORTS\0001 when that
            // key says COM4, and goes on to ROOT\BLUETOOTH\0001.
            foreach (string root in new[] { "PORTS", "BLUETOOTH", "USB" })
            {
                string instance = @"ROOT\" + root + @"\" + dev.Port;
                using (RegistryKey key = DeviceParameters(instance, false))
                {
                    if (key != null && (string)key.GetValue("PortName") == dev.PortName)
                        return instance;
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes a Windows printer with its TCPIP port, or a virtual device. A primary printer
        /// goes only after its share; deleting the share frees the primary.
        /// </summary>
        private void btDelPrinter_Click(object sender, EventArgs e)
        {
            DeviceInfo dev = SelectedDevice;
            if (dev == null)
            {
                ShowError(UI.NeedSelectPrinter);
                return;
            }
            // When PrinterName is null, the prompt names the device by model and port instead.
            string name = dev.PrinterName ?? dev.ModelName + UI.StringOn + dev.PortName;
            if (MessageBox.Show(UI.AskDeletePrinter + name + "?", UI.MessageQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            if (dev.Mode == DeviceMode.WindowsPrinter)
            {
                // The port is removed only after the printer removal succeeds, and only when its
                // name starts with TCPIP in any letter case. USB and LPT ports stay.
                if (DeviceClass.RemoveWinPnt(dev.PrinterName) && dev.PortName.ToUpper().StartsWith("TCPIP"))
                    DeviceClass.RemoveNetPort(dev.PortName);
            }
            else if (dev.ServerMode)
            {
                ShowError(UI.DeleteSharedPrinterFirst);
                return;
            }
            else
            {
                // The primary is looked up before removal, from the list as it stood at the last
                // refresh. Its ServerMode is cleared only when the share's instance was found, its
                // removal succeeded and the primary was found, so a failed removal leaves the
                // primary marked as shared.
                DeviceInfo primary = dev.ClientMode ? m_device.GetDeviceInfoByPortName(dev.SharePort) : null;
                string instance = DeviceInstance(dev);
                if (instance != null && DeviceClass.RemovePrinter(instance, dev.IsLPT, false) && primary != null)
                {
                    using (RegistryKey key = DeviceParameters(DeviceInstance(primary), true))
                        key.SetValue("ServerMode", 0, RegistryValueKind.DWord);
                }
            }
            // Refreshes even when nothing was removed, so the list shows whatever state the calls
            // left.
            RefreshDevices();
        }

        /// <summary>
        /// Shares a primary virtual printer: a client-mode virtual device is installed whose
        /// SharePort is the primary's port, and the primary gets ServerMode and the share's port.
        /// </summary>
        private void btSharePrinter_Click(object sender, EventArgs e)
        {
            DeviceInfo dev = SelectedDevice;
            string error = null;
            // Checks run in this order, and the first failure decides the message. For example, a
            // Windows printer that is also a client gets ErrorShareVpntOnly.
            if (dev == null)
                error = UI.NeedSelectPrinter;
            else if (dev.Mode == DeviceMode.WindowsPrinter)
                error = UI.ErrorShareVpntOnly;
            else if (PrintModel.GetPrinterInfo(dev.Model).DevType != devType.Printer)
                error = UI.NotPrinterDevice;
            else if (dev.ClientMode)
                error = UI.NotPrimaryPrinter;
            else if (dev.ServerMode)
                error = UI.AlreadySharePrinter;
            if (error != null)
            {
                ShowError(error);
                return;
            }

            // The primary's instance is resolved before installing. When it can't be found,
            // nothing is installed and only the list is refreshed.
            string primary = DeviceInstance(dev);
            string share;
            Debug.ShowLog(UI.InstallSharePrinter);
            if (primary != null && AddRootDevice(@"UMDF\vPrinter", out share))
            {
                // The share's own PortName is read back from its key after installation and
                // written to the primary's SharePort. Each side's SharePort then names the other's
                // port, and ShowDevices labels the share with the primary's port.
                string sharePort;
                using (RegistryKey key = DeviceParameters(share, true))
                {
                    key.SetValue("ClientMode", 1, RegistryValueKind.DWord);
                    key.SetValue("SharePort", dev.PortName);
                    sharePort = (string)key.GetValue("PortName");
                }
                using (RegistryKey key = DeviceParameters(primary, true))
                {
                    key.SetValue("ServerMode", 1, RegistryValueKind.DWord);
                    key.SetValue("SharePort", sharePort);
                }
                // The share is restarted only after both keys hold their new values.
                DeviceClass.RestartPrinter(share, false, false);
            }
            RefreshDevices();
        }

        private void btPntPage_Click(object sender, EventArgs e)
        {
            DeviceInfo dev = SelectedDevice;
            if (dev == null)
            {
                ShowError(UI.NeedSelectPrinter);
                return;
            }
            // Only models whose catalogue entry says devType.Printer get a test page; scales and
            // scanners stop here.
            ModelInfo model = PrintModel.GetPrinterInfo(dev.Model);
            if (model.DevType != devType.Printer)
            {
                ShowError(UI.PrinterOnly);
                return;
            }
            if (dev.Mode == DeviceMode.WindowsPrinter)
            {
                WindowsPrinter wpnt = new WindowsPrinter(dev);
                if (wpnt.Print())
                    MessageBox.Show(UI.SendToPrinter, UI.WpntTest_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    ShowError(UI.PntTest_Failed + wpnt.Error);
                return;
            }

            VirtualPrinter pnt = new VirtualPrinter(dev, model);
            // An offline printer counts as a failure even when Open succeeded. Close is called on
            // this path too, before the error box.
            if (!pnt.Open() || pnt.isPntOffline())
            {
                pnt.Close();
                MessageBox.Show(UI.PntTest_Error, UI.PntTest_Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            PrintTestPage(pnt);
            pnt.Close();
            MessageBox.Show(UI.PntTest_Done, UI.PntTest_Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The test page in the printer's own commands: the logo as a raster image (GS v 0), the
        /// device's details, a QR code of the web site (GS ( k), then a cut. The texts that may be
        /// Chinese go through PrintUniCode.
        /// </summary>
        private void PrintTestPage(VirtualPrinter pnt)
        {
            ushort width, height;
            byte[] logo;
            // Resources returns a new bitmap on each read, so it is disposed right after
            // conversion. Width and height come out in dots.
            using (Bitmap bitmap = Resources.quanotra)
                logo = pnt.BitmapToByteArray(bitmap, out width, out height);
            pnt.InitPrinter();
            pnt.PrintESC1Byte('a', 1);
            // GS v 0 with mode 0 takes the row width in bytes and the height in dots. A
            // 384-dot-wide logo gives 384 / 8 = 48 bytes per row.
            pnt.PrintGS2Byte('v', (byte)'0', 0);
            pnt.PrintWord((ushort)(width / 8));
            pnt.PrintWord(height);
            pnt.Print(logo, logo.Length);
            pnt.PrintUniCode("====== " + UI.PntTest_Start + " ======\n");
            pnt.PrintESC1Byte('a', 0);
            pnt.PrintUniCode(UI.PntTest_Model);
            pnt.Print(pnt.Model.DisplayName + "\n");
            pnt.PrintUniCode(UI.PntTest_Port);
            pnt.Print(pnt.Info.PortName + "\n");
            // The network line is printed only when the device has an IP.
            if (pnt.Info.IP != null)
            {
                pnt.PrintUniCode(UI.PntTest_NetPrinter);
                pnt.Print(pnt.Info.IP + "\n");
            }
            pnt.PrintUniCode(UI.PntTest_Width);
            pnt.Print(pnt.Model.PrintWidth.ToString());
            pnt.PrintUniCode(UI.PntTest_Dot + "\n");

            // QRPrint turns the address into the bytes to store, and their count is passed with
            // them to function P.
            byte[] url = pnt.QRPrint(UI.PntTest_URL);
            pnt.PrintESC1Byte('a', 1);
            // The GS ( k sequence: A with '2' selects QR model 2, C sets module size 6, E with '1'
            // selects error correction level M, P with '0' stores the data, and Q with '0' prints
            // the stored symbol. Storing must come before printing.
            pnt.QRCode((byte)'A', (byte)'2', (byte)'0');
            pnt.QRCode((byte)'C', 6);
            pnt.QRCode((byte)'E', (byte)'1');
            pnt.QRCode((byte)'P', (byte)'0', 0, url.Length, url);
            pnt.QRCode((byte)'Q', (byte)'0');
            pnt.PrintUniCode("\n" + UI.PntTest_QRCODE + "\n" + UI.PntTest_End + "\n");
            pnt.PrintCutFeed(false, 80);
        }

        /// <summary>
        /// Rebuilds the device state and the list.
        /// </summary>
        public void RefreshDevices()
        {
            // Returns early until LoadDll has succeeded. This also covers device messages that
            // arrive before Form1_Load.
            if (!m_loaded)
                return;
            m_device.Refresh();
            ShowDevices();
        }

        /// <summary>
        /// One item per DeviceInfo, its Tag the DeviceInfo. Windows printers show their printer
        /// name, virtual devices their model and port, a share device its share; offline devices
        /// take the faded "_OL" image.
        /// </summary>
        private void ShowDevices()
        {
            lvPrinter.BeginUpdate();
            lvPrinter.Items.Clear();
            // The check box hides only VirtualDevice entries; devices in every other mode always
            // show.
            foreach (DeviceInfo dev in m_device.DeviceInfo)
            {
                if (dev.Mode == DeviceMode.VirtualDevice && !cbShowVpnt.Checked)
                    continue;
                string text = dev.ModelName + "\n" + dev.PortName;
                // The image key is the model's enum name, with _OL appended when offline; an
                // offline PP7C uses PP7C_OL. A client share always takes SHARE, online or not.
                string image = dev.Model.ToString() + (dev.online ? "" : "_OL");
                if (dev.Mode == DeviceMode.WindowsPrinter)
                {
                    text = dev.PrinterName;
                }
                else if (dev.ClientMode)
                {
                    text = dev.PortName + "\n" + UI.SharePrinterWith + dev.SharePort;
                    image = DeviceModel.SHARE.ToString();
                }
                lvPrinter.Items.Add(text, image).Tag = dev;
            }
            lvPrinter.EndUpdate();
        }

        /// <summary>
        /// Handlers run first and the list refreshes after them. The message always reaches the
        /// base WndProc, whether or not it was acted on.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // wParam is read only for WM_DEVICECHANGE: other messages may carry a pointer there.
            long change = m.Msg == WM_DEVICECHANGE ? m.WParam.ToInt64() : 0;
            if (change == DBT_DEVICEARRIVAL || change == DBT_DEVICEREMOVECOMPLETE)
            {
                // The delegate is copied to a local before the null check, so an unsubscribe
                // between the check and the call can't leave a null call.
                EventHandler handler = change == DBT_DEVICEARRIVAL ? OnUsbAdded : OnUsbRemoved;
                if (handler != null)
                    handler(this, EventArgs.Empty);
                RefreshDevices();
            }
            base.WndProc(ref m);
        }
    }
}
