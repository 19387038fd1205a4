/*
 * Prints a one-page test sheet through the Windows print system to the printer named in a
 * DeviceInfo. Print sets up a PrintDocument with zero margins and runs it. Its PrintPage handler
 * draws, top to bottom, a heading, a logo, printer details, the driver values from UI and the
 * reported paper sizes. DrawString keeps the vertical position in m_y, so each line lands under
 * the last, and failures from Print are kept in Error.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using MeldeTec.Properties;

namespace MeldeTec
{
    public class WindowsPrinter
    {
        public string Error
        {
            get
            {
                return m_error;
            }
        }

        /// <summary>
        /// m_gr, m_y and m_width are set in PrintPage and hold meaningful values only while that
        /// handler runs.
        /// </summary>
        private Graphics m_gr;
        private DeviceInfo m_info;
        private string m_error;
        private float  m_y;
        private int    m_width;

        /// <summary>
        /// These are shared by every instance and never disposed; their sizes are in pixels to
        /// match the PageUnit set in PrintPage.
        /// </summary>
        private static Font m_Font24 = new Font("Arial", 24, FontStyle.Regular, GraphicsUnit.Pixel);
        private static Font m_Font32 = new Font("Arial", 32, FontStyle.Regular, GraphicsUnit.Pixel);
        private static Brush m_brush = new SolidBrush(Color.Black);

        public WindowsPrinter(DeviceInfo info)
        {
            m_info = info;
        }

        /// <summary>
        /// PD.Print raises PrintPage before it returns. An exception from setting the printer, from
        /// spooling or from the handler is stored in Error and makes Print return false.
        /// </summary>
        public bool Print()
        {
            // printDoc init
            bool ret = true;
            PrintDocument PD = new PrintDocument();
            PrinterSettings PS = new PrinterSettings();

            try
            {
                PS.PrinterName = m_info.PrinterName;
                PD.PrinterSettings = PS;

                PD.DefaultPageSettings.Margins.Bottom = 0;
                PD.DefaultPageSettings.Margins.Top = 0;
                PD.DefaultPageSettings.Margins.Left = 0;
                PD.DefaultPageSettings.Margins.Right = 0;

                PD.PrinterSettings.DefaultPageSettings.Margins.Bottom = 0;
                PD.PrinterSettings.DefaultPageSettings.Margins.Top = 0;
                PD.PrinterSettings.DefaultPageSettings.Margins.Left = 0;
                PD.PrinterSettings.DefaultPageSettings.Margins.Right = 0;

                PD.DocumentName = "Quanotra printer test job";
                PD.PrintPage += new PrintPageEventHandler(PrintPage);
                PD.Print();
            }
            catch(Exception ex)
            {
                m_error = ex.Message;
                ret = false;
            }

            PD.Dispose();
            return ret;
        }

        private enum TextAlignment
        {
            Left,
            Center,
        }

        /// <summary>
        /// Center places text at (m_width - text width) / 2, so 200 pixels of text on a 576-pixel
        /// page start at 188. m_y advances one font height per call whatever the text holds, so a
        /// string ending in \r\n still moves the cursor only one line.
        /// </summary>
        private void DrawString(string s, Font font, TextAlignment align = TextAlignment.Left)
        {
            int left = 0;

            switch (align)
            {
                case TextAlignment.Center:
                    left = (int)((m_width - m_gr.MeasureString(s, font).Width)/2);
                    break;
            }

            m_gr.DrawString(s, font, m_brush, left ,m_y);
            m_y += font.GetHeight();
        }

        /// <summary>
        /// PaperSize dimensions are in hundredths of an inch, and multiplying by 0.254 gives
        /// millimetres: 315 becomes 80.01 and prints as 80.
        /// </summary>
        private string toMM(int size)
        {
            return Math.Round(size * 254f / 1000).ToString();
        }

        private void PrintPage(object sender, PrintPageEventArgs ev)
        {
            m_gr = ev.Graphics;

            m_gr.SmoothingMode = SmoothingMode.HighQuality;
            m_gr.CompositingQuality = CompositingQuality.HighQuality;
            m_gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // Pixel units make the clip width equal the printable dots, which centering uses and
            // the PntTest_Width line reports.
            m_gr.PageUnit = GraphicsUnit.Pixel;
            m_gr.InterpolationMode = InterpolationMode.High;

            m_width  = (int)m_gr.VisibleClipBounds.Width;

            Bitmap bm = Resources.quanotra;
            int logoWidth = bm.Width;
            int logoHeight = bm.Height;

            m_y = 0;

            DrawString("====== " + UI.PntTest_Start + " ======\r\n", m_Font24, TextAlignment.Center);
            m_y += 5;
            m_gr.DrawImage(bm, new Rectangle((m_width - logoWidth)/2, (int)m_y, logoWidth, logoHeight), new Rectangle(0, 0, logoWidth, logoHeight), GraphicsUnit.Pixel);
            bm.Dispose();
            // The next line starts at twice the logo height plus 12, measured from the top of the
            // page rather than from the logo's bottom; a 100-pixel logo puts it at 212.
            m_y = logoHeight*2 + 12;
            DrawString(UI.WpntTest_Title, m_Font32, TextAlignment.Center);
            DrawString(UI.WpntTest_Date + DateTime.Now.ToString(), m_Font24, TextAlignment.Left);
            DrawString(UI.WpntTest_Name + m_info.PrinterName, m_Font24, TextAlignment.Left);
            DrawString( UI.PntTest_Port + m_info.PortName, m_Font24, TextAlignment.Left);
            if (m_info.IsNetPrinter)
                DrawString(UI.PntTest_NetPrinter + m_info.IP?.ToString()+"\r\n", m_Font24, TextAlignment.Left);

            PaperSize p = ev.PageSettings.PaperSize;
            int horiz = ev.PageSettings.PrinterResolution.X;
            int vert = ev.PageSettings.PrinterResolution.Y;
            DrawString(UI.WpntTest_DPI + " (" + horiz.ToString() + "x" + vert.ToString() + ") DPI", m_Font24, TextAlignment.Left);
            DrawString(UI.WpntTest_PageSize + " (" + toMM(p.Width) + " mm x " + toMM(p.Height) + " mm)", m_Font24, TextAlignment.Left);

            DrawString( UI.PntTest_Width + m_width + UI.PntTest_Dot + "\r\n", m_Font24, TextAlignment.Left);

            DrawString(UI.WPntTest_DrvVersion + UI.WinPntDrvVersion + "\r\n", m_Font24, TextAlignment.Left);
            DrawString(UI.WPntTest_DrvDate + UI.WinPntDrvDate + "\r\n", m_Font24, TextAlignment.Left);

            DrawString(UI.WPntTest_Papers + "\r\n", m_Font24, TextAlignment.Center);
            foreach (PaperSize size in ev.PageSettings.PrinterSettings.PaperSizes)
                DrawString(size.PaperName + "\r\n", m_Font24, TextAlignment.Left);

            DrawString(UI.PntTest_End, m_Font24, TextAlignment.Center);

            ev.HasMorePages = false;
        }
    }
}
