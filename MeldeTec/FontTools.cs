/*
 * Calls GDI to read a font's TEXTMETRIC through a Graphics device context and uses it to tell
 * whether a font family is fixed-pitch; it also holds a helper that copies a font file into the
 * system Fonts folder.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;

namespace MeldeTec
{
	internal class FontTools
	{
		[DllImport("gdi32.dll")]
		private static extern int AddFontResource(string lpszFilename);
		[DllImport("gdi32.dll")]
		public static extern int RemoveFontResource(string lpFileName);
		[DllImport("Gdi32.dll",CharSet=CharSet.Auto)]
		private static extern IntPtr SelectObject(IntPtr hdc,IntPtr hgdiobj);
		[DllImport("Gdi32.dll",CharSet=CharSet.Auto)]
		private static extern bool GetTextMetrics(IntPtr hdc,out TEXTMETRIC lptm);
		[DllImport("Gdi32.dll",CharSet=CharSet.Auto)]
		private static extern bool DeleteObject(IntPtr hdc);

		private static string m_FontPath = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
		public static TEXTMETRIC GetTextMetrics(Graphics graphics,Font font)
		{
			// Selects the HFONT into the HDC, reads metrics and restores the previous object. The
			// finally deletes the HFONT made by ToHfont and releases the HDC, even when a call
			// throws.
			IntPtr hdc=graphics.GetHdc();
			TEXTMETRIC tm;
			IntPtr hfont=font.ToHfont();
			try
			{
				IntPtr old=SelectObject(hdc,hfont);
				GetTextMetrics(hdc,out tm);
				SelectObject(hdc,old);
			}
			finally
			{
				DeleteObject(hfont);
				graphics.ReleaseHdc(hdc);
			}
			return tm;
		}

		public static bool IsMonoSpaceFont(Graphics gr, string fn)
		{
			
			bool b = false;
			try
			{
			using (Font font = new Font(fn, 24))
			{
            TEXTMETRIC tm = FontTools.GetTextMetrics(gr, font);
			// In TEXTMETRIC the low bit of tmPitchAndFamily is set for variable-pitch fonts, so a
			// clear bit means monospace; any exception leaves b false.
			b = ((tm.tmPitchAndFamily & 0x1) == 0);
			}

			}
			catch {}

			return b;
		}

        public static void InitFont()
        {


        }

		private static void RegisterFont(FileInfo fi)
		{
			string name = fi.Name;

			// The copy is made only when the Fonts folder has no file of that name, and copy
			// failures are ignored.
			string destFullName = Path.Combine(m_FontPath,name);

			// copy file to system font path temporary
			if (!File.Exists(destFullName))
			{
				try
				{
					File.Copy(fi.FullName,destFullName);
				}
				catch {}
			}
		}
	}
}
