using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MeldeTec.Tests
{
    public class DeleteShareTests
    {
        public DeleteShareTests()
        {
            // xUnit makes a new instance for each test, so every test starts with empty state
            // files and no virtual devices.
            Env.Reset();
        }

        /// <summary>
        /// Selects the list item whose text equals label, then clicks the button and returns the
        /// message box texts in the order they opened, each box answered with answer. Single throws
        /// unless exactly one item has that label; a null label clicks with nothing selected.
        /// </summary>
        private static string[] Press(Form1 form, string button, string label, DialogResult answer = DialogResult.Yes)
        {
            return Env.Drive(answer, () =>
            {
                if (label != null)
                    form.lvPrinter.Items.Cast<ListViewItem>().Single(i => i.Text == label).Selected = true;
                Env.Click(form, button);
            }).ToArray();
        }

        /// <summary>
        /// The device keys left under ROOT\PORTS, sorted so they compare in a fixed order.
        /// </summary>
        private static string[] Devices()
        {
            using (RegistryKey ports = Registry.LocalMachine.OpenSubKey(Env.RootKey + @"\PORTS"))
                return ports.GetSubKeyNames().OrderBy(s => s).ToArray();
        }

        [Fact]
        public void DeletingAWindowsPrinterRemovesItsTcpipPortAfterConfirmation()
        {
            Env.Write("printers", "Quanotra Printer\tTCPIP\tQuanotra Printer");
            Env.Write("ports", "TCPIP\t127.0.0.1\t9100");
            Form1 form = Env.Start();
            Assert.Equal(new[] { UI.NeedSelectPrinter }, Press(form, UI.ButtonDelPrinter, null));
            // Answering No to the confirmation leaves the printer in the printers file.
            Assert.Equal(new[] { UI.AskDeletePrinter + "Quanotra Printer?" }, Press(form, UI.ButtonDelPrinter, "Quanotra Printer", DialogResult.No));
            Assert.Single(Env.Read("printers"));

            Press(form, UI.ButtonDelPrinter, "Quanotra Printer");
            Assert.Empty(Env.Read("printers"));
            // The printer's TCPIP port goes with it, so the ports file ends up empty as well.
            Assert.Empty(Env.Read("ports"));
            Assert.Empty(Env.Items(form));
            form.Close();
        }

        [Fact]
        public void SharedPrinterGoesAfterItsShare()
        {
            Env.AddDevice("0000", "COM3", "Model", "PP7C", "DeviceIP", "127.0.0.1");
            Form1 form = Env.Start();
            // Sharing opens no message box; it adds a share entry on COM4 and marks COM3 as its
            // server.
            Assert.Empty(Press(form, UI.ButtonSharePrinter, "Quanotra PP7-C Printer\nCOM3"));
            string share = "COM4\n" + UI.SharePrinterWith + "COM3";
            Assert.Equal(new[] { share + "|SHARE", "Quanotra PP7-C Printer\nCOM3|PP7C" }, Env.Items(form).OrderBy(s => s));
            DeviceInfo primary = form.GetDevice().GetDeviceInfoByPortName("COM3");
            Assert.True(primary.ServerMode);
            Assert.Equal("COM4", primary.SharePort);

            // Deleting a shared primary is refused even after a Yes: a second box follows and both
            // device keys stay.
            Assert.Equal(new[] { UI.AskDeletePrinter + "Quanotra PP7-C Printer" + UI.StringOn + "COM3?", UI.DeleteSharedPrinterFirst },
                Press(form, UI.ButtonDelPrinter, "Quanotra PP7-C Printer\nCOM3"));
            Assert.Equal(new[] { "0000", "0001" }, Devices());
            // Removing the share first clears ServerMode on COM3, so the primary can be shared
            // again.
            Press(form, UI.ButtonDelPrinter, share);
            Assert.False(form.GetDevice().GetDeviceInfoByPortName("COM3").ServerMode);
            Assert.Empty(Press(form, UI.ButtonSharePrinter, "Quanotra PP7-C Printer\nCOM3"));
            Assert.Contains(share + "|SHARE", Env.Items(form));
            // In that order, share first and then primary, every device key goes and the list
            // empties.
            Press(form, UI.ButtonDelPrinter, share);
            Press(form, UI.ButtonDelPrinter, "Quanotra PP7-C Printer\nCOM3");
            Assert.Empty(Devices());
            Assert.Empty(Env.Items(form));
            form.Close();
        }

        [Fact]
        public void OnlyAnUnsharedPrimaryVirtualPrinterCanBeShared()
        {
            Env.Write("printers", "Quanotra Printer\tTCPIP\tQuanotra Printer");
            Env.Write("ports", "TCPIP\t127.0.0.1\t9100");
            // COM3 is a primary already shared through its client on COM4, and COM5 is a Bluetooth
            // scale, not a printer.
            Env.AddDevice("0000", "COM3", "Model", "PP7C", "DeviceIP", "127.0.0.1", "ServerMode", "1", "SharePort", "COM4");
            Env.AddDevice("0001", "COM4", "ClientMode", "1", "SharePort", "COM3");
            Env.AddDevice("0002", "COM5", "Model", "OS6X", "BLEAddr", "AA:BB:CC:DD:EE:FF");
            Form1 form = Env.Start();
            Assert.Equal(new[] { UI.NeedSelectPrinter }, Press(form, UI.ButtonSharePrinter, null));
            Assert.Equal(new[] { UI.ErrorShareVpntOnly }, Press(form, UI.ButtonSharePrinter, "Quanotra Printer"));
            Assert.Equal(new[] { UI.NotPrinterDevice }, Press(form, UI.ButtonSharePrinter, "Quanotra OS6X BLE E-Scale\nCOM5"));
            Assert.Equal(new[] { UI.NotPrimaryPrinter }, Press(form, UI.ButtonSharePrinter, "COM4\n" + UI.SharePrinterWith + "COM3"));
            Assert.Equal(new[] { UI.AlreadySharePrinter }, Press(form, UI.ButtonSharePrinter, "Quanotra PP7-C Printer\nCOM3"));
            // None of the refusals adds or removes a device key.
            Assert.Equal(new[] { "0000", "0001", "0002" }, Devices());
            form.Close();
        }
    }
}
