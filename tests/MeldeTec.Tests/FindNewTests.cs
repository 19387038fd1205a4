/*
 * Tests the Find button, which opens AddDeviceForm with the printers found over USB, Bluetooth and
 * the network. FindAndInstall drives that modal dialog through Env.Drive: one step waits for the
 * dialog and selects an item, and the next sets the checkbox and clicks Install or Install All.
 * The tests then check the Windows printers in the state file and the virtual devices the window
 * knows.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MeldeTec.Tests
{
    public class FindNewTests
    {
        public FindNewTests()
        {
            Env.Reset();
        }

        /// <summary>
        /// A null select means Install All; the network printer is selected anyway so that the wait
        /// step finishes once the list is filled.
        /// </summary>
        private static string[] FindAndInstall(Form1 form, string select, bool windowsOnly)
        {
            AddDeviceForm dialog = null;
            string button = select == null ? UI.AutoInstallForm_btInstallAll : UI.AutoInstallForm_btInstall;
            return Env.Drive(DialogResult.OK, () => Env.Click(form, UI.ButtonFind),
                () => (dialog = Env.Open<AddDeviceForm>()) != null && Env.Select(dialog, select ?? "Quanotra PP7-C Printer\n127.0.0.1"),
                () =>
                {
                    Assert.Equal(UI.AutoInstallForm_Title, dialog.Text);
                    // Checked installs only a Windows printer; cleared also creates virtual
                    // devices, as the two calls in the first test show.
                    Env.Find<CheckBox>(dialog).Checked = windowsOnly;
                    Env.Click(dialog, button);
                    return true;
                }).ToArray();
        }

        [Fact]
        public void FindNewPrintersInstallsTheSelectedOrAllFound()
        {
            Env.Write("usb", Env.Usb("SN0001"));
            Env.Write("bluetooth", "11:22:33:44:55:66\tPP8A");
            using (Env.NetPrinter("PP7C"))
            {
                Form1 form = Env.Start();
                string done = UI.AutoInstallForm_InstallOK + "\nVersion:1.0.0.13";
                Assert.Equal(new[] { done }, FindAndInstall(form, "Quanotra PP7-C Printer\nUSB001", true));
                Assert.Equal(new[] { "Quanotra Printer\tUSB001\tQuanotra Printer" }, Env.Read("printers"));
                // With the box checked, the USB printer gets a Windows printer on USB001 and no
                // ROOT\PORTS key is created.
                Assert.Null(Registry.LocalMachine.OpenSubKey(Env.RootKey + @"\PORTS"));

                // Install All with the box cleared adds the network printer as a second Windows
                // printer, named with #1, and virtual devices for the Bluetooth and network
                // printers.
                Assert.Equal(new[] { done }, FindAndInstall(form, null, false));
                Assert.Equal(new[] { "Quanotra Printer\tUSB001\tQuanotra Printer", "Quanotra Printer #1\tTCPIP\tQuanotra Printer" }, Env.Read("printers"));
                Assert.Equal(new[] { "11:22:33:44:55:66", "127.0.0.1" }, form.GetDevice().DeviceInfo
                    .Where(d => d.Mode == DeviceMode.VirtualDevice).Select(d => d.IP != null ? d.IP.ToString() : d.BTAddr.ToString()).OrderBy(a => a));
                form.Close();
            }
        }

        [Fact]
        public void FindNewPrintersWithNothingNewSaysSo()
        {
            Env.Write("printers", "Quanotra Printer\tUSB001\tQuanotra Printer");
            Env.Write("usb", Env.Usb("SN0001"));
            Form1 form = Env.Start();
            // When the only found printer is already installed, an error box is the sole result
            // and no dialog stays open.
            Assert.Equal(new[] { UI.ErrorDeviceNotFound }, Env.Drive(DialogResult.OK, () => Env.Click(form, UI.ButtonFind)));
            Assert.Null(Env.Open<AddDeviceForm>());
            form.Close();
        }
    }
}
