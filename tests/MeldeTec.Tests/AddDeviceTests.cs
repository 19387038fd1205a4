/*
 * Drives the main window and the add dialog through the Env helpers and checks what they install
 * and list. Each test starts from Env.Reset, which the constructor runs once per test, since xUnit
 * builds a new instance for each. Inputs go in as records written with Env.Write (usb, bluetooth,
 * ble, printers, ports), and results are read back with Env.Read, Env.Items and the driver file
 * under Env.State. Dialog tests pass Env.Drive a button click plus a series of step functions and
 * inspect the message texts it returns. The last tests call DeviceClass, Client and BTADDR
 * directly, without a window.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MeldeTec.Tests
{
    public class AddDeviceTests
    {
        public AddDeviceTests()
        {
            Env.Reset();
        }

        /// <summary>
        /// Opens the add dialog from the main window's button, adds each labelled item in turn and
        /// closes the dialog; the message box texts come back.
        /// </summary>
        private static string[] AddFound(Form1 form, string button, params string[] labels)
        {
            // Shared by all the step lambdas. Each opening step reassigns it, and the final step
            // closes whichever dialog was found last.
            AddDeviceForm dialog = null;
            // Two steps per label: the first reports true once an AddDeviceForm is found and the
            // label is selected, and the second clicks Add. Two labels give four steps, plus the
            // closing step added after them.
            var steps = labels.SelectMany(label => new Func<bool>[] {
                () => (dialog = Env.Open<AddDeviceForm>()) != null && Env.Select(dialog, label),
                () => { Env.Click(dialog, UI.ButtonAdd); return true; } }).ToList();
            steps.Add(() => { dialog.Close(); return true; });
            return Env.Drive(DialogResult.OK, () => Env.Click(form, button), steps.ToArray()).ToArray();
        }

        /// <summary>
        /// A printer on 127.0.0.2:9100 that answers GS I 1 with reply, for one connection.
        /// </summary>
        private static Thread Listener(string reply)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 9100);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                // Serves exactly one client. It reads three bytes and answers one byte only for 1D
                // 49 01, then blocks on a further one-byte read until the client sends or closes.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    byte[] cmd = new byte[3];
                    client.GetStream().Read(cmd, 0, 3);
                    if (cmd[0] == 0x1D && cmd[1] == 0x49 && cmd[2] == 1)
                        client.GetStream().Write(new[] { (byte)reply[0] }, 0, 1);
                    client.GetStream().Read(cmd, 0, 1);
                }
                // Stopping frees port 9100 so the next Listener call can bind it again; callers
                // Join the thread before starting another.
                listener.Stop();
            });
            thread.Start();
            return thread;
        }

        [Fact]
        public void WindowsPrinterDialogInstallsTheFoundNetworkAndUsbPrinters()
        {
            Env.Write("usb", Env.Usb("SN0001"));
            using (Env.NetPrinter("PP7C"))
            {
                Form1 form = Env.Start();
                Assert.Equal(new[] { UI.InstallOK, UI.InstallOK }, AddFound(form, UI.ButtonAddWinPrinter,
                    "Quanotra PP7-C Printer\n127.0.0.1", "Quanotra PP7-C Printer\nUSB001"));

                // The second printer on the same driver is named with a #1 suffix. The network
                // printer takes port TCPIP, and the USB one keeps USB001.
                Assert.Equal(new[] { "Quanotra Printer\tTCPIP\tQuanotra Printer", "Quanotra Printer #1\tUSB001\tQuanotra Printer" }, Env.Read("printers"));
                Assert.Equal(new[] { "TCPIP\t127.0.0.1\t9100" }, Env.Read("ports"));
                // The driver file ends on the 576 template with Option2 as default, the same
                // result the PP7C case of the UseForm test expects.
                string gpd = File.ReadAllText(Path.Combine(Env.State, "drivers", "3", "Quanotra.gpd"));
                Assert.Contains("Quanotra576.gpd", gpd);
                Assert.Contains("    *DefaultOption: Option2", gpd);
                // Items read as text|image key: the network printer shows NETPNT, and the USB one
                // shows its model.
                Assert.Equal(new[] { "Quanotra Printer|NETPNT", "Quanotra Printer #1|PP7C" }, Env.Items(form));
                form.Close();
            }
        }

        [Fact]
        public void VirtualDeviceDialogInstallsNetworkBluetoothBleAndUsbDevices()
        {
            Env.Write("usb", Env.Usb("SN0001", "TS4A"));
            Env.Write("bluetooth", "11:22:33:44:55:66\tPP8A");
            Env.Write("ble", "QuanotraBLEScale,OS6X,aabbccddeeff", "Other,OS6X,001122334455");
            using (Env.NetPrinter("PP7C"))
            {
                Form1 form = Env.Start();
                Assert.Equal(Enumerable.Repeat(UI.InstallOK, 4), AddFound(form, UI.ButtonAddVirtualPrinter,
                    "Quanotra PP7-C Printer\n127.0.0.1", "Quanotra PP8-A Printer\nBT:11:22:33:44:55:66",
                    "Quanotra OS6X BLE E-Scale\nBLE:aa:bb:cc:dd:ee:ff", "Quanotra TS4-A Printer\nUsb:SN0001"));

                // COM numbers follow install order, COM3 to COM6. The list is sorted before
                // comparing, because its order isn't part of the check.
                Assert.Equal(new[] {
                    "Quanotra OS6X BLE E-Scale\nCOM5|OS6X",
                    "Quanotra PP7-C Printer\nCOM3|PP7C",
                    "Quanotra PP8-A Printer\nCOM4|PP8A",
                    "Quanotra TS4-A Printer\nCOM6|TS4A" }, Env.Items(form).OrderBy(s => s));
                DeviceInfo scale = form.GetDevice().DeviceInfo.Single(d => d.Model == DeviceModel.OS6X);
                Assert.Equal(BTADDR.TYPE.BLE, scale.BTAddr.type);
                form.Close();
            }
        }

        [Fact]
        public void UsbEventsKeepOneEntryForEachAttachedUsbDevice()
        {
            Env.Write("usb", Env.Usb("SN0001"));
            MainWindowTests.UsbForm form = Env.Start<MainWindowTests.UsbForm>();
            AddDeviceForm dialog = null;
            string entry = "Quanotra PP7-C Printer\nUsb:SN0001";
            // Sends one device-change code to the window and returns the texts now in the dialog's
            // list. 0x8000 and 0x8004 are the arrival and removal codes Form1 acts on.
            Func<int, string[]> change = code =>
            {
                form.DeviceChange(code);
                return Env.Find<ListView>(dialog).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
            };
            string[] added = null, removedOther = null, unplugged = null;
            Env.Drive(DialogResult.OK, () => Env.Click(form, UI.ButtonAddVirtualPrinter),
                () => (dialog = Env.Open<AddDeviceForm>()) != null && Env.Select(dialog, entry),
                () => { added = change(0x8000); removedOther = change(0x8004); return true; },
                () => { Env.Write("usb"); unplugged = change(0x8004); dialog.Close(); return true; });

            // A removal message while the USB record is still present keeps the entry; after the
            // record is emptied, the same message clears it.
            Assert.Equal(new[] { entry }, added);
            Assert.Equal(new[] { entry }, removedOther);
            Assert.Empty(unplugged);
            form.Close();
        }

        [Fact]
        public void ProbeReachesAPrinterOnASubnetBroadcastAddress()
        {
            // 127.0.0.255, where the probe goes, becomes the broadcast address of a subnet.
            Env.Run("ip", "addr add 127.0.0.9/24 brd 127.0.0.255 dev lo").WaitForExit();
            try
            {
                using (Env.NetPrinter("PP7C"))
                {
                    Form1 form = Env.Start();
                    AddDeviceForm dialog = null;
                    Env.Drive(DialogResult.OK, () => Env.Click(form, UI.ButtonAddWinPrinter),
                        () => (dialog = Env.Open<AddDeviceForm>()) != null && Env.Select(dialog, "Quanotra PP7-C Printer\n127.0.0.1"),
                        () => { dialog.Close(); return true; });
                    form.Close();
                }
            }
            finally
            {
                // The finally block removes the added address even when the test fails, so later
                // tests see the loopback as before.
                Env.Run("ip", "addr del 127.0.0.9/24 dev lo").WaitForExit();
            }
        }

        [Fact]
        public void TypedIpIsInstalledOnlyWhenAPrinterAnswersThere()
        {
            Form1 form = Env.Start();
            AddDeviceForm dialog = null;
            Thread printer = Listener("P");
            var texts = Env.Drive(DialogResult.OK, () => Env.Click(form, UI.ButtonAddWinPrinter),
                () => (dialog = Env.Open<AddDeviceForm>()) != null,
                () => { Env.Find<IpInputBox>(dialog).Text = "300.1.1.1"; Env.Click(dialog, UI.ButtonAdd); return true; },
                () => { Env.Find<IpInputBox>(dialog).Text = "127.0.0.3"; Env.Click(dialog, UI.ButtonAdd); return true; },
                () => { Env.Find<IpInputBox>(dialog).Text = "127.0.0.2"; Env.Click(dialog, UI.ButtonAdd); return true; },
                () => { dialog.Close(); return true; });
            // Joining ensures the listener's single connection has ended before the records are
            // checked.
            printer.Join();

            Assert.Equal(new[] { "Invalid IP Address", UI.InstallOK }, texts);
            Assert.Equal(new[] { "TCPIP\t127.0.0.2\t9100" }, Env.Read("ports"));
            Assert.Equal(new[] { "Quanotra Printer|NETPNT" }, Env.Items(form));
            form.Close();
        }

        [Fact]
        public void CheckNetPrinterWantsAKnownIdByte()
        {
            TextBox log = new TextBox();
            Client client = new Client(log, null, IPAddress.Parse("127.0.0.2"), null, 0);
            // The same client checks repeatedly, and each listener is joined before the next one
            // binds port 9100.
            foreach (string reply in new[] { "P", "]" })
            {
                Thread printer = Listener(reply);
                Assert.True(client.CheckNetPrinter());
                printer.Join();
            }
            Thread other = Listener("Z");
            Assert.False(client.CheckNetPrinter());
            other.Join();
            // With the last listener stopped, nothing accepts the connection, and the check
            // returns false rather than throwing.
            Assert.False(client.CheckNetPrinter());
            Assert.Contains("Connect IP = 127.0.0.2", log.Text);
        }

        [Fact]
        public void InstalledDevicesAreFoundByAddressAndMode()
        {
            DeviceClass device = new DeviceClass();
            device.DeviceInfo.Add(new DeviceInfo { IsNetPrinter = true, IP = IPAddress.Parse("127.0.0.5"), PrinterName = "Quanotra Printer" });
            DeviceInfo bt = new DeviceInfo { IsNetPrinter = true, BTAddr = new BTADDR("11:22:33:44:55:66", false) };
            bt.BTAddr.SetType(BTADDR.TYPE.BT);
            device.DeviceInfo.Add(bt);
            device.DeviceInfo.Add(new DeviceInfo { SerialNo = "SN1" });
            device.DeviceInfo.Add(new DeviceInfo { Mode = DeviceMode.WindowsPrinter, PrinterName = "Quanotra Printer", PortName = "USB001" });

            // An IP matches for WindowsPrinter and AllPrinter but not VirtualDevice. The BT
            // address matches VirtualDevice and AllPrinter but not WindowsPrinter, and a BLE
            // prefix doesn't match the entry set to BT. With a null address, the serial or port is
            // matched instead: SN1 yes, SN2 no, and USB001 through the Windows printer's PortName.
            Assert.True(device.IsPntDrvInstall(DeviceMode.WindowsPrinter, "127.0.0.5", null));
            Assert.False(device.IsPntDrvInstall(DeviceMode.VirtualDevice, "127.0.0.5", null));
            Assert.True(device.IsPntDrvInstall(DeviceMode.AllPrinter, "127.0.0.5", null));
            Assert.False(device.IsPntDrvInstall(DeviceMode.AllPrinter, "127.0.0.6", null));
            Assert.True(device.IsPntDrvInstall(DeviceMode.VirtualDevice, "BT:11:22:33:44:55:66", null));
            Assert.False(device.IsPntDrvInstall(DeviceMode.WindowsPrinter, "BT:11:22:33:44:55:66", null));
            Assert.True(device.IsPntDrvInstall(DeviceMode.AllPrinter, "BT:11:22:33:44:55:66", null));
            Assert.False(device.IsPntDrvInstall(DeviceMode.VirtualDevice, "BLE:11:22:33:44:55:66", null));
            Assert.True(device.IsPntDrvInstall(DeviceMode.VirtualDevice, null, "SN1"));
            Assert.False(device.IsPntDrvInstall(DeviceMode.VirtualDevice, null, "SN2"));
            Assert.True(device.IsPntDrvInstall(DeviceMode.WindowsPrinter, null, "USB001"));
            Assert.True(device.IsPntDrvInstall(DeviceMode.AllPrinter, null, "USB001"));
        }

        [Fact]
        public void NewPortAndPrinterNamesSkipTheTakenOnes()
        {
            Env.Write("printers", "Quanotra Printer\tTCPIP\tQuanotra Printer", "Quanotra Printer #1\tTCPIP2\tQuanotra Printer", "Quanotra Printer #2\tLPT1\tOther");
            Env.Write("ports", "TCPIP\t127.0.0.1\t9100", "TCPIP1\t127.0.0.2\t9100", "TCPIP2\t127.0.0.3\t9100");
            Assert.True(DeviceClass.LoadDll());
            DeviceClass device = new DeviceClass();
            device.Refresh();
            bool newPort;
            // TCPIP1 is in the ports records, but no printer uses it, so it comes back with
            // newPort false. Once it is removed from ports, the same name returns with newPort
            // true. Name #2 is expected even though a record named #2 exists, because its third
            // field is Other rather than Quanotra Printer.
            Assert.Equal("TCPIP1", DeviceClass.GetNewNetPort(out newPort));
            Assert.False(newPort);
            Assert.Equal("Quanotra Printer #2", DeviceClass.GetNewPntName());

            Env.Write("ports", "TCPIP\t127.0.0.1\t9100", "TCPIP2\t127.0.0.3\t9100");
            device.Refresh();
            Assert.Equal("TCPIP1", DeviceClass.GetNewNetPort(out newPort));
            Assert.True(newPort);
        }

        [Fact]
        public void UseFormPicksTheTemplateAndChangesOnlyThePaperSizeDefault()
        {
            Assert.True(DeviceClass.LoadDll());
            string gpd = Path.Combine(Env.State, "drivers", "3", "Quanotra.gpd");
            // Each case gives a model, its expected template and its expected second default: LP23
            // gives QuanotraLabel and Option1, PP7C gives Quanotra576 and Option2, and KM3D gives
            // Quanotra384 and Option2. The first DefaultOption stays Option1 in every case.
            foreach (var c in new[] { Tuple.Create(DeviceModel.LP23, "QuanotraLabel", "1"), Tuple.Create(DeviceModel.PP7C, "Quanotra576", "2"), Tuple.Create(DeviceModel.KM3D, "Quanotra384", "2") })
            {
                Assert.True(DeviceClass.ModifyUseForm(PrintModel.GetPrinterInfo(c.Item1)));
                string[] lines = File.ReadAllLines(gpd);
                Assert.Contains("*GPDFileName: \"" + c.Item2 + ".gpd\"", lines);
                Assert.Equal(new[] { "    *DefaultOption: Option1", "    *DefaultOption: Option" + c.Item3 }, lines.Where(l => l.Contains("*DefaultOption")));
            }
        }

        [Fact]
        public void BluetoothAddressesParseWithOrWithoutTheirType()
        {
            // With the second argument true, a BLE: or BT: prefix is read and sets the type, and
            // any other prefix is invalid. With it false, a prefixed string is invalid. ToString
            // lowercases and drops the prefix, as in aa:bb:0c:dd:ee:ff.
            BTADDR ble = new BTADDR("BLE:AA:bb:0C:dd:EE:ff", true);
            Assert.True(ble.Valid);
            Assert.Equal(BTADDR.TYPE.BLE, ble.type);
            Assert.Equal("aa:bb:0c:dd:ee:ff", ble.ToString());
            Assert.Equal(BTADDR.TYPE.BT, new BTADDR("BT:11:22:33:44:55:66", true).type);
            Assert.False(new BTADDR("XX:11:22:33:44:55:66", true).Valid);
            Assert.False(new BTADDR("BT:11:22:33:44:55:66", false).Valid);
            Assert.True(new BTADDR("11:22:33:44:55:66:77", false).Valid);
            // Five groups, or a group of three hex digits, make the address invalid.
            Assert.False(new BTADDR("11:22:33:44:55", false).Valid);
            Assert.False(new BTADDR("11:22:33:44:55:1FF", false).Valid);
        }
    }
}
