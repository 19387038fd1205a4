/*
 * Holds a fixed table of known device entries, looks entries up by enum value, by name or by
 * display name, and builds a shared image list with a normal and a half-transparent icon for each
 * entry. PrintModel owns the static table. PrintImage.Init walks PrintModel.Items and passes each
 * entry's model and image to Add, which stores two keyed images. Name and display-name lookups
 * skip entries whose CanSelect is false and return null when nothing matches, while lookups by
 * enum value fall back to the first entry. Init has to run before Images is used for key lookups.
 */
using System;
using System.Windows.Forms;
using MeldeTec.Properties;
using System.Drawing;
using System.Drawing.Imaging;

namespace MeldeTec
{
    public static class PrintModel
    {
        /// <summary>
        /// Returns the backing array itself, so a caller that writes into it changes what every
        /// lookup below sees.
        /// </summary>
        public static ModelInfo[] Items
        {
            get { return m_Items; }
        }

        /// <summary>
        /// Order matters: lookups return the first match, and the fallback in GetPrinterInfo and
        /// GetDisplayName is index 0, the UNKNOW entry. Each DeviceModel value and display name
        /// appears once in the table, so the first match is the only match. The first four entries
        /// pass false where the rest pass true, and the UNCONNECT entry has no image, so
        /// PrintImage.Add skips it.
        /// </summary>
        private static ModelInfo[] m_Items = {
                                      new ModelInfo(false, DeviceModel.UNKNOW,     devType.Printer , devClass.PORTS, "Unknow",        "Unknow Printer",        0,   Resources.unknow),
                                      new ModelInfo(false, DeviceModel.UNCONNECT,  devType.Printer , devClass.PORTS, "UnConnect",     "Not Connect",           0,   null), 
                                      new ModelInfo(false, DeviceModel.SHARE,      devType.Printer , devClass.PORTS, "SharePrinter",  "Share Printer",         0,   Resources.share),
                                      new ModelInfo(false, DeviceModel.NETPNT,     devType.Printer , devClass.PORTS, "QuanotraPrinter",  "Quanotra Printer",         0,   Resources.netpnt),
                                      new ModelInfo(true,  DeviceModel.TS4A,       devType.Printer , devClass.PORTS, "TS4A",         "Quanotra TS4-A Printer",   384, Resources.TS4),
                                      new ModelInfo(true,  DeviceModel.PO4A,       devType.Printer , devClass.PORTS, "PO4A",         "Quanotra PO4-A Printer",   384, Resources.PO4A),
                                      new ModelInfo(true,  DeviceModel.PO5A,       devType.Printer , devClass.PORTS, "PO5A",         "Quanotra PO5-A Printer",   384, Resources.PO5A),
                                      new ModelInfo(true,  DeviceModel.EM4A,       devType.Printer , devClass.PORTS, "EM4A",         "Quanotra EM4-A Printer",   384, Resources.EM4),
                                      new ModelInfo(true,  DeviceModel.PO5C,       devType.Printer , devClass.PORTS, "PO5C",         "Quanotra PO5-C Printer",   576, Resources.PO5C),
                                      new ModelInfo(true,  DeviceModel.PO6C,       devType.Printer , devClass.PORTS, "PO6C",         "Quanotra PO6-C Printer",   576, Resources.PO6),
                                      new ModelInfo(true,  DeviceModel.TS6C,       devType.Printer , devClass.PORTS, "TS6C",         "Quanotra TS6-C Printer",   576, Resources.TS6),
                                      new ModelInfo(true,  DeviceModel.TS7C,       devType.Printer , devClass.PORTS, "TS7C",         "Quanotra TS7-C Printer",   576, Resources.TS6),
                                      new ModelInfo(true,  DeviceModel.PO6A,       devType.Printer , devClass.PORTS, "PO6A",         "Quanotra PO6-A Printer",   384, Resources.PO6),
                                      new ModelInfo(true,  DeviceModel.TS6A,       devType.Printer , devClass.PORTS, "TS6A",         "Quanotra TS6-A Printer",   384, Resources.TS6),
                                      new ModelInfo(true,  DeviceModel.TS3A,       devType.Printer , devClass.PORTS, "TS3A",         "Quanotra TS3-A Printer",   384, Resources.TS3A),
                                      new ModelInfo(true,  DeviceModel.TS3C,       devType.Printer , devClass.PORTS, "TS3C",         "Quanotra TS3-C Printer",   576, Resources.TS3C),
                                      new ModelInfo(true,  DeviceModel.PP7C,       devType.Printer , devClass.PORTS, "PP7C",         "Quanotra PP7-C Printer",   576, Resources.PP7),
                                      new ModelInfo(true,  DeviceModel.PP7A,       devType.Printer , devClass.PORTS, "PP7A",         "Quanotra PP7-A Printer",   384, Resources.PP7),
                                      new ModelInfo(true,  DeviceModel.POAA,       devType.Printer , devClass.PORTS, "POAA",         "Quanotra POA-A Printer",   384, Resources.POA),
                                      new ModelInfo(true,  DeviceModel.POAC,       devType.Printer , devClass.PORTS, "POAC",         "Quanotra POA-C Printer",   576, Resources.POA),
                                      new ModelInfo(true,  DeviceModel.KM3D,       devType.Printer , devClass.PORTS, "KM3D",         "Quanotra KM3-D Printer",   640, Resources.KM3),
                                      new ModelInfo(true,  DeviceModel.PP8A,       devType.Printer , devClass.PORTS, "PP8A",         "Quanotra PP8-A Printer",   384, Resources.PP8),
                                      new ModelInfo(true,  DeviceModel.PP9A,       devType.Printer , devClass.PORTS, "PP9A",         "Quanotra PP9-A Printer",   384, Resources.PP9),
                                      new ModelInfo(true,  DeviceModel.PP9C,       devType.Printer , devClass.PORTS, "PP9C",         "Quanotra PP9-C Printer",   576, Resources.PP9),
                                      new ModelInfo(true,  DeviceModel.EM2A,       devType.Printer , devClass.PORTS, "EM2A",         "Quanotra EM2-A Printer",   384, Resources.EM2),
                                      new ModelInfo(true,  DeviceModel.EM3C,       devType.Printer , devClass.PORTS, "EM3C",         "Quanotra EM3-C Printer",   576, Resources.EM3),
                                      new ModelInfo(true,  DeviceModel.KP7C,       devType.Printer , devClass.PORTS, "KP7C",         "Quanotra KP7-C Printer",   576, Resources.KP7),
                                      new ModelInfo(true,  DeviceModel.KP7A,       devType.Printer , devClass.PORTS, "KP7A",         "Quanotra KP7-A Printer",   384, Resources.KP7),
                                      new ModelInfo(true,  DeviceModel.PPCC,       devType.Printer , devClass.PORTS, "PPCC",         "Quanotra PPC-C Printer",   576, Resources.PPC),
                                      new ModelInfo(true,  DeviceModel.PPCA,       devType.Printer , devClass.PORTS, "PPCA",         "Quanotra PPC-A Printer",   384, Resources.PPC),
                                      new ModelInfo(true,  DeviceModel.PPDA,       devType.Printer , devClass.PORTS, "PPDA",         "Quanotra PPD-A Printer",   384, Resources.PPD),
                                      new ModelInfo(true,  DeviceModel.LP23,       devType.Printer , devClass.PORTS, "LP23",         "Quanotra LP23N Printer",   576, Resources.LP23N),
                                      new ModelInfo(true,  DeviceModel.LP1A,       devType.Printer , devClass.PORTS, "LP1A",         "Quanotra LP1-A Printer",   448, Resources.LP1),
                                      new ModelInfo(true,  DeviceModel.LP1C,       devType.Printer , devClass.PORTS, "LP1C",         "Quanotra LP1-C Printer",   576, Resources.LP1),

                                      new ModelInfo(true, DeviceModel.OS6X,        devType.EScale,  devClass.PORTS, "OS6X",          "Quanotra OS6X BLE E-Scale",0, Resources.os6x),

                                      new ModelInfo(true,  DeviceModel.BR1X, devType.Scanner, devClass.BLUETOOTH, "BR1X", "Quanotra BR1X BLE Scanner", 0, Resources.br1x),
                                  };

