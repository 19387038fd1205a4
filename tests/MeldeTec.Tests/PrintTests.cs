using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MeldeTec.Tests
{
    public class PrintTests
    {
        /// <summary>
        /// Lies in the state folder, so Env.Reset deletes it before each test.
        /// </summary>
        private readonly string m_keep = Path.Combine(Env.State, "page.bin");

        public PrintTests()
        {
            Env.Reset();
        }

        private static string[] PrintFrom(Form1 form, string label)
        {
            return Env.Drive(DialogResult.OK, () =>
            {
                form.lvPrinter.Items.Cast<ListViewItem>().Single(i => i.Text == label).Selected = true;
                Env.Click(form, UI.ButtonPntPage);
            }).ToArray();
        }

        /// <summary>
        /// Tries every start offset. data must be at least as long as part, or Enumerable.Range
        /// gets a negative count and throws.
        /// </summary>
        private static bool Contains(byte[] data, params byte[] part)
        {
            return Enumerable.Range(0, data.Length - part.Length + 1).Any(i => data.Skip(i).Take(part.Length).SequenceEqual(part));
        }

        private static byte[] Unicode(string s)
        {
            return Encoding.Unicode.GetBytes(s);
        }

        [Fact]
        public void VirtualPrinterOnAComPortPrintsTheTestPage()
        {
            Env.AddDevice("0000", "COM5", "Model", "PP7C", "DeviceIP", "127.0.0.1");
            using (Env.NetPrinter("PP7C", "127.0.0.1", "--keep", m_keep))
            using (Env.Pty("COM5", "TCP:127.0.0.1:9100"))
            {
                Form1 form = Env.Start();
                Assert.Equal(new[] { UI.PntTest_Done }, PrintFrom(form, "Quanotra PP7-C Printer\nCOM5"));
                form.Close();
            }
            byte[] page = File.ReadAllBytes(m_keep);
            // The page opens with the same three-byte status query that TestPageRefusals counts.
            Assert.Equal(new byte[] { 0x10, 0x04, 0x01, 0x1B, 0x40 }, page.Take(5));
            // The raster header carries 72,0 and 74,0 as little-endian values: 72 bytes a row is
            // 576 dots, the width printed on the page.
            Assert.True(Contains(page, 0x1D, 0x76, 0x30, 0x00, 72, 0, 74, 0));
            Assert.True(Contains(page, Unicode("====== " + UI.PntTest_Start + " ======")));
            foreach (string line in new[] { "Quanotra PP7-C Printer\n", "COM5\n", "127.0.0.1\n", "576" })
                Assert.True(Contains(page, Encoding.ASCII.GetBytes(line)), line);
            // The length byte is the URL length plus 3 for 0x31 0x50 0x30, as 20 data bytes give
            // 23 below.
            Assert.True(Contains(page, new byte[] { 0x1D, 0x28, 0x6B, (byte)(UI.PntTest_URL.Length + 3), 0, 0x31, 0x50, 0x30 }.Concat(Encoding.ASCII.GetBytes(UI.PntTest_URL)).ToArray()));
            Assert.True(Contains(page, 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30));
            Assert.True(Contains(page, Unicode(UI.PntTest_End)));
            Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 80 }, page.Skip(page.Length - 4));
        }

        [Fact]
        public void TestPageRefusals()
        {
            Env.AddDevice("0000", "COM5", "Model", "PP7C", "DeviceIP", "127.0.0.1");
            Env.AddDevice("0001", "COM6", "Model", "OS6X", "BLEAddr", "AA:BB:CC:DD:EE:FF");
            Env.Write("printers", "Quanotra Printer\tTCPIP\tQuanotra Printer");
            Env.Write("ports", "TCPIP\t127.0.0.1\t9100");
            using (Env.NetPrinter("PP7C", "127.0.0.1", "--offline", "--keep", m_keep))
            using (Env.Pty("COM5", "TCP:127.0.0.1:9100"))
            {
                Form1 form = Env.Start();
                Assert.Equal(new[] { UI.NeedSelectPrinter }, Env.Drive(DialogResult.OK, () => Env.Click(form, UI.ButtonPntPage)));
                Assert.Equal(new[] { UI.PrinterOnly }, PrintFrom(form, "Quanotra OS6X BLE E-Scale\nCOM6"));
                Assert.Equal(new[] { UI.PntTest_Error }, PrintFrom(form, "Quanotra PP7-C Printer\nCOM5"));
                string[] windows = PrintFrom(form, "Quanotra Printer");
                Assert.StartsWith(UI.PntTest_Failed, windows.Single());
                Assert.NotEqual(UI.PntTest_Failed, windows.Single());
                form.Close();
            }
            byte[] sent = File.ReadAllBytes(m_keep);
            Assert.Equal(Enumerable.Repeat(new byte[] { 0x10, 0x04, 0x01 }, 10).SelectMany(b => b), sent);
        }

        private static VirtualPrinter Port(string port, DeviceModel model = DeviceModel.PP7C)
        {
            // A printer on the named port with the model's printer info, for calls made without
            // the window.
            return new VirtualPrinter(new DeviceInfo { PortName = port }, PrintModel.GetPrinterInfo(model));
        }

        [Fact]
        public void OfflineMeansStatusBitThreeOrNoAnswer()
        {
            using (Env.NetPrinter("PP7C"))
            using (Env.Pty("COM7", "TCP:127.0.0.1:9100"))
            {
                VirtualPrinter pnt = Port("COM7");
                Assert.True(pnt.Open());
                Assert.False(pnt.isPntOffline());
                pnt.Close();
            }
            using (Env.NetPrinter("PP7C", "127.0.0.1", "--offline"))
            using (Env.Pty("COM7", "TCP:127.0.0.1:9100"))
            {
                VirtualPrinter pnt = Port("COM7");
                Assert.True(pnt.Open());
                Assert.True(pnt.isPntOffline());
                pnt.Close();
            }
            // socat joins the pty to a sleep that never answers, so a missing reply also counts as
            // offline.
            using (Env.Pty("COM7", "\"EXEC:sleep 10\""))
            {
                VirtualPrinter pnt = Port("COM7");
                Assert.True(pnt.Open());
                Assert.True(pnt.isPntOffline());
                pnt.Close();
            }
        }

        /// <summary>
        /// The commands as they reach an LPT port, here a file in the working directory.
        /// </summary>
        private static byte[] SentToLpt(Action<VirtualPrinter> send)
        {
            // Emptied first, so each call returns only its own bytes.
            File.WriteAllBytes("LPT1", new byte[0]);
            VirtualPrinter pnt = Port("LPT1");
            Assert.True(pnt.Open());
            send(pnt);
            pnt.Close();
            return File.ReadAllBytes("LPT1");
        }

        [Fact]
        public void QrCodeCommandsCarryTheirLengthAndRefuseBadArguments()
        {
            byte[] data = Encoding.ASCII.GetBytes("01234567890123456789");
            Assert.Equal(new byte[] { 0x1D, 0x28, 0x6B, 23, 0, 0x31, 0x50, 0x30 }.Concat(data),
                SentToLpt(p => p.QRCode((byte)'P', (byte)'0', 0, data.Length, data)));
            // The two length bytes are little-endian: 4 for 'A' with its three arguments, 3 for
            // 'C'.
            Assert.Equal(new byte[] { 0x1D, 0x28, 0x6B, 4, 0, 0x31, 0x41, 0x32, 0x30, 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, 16 },
                SentToLpt(p => { p.QRCode((byte)'A', (byte)'2', (byte)'0'); p.QRCode((byte)'C', 16); }));
            // Each of these argument sets is refused and writes nothing; 'C' takes 16 but neither
            // 0 nor 17.
            Assert.Empty(SentToLpt(p =>
            {
                p.QRCode((byte)'A', (byte)'3', (byte)'0');
                p.QRCode((byte)'A', (byte)'1', (byte)'Y');
                p.QRCode((byte)'C', 0);
                p.QRCode((byte)'C', 17);
                p.QRCode((byte)'E', (byte)'4');
                p.QRCode((byte)'P', (byte)'0', 0, 1024, new byte[1024]);
                p.QRCode((byte)'P', (byte)'1', 0, 1, data);
                p.QRCode((byte)'Q', (byte)'1');
                p.QRCode((byte)'B', (byte)'0');
            }));
        }

        [Fact]
        public void UnicodeTextIsSentWithItsByteCount()
        {
            // "AB" is 4 bytes in UTF-16LE, sent as the count 4,0.
            Assert.Equal(new byte[] { 0x1C, 0x55, 4, 0, 0x41, 0, 0x42, 0 }, SentToLpt(p => p.PrintUniCode("AB")));
            // 256 characters are 512 bytes, 0x0200, so the count bytes are 0,2.
            Assert.Equal(new byte[] { 0x1C, 0x55, 0, 2 }, SentToLpt(p => p.PrintUniCode(new string('中', 256))).Take(4));
        }

        [Fact]
        public void BitmapsArePackedOneBitPerDotAndCentred()
        {
            Bitmap img = new Bitmap(16, 2);
            using (Graphics g = Graphics.FromImage(img))
                g.Clear(Color.White);
            img.SetPixel(0, 0, Color.Black);
            img.SetPixel(9, 1, Color.Black);
            img.SetPixel(14, 1, Color.FromArgb(200, 200, 200));
            img.SetPixel(15, 1, Color.FromArgb(190, 190, 190));
            ushort width, height;
            // For PP8A the 16×2 image is placed in a 384×12 raster, 48 bytes a row.
            byte[] raster = Port("LPT1", DeviceModel.PP8A).BitmapToByteArray(img, out width, out height);

            Assert.Equal(new[] { 384, 12 }, new[] { (int)width, (int)height });
            Assert.Equal(48 * 12, raster.Length);
            Assert.Equal(2, raster.Count(b => b != 0));
            // Centring puts the image at column (384−16)/2 = 184 and row (12−2)/2 = 5. Pixel (0,0)
            // lands on dot 184, which is byte 23, bit 7: 0x80.
            Assert.Equal(0x80, raster[5 * 48 + 23]);
            // Row 6 holds pixel 9 at dot 193 (byte 24, 0x40) and the 190 grey at dot 199 (0x01),
            // making 0x41. The 200 grey counts as white.
            Assert.Equal(0x41, raster[6 * 48 + 24]);
        }
    }
}
