/*
 * The tests fill the fake environment in Env with printers, ports and usb rows and device entries.
 * They then run DeviceClass enumeration or Refresh and compare the resulting DeviceInfo and
 * HardwareInfo lists field by field. The last test calls the static model lookups directly.
 */
using System.Linq;
using Xunit;

namespace MeldeTec.Tests
{
    public class RefreshTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own fresh
        /// device list.
        /// </summary>
        private readonly DeviceClass m_device = new DeviceClass();

        /// <summary>
        /// Runs before every test: Reset clears the fake data the previous test wrote, and the test
        /// fails at once if LoadDll reports false.
        /// </summary>
        public RefreshTests()
        {
            Env.Reset();
            Assert.True(DeviceClass.LoadDll());
        }

        /// <summary>
        /// Single throws when no entry, or more than one, has this port, so every lookup also
        /// checks that ports are unique.
        /// </summary>
        private DeviceInfo Port(string port)
        {
            return m_device.DeviceInfo.Single(d => d.PortName == port);
        }

        [Fact]
        public void OnlyQuanotraPrinterClassHardwareIsTakenFromTheDeviceId()
        {
            // With the duplicate SER the expected serial is B, the later one, and VER:V:2 yields
            // just V.
            Env.Write("printers", "Quanotra Printer #1\tUSB001\tQuanotra Printer");
            Env.Write("usb",
                "L1\tMFG:QUANOTRA;MDL:PP7X_M3;CLS:PRINTER;SER:A;SER:B;VER:V:2;\tP1",
                "L2\tMFG:OTHER;MDL:PP7C;CLS:PRINTER;SER:C;\tP2",
                "L3\tMFG:QUANOTRA;MDL:PP7C;CLS:SCANNER;SER:D;\tP3",
                "L4\tCLS:PRINTER;MFG:QUANOTRA;MDL:TS4A;SER:E\tP4");
            // L2 (other maker) and L3 (scanner class) are expected to be dropped. L4 is kept
            // despite reordered keys and no trailing semicolon, and gets USB004 with no printer
            // name.
            m_device.EnumQuanotraPrinter();

            Assert.Equal(new[] { "B|PP7X_M3|V|L1|USB001|Quanotra Printer #1", "E|TS4A||L4|USB004|" },
                m_device.HardwareInfo.Select(h => string.Join("|", h.SerialNo, h.Model, h.Version, h.LocationInfo, h.PortName, h.PrinterName)));
        }

        [Fact]
        public void HardwareMatchesBySerialFirstThenByLocationAndModelOnce()
        {
            Env.Write("usb", Env.Usb("S1", "PP7C", "L1"), Env.Usb("S2", "PP8A", "L2"), Env.Usb("S3", "PP9A", "L3"));
            // COM3 and COM4 share serial S1; only COM3 should claim that hardware and take its
            // PP7C model over the registry's TS4A.
            Env.AddDevice("0000", "COM3", "Model", "TS4A", "DeviceID", "S1");
            Env.AddDevice("0001", "COM4", "Model", "TS4A", "DeviceID", "S1");
            // DeviceID X matches no serial, so COM5 is expected to pair through location L2 with
            // the matching PP8A model.
            Env.AddDevice("0002", "COM5", "Model", "PP8A", "LocationInformation", "L2", "DeviceID", "X");
            Env.AddDevice("0003", "COM6", "Model", "PP7C", "LocationInformation", "L3", "DeviceID", "S3");
            m_device.Refresh();

            Assert.True(Port("COM3").online);
            Assert.Equal(DeviceModel.PP7C, Port("COM3").Model);
            Assert.False(Port("COM4").online);
            Assert.True(Port("COM5").online);
            Assert.False(Port("COM6").online);
            // COM6 is expected to stay offline and the third USB entry unclaimed, even though S3
            // names it.
            Assert.Equal(new[] { true, true, false }, m_device.HardwareInfo.Select(h => h.Exist));
        }