        /// <summary>
        /// Normalizes the name through ModelTbl.GetShortName, then scans in table order for a
        /// selectable entry whose Name compares equal under the current culture. For example, the
        /// TS4A entry matches only if the normalized input compares equal to "TS4A". No match
        /// yields DeviceModel.UNKNOW rather than null.
        /// </summary>
        public static DeviceModel GetDeviceModelByModelName(string Model)
        {
            // The parameter is reassigned, so the comparison below uses the normalized form and
            // not the caller's string.
            Model = ModelTbl.GetShortName(Model);

            foreach (var model in m_Items)
            {
                if (model.CanSelect && model.Name.CompareTo(Model) == 0)
                {
                    return model.Model;
                }
            }
            return DeviceModel.UNKNOW;
        }

        /// <summary>
        /// Runs the same search as GetDeviceModelByModelName but returns the whole entry, and null
        /// when nothing matches, so callers must check for null.
        /// </summary>
        public static ModelInfo GetModelInfoByModelName(string Model)
        {
            Model = ModelTbl.GetShortName(Model);

            foreach (var model in m_Items)
            {
                if (model.CanSelect && model.Name.CompareTo(Model) == 0)
                {
                    return model;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches on the enum value alone, without the CanSelect filter, so UNCONNECT, SHARE and
        /// the other non-selectable entries can be returned here.
        /// </summary>
        public static ModelInfo GetPrinterInfo(DeviceModel pmd)
        {
            foreach(var printer in m_Items)
            {
                if ( pmd == printer.Model)
                {
                    return printer;
                }
            }
            // A value absent from the table falls back to the UNKNOW entry, so this method does
            // not return null.
            return m_Items[0];
        }

        /// <summary>
        /// Uses the same scan and fallback as GetPrinterInfo but returns only the text, so an
        /// unlisted value yields "Unknow Printer".
        /// </summary>
        public static string GetDisplayName(DeviceModel pmd)
        {
            foreach (var printer in m_Items)
            {
                if (pmd == printer.Model)
                {
                    return printer.DisplayName;
                }
            }
            return m_Items[0].DisplayName;
        }

        /// <summary>
        /// Needs an exact culture-sensitive match on the display text among selectable entries, and
        /// returns null when there is none.
        /// </summary>
        public static ModelInfo GetModelByDisplayName(string name)
        {
            foreach (var item in m_Items)
            {
                if (item.CanSelect && item.DisplayName.CompareTo(name) == 0)
                {
                    return item;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Keeps a single shared ImageList keyed by DeviceModel name and filled from the PrintModel
    /// table.
    /// </summary>
    public class PrintImage
    { 
        public static ImageList Images
        {
            get { return m_imgs; }
        }

        /// <summary>
        /// Created once with the type's static state and never replaced, so every caller of Images
        /// shares the same list.
        /// </summary>
        private static ImageList m_imgs = new ImageList();

        /// <summary>
        /// Each table entry that carries an image adds two images; entries with a null image, such
        /// as UNCONNECT, add nothing.
        /// </summary>
        public static void Init()
        {
            foreach ( ModelInfo item in PrintModel.Items )
            {
                Add(item.Model, item.Image);
            }
        }

        /// <summary>
        /// Keys come from the enum name: DeviceModel.TS4A gives "TS4A" for the normal image and
        /// "TS4A_OL" for the faded one. Entries that share one resource, like TS6C and TS7C, still
        /// get separate keys.
        /// </summary>
        public static void Add(DeviceModel model, Image img)
        {
            if (img != null)
            {
                string modelName = model.ToString();
                m_imgs.Images.Add(modelName, img);
                m_imgs.Images.Add(modelName + "_OL", OfflineBmp(img));
            }
        }

        /// <summary>
        /// Redraws the image through a color matrix that keeps red, green and blue and multiplies
        /// alpha by 0.5. A fully opaque pixel with alpha 255 ends at about 127, and a transparent
        /// pixel stays transparent.
        /// </summary>
        private static Bitmap OfflineBmp(Image img)
        {
            float transparency = 0.50f;
            ColorMatrix colormatrix = new ColorMatrix(new float[][]
                                 {new float[]{1, 0, 0, 0, 0}, 
                                  new float[]{0, 1, 0, 0, 0}, 
                                  new float[]{0, 0, 1, 0, 0}, 
                                  new float[]{0, 0, 0, transparency, 0}, 
                                  new float[]{0, 0, 0, 0, 1}
                                  
                                 }
                                );

            ImageAttributes imgAttributes = new ImageAttributes();
            // ColorAdjustType.Bitmap applies the matrix to bitmap drawing, which is what DrawImage
            // below performs.
            imgAttributes.SetColorMatrix(colormatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
            
            // Has the same pixel size as the source; the caller takes ownership of the returned
            // bitmap.
            Bitmap result = new Bitmap(img.Width, img.Height);
            using (Graphics g = Graphics.FromImage(result))
            {
                // The source rectangle covers the whole image in pixels and matches the
                // destination, so nothing is scaled and only alpha changes.
                g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, imgAttributes);
            }
            // The attributes are disposed here because they are no longer needed once the pixels
            // are in result.
            imgAttributes.Dispose();

            return result;
        }
    }
}
