/*
 * Plain data records describing a Windows printer (name, port, driver name) and a port (name,
 * type, address, device ID), with no behavior.
 */
using System;

namespace MeldeTec
{
    /// <summary>
    /// printer information
    /// </summary>
    public class WinPrinter
    {
        public string Name;
        public string Port;
        public string DrvName;
    };

    /// <summary>
    /// port information
    /// </summary>
    public class WinPort
    {
        public string Name;
        public PortType Type;
        public string ip;
        public string DeviceID;
    }
}
