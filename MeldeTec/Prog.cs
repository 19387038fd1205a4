/*
 * Wraps kernel32 calls in Device, which opens one named device for read and write and then writes,
 * reads and sends control codes through the single handle it holds, so Open must come before any
 * I/O and Close after it. ModelTbl turns model names into short names through a fixed table,
 * falling back to truncation. BTADDR parses a colon-separated hex Bluetooth address, optionally
 * prefixed with its type, into six bytes stored in reverse order. BLEDevice loads a native library
 * from a folder picked by process bitness and collects device names from it through a begin, next,
 * end call sequence.
 */
using System;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using MeldeTec.Properties;


namespace MeldeTec
{
    /// <summary>
    /// setting windows API use
    /// </summary>
    public class WINAPI
    {
        /// <summary>
        /// Creation disposition for CreateFile: open only a device that already exists, never
        /// create one.
        /// </summary>
        public const uint OPEN_EXISTING = 3;
        public const uint GENERIC_READ = 0x80000000;
        public const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// Value CreateFile returns on failure; Open compares its handle against it.
        /// </summary>
        public const int INVALID_HANDLE_VALUE = -1;
        public const uint POWER_NAME = 1;
    }

    /// <summary>
    /// setting device open\close\write\read
    /// </summary>
    public class Device
    {
        private string DeviceName;
        /// <summary>
        /// Handle shared by IOControl, Write, Read, ReadByte and Close; only Open assigns it.
        /// </summary>
        private IntPtr m_Handle;
        public IntPtr Handle
        {
            get { return m_Handle; }
        }
        private uint DesiredAccess;
        private bool isOpen = false;

		[DllImport("kernel32.dll")]
		public static extern bool WriteFile(IntPtr h_comm, byte[] text, int length, ref int length2, IntPtr overlap);
		[DllImport("kernel32.dll")]
		public static extern bool ReadFile(IntPtr h_comm, byte[] text, int length, ref int length2, IntPtr overlap);
		[DllImport("kernel32.dll")]
        public static extern bool DeviceIoControl(IntPtr h_comm, int code, byte[] inBuf, int InBufSize, byte[] outBuf, int outBufSize, ref int BytesReturned, IntPtr overlap);
        [DllImport("kernel32.dll")]
		public static extern IntPtr CreateFile(string FileName, uint DesiredAccess, uint ShareMode, IntPtr SecurityAttributes, uint CreationDisposition, uint FlagsAndAttributes, IntPtr hTemplateFile);
		[DllImport("kernel32.dll")]
		public static extern bool CloseHandle(IntPtr h_comm);
        [DllImport("kernel32.dll")]
        private static extern uint SetDevicePower(string Device,uint flag,uint mode);

        /// <summary>
        /// constructory
        /// </summary>
        /// <param name="name">device name</param>
        public Device(string name)
        {
            DeviceName = name;
			// Both read and write access are always requested, so Open fails on a device that
			// cannot grant both.
			DesiredAccess = WINAPI.GENERIC_READ | WINAPI.GENERIC_WRITE;
        }

        /// <summary>
        /// device value of a filed query or modify
        /// </summary>
        /// <param name="code">
        /// control code
        /// </param>
        /// <param name="inbuf">
        /// source value buffer
        /// </param>
        /// <param name="insize">
        /// source buffer size
        /// </param>
        /// <param name="obuf">
        /// destination value buffer
        /// </param>
        /// <param name="osize">
        /// destination buffer size
        /// </param>
        /// <param name="rsize">
        /// returned data size
        /// </param>
        /// <returns>
        /// true:ok;false:error
        /// </returns>
        public bool IOControl(
            int code, byte[] inbuf, int insize, byte[] obuf, int osize, 
            ref int rsize)
        {
            // rsize is zeroed first and then receives the byte count DeviceIoControl puts in obuf;
            // with a null overlapped pointer the call returns only when the operation is done.
            rsize = 0;
            return DeviceIoControl(m_Handle, code, inbuf, insize, obuf, osize,
                ref rsize, IntPtr.Zero);
        }

