/*
 * A text box for entering an address as digits and dots. Keystrokes are filtered, and on
 * validation the text is parsed into the IP property. If parsing fails, an error box is shown and
 * focus is held in the box.
 */
using System;
using System.Net;
using System.Drawing;
using System.Windows.Forms;

namespace MeldeTec
{
	/// <summary>
	/// Summary description for IpInputBox.
	/// </summary>
	public class IpInputBox : TextBox
	{
		private IPAddress m_ip;

		public IPAddress IP
		{
			get
			{
				return m_ip;
			}
		}

		public IpInputBox(string ip)
		{
			try
			{
				m_ip = IPAddress.Parse(ip);
			}
			catch
			{
				// An unparsable or null start value falls back to a fixed default, so IP is set
				// from construction on.
				m_ip = IPAddress.Parse("192.168.0.2");
			}
			this.BorderStyle = BorderStyle.Fixed3D;
			this.Size = new Size(150,40);
			ShowIP();
		}

		private void ShowIP()
		{
			this.Text = m_ip.ToString();
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress (e);
			char key = e.KeyChar;
			// Keys are rejected by default; control keys (such as Backspace), '.' and digits are
			// then let through.
			e.Handled = true;
			if (Char.IsControl(key) || key == '.'  || Char.IsDigit(key))
			{
				e.Handled = false;
			}
		}
		
		protected override void OnValidating(System.ComponentModel.CancelEventArgs e)
		{
			base.OnValidating (e);
			try
			{
				// IP changes only on a successful parse; after a failure it keeps its previous
				// value.
				m_ip = IPAddress.Parse(this.Text);
			}
			catch
			{
				MessageBox.Show("Invalid IP Address","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
				e.Cancel = true;
			}
		}
	}
}
