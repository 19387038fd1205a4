using System;
using System.Runtime.InteropServices;

namespace MeldeTec
{
    /// <summary>
    /// How a device is driven: through a Windows printer, as a virtual (COM port) device, both, or
    /// locally attached.
    /// </summary>
    public enum DeviceMode
    {
        WindowsPrinter,
        VirtualDevice,
        AllPrinter,
        LocalDevice,
    }

    /// <summary>
    /// One value per entry of PrintModel's catalogue; the names are also the image keys.
    /// </summary>
    public enum DeviceModel
    {
        UNKNOW,
        UNCONNECT,
        SHARE,
        NETPNT,
        TS4A,
        PO4A,
        PO5A,
        EM4A,
        PO5C,
        PO6C,
        TS6C,
        TS7C,
        PO6A,
        TS6A,
        TS3A,
        TS3C,
        PP7C,
        PP7A,
        POAA,
        POAC,
        KM3D,
        PP8A,
        PP9A,
        PP9C,
        EM2A,
        EM3C,
        KP7C,
        KP7A,
        PPCC,
        PPCA,
        PPDA,
        LP23,
        LP1A,
        LP1C,
        OS6X,
        BR1X,
    }

    public enum devType
    {
        Printer,
        EScale,
        Scanner,
    }

    public enum devClass
    {
        PORTS,
        BLUETOOTH,
        USB,
    }

    public enum PortType
    {
        OTHER,
        USB,
        COM,
        LPT,
        TCPIP,
    }

    /// <summary>
    /// The Win32 TEXTMETRIC structure, as GetTextMetrics fills it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct TEXTMETRIC
    {
        public int tmHeight;
        public int tmAscent;
        public int tmDescent;
        public int tmInternalLeading;
        public int tmExternalLeading;
        public int tmAveCharWidth;
        public int tmMaxCharWidth;
        public int tmWeight;
        public int tmOverhang;
        public int tmDigitizedAspectX;
        public int tmDigitizedAspectY;
        public char tmFirstChar;
        public char tmLastChar;
        public char tmDefaultChar;
        public char tmBreakChar;
        public byte tmItalic;
        public byte tmUnderlined;
        public byte tmStruckOut;
        public byte tmPitchAndFamily;
        public byte tmCharSet;
    }
}