        /// <summary>
        /// device open
        /// </summary>
        /// <returns>
        /// true:ok;false:error
        /// </returns>
        public bool Open()
        {
            // Share mode 0 asks for exclusive access, so a second open of the same device fails
            // while this handle is held; flags 0 means no overlapped I/O, so reads and writes
            // block.
            m_Handle = CreateFile(DeviceName, DesiredAccess, 0, IntPtr.Zero, 
				WINAPI.OPEN_EXISTING, 0, IntPtr.Zero);

            // Success is any handle other than -1; for example, a device name that does not exist
            // yields -1 and Open returns false.
            isOpen = (m_Handle != (IntPtr)WINAPI.INVALID_HANDLE_VALUE);
            return isOpen;
        }

        /// <summary>
        /// device close
        /// </summary>
        /// <returns>
        /// true:ok;false:error
        /// </returns>
        public bool Close()
        {
            // isOpen is cleared even if CloseHandle fails, and m_Handle keeps its old value, so
            // Open must run again before further I/O.
            isOpen = false;
            return CloseHandle(m_Handle);
        }
		
        /// <summary>
        /// function write data to device
        /// </summary>
        /// <param name="buf">
        /// write data buffer
        /// </param>
        /// <param name="size">
        /// data size
        /// </param>
        /// <returns>
        /// true:ok;false:error
        /// </returns>
		public bool Write(byte[] buf, int size)
		{
			int osize = 0;
			// The written byte count is discarded; only the success flag is returned, so a short
			// write still reports true.
			return WriteFile(m_Handle, buf, size, ref osize, IntPtr.Zero);
		}

        /// <summary>
        /// function read data from device
        /// </summary>
        /// <param name="buf">read data buffer</param>
        /// <param name="size">buffer size</param>
        /// <returns>read data size</returns>
        public int Read(byte[] buf, int size)
        {
			int osize = 0;
			// ReadFile's success flag is ignored; the caller gets only the transferred count,
			// which stays 0 when the read fails.
			ReadFile(m_Handle, buf, size, ref osize, IntPtr.Zero);
			return osize;
		}

        /// <summary>
        /// function read a byte from device
        /// </summary>
        /// <returns>
        /// readed data / -1:error
        /// </returns>
        public int ReadByte()
        {
            byte[] buf = new byte[1];
            int osize = 0;
            // Returns the byte as 0 to 255 on success and -1 on failure; a successful read that
            // transfers nothing returns 0 from the untouched buffer.
            if (ReadFile(m_Handle, buf, 1, ref osize, IntPtr.Zero))
                return buf[0];

            return -1;
        }
	}

    /// <summary>
    /// POS device model name index table
    /// </summary>
    public class ModelTbl
    {
        public string oldname;
        public string newname;
        public ModelTbl(string o, string n)
        {
            oldname = o;
            newname = n;
        }

        /// <summary>
        /// Fixed lookup table; several old names share one short name, for example "PP7X_M3",
        /// "PP7_M3", "PO5Z_M3" and "TS3S_M3" all give "PP7C".
        /// </summary>
        private static ModelTbl[] m_modelTbl = new ModelTbl[]{
            new ModelTbl("PP7ACFN", "PP7A"),
            new ModelTbl("PP7X_M3", "PP7C"),
            new ModelTbl("PP7_M3", "PP7C"),
            new ModelTbl("EM4X_M3", "EM4A"),
            new ModelTbl("KM3X_M3", "KM3D"),
            new ModelTbl("POAX_M3", "POAA"),
            new ModelTbl("PO5Z_M3", "PP7C"),
            new ModelTbl("TS3S_M3", "PP7C"),
            new ModelTbl("PPCP_M3", "PPCC"),
        };
        public static string GetShortName(string name)
        {
            foreach (ModelTbl tbl in m_modelTbl)
            {
                // Culture-sensitive CompareTo, scanned in table order, so the first equal entry
                // wins; a null name throws here.
                if (name.CompareTo(tbl.oldname) == 0)
                {
                    return tbl.newname;
                }
            }
            // Names not in the table keep at most their first four characters: "ABCDEFG" gives
            // "ABCD", "AB" stays "AB".
            return name.Substring(0, name.Length >= 4 ? 4 : name.Length);
        }
    }

    public class BTADDR
    {
        /// <summary>
        /// Becomes true only after all six address bytes parse.
        /// </summary>
        private bool m_ok = false;
        public enum TYPE
        {
            BT,BLE,UNKNOWN
        };
        public TYPE type
        {
            get { return m_type; }
        }
        /// <summary>
        /// Overrides the type taken from the prefix, or sets one when the address was parsed
        /// without a prefix.
        /// </summary>
        public void SetType(TYPE type)
        {
            m_type = type;
        }

