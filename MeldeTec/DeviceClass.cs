/*
 * Wraps a native printer-tools library through P/Invoke and builds two lists for callers:
 * DeviceInfo for virtual devices and Windows printers, and HardwareInfo for printer hardware.
 * LoadDll must run first. It loads the native library for the process bitness, works out the
 * driver folders, and calls Init and InitBth; UnloadDll undoes these in reverse. Refresh first
 * calls EnumQuanotraPrinter, which refills static caches of device ports, Windows printers and
 * printer ports and collects USB printer hardware. It then reads virtual-device records from the
 * registry, pairs them with hardware in CheckPrinter, and appends one entry per driver-matched
 * Windows printer. The static caches are shared by every instance and also feed the name-picking
 * and port-lookup helpers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace MeldeTec
{
    /// <summary>
    /// Each instance has its own DeviceInfo and HardwareInfo lists, but the port and printer
    /// caches, the library handle and the driver paths are static. A Refresh on any instance
    /// therefore replaces what the static helpers read for all of them.
    /// </summary>
    public class DeviceClass
    {
        /// <summary>
        /// These entry points resolve by file name against the native library that LoadDll loads
        /// from the x64 or x86 folder. Init and InitBth must have succeeded before the enumeration
        /// calls are used.
        /// </summary>
        [DllImport("vPrintTools.dll")]
        private static extern bool Init();

        [DllImport("vPrintTools.dll")]
        private static extern bool Deinit();

        /// <summary>
        /// Writes the reason as a UTF-16 string into a caller-owned buffer; ErrorReason supplies
        /// 520 bytes.
        /// </summary>
        [DllImport("vPrintTools.dll")]
        private static extern void GetErrorReason(IntPtr reason);

        [DllImport("vPrintTools.dll")]
        private static extern bool InitBth();

        [DllImport("vPrintTools.dll")]
        private static extern bool DeinitBth();

        /// <summary>
        /// The Bluetooth scan is public for callers outside this class and follows the same begin,
        /// next, end pattern as the enumerations below.
        /// </summary>
        [DllImport("vPrintTools.dll")]
        public static extern bool BthBeginScan();

        [DllImport("vPrintTools.dll")]
        public static extern bool BthNextScan(byte[] RemoteBtAddr, out bool ContinueLookup, IntPtr lpBuffer);

        [DllImport("vPrintTools.dll")]
        public static extern void BthEndScan();

        /// <summary>
        /// Every enumeration here runs Begin, then Next in a loop until it returns false, then End.
        /// Next writes one record into caller-owned buffers per call, so each string must be copied
        /// out before the next call overwrites it.
        /// </summary>
        [DllImport("vPrintTools.dll")]
        private static extern bool BeginEnumPrinter();

        /// <summary>
        /// EnumQuanotraPrinter reads the ID buffer as ANSI and the other three buffers as UTF-16.
        /// </summary>
        [DllImport("vPrintTools.dll")]
        private static extern bool NextEnumPrinter(IntPtr lpPath, IntPtr lpId, IntPtr lpLocationInfo, IntPtr lpParentId);

        [DllImport("vPrintTools.dll")]
        private static extern void EndEnumPrinter();

        [DllImport("vPrintTools.dll")]
        private static extern bool BeginEnumPort();

        [DllImport("vPrintTools.dll")]
        private static extern bool NextEnumPort(IntPtr lpDevID, IntPtr lpPortName);

        [DllImport("vPrintTools.dll")]
        private static extern void EndEnumPort();

        [DllImport("vPrintTools.dll")]
        public static extern bool RemovePrinter([MarshalAs(UnmanagedType.LPWStr)] string hwid, bool isLPT, bool isKBD);

        [DllImport("vPrintTools.dll")]
        public static extern bool RestartPrinter([MarshalAs(UnmanagedType.LPWStr)] string hwid, bool isLPT, bool isKBD);

        [DllImport("vPrintTools.dll")]
        public static extern bool GetPdoName([MarshalAs(UnmanagedType.LPWStr)] string devInstid, IntPtr lpBuffer);

        [DllImport("vPrintTools.dll")]
        public static extern bool UpdateDriver([MarshalAs(UnmanagedType.LPWStr)] string szINFName, [MarshalAs(UnmanagedType.LPWStr)] string szHardwordID, ref bool bRebootRequired);

        [DllImport("vPrintTools.dll")]
        private static extern bool InstallDevice([MarshalAs(UnmanagedType.LPWStr)] string inf, [MarshalAs(UnmanagedType.LPWStr)] string hwid, IntPtr lpBuffer);

        /// <summary>
        /// This native overload takes the driver folder path; the managed overload further down
        /// takes an environment buffer and calls this one with WinPntDrvPath.
        /// </summary>
        [DllImport("vPrintTools.dll")]
        public static extern bool InstallWinPntDrv([MarshalAs(UnmanagedType.LPWStr)] string path);

        [DllImport("vPrintTools.dll")]
        public static extern bool GetWinPntDrv(IntPtr lpEnvironment);

        [DllImport("vPrintTools.dll")]
        private static extern bool RemoveWinPntDrv();

        [DllImport("vPrintTools.dll")]
        public static extern bool AddNetPort([MarshalAs(UnmanagedType.LPWStr)] string portname, [MarshalAs(UnmanagedType.LPWStr)] string ip, UInt32 port, bool newPort);

        [DllImport("vPrintTools.dll")]
        public static extern bool AddWinPnt([MarshalAs(UnmanagedType.LPWStr)] string printerName, [MarshalAs(UnmanagedType.LPWStr)] string portName, IntPtr Result);

        [DllImport("vPrintTools.dll")]
        public static extern bool RemoveWinPnt([MarshalAs(UnmanagedType.LPWStr)] string printerName);

        [DllImport("vPrintTools.dll")]
        public static extern bool RemoveNetPort([MarshalAs(UnmanagedType.LPWStr)] string portName);

        [DllImport("vPrintTools.dll")]
        private static extern bool BeginEnumWinPnt();

        [DllImport("vPrintTools.dll")]
        private static extern bool NextEnumWinPnt(IntPtr lpName, IntPtr lpPort, IntPtr lpDrvName);

        [DllImport("vPrintTools.dll")]
        private static extern void EndEnumWinPnt();

        [DllImport("vPrintTools.dll")]
        private static extern bool BeginEnumPntPort();

        [DllImport("vPrintTools.dll")]
        private static extern bool NextEnumPntPort(IntPtr lpPort);

        [DllImport("vPrintTools.dll")]
        private static extern void EndEnumPntPort();

        [DllImport("vPrintTools.dll")]
        private static extern bool GetUsbPortID([MarshalAs(UnmanagedType.LPWStr)] string portName, IntPtr lpID);

        [DllImport("vPrintTools.dll")]
        public static extern bool SetPntJob([MarshalAs(UnmanagedType.LPWStr)] string printerName, bool on);

        [DllImport("vPrintTools.dll")]
        private static extern bool GetInstallPath(IntPtr path);

        [DllImport("vPrintTools.dll")]
        private static extern bool GetPortIP([MarshalAs(UnmanagedType.LPWStr)] string portName, IntPtr lpIP);

        /// <summary>
        /// Set by LoadDll to the "driver" folder under the x64 or x86 folder beside the entry
        /// assembly's parent directory. It stays null until LoadDll runs, and ModifyUseForm reads
        /// its template GPD files from here.
        /// </summary>
        private static string m_WinPntDrvPath;
        public static string WinPntDrvPath
        {
            get { return m_WinPntDrvPath; }
        }

        /// <summary>
        /// Holds only printers whose driver name is "Quanotra Printer".
        /// </summary>
        private static List<WinPrinter> m_winpnts = new List<WinPrinter>();
        /// <summary>
        /// Every Windows printer from the last EnumWinPrinter, whatever its driver. GetNewNetPort
        /// checks it to tell whether a TCPIP port is already used by some printer.
        /// </summary>
        private static List<WinPrinter> m_allwinpnts = new List<WinPrinter>();
        /// <summary>
        /// Printer ports of the COM, LPT, USB and TCPIP kinds from the last EnumWinPorts; only
        /// TCPIP entries get an IP, looked up through GetPortIP.
        /// </summary>
        private static List<WinPort> m_winports = new List<WinPort>();
        /// <summary>
        /// Device ports of the USB, COM and LPT kinds with their device IDs, which
        /// EnumQuanotraPrinter prefix-matches against.
        /// </summary>
        private static List<Port> m_ports = new List<Port>();
        /// <summary>
        /// Stays null unless Init and InitBth succeeded and BLEDevice.LoadDll returned true. With
        /// it null, GetBLEDevices returns an empty list.
        /// </summary>
        private static BLEDevice m_BLE = null;
        /// <summary>
        /// Returns the cached list itself, so the next EnumWinPorts clears and refills the very
        /// list a caller may still hold; WinPrinters behaves the same way.
        /// </summary>
        public static List<WinPort> WinPorts
        {
            get { return m_winports; }
        }

        public static List<WinPrinter> WinPrinters
        {
            get { return m_winpnts; }
        }

        /// <summary>
        /// Searches DeviceInfo as left by the last Refresh and returns on the first hit. With ip
        /// set, only network entries count: an entry with an IP matches on the IP's text, and one
        /// without matches when ip is "BLE:" or "BT:" plus the lowercased Bluetooth address. With
        /// ip null, only non-network entries count, and value is compared with PortName for printer
        /// modes or with SerialNo for VirtualDevice. WindowsPrinter needs a PrinterName and
        /// VirtualDevice needs none. For a Bluetooth match, any other mode returns true.
        /// </summary>
        public bool IsPntDrvInstall(DeviceMode mode, string ip, string value)
        {
            foreach (DeviceInfo dev in DeviceInfo)
            {
                if (ip != null)
                {
                    if (dev.IsNetPrinter)
                    {
                        if (dev.IP == null)
                        {
                            BTADDR addr = dev.BTAddr;
                            if (addr != null && addr.Valid)
                            {
                                // Only the BLE and BT address types produce a prefix; any other
                                // type leaves sproto null, and the entry can then never match.
                                string sproto = null;
                                if (addr.type == BTADDR.TYPE.BLE)
                                    sproto = "BLE:";
                                else if (addr.type == BTADDR.TYPE.BT)
                                    sproto = "BT:";
                                if (sproto != null && ip == sproto + dev.BTAddr.ToString().ToLower())
                                {
                                    if (mode == DeviceMode.WindowsPrinter)
                                    {
                                        if (dev.PrinterName != null)
                                            return true;
                                    }
                                    else if (mode == DeviceMode.VirtualDevice)
                                    {
                                        if (dev.PrinterName == null)
                                            return true;
                                    }
                                    else
                                        return true;
                                }
                            }
                        }
                        else
                        {
                            // Compares text forms, so ip must be written exactly as
                            // IPAddress.ToString writes it; extra whitespace or leading zeros in
                            // ip prevent a match.
                            if (dev.IP.ToString() == ip)
                            {
                                if (mode == DeviceMode.WindowsPrinter)
                                {
                                    if (dev.PrinterName != null)
                                        return true;
                                }
                                else if (mode == DeviceMode.VirtualDevice)
                                {
                                    if (dev.PrinterName == null)
                                        return true;
                                }
                                else if (mode == DeviceMode.AllPrinter)
                                    return true;
                            }
                        }
                    }
                }
                else
                {
                    // Network entries are skipped entirely when no ip is given, even if their
                    // PortName equals value.
                    if (!dev.IsNetPrinter)
                    {
                        if (mode == DeviceMode.WindowsPrinter)
                        {
                            if (dev.PrinterName != null && dev.PortName == value)
                                return true;
                        }
                        else if (mode == DeviceMode.VirtualDevice)
                        {
                            if (dev.PrinterName == null && dev.SerialNo == value)
                                return true;
                        }
                        else if (mode == DeviceMode.AllPrinter)
                        {
                            // AllPrinter here needs a PrinterName and a matching PortName, the
                            // same test as WindowsPrinter.
                            if (dev.PrinterName != null && dev.PortName == value)
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Cleared and rebuilt by Refresh. Virtual-device entries come first in registry order,
        /// followed by one entry per driver-matched Windows printer.
        /// </summary>
        public List<DeviceInfo> DeviceInfo = new List<DeviceInfo>();
        /// <summary>
        /// Holds USB printer hardware accepted by ParseDeviceID, followed by one synthetic entry
        /// per network virtual device that Refresh appends while reading the registry.
        /// </summary>
        public List<HardwareInfo> HardwareInfo = new List<HardwareInfo>();

        /// <summary>
        /// LoadDll combines this file name with the x64 or x86 folder chosen by process bitness.
        /// </summary>
        private const string m_name = "vPrintTools.dll";
        /// <summary>
        /// Native install path with "\3\" appended by LoadDll; ModifyUseForm appends the output
        /// file name straight onto it.
        /// </summary>
        private static string m_DrvInstallPath;
        public static bool GetDevicePdoName(string devInstId, out string pdoName)
        {
            bool ret;
            // 520 bytes hold 260 UTF-16 characters including the terminator; the same size is used
            // for most buffers in this class.
            IntPtr pname = Marshal.AllocHGlobal(520);
            ret = GetPdoName(devInstId, pname);
            // On failure the buffer is never read and the out value is an empty string rather than
            // null.
            pdoName = ret ? Marshal.PtrToStringUni(pname) : "";
            Marshal.FreeHGlobal(pname);
            return ret;
        }

        /// <summary>
        /// The 320-byte buffer holds 160 UTF-16 characters. Returns null when GetPortIP fails;
        /// EnumWinPorts calls this once for each TCPIP port it finds.
        /// </summary>
        public static string GetIP(string portName)
        {
            IntPtr lpIP = Marshal.AllocHGlobal(320);
            string ip = GetPortIP(portName, lpIP) ? Marshal.PtrToStringUni(lpIP) : null;
            Marshal.FreeHGlobal(lpIP);
            return ip;
        }

        /// <summary>
        /// Returns null when the native call fails, and LoadDll treats that null as a failed load.
        /// </summary>
        public static string GetDrvInstallPath()
        {
            string retPath = null;
            IntPtr tmpPath = Marshal.AllocHGlobal(520);
            if (GetInstallPath(tmpPath)){
                retPath = Marshal.PtrToStringUni(tmpPath);
            }
            Marshal.FreeHGlobal(tmpPath);
            return retPath;
        }

        /// <summary>
        /// Reads only the cached port list with no native call, so the answer is as fresh as the
        /// last EnumWinPorts; returns null when no cached port has that name.
        /// </summary>
        public static string PortIP(string portName)
        {
            WinPort p = m_winports.Find(x => x.Name == portName);
            if (p != null)
                return p.ip;
            return null;
        }

        /// <summary>
        /// Tries "TCPIP", then "TCPIP1" through "TCPIP9", against the cached ports and printers. An
        /// existing port no printer uses is returned with newPort false, so it can be reused. The
        /// first name with no port at all is returned with newPort true. Example: "TCPIP" exists
        /// and a printer uses it, "TCPIP1" does not exist, so the result is "TCPIP1" with newPort
        /// true. Returns null when all ten ports exist and are in use.
        /// </summary>
        public static string GetNewNetPort(out bool newPort)
        {
            newPort = false;
            for (int i = 0; i < 10; i++)
            {
                string name = "TCPIP";
                if (i > 0)
                    name += i.ToString();
                WinPort p = m_winports.Find(x => x.Name == name);
                if (p != null)
                {
                    // Checks printers of every driver, not only the filtered list, so a port held
                    // by any printer counts as taken.
                    if (m_allwinpnts.Find(x => x.Port == name) == null)
                        return name;
                    continue;
                }
                newPort = true;
                return name;
            }
            return null;
        }

        /// <summary>
        /// Tries "Quanotra Printer", then "Quanotra Printer #1" through "#9", checked against
        /// Quanotra-driver printers only; null when all ten names are taken.
        /// </summary>
        public static string GetNewPntName()
        {
            for (int i = 0; i < 10; i++)
            {
                string name = "Quanotra Printer";
                if (i > 0)
                    name = name + " #" + i.ToString();
                if (m_winpnts.Find(x => x.Name == name) == null)
                    return name;
            }
            return null;
        }

        /// <summary>
        /// InstallDevice writes the resulting device name into the buffer; on failure devicename is
        /// an empty string.
        /// </summary>
        public static bool Install(string inf, string hwid, out string devicename)
        {
            bool ret;
            IntPtr lpbuffer = Marshal.AllocHGlobal(520);
            ret = InstallDevice(inf, hwid, lpbuffer);
            devicename = ret ? Marshal.PtrToStringUni(lpbuffer) : "";
            Marshal.FreeHGlobal(lpbuffer);
            return ret;
        }

        /// <summary>
        /// Both lists are cleared before Begin, so a failed Begin leaves them empty rather than
        /// stale. A printer with the matching driver is added to both lists as one shared object,
        /// so changing it through one list shows in the other.
        /// </summary>
        private void EnumWinPrinter()
        {
            IntPtr lpPath = Marshal.AllocHGlobal(520);
            IntPtr lpPort = Marshal.AllocHGlobal(520);
            IntPtr lpDrvName = Marshal.AllocHGlobal(520);
            m_winpnts.Clear();
            m_allwinpnts.Clear();
            if (BeginEnumWinPnt())
            {
                while (NextEnumWinPnt(lpPath, lpPort, lpDrvName))
                {
                    WinPrinter p = new WinPrinter();
                    p.Name = Marshal.PtrToStringUni(lpPath);
                    p.Port = Marshal.PtrToStringUni(lpPort);
                    p.DrvName = Marshal.PtrToStringUni(lpDrvName);
                    m_allwinpnts.Add(p);
                    // An ordinal, case-sensitive comparison; a driver name that differs only in
                    // case is left out of m_winpnts.
                    if (p.DrvName == "Quanotra Printer")
                        m_winpnts.Add(p);
                }
            }
            EndEnumWinPnt();
            Marshal.FreeHGlobal(lpPath);
            Marshal.FreeHGlobal(lpPort);
            Marshal.FreeHGlobal(lpDrvName);
        }

        /// <summary>
        /// Affects only printers that use the Quanotra driver.
        /// </summary>
        private static void SetAllWinPnt(bool on)
        {
            foreach (var p in m_winpnts)
            {
                // The result of each call is ignored, so one failing printer does not stop the
                // rest from being switched.
                SetPntJob(p.Name, on);
            }
        }

        /// <summary>
        /// Installs the driver from WinPntDrvPath and asks for its environment only when that
        /// succeeds. LoadDll must have set WinPntDrvPath first.
        /// </summary>
        public static bool InstallWinPntDrv(IntPtr lpEnvironment)
        {
            bool ret = InstallWinPntDrv(WinPntDrvPath);
            if (ret)
                ret = GetWinPntDrv(lpEnvironment);
            return ret;
        }

        /// <summary>
        /// Rebuilds m_ports from the native port enumeration. A port's kind comes from a
        /// case-insensitive name prefix checked in the order USB, COM, LPT, so "usb001" counts as
        /// USB and "COM3" as COM. Ports of any other kind are dropped, and EnumQuanotraPrinter
        /// later prefix-matches the USB entries' device IDs.
        /// </summary>
        private void EnumPort()
        {
            IntPtr lpDevID = Marshal.AllocHGlobal(520);
            IntPtr lpPortName = Marshal.AllocHGlobal(520);
            Debug.ShowLog("-----------[EnumPorts]------------");
            m_ports.Clear();
            if (BeginEnumPort())
            {
                while (NextEnumPort(lpDevID, lpPortName))
                {
                    PortType ptype = PortType.OTHER;
                    string pname = Marshal.PtrToStringUni(lpPortName);
                    if (pname.ToUpper().StartsWith("USB"))
                        ptype = PortType.USB;
                    else if (pname.ToUpper().StartsWith("COM"))
                        ptype = PortType.COM;
                    else if (pname.ToUpper().StartsWith("LPT"))
                        ptype = PortType.LPT;
                    if (ptype != PortType.OTHER)
                    {
                        Port port = new Port();
                        port.Name = pname;
                        port.devID = Marshal.PtrToStringUni(lpDevID);
                        port.Type = ptype;
                        m_ports.Add(port);
                        Debug.ShowLog("Port:" + port.Name + " devID:[" + port.devID + "]");
                    }
                }
            }
            EndEnumPort();
            Debug.ShowLog("-------------------------------------");
            Marshal.FreeHGlobal(lpDevID);
            Marshal.FreeHGlobal(lpPortName);
        }

        /// <summary>
        /// Rebuilds m_winports from the printer-port enumeration. Names are checked
        /// case-insensitively for COM, LPT, USB and TCPIP prefixes, and names with none of these
        /// are dropped. DeviceID is always left empty here.
        /// </summary>
        private void EnumWinPorts()
        {
            Debug.ShowLog("-----------[EnumWinPorts]------------");
            IntPtr lpbuff = Marshal.AllocHGlobal(520);
            m_winports.Clear();
            if (BeginEnumPntPort())
            {
                while (NextEnumPntPort(lpbuff))
                {
                    WinPort p = new WinPort();
                    p.Name = Marshal.PtrToStringUni(lpbuff);
                    p.DeviceID = "";
                    string pname = p.Name;
                    PortType pt = PortType.OTHER;
                    if (pname.ToUpper().StartsWith("COM"))
                        pt = PortType.COM;
                    else if (pname.ToUpper().StartsWith("LPT"))
                        pt = PortType.LPT;
                    else if (pname.ToUpper().StartsWith("USB"))
                    {
                        pt = PortType.USB;
                    }
                    else if (pname.ToUpper().StartsWith("TCPIP"))
                    {
                        pt = PortType.TCPIP;
                        // Each TCPIP port costs a native call during enumeration; the result is
                        // cached in p.ip, which PortIP later reads.
                        p.ip = GetIP(pname);
                    }
                    if (pt != PortType.OTHER)
                    {
                        p.Type = pt;
                        m_winports.Add(p);
                    }
                }
            }
            EndEnumPntPort();
            Marshal.FreeHGlobal(lpbuff);
            Debug.ShowLog("-------------------------------------");
        }

        /// <summary>
        /// Fetches the native library's last error text into a fresh buffer on each read; LoadDll
        /// only reads it after Init fails.
        /// </summary>
        private static string ErrorReason
        {
            get
            {
                IntPtr lpReason = Marshal.AllocHGlobal(520);
                GetErrorReason(lpReason);
                string ret = Marshal.PtrToStringUni(lpReason);
                Marshal.FreeHGlobal(lpReason);
                return ret;
            }
        }

        /// <summary>
        /// Copies one of three template GPD files into the driver install folder as Quanotra.gpd,
        /// changing only the default paper size. LP23 uses the Label template with Option1.
        /// Otherwise a width of 576 uses the 576 template and any other width the 384 template,
        /// both with Option2. Example: a 576-dot model reads Quanotra576.gpd and writes
        /// "*DefaultOption: Option2". A missing template throws from File.OpenText; otherwise the
        /// result is always true.
        /// </summary>
        public static bool ModifyUseForm(ModelInfo model)
        {
            string infile = m_WinPntDrvPath + "\\Quanotra";
            // m_DrvInstallPath already ends with a backslash, so no separator is added before the
            // file name.
            string outfile = m_DrvInstallPath + "Quanotra.gpd";
            int opFormID = 2;
            if (model.Model == DeviceModel.LP23)
            {
                infile += "Label";
                opFormID = 1;
            }
            else if (model.PrintWidth == 576)
            {
                infile += "576";
            }
            else
            {
                infile += "384";
            }
            infile += ".gpd";
            using (StreamReader sr = File.OpenText(infile))
            {
                // A new StreamWriter on a path overwrites any existing file and writes UTF-8 by
                // default.
                using (StreamWriter w = new StreamWriter(outfile))
                {
                    string s;
                    // Status 0 searches for the first PaperSize feature line, status 1 rewrites
                    // the first DefaultOption line after it, and status 2 copies everything else
                    // unchanged. Only one line is ever replaced, and a file with no PaperSize
                    // feature is copied as is.
                    byte status = 0;
                    while ((s = sr.ReadLine()) != null)
                    {
                        switch (status)
                        {
                            case 0:
                                if (s.Contains("*Feature: PaperSize"))
                                    status++;
                                break;
                            case 1:
                                if (s.Contains("*DefaultOption:"))
                                {
                                    status++;
                                    s = "    *DefaultOption: Option" + opFormID.ToString();
                                }
                                break;
                        }
                        w.WriteLine(s);
                    }//while
                }//using sw
            }//using sr
            return true;
        }

        /// <summary>
        /// A nonzero handle means LoadDll loaded the native library, and UnloadDll uses this as its
        /// guard.
        /// </summary>
        private static IntPtr m_lib = IntPtr.Zero;

        /// <summary>
        /// Runs the steps in order: load the native library, set the driver folder, read the
        /// install path, Init, InitBth, then the BLE helper. Any of the first steps failing returns
        /// false. A failed BLE load is tolerated and only leaves m_BLE null.
        /// </summary>
        public static bool LoadDll()
        {
            bool ret;

            // IntPtr.Size is 8 only in a 64-bit process, which selects the x64 folders; otherwise
            // the x86 folders are used.
            bool is64bit = IntPtr.Size == 8;
            // Example: a 64-bit process loads "..\x64\vPrintTools.dll". The driver folder below is
            // built from the entry assembly's location instead, so the two paths have different
            // bases.
            m_lib = LoadLibrary(@"..\x" + (is64bit ? "64\\" : "86\\") + m_name);

            FileInfo info = new FileInfo(Assembly.GetEntryAssembly().Location);

            // Example: an entry assembly in <root>\bin gives <root>\x64\driver in a 64-bit
            // process.
            m_WinPntDrvPath = info.Directory.Parent.FullName + "\\x" + (is64bit ? "64" :"86") + "\\driver";
            
            ret = m_lib != IntPtr.Zero;
            if (ret)
            {
                // A null install path makes the load fail; otherwise "\3\" is appended so
                // ModifyUseForm can add the file name directly.
                m_DrvInstallPath = GetDrvInstallPath();
                if (m_DrvInstallPath == null)
                    ret = false;
                m_DrvInstallPath += "\\3\\";
            }

            if (ret)
            {
                // InitBth runs only after Init succeeds. Only an Init failure logs the native
                // error text; a failed InitBth just returns false.
                ret = Init();
                if (ret)
                {
                    ret = InitBth();
                    if (ret)
                    {
                        m_BLE = new BLEDevice();
                        if (!m_BLE.LoadDll())
                            m_BLE = null;
                    }
                }
                else
                    Debug.ShowLog("Init Failed! Error Reason: " + ErrorReason);
            }
            return ret;
        }
        
        /// <summary>
        /// Tears down in reverse order: the BLE helper, then Bluetooth, then the main library
        /// state, then the module itself. All of this runs whenever the handle is nonzero,
        /// whichever init steps succeeded.
        /// </summary>
        public static void UnloadDll()
        {
            if (m_lib != IntPtr.Zero)
            {
                if (m_BLE != null)
                    m_BLE.UnloadDll();
                DeinitBth();
                Deinit();
                FreeLibrary(m_lib);
            }
        }

        /// <summary>
        /// kernel32 LoadLibrary returns a zero handle on failure, which LoadDll checks.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Rebuilds DeviceInfo and HardwareInfo from scratch in three steps. USB hardware comes
        /// first, then virtual devices recorded under the ROOT enum keys, then installed
        /// Quanotra-driver printers.
        /// </summary>
        public void Refresh()
        {
            DeviceInfo.Clear();
            HardwareInfo.Clear();
            // OpenSubKey returns null for a missing key, and such keys are skipped in the loop
            // below.
            RegistryKey[] keys = new RegistryKey[3];
            string preString = "SYSTEM\\CurrentControlSet\\Enum\\ROOT\\";
            //HID键盘模式枚举有Port
            keys[0] = Registry.LocalMachine.OpenSubKey(preString + "PORTS");
            //HID蓝牙模式枚举有BT
            keys[1] = Registry.LocalMachine.OpenSubKey(preString + "BLUETOOTH");
            //USB枚举，BLE会生成PDO
            keys[2] = Registry.LocalMachine.OpenSubKey(preString + "USB");

            // Must run before the registry pass. It clears HardwareInfo and refills the caches,
            // and the registry pass then appends network hardware after the USB entries, while the
            // printer loop at the end reads m_winpnts and PortIP.
            EnumQuanotraPrinter();

            foreach (var key in keys)
            {
                if (key != null)
                {
                    foreach (string subkey in key.GetSubKeyNames())
                    {
                        RegistryKey sub1 = key.OpenSubKey(subkey);
                        if (sub1 != null)
                        {
                            string[] hwids = (string[])sub1.GetValue("HardwareID");
                            string name = (string)sub1.GetValue("FriendlyName");
                            if (hwids != null)
                            {
                                // Only the first hardware ID is checked, and just these four IDs
                                // turn a registry record into a device entry.
                                if (hwids[0] == @"UMDF\vPrinter" || hwids[0] == @"UMDF\vLpt"
                                    ||hwids[0] == @"UMDF\BLEScale" || hwids[0] == @"UMDF\BLEScanner")
                                {
                                    // Records without a "Device Parameters" subkey are skipped and
                                    // produce no entry.
                                    RegistryKey pkey = sub1.OpenSubKey("Device Parameters");
                                    if (pkey != null)
                                    {
                                        DeviceInfo dev = new DeviceInfo();
                                        dev.SerialNo = null;
                                        dev.Port = subkey;
                                        dev.Name = name;
                                        // Convert.ToUInt32 turns a missing value (null) into 0, so
                                        // a record without ClientMode counts as non-client.
                                        dev.ClientMode = (Convert.ToUInt32(pkey.GetValue("ClientMode")) != 0);
                                        if (!dev.ClientMode){
                                            // A missing DeviceIP makes Parse throw on null and a
                                            // malformed one throws a format error; both are
                                            // swallowed, leaving IP unset and the entry not marked
                                            // as network.
                                            try
                                            {
                                                dev.IP = System.Net.IPAddress.Parse((string)pkey.GetValue("DeviceIP"));
                                                dev.IsNetPrinter = true;
                                            }
                                            catch
                                            {}

                                            if (dev.IP == null){
                                                try{
                                                    // A record with both values uses BTAddr as classic
                                                    // Bluetooth. BLEAddr is read only when BTAddr is
                                                    // missing, and any exception from parsing the
                                                    // address is swallowed.
                                                    BTADDR.TYPE atype = BTADDR.TYPE.UNKNOWN;
                                                    string addrStr = (string)pkey.GetValue("BTAddr");
                                                    if (addrStr != null)
                                                        atype = BTADDR.TYPE.BT;
                                                    else{
                                                        addrStr = (string)pkey.GetValue("BLEAddr");
                                                        if (addrStr != null)
                                                            atype = BTADDR.TYPE.BLE;
                                                    }
                                                    if (atype != BTADDR.TYPE.UNKNOWN){
                                                        dev.BTAddr = new BTADDR(addrStr, false);
                                                        dev.BTAddr.SetType(atype);
                                                    }
                                                    else
                                                        dev.BTAddr = null;
                                                }catch{}

                                                // Without an IP, a valid Bluetooth address alone
                                                // makes the entry a network device.
                                                if (dev.BTAddr != null && dev.BTAddr.Valid){
                                                    dev.IsNetPrinter = true;
                                                }
                                            }
                                        }
                                        
                                        /*window model*/
                                        string strModel = (string)pkey.GetValue("Model");
                                        dev.PortName = (string)pkey.GetValue("PortName");
                                        // Client-mode entries skip the IP and Bluetooth step, so
                                        // they are never network devices, and they are marked
                                        // installed and online without any hardware match.
                                        if (dev.ClientMode){
                                            dev.SharePort = (string)pkey.GetValue("SharePort");
                                            dev.Install = true;
                                            dev.online = true;
                                            //client
                                        }
                                        else{
                                            dev.ServerMode = (Convert.ToUInt32(pkey.GetValue("ServerMode")) != 0);
                                            if (dev.ServerMode){
                                                dev.SharePort = (string)pkey.GetValue("SharePort");
                                            }
                                        }
                                        // Network devices get a synthetic hardware record with
                                        // Exist already true. CheckPrinter skips such records
                                        // because IsNetPrinter is set, and they carry no serial
                                        // number.
                                        if (dev.IsNetPrinter)
                                        {
                                            dev.Install = true;
                                            dev.online = true;
                                            HardwareInfo hwInfo = new HardwareInfo();
                                            hwInfo.Exist = true;
                                            hwInfo.IP = dev.IP;
                                            hwInfo.BTAddr = dev.BTAddr;
                                            hwInfo.IsNetPrinter = true;
                                            hwInfo.Model = strModel;
                                            HardwareInfo.Add(hwInfo);
                                        }
                                        else{
                                            // Only non-network devices take DeviceID as their
                                            // serial number, which the first pass of CheckPrinter
                                            // matches against USB hardware serials.
                                            dev.SerialNo = (string)pkey.GetValue("DeviceID");
                                        }
                                        /*virtual device info*/
                                        dev.LocationInfo = (string)pkey.GetValue("LocationInformation");

                                        if (strModel != null){
                                            dev.Model = PrintModel.GetDeviceModelByModelName(strModel);
                                        }
                                        else{
                                            dev.Model = DeviceModel.UNKNOW;
                                        }

                                        // Three cases. An entry with neither LocationInformation
                                        // nor a serial gets an empty serial, such as a client-mode
                                        // entry. An entry with no PortName gets an empty one and
                                        // keeps its Install value. Any other entry is marked
                                        // installed.
                                        if (dev.LocationInfo == null && dev.SerialNo == null){
                                            //add for client characteristics device
                                            dev.SerialNo = "";
                                        }
                                        else if (dev.PortName == null){
                                            //add for non quanotra printer virtual device
                                            dev.PortName = "";
                                        }
                                        else{
                                            dev.Install = true;
                                        }
                                        DeviceInfo.Add(dev);
                                        // Each registry key is closed after use; sub1 is closed
                                        // whether or not it produced an entry.
                                        pkey.Close();
                                    }
                                }
                            }
                            sub1.Close();
                        }
                    }
                    key.Close();
                }
            }
            //check printer
            CheckPrinter();
            foreach(var wpnt in m_winpnts)
            {
                // These printer entries are kept apart from the virtual-device entries, and
                // GetDeviceInfoByPortName skips them by their Mode.
                DeviceInfo dev = new DeviceInfo();
                dev.Mode = DeviceMode.WindowsPrinter;
                dev.Install = true;
                dev.PrinterName = wpnt.Name;
                dev.PortName = wpnt.Port;
                // TCPIP ports take their IP from the cached port list, none when it holds no IP for
                // the port. Other ports link to USB hardware through the port name
                // EnumQuanotraPrinter assigned.
                if (wpnt.Port.ToUpper().StartsWith("TCPIP"))
                {
                    dev.Model = DeviceModel.NETPNT;
                    // TryParse sets the out value to null when it fails, including when PortIP
                    // returns null.
                    System.Net.IPAddress.TryParse(PortIP(wpnt.Port), out dev.IP);
                    dev.IsNetPrinter = true;
                    dev.online = true;
                }
                else
                {
                    // Only USB hardware paired to a port in EnumQuanotraPrinter has a PortName set
                    // here. Example: printer port "USB001" finds the hardware record whose
                    // PortName is "USB001".
                    HardwareInfo find = HardwareInfo.Find(x => x.PortName == wpnt.Port);
                    if (find != null)
                    {
                        dev.Model = PrintModel.GetDeviceModelByModelName(find.Model);
                        dev.SerialNo = find.SerialNo;
                        dev.Version = find.Version;
                        dev.online = true;
                    }
                    else
                    {
                        dev.Model = DeviceModel.UNKNOW;
                        dev.online = false;
                    }
                }
                DeviceInfo.Add(dev);
            }
        }

        /// <summary>
        /// Returns the first entry with that PortName whose Mode is not WindowsPrinter, or null if
        /// there is none. Virtual devices given an empty PortName in Refresh match an empty query.
        /// </summary>
        public DeviceInfo GetDeviceInfoByPortName(string portname)
        {
            return DeviceInfo.Find(x => x.PortName == portname && x.Mode != DeviceMode.WindowsPrinter);
        }

        /// <summary>
        /// Tests whether devID is a prefix of item, character by character and case-sensitively.
        /// Example: "ABC" against "ABCD" is true, "ABX" against "ABCD" is false, and an empty devID
        /// is always true. The length check comes first so item[i] never runs past item's end.
        /// </summary>
        private bool isDevIDSame(string devID, string item)
        {
            int i = 0;
            if (devID.Length > item.Length)
                return false;
            foreach (var a in devID)
            {
                if (a != item[i++])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Refreshes the three static caches, rebuilds HardwareInfo from hardware that
        /// ParseDeviceID accepts, and then links each hardware record to a USB port and a printer.
        /// It is public and can run alone, but Refresh calls it too and then appends more entries
        /// to HardwareInfo.
        /// </summary>
        public void EnumQuanotraPrinter()
        {
            Debug.ShowLog("EnumQuanotraPrinter()+");
            EnumPort();
            EnumWinPrinter();
            EnumWinPorts();

            HardwareInfo.Clear();
            if (BeginEnumPrinter())
            {
                Debug.ShowLog("BeginEnumPrinter");
                IntPtr lpPath = Marshal.AllocHGlobal(520);
                // The ID buffer is only 260 bytes and is read as ANSI, so it holds up to 259
                // single-byte characters plus the terminator.
                IntPtr lpId = Marshal.AllocHGlobal(260);
                IntPtr lpParentId = Marshal.AllocHGlobal(520);
                IntPtr lpLocationInfo = Marshal.AllocHGlobal(520);
                while (NextEnumPrinter(lpPath, lpId, lpLocationInfo, lpParentId))
                {
                    HardwareInfo info = new HardwareInfo();
                    info.PathName = Marshal.PtrToStringUni(lpPath);
                    info.LocationInfo = Marshal.PtrToStringUni(lpLocationInfo);
                    info.DeviceID = Marshal.PtrToStringAnsi(lpId);
                    info.ParentID = Marshal.PtrToStringUni(lpParentId);

                    Debug.ShowLog("Found PathName:" + info.PathName);
                    // Hardware that ParseDeviceID rejects is logged as found but never added.
                    if (ParseDeviceID(info))
                    {
                        Debug.ShowLog("Add PathName:" + info.PathName);
                        Debug.ShowLog("ParentID:" + info.ParentID);
                        HardwareInfo.Add(info);
                    }
                }//while
                Debug.ShowLog("End NextEnumPrinter");
                EndEnumPrinter();
                Debug.ShowLog("EndEnumPrinter");

                // The buffers are allocated and freed only inside the success branch, so a failed
                // Begin allocates nothing.
                Marshal.FreeHGlobal(lpPath);
                Marshal.FreeHGlobal(lpParentId);
                Marshal.FreeHGlobal(lpId);
                Marshal.FreeHGlobal(lpLocationInfo);
            }
            foreach (var info in HardwareInfo)
            {
                // Example: HwModel "ABC" and ParentID "X" give "USBPRINT\QUANOTRAABC\X", and the
                // first USB port whose device ID begins with it is taken. With no such port,
                // PortName stays null. PrinterName stays null when no Quanotra-driver printer uses
                // the port.
                string id = @"USBPRINT\QUANOTRA" + info.HwModel + @"\" + info.ParentID;
                string portName = null;
                foreach (var p in m_ports)
                {
                    // Both sides are upper-cased, so the prefix test is effectively
                    // case-insensitive, and the first matching USB port wins.
                    if (p.Type == PortType.USB && isDevIDSame(id.ToUpper(), p.devID.ToUpper()))
                    {
                        portName = p.Name;
                        break;
                    }
                }
                if (portName != null)
                {
                    info.PortName = portName;

                    // Searches only driver-matched printers; if several share the port, the first
                    // in enumeration order names the hardware.
                    WinPrinter find = m_winpnts.Find(x => x.Port == info.PortName);
                    if (find != null)
                    {
                        info.PrinterName = find.Name;
                    }
                    Debug.ShowLog(info.PortName + "[" + info.PrinterName + "]");
                }
            }
            Debug.ShowLog("EnumQuanotraPrinter()-");
        }

        /// <summary>
        /// Parses a semicolon-separated KEY:value device ID in the IEEE 1284 style. Keys are
        /// case-sensitive and a repeated key overwrites the earlier value. A value is cut at its
        /// first colon. The empty piece after a trailing ";" matches no key. Only hardware
        /// reporting both MFG QUANOTRA and CLS PRINTER is accepted.
        /// </summary>
        private bool ParseDeviceID(HardwareInfo info)
        {
            bool isQuanotraPrinter = false;
            bool isPrinterClass = false;
            // Example: with the required MFG entry, "CLS:PRINTER;MDL:X1;SER:7;VER:2" is accepted
            // and sets Model and HwModel to "X1", SerialNo to "7" and Version to "2".
            string[] list = info.DeviceID.Split(new char[] { ';' });
            foreach (var s in list)
            {
                string[] temp = s.Split(new char[] { ':' });
                if (temp[0] == "SER")
                    info.SerialNo = temp[1];
                else if (temp[0] == "MFG")
                {
                    // CompareTo is a culture-sensitive comparison that also respects case, so
                    // "quanotra" does not count as a match.
                    if (temp[1].CompareTo("QUANOTRA") == 0)
                        isQuanotraPrinter = true;
                }
                else if (temp[0] == "CLS")
                {
                    if (temp[1].CompareTo("PRINTER") == 0)
                        isPrinterClass = true;
                }
                else if (temp[0] == "MDL")
                {
                    // Model later maps to a DeviceModel, and HwModel is used to build the USB
                    // print ID in EnumQuanotraPrinter.
                    info.Model = temp[1];
                    info.HwModel = temp[1];
                }
                else if (temp[0] == "CMD")
                    info.Command = temp[1];
                else if (temp[0] == "VER")
                    info.Version = temp[1];
            }
            return isPrinterClass && isQuanotraPrinter;
        }

        /// <summary>
        /// Marks hardware as present and fills in device details in two passes. The first pass
        /// pairs non-network hardware with non-network, non-client devices that have no
        /// LocationInfo, by exact serial, and also sets the device's model. The second pass takes
        /// the hardware still unpaired and pairs it by equal LocationInfo, but only when the
        /// device's registry model already agrees. A device's online state is not checked, so one
        /// device can be paired with more than one hardware record.
        /// </summary>
        private void CheckPrinter()
        {
            foreach (HardwareInfo info in HardwareInfo)
            {
                if (!info.IsNetPrinter)
                {
                    foreach (var dev in DeviceInfo)
                    {
                        if (!dev.IsNetPrinter && !dev.ClientMode && dev.LocationInfo == null)
                        {
                            string s1 = info.SerialNo;
                            string s2 = dev.SerialNo;

                            // Both the length check and a culture-sensitive CompareTo of zero are
                            // required. Example: serials "A1" and "A1" match, while "A1" and "A10"
                            // fail on length.
                            if (s1.Length == s2.Length && s1.CompareTo(s2) == 0)
                            {
                                info.Exist = true;
                                dev.Model = PrintModel.GetDeviceModelByModelName(info.Model);
                                dev.Version = info.Version;
                                dev.online = true;
                                break;
                            }
                        }
                    }
                }
            }
            foreach (HardwareInfo info in HardwareInfo)
            {
                if (!info.IsNetPrinter && !info.Exist)
                {
                    foreach (var dev in DeviceInfo)
                    {
                        if (!dev.IsNetPrinter && !dev.ClientMode)
                        {
                            if (info.LocationInfo != null &&
                                dev.LocationInfo == info.LocationInfo)
                            {
                                // This pass does not overwrite the device's model; it requires the
                                // registry model and the hardware's model name to map to the same
                                // DeviceModel.
                                if (dev.Model == PrintModel.GetDeviceModelByModelName(info.Model))
                                {
                                    info.Exist = true;
                                    dev.Version = info.Version;
                                    dev.online = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list on each call; it stays empty when the BLE helper failed to load, and
        /// otherwise BLEDevice.GetDevices fills it.
        /// </summary>
        public static List<string> GetBLEDevices()
        {
            List<string> list = new List<string>();
            if (m_BLE != null){
                m_BLE.GetDevices(list);
            }
            return list;
        }
    }
}
