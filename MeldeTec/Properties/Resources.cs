/*
 * Exposes each model image and the logo as a property that builds a new 64 by 64 bitmap on every
 * read, so no two reads return the same object. Because each getter allocates, a caller owns the
 * bitmap it receives and disposes it when done, as PrintTestPage does with the logo in a using
 * block.
 */
using System.Drawing;

namespace MeldeTec.Properties
{
    /// <summary>
    /// The program's images. The artwork is not part of this source, so every image is a blank
    /// placeholder of the list's icon size.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The size matches the 64 by 64 ImageSize that Form1_Load sets on PrintImage.Images.
        /// </summary>
        private static Bitmap Blank()
        {
            return new Bitmap(64, 64);
        }

        /// <summary>
        /// Property names don't all match DeviceModel names (TS4 here, TS4A there), so they can't
        /// be found by the enum's name alone.
        /// </summary>
        internal static Bitmap unknow { get { return Blank(); } }
        internal static Bitmap share { get { return Blank(); } }
        internal static Bitmap netpnt { get { return Blank(); } }
        internal static Bitmap TS4 { get { return Blank(); } }
        internal static Bitmap PO4A { get { return Blank(); } }
        internal static Bitmap PO5A { get { return Blank(); } }
        internal static Bitmap EM4 { get { return Blank(); } }
        internal static Bitmap PO5C { get { return Blank(); } }
        internal static Bitmap PO6 { get { return Blank(); } }
        internal static Bitmap TS6 { get { return Blank(); } }
        internal static Bitmap TS3A { get { return Blank(); } }
        internal static Bitmap TS3C { get { return Blank(); } }
        internal static Bitmap PP7 { get { return Blank(); } }
        internal static Bitmap POA { get { return Blank(); } }
        internal static Bitmap KM3 { get { return Blank(); } }
        internal static Bitmap PP8 { get { return Blank(); } }
        internal static Bitmap PP9 { get { return Blank(); } }
        internal static Bitmap EM2 { get { return Blank(); } }
        internal static Bitmap EM3 { get { return Blank(); } }
        internal static Bitmap KP7 { get { return Blank(); } }
        internal static Bitmap PPC { get { return Blank(); } }
        internal static Bitmap PPD { get { return Blank(); } }
        internal static Bitmap LP23N { get { return Blank(); } }
        internal static Bitmap LP1 { get { return Blank(); } }
        internal static Bitmap os6x { get { return Blank(); } }
        internal static Bitmap br1x { get { return Blank(); } }
        /// <summary>
        /// The logo that PrintTestPage converts to a raster. A reported width of 64 dots is sent as
        /// 64 / 8 = 8 bytes per row.
        /// </summary>
        internal static Bitmap quanotra { get { return Blank(); } }
    }
}