        public bool Valid
        {
            get { return m_ok; }
        }

        /// <summary>
        /// Bytes are kept in reverse text order: the first hex group lands at index 5.
        /// </summary>
        byte[] m_addr = new byte[6];
        TYPE m_type = TYPE.UNKNOWN;
        public BTADDR(string addr, bool check )
        {
            // A null address leaves the object with Valid false, type UNKNOWN and all bytes zero.
            if (addr == null) 
                return;

            int ofst = 0;
            string[] ss = addr.Split(':');
            if (check)
            {
                // The prefix must be exactly "BT" or "BLE"; anything else returns with Valid
                // false, and ofst skips the prefix field.
                if (ss[0] == "BT")
                    m_type = TYPE.BT;
                else if (ss[0] == "BLE")
                    m_type = TYPE.BLE;
                else
                    return;
                ofst += 1;
            }

            try
            {
                // Missing groups (index out of range) or text that is not one hex byte are caught,
                // leaving Valid false with any earlier bytes already stored; groups after the
                // sixth are ignored.
                for (int i = 0; i < 6; i++)
                {
                    // Example: "BLE:11:22:33:44:55:66" with check true gives m_addr[5]=0x11 down
                    // to m_addr[0]=0x66.
                    m_addr[5-i] = byte.Parse(ss[i+ofst], System.Globalization.NumberStyles.HexNumber);
                }
            }
            catch
            {
                return;
            }

            m_ok = true;
        }

        /// <summary>
        /// Reads from index 5 down, restoring text order as lowercase two-digit hex: the example
        /// above prints "11:22:33:44:55:66".
        /// </summary>
        public override string ToString()
        {
            string msg = "";
            for(int i=0; i<6; i++)
            {
                if (i != 0)
                    msg += ":";
                msg += m_addr[5-i].ToString("x2");
            }
            return msg;
        }
    }

    class BLEDevice
    {
        /// <summary>
        /// One constant names the library for every import and for the path LoadDll builds.
        /// </summary>
        const string m_name = "BLEDevice.dll";
        IntPtr m_lib = IntPtr.Zero;

        [DllImport(m_name)]
        static extern bool BeginBLE();
        [DllImport(m_name)]
        static extern void EndBLE();
        [DllImport(m_name)]
        static extern bool NextBLE(IntPtr lpBuffer);

        [DllImport("kernel32.dll")]
        static extern IntPtr LoadLibrary(string dllToLoad);
        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Loads the library by explicit relative path so the imported calls, which use the bare
        /// file name, can bind to the already loaded module.
        /// </summary>
        public bool LoadDll()
        {
            bool ok = false;
            if (OsClass.IsWIN8)
            {
                // IntPtr.Size is 8 in a 64-bit process, picking the x64 folder; otherwise the x86
                // folder.
                bool exe64 = (IntPtr.Size == 8);
                string path = @"..\x" + (exe64 ? @"64\" : @"86\") + m_name;
                m_lib = LoadLibrary(path);
                // Returns false when OsClass.IsWIN8 is false or LoadLibrary gives a null handle.
                ok = (m_lib != IntPtr.Zero);
            }
            return ok;
        }
        /// <summary>
        /// Appends each non-empty name to the caller's list until NextBLE returns false.
        /// </summary>
        public void GetDevices(System.Collections.Generic.List<string> devices)
        {
            bool next = false;
            try
            {
                if (BeginBLE())
                {
                    do
                    {
                        // 320 bytes hold 160 UTF-16 characters; PtrToStringUni reads up to the
                        // first null character.
                        IntPtr buffer = Marshal.AllocHGlobal(160 * 2);
                        next = NextBLE(buffer);
                        if (next)
                        {
                            string name = Marshal.PtrToStringUni(buffer);
                            if(name.Length > 0)
                                devices.Add(name);
                        }
                        Marshal.FreeHGlobal(buffer);
                    }
                    while (next);
                }
            }
            catch
            {
                // Any exception ends the scan quietly, keeping the names already added.
                return;
            }
            finally
            {
                // EndBLE runs on every exit, including when BeginBLE returned false.
                EndBLE();
            }
        }
        public void UnloadDll()
        {
            // Frees only a library that LoadDll actually loaded.
            if(m_lib != IntPtr.Zero)
                FreeLibrary(m_lib);
        }
    }
}