        [Fact]
        public void NetworkBluetoothAndShareDevicesAreReadFromTheirParameters()
        {
            Env.AddDevice("0000", "COM3", "Model", "PP7C", "DeviceIP", "127.0.0.1", "ServerMode", "1", "SharePort", "COM7");
            // COM4 carries a bad IP plus both Bluetooth kinds; the expected type is BT, not BLE.
            Env.AddDevice("0001", "COM4", "Model", "PP7C", "DeviceIP", "bad", "BTAddr", "11:22:33:44:55:66", "BLEAddr", "01:02:03:04:05:06");
            Env.AddDevice("0002", "COM5", "Model", "OS6X", "BLEAddr", "AA:BB:CC:DD:EE:FF");
            // The truncated address 11:22 should give a device that is neither networked nor
            // online.
            Env.AddDevice("0003", "COM6", "Model", "PP7C", "BTAddr", "11:22");
            Env.AddDevice("0004", "COM7", "ClientMode", "1", "SharePort", "COM3", "DeviceIP", "127.0.0.1");
            m_device.Refresh();

            DeviceInfo net = Port("COM3"), bt = Port("COM4"), ble = Port("COM5"), bad = Port("COM6"), share = Port("COM7");
            Assert.True(net.IsNetPrinter && net.online && net.ServerMode);
            Assert.Equal("127.0.0.1|COM7", net.IP + "|" + net.SharePort);
            Assert.Equal("BT 11:22:33:44:55:66", bt.BTAddr.type + " " + bt.BTAddr);
            Assert.Equal("BLE aa:bb:cc:dd:ee:ff", ble.BTAddr.type + " " + ble.BTAddr);
            Assert.True(bt.IsNetPrinter && ble.online);
            Assert.False(bad.IsNetPrinter || bad.online);
            Assert.True(share.ClientMode && share.online && !share.IsNetPrinter);
            Assert.Equal(DeviceModel.UNKNOW, share.Model);
            Assert.Equal("COM3", share.SharePort);
            // Expected order: one IP, then the BT and lowercased BLE addresses; the client-mode
            // share adds none.
            Assert.Equal(new[] { "127.0.0.1", "11:22:33:44:55:66", "aa:bb:cc:dd:ee:ff" },
                m_device.HardwareInfo.Select(h => h.IP != null ? h.IP.ToString() : h.BTAddr.ToString()));
        }

        [Fact]
        public void WindowsPrintersTakeTheirPortsIpOrUsbHardware()
        {
            // Gone points at a USB port with no hardware, and NoPort at a TCP port with no row in
            // ports.
            Env.Write("printers", "Net\tTCPIP1\tQuanotra Printer", "Usb\tUSB001\tQuanotra Printer", "Gone\tUSB009\tQuanotra Printer", "NoPort\tTCPIP5\tQuanotra Printer");
            Env.Write("ports", "TCPIP1\t127.0.0.1\t9100");
            Env.Write("usb", Env.Usb("S1", "TS4A"));
            m_device.Refresh();

            // NoPort is still expected as an online NETPNT, just with an empty IP.
            Assert.Equal(new[] { "Net NETPNT True 127.0.0.1", "Usb TS4A True ", "Gone UNKNOW False ", "NoPort NETPNT True " },
                m_device.DeviceInfo.Select(d => d.PrinterName + " " + d.Model + " " + d.online + " " + d.IP));
            Assert.Equal("127.0.0.1", DeviceClass.PortIP("TCPIP1"));
        }

        [Fact]
        public void ModelNamesMapThroughTheTableAndTheSelectableCatalogue()
        {
            // The first two cases show a table mapping and a prefix match; an unmatched short name
            // like PP comes back unchanged.
            Assert.Equal("PP7C", ModelTbl.GetShortName("TS3S_M3"));
            Assert.Equal("TS4A", ModelTbl.GetShortName("TS4AXYZ"));
            Assert.Equal("PP", ModelTbl.GetShortName("PP"));
            Assert.Equal(DeviceModel.PPCC, PrintModel.GetDeviceModelByModelName("PPCP_M3"));
            Assert.Equal(DeviceModel.UNKNOW, PrintModel.GetDeviceModelByModelName("QuanotraPrinter"));
            Assert.Null(PrintModel.GetModelInfoByModelName("ZZZZ"));
            Assert.Equal(576u, PrintModel.GetModelInfoByModelName("LP23N").PrintWidth);
            Assert.Equal("Share Printer", PrintModel.GetPrinterInfo(DeviceModel.SHARE).DisplayName);
            // An enum value with no catalogue entry falls back to the generic display name.
            Assert.Equal("Unknow Printer", PrintModel.GetDisplayName((DeviceModel)99));
            Assert.Equal(DeviceModel.BR1X, PrintModel.GetModelByDisplayName("Quanotra BR1X BLE Scanner").Model);
            Assert.Null(PrintModel.GetModelByDisplayName("Quanotra Printer"));
        }
    }
}
