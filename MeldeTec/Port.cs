/*
 * Public-field record giving a port's name, device ID and type, with no logic attached.
 */
using System;

namespace MeldeTec
{
    /// <summary>
    /// port information
    /// </summary>
    public class Port
    {
        #region properties
        public string Name;
        public string devID;
        public PortType Type;
        #endregion //properties

    }

}
