/*
 * Drives a printer through either a parallel port or a serial port by writing raw command bytes to
 * it. The constructor picks the transport from the port name. Methods that send data go through
 * Write and status reads go through Read, which use the Device object for names starting with LPT
 * and the SerialPort otherwise. A caller opens the port, sends commands, text, raster bytes from
 * BitmapToByteArray or QR packets, then closes it. isPntOffline polls a status byte, and
 * Model.PrintWidth sets the raster width.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MeldeTec
{
    public class VirtualPrinter
    {
        public DeviceInfo Info
        {
            get
            {
                return m_info;
            }
        }

        public ModelInfo Model
        {
            get
            {
                return m_model;
            }
        }

        public bool IsLPT
        {
            get
            {
                return m_isLPT;
            }
        }

        /// <summary>
        /// Only one of m_device and m_port is created, chosen once in the constructor from m_isLPT,
        /// and the other stays null. Every I/O method must therefore branch on IsLPT first.
        /// </summary>
        private readonly string    m_portName;
        private readonly SerialPort   m_port;
        private readonly Device       m_device;
        private DeviceInfo         m_info;
        private ModelInfo          m_model;
        private bool               m_isLPT;

        public VirtualPrinter(DeviceInfo info, ModelInfo model)
        {
            m_info = info;
            m_model = model;

            m_portName = info.PortName;
            // StartsWith here is case-sensitive, so a name such as "lpt1" takes the serial path.
            m_isLPT = m_portName.StartsWith("LPT");

            if (IsLPT)
                m_device = new Device(m_portName);
            else
                m_port = new SerialPort();
        }

        /// <summary>
        /// Opening an LPT port is handed to Device.Open. A serial port is fixed at 115200 baud with
        /// a 1000 ms read timeout, so a silent printer makes ReadByte throw after one second
        /// instead of blocking. Any exception from opening the port is swallowed and reported as
        /// false.
        /// </summary>
        public bool Open()
        {
            if (IsLPT)
                return m_device.Open();

            m_port.PortName = m_portName;
            m_port.BaudRate = 115200;
            m_port.ReadTimeout = 1000;

            try
            {
                m_port.Open();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A serial port is closed only if it is open, but it is disposed either way, so call Close
        /// once, after finishing with the printer.
        /// </summary>
        public void Close()
        {
            if (IsLPT)
            {
                m_device.Close();
                return ;
            }

            if (m_port.IsOpen)
                m_port.Close();

            m_port.Dispose();
        }

        /// <summary>
        /// Sends a three-byte status query and returns the single byte the printer answers with.
        /// Any exception while writing or reading, including the serial read timeout, yields -1,
        /// which isPntOffline treats as no answer.
        /// </summary>
        private int PrintGetStatus()
        {
            int ret = -1;
            byte[] buf = { 0x10, 0x04, 0x01 };

            try
            {
                Write(buf, 3);
                ret = Read();
            }
            catch {}

            return ret;
        }

        private int Read()
        {
            if (IsLPT)
                return m_device.ReadByte();

            return m_port.ReadByte();
        }

        private void Write(byte[] buf, int size)
        {
            if (IsLPT)
            {
                m_device.Write(buf, size);
                return ;
            }

            m_port.Write(buf, 0, size);
        }

        /// <summary>
        /// Polls the status up to 10 times, 100 ms apart. A reply of 18 has bit 3 clear (18 &amp; 8
        /// = 0) and returns false at once. A reply of 26 has it set (26 &amp; 8 = 8) and leads to a
        /// retry. A failed query stops polling and reports offline, and so do ten replies with the
        /// bit set.
        /// </summary>
        public bool isPntOffline()
        {
            for (int i = 0; i < 10; i++)
            {
                int status = PrintGetStatus();

                if (status == -1)
                    break;

                // 如果 Online 時，return
                if ((status & 8) == 0)
                    return false;

                Thread.Sleep(100);
            }

            return true;
        }

        /// <summary>
        /// Builds a white canvas Model.PrintWidth dots wide and 10 rows taller than the image, then
        /// draws the image centered with 5 blank rows above and below it. The image width is first
        /// rounded up to a multiple of 8: 100 becomes 104, which on a 576-dot printer starts at
        /// (576 - 104) / 2 = 236. An image wider than the canvas gets a negative offset and is
        /// clipped on both sides.
        /// </summary>
        private Bitmap BitmapFromImg(Image img)
        {
            uint w = Model.PrintWidth;
            int imgW = (img.Width + 7) & ~7;
            int imgH = img.Height;
            int pad = 10;
            int h = imgH + pad;

            // 32 bits a pixel: Mono's GDI+ cannot draw on a 16-bit RGB565 bitmap.
            Bitmap bmp = new Bitmap((int)w, h, PixelFormat.Format32bppRgb);
            int leftPad = ((int)w - imgW) / 2;

            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.DrawImage(img, new Rectangle(leftPad, pad / 2, imgW, imgH), new Rectangle(0, 0, imgW, imgH), GraphicsUnit.Pixel);
            }

            return bmp;
        }

        /// <summary>
        /// Produces one bit per dot, with the leftmost dot in the high bit and a set bit printed.
        /// Each row takes Stride/32 bytes, which is Width/8 when the width is a multiple of 8: 576
        /// dots give a 2304-byte stride and 72 bytes per row.
        /// </summary>
        public byte[] BitmapToByteArray(Image img, out ushort width, out ushort height)
        {
            width = height = 0;
            byte[] data = null;
            byte[] rasterBitmap = null;

            using (Bitmap bmp = BitmapFromImg(img))
            {
                if (bmp != null)
                {
                    width = (ushort)bmp.Width;
                    height = (ushort)bmp.Height;
                    BitmapData bmpData = null;

                    try
                    {
                        bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
                        // Stride is the byte count per row; at 4 bytes per pixel the copy holds
                        // every pixel as B, G, R and an unused byte.
                        int size = bmpData.Stride * bmp.Height;
                        data = new byte[size];
                        Marshal.Copy(bmpData.Scan0, data, 0, size);
                    }
                    finally
                    {
                        if (bmpData != null)
                            bmp.UnlockBits(bmpData);
                    }

                    // rasCount is not reset per row, so the rows are packed back to back in the
                    // output.
                    rasterBitmap = new byte[(bmpData.Stride / 32) * bmp.Height];
                    int rasCount = 0;

                    for (int y = 0; y < bmp.Height; y++)
                    {
                        int dotCount = 0;
                        byte temp = 0;
                        int dp = y * bmpData.Stride;

                        for (int x = 0; x < bmp.Width; x++)
                        {
                            // 1. 轉成 16 bitsmap 色碼 (RGB565 from the B, G, R bytes of the pixel)
                            ushort rgb565 = (ushort)(((data[dp + 2] >> 3) << 11) | ((data[dp + 1] >> 2) << 5) | (data[dp] >> 3));
                            dp += 4;

                            // 2. 取出 RGB 數值
                            int R = (rgb565 >> 11) & 31;
                            int G = (rgb565 >> 6) & 31;
                            int B = (rgb565 >> 0) & 31;

                            // 3. 請將顏色反轉
                            temp <<= 1;
                            // The three 5-bit values are ANDed, so a pixel counts as light only
                            // when the result exceeds 24. White gives 31 and sets the bit, while a
                            // grey with every channel at 24 gives 24 and counts as dark. The
                            // inversion at the byte store turns light dots into 0 and dark dots
                            // into 1.
                            if ((R & G & B) > 24)
                                temp++;

                            // 每 8 個點，設定一個 BYTE 值
                            if (++dotCount == 8)
                            {
                                rasterBitmap[rasCount++] = (byte)~temp;
                                dotCount = 0;
                                temp = 0;
                            }
                        }
                    }
                }
            }

            return rasterBitmap;
        }

        public void InitPrinter()
        {
            byte[] buf = { 0x1B, 0x40 };
            Write(buf, 2);
        }

        /// <summary>
        /// The cast keeps only the low byte of cmd, so a char above 255 sends a different command
        /// byte.
        /// </summary>
        public void PrintESC1Byte(char cmd, byte b)
        {
            byte[] buf = { 0x1B, (byte)cmd, b };
            Write(buf, 3);
        }

        /// <summary>
        /// Characters outside ASCII become '?' through the ASCII encoder's default replacement, so
        /// Chinese text has to go through PrintUniCode.
        /// </summary>
        public void Print(string s)
        {
            // 1. .net 字串都是 16 bits Unicode，先轉成 Unicode Bytes
            byte[] buf = Encoding.Unicode.GetBytes(s);

            // 2. Unicode 轉 ASCII
            buf = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, buf);

            // 3. 將 Buffer 輸出至印表機
            Write(buf, buf.Length);
        }

        public void Print(byte[] buf, int len)
        {
            Write(buf, len);
        }
        /// <summary>
        /// Sends the value low byte first: 576 goes out as 0x40, then 0x02.
        /// </summary>
        public void PrintWord(UInt16 w)
        {
            byte[] buf = new byte[2];
            buf[0] = (byte)w;
            buf[1] = (byte)(w >> 8);
            Write(buf, 2);
        }

        public void PrintGS2Byte(char cmd, byte b1, byte b2)
        {
            byte[] buf = { 0x1D, (byte)cmd, b1, b2 };
            Write(buf, 4);
        }

        /// <summary>
        /// Sends a four-byte header ending in the UTF-16LE byte count, low byte first, then the
        /// bytes themselves. "AB" is 4 bytes, so the header ends 0x04 0x00.
        /// </summary>
        public void PrintUniCode(string s)
        {
            // 1. .net 字串都是 16 bits Unicode，先轉成 Unicode Bytes
            byte[] buf = Encoding.Unicode.GetBytes(s);
            int len = buf.Length;

            // 2. 輸出中文 Code 控制碼
            byte[] cmd = { 0x1C, (byte)'U', (byte)(len & 0xFF), (byte)((len >> 8) & 0xFF) };
            Write(cmd, 4);

            // 3. 將 Buffer 輸出至印表機
            Write(buf, len);
        }

        /// <summary>
        /// Builds one packet: three fixed bytes, a little-endian length pl in bytes 3 and 4, a
        /// fixed byte 5, the function byte, then its parameters. pl counts from byte 5 onward, so
        /// pl + 5 bytes are written; for 'P' with 20 data bytes pl is 23 and 28 bytes go out.
        /// Out-of-range arguments, 'B' and 'D' leave pl at 0, so nothing is written.
        /// </summary>
        public void QRCode(byte func, byte mode, byte version, int cbsize, byte[] inbuf)
        {
            UInt16 pl = 0;
            byte[] buf = new byte[2048];

            buf[0] = 0x1d;
            buf[1] = 0x28;
            buf[2] = 0x6B;
            buf[5] = 0x31;
            buf[6] = func;

            switch(func)
            {
                case (byte)'A':  // Model Selection from function 65
                    if (mode == (byte)'1' || mode == (byte)'2')
                    {
                        if (version >= (byte)'0' && version <= (byte)'X')
                        {
                            buf[7] = mode;
                            buf[8] = version;
                            pl = 4;
                        }
                    }
                    break;
                case (byte)'C':
                    if (mode > 0 && mode < 17)
                    {
                        buf[7] = mode;
                        pl = 3;
                    }
                    break;
                case (byte)'E':
                    if (mode >= (byte)'0' && mode < (byte)'4')
                    {
                        buf[7] = mode;
                        pl = 3;
                    }
                    break;
                case (byte)'P':
                    // Data below 1024 bytes always fits the 2048-byte buffer after the 8-byte
                    // header; inbuf must hold at least cbsize bytes.
                    if (cbsize < 1024 && mode == (byte)'0')
                    {
                        buf[7] = mode;
                        for (int i = 0; i < cbsize; i++)
                            buf[8 + i] = inbuf[i];

                        pl = (UInt16)(cbsize + 3);
                    }
                    break;
                case (byte)'Q':
                    if (mode == (byte)'0')
                    {
                        buf[7] = mode;
                        pl = 3;
                    }
                    break;
                case (byte)'B':
                    break;
                case (byte)'D':
                    break;
            }

            if (pl > 0)
            {
                buf[3] = (byte)pl;
                buf[4] = (byte)(pl >> 8);
                Write(buf, pl + 5);
            }
        }

        /// <summary>
        /// Passes version 0 and no data, which suits the 'C', 'E' and 'Q' functions.
        /// </summary>
        public void QRCode(byte func, byte mode)
        {
            QRCode(func, mode, 0, 0, null);
        }

        public void QRCode(byte func, byte mode, byte version)
        {
            QRCode(func, mode, version, 0, null);
        }

        /// <summary>
        /// Only converts the string to UTF-8 and returns the bytes; nothing is sent. The result can
        /// be passed as inbuf, with its Length as cbsize, to QRCode with function 'P'.
        /// </summary>
        public byte[] QRPrint(string s)
        {
            // 1. .net 字串都是 16 bits Unicode，先轉成 Unicode Bytes
            byte[] buf = Encoding.Unicode.GetBytes(s);

            // 2. Unicode 轉 UTF8
            buf = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, buf);
            return buf;
        }

        /// <summary>
        /// The third byte is 'A' when full is true and 'B' otherwise, followed by n.
        /// </summary>
        public void PrintCutFeed(bool full, byte n)
        {
            byte[] buf = { 0x1D, 0x56, (byte)(full ? 'A' : 'B'), n };
            Write(buf, 4);
        }
    }
}
