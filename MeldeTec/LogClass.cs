/*
 * Base for classes that append log text to a shared TextBox, with each write marshalled to the
 * control's thread. While no TextBox is set, messages are dropped.
 */
using System.Windows.Forms;

namespace MeldeTec
{
	/// <summary>
	/// Summary description for LogClass.
	/// </summary>
	public class LogClass
	{
		protected TextBox m_tbLog = null;

		public void SetTextBox(TextBox tb)
		{
			m_tbLog = tb;
		}

		public void Clear()
		{
		}

		delegate void TextBoxCallBack(string msg);

		public void ShowLog(string msg)
		{
			if (m_tbLog != null)
			{
				if (m_tbLog.InvokeRequired)
				{
					TextBoxCallBack txb = new TextBoxCallBack(ShowLog);
					// Re-enters ShowLog on the control's thread, where InvokeRequired is false,
					// and blocks until the text is appended.
					m_tbLog.Invoke(txb,new object[] {msg});
				}
				else
				{
					try
					{
						m_tbLog.AppendText(msg);
						m_tbLog.ScrollToCaret();
					}
					catch {}
				}
			}
		}
	}
}
