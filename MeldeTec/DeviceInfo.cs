/*
 * Defines plain data records for printer devices, hardware entries and code-page triples, plus a
 * background logger that writes to a WinForms TextBox. Debug.Init stores the box and starts a
 * background thread. ShowLog queues each message under a lock and signals an event. The thread
 * drains the queue and marshals each write onto the UI thread. After Deinit clears the box,
 * ShowLog drops messages.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
namespace MeldeTec
{
	public class DeviceInfo
	{
		public bool Install;
		public bool online;
		public String Name="";
		public String Port="";
		public String SerialNo="";
		public String SharePort="";
		public String LocationInfo="";
		public String Version="";
		public String PrinterName;
		public String PortName;
		public IPAddress IP;
		public BTADDR BTAddr;
		public bool IsNetPrinter;
		public DeviceMode Mode = DeviceMode.VirtualDevice;
		public String ModelName
		{
			get{ return PrintModel.GetDisplayName(Model); }
		}
		public bool IsLPT
		{
			get
			{
				// Only the first character of PortName is checked; a null PortName gives false.
				return PortName != null && PortName[0] == 'L';
			}
		}
		public bool ServerMode;
		public bool ClientMode;
		public DeviceModel Model;
	}

	public class HardwareInfo
	{
		public String PathName="";
		public String DeviceID="";
		public String ParentID="";
		public String LocationInfo="";
		public String SerialNo="";
		public String Model="";
		public String HwModel="";

		public String PortName;
		public bool Exist;
		public String PrinterName;
		public IPAddress IP;
		public BTADDR BTAddr;
		public String Command="";
		public String Version="";
		public bool IsNetPrinter;
	}

	public class CodePageClass
	{
		public int no;
		public int val;
		public string comment;
		public CodePageClass(int v1, int v2, string v3)
		{
			no = v1;
			val = v2;
			comment = v3;
		}
	}
	internal class Debug
	{
		private const int BUFFER_SIZE = 102400;
		private const int KILL_SIZE = 92160;
		private const int MAX_MSG_COUNT = 1000;

		private static Queue<String> m_msg = new Queue<String>();
		private static AutoResetEvent m_msgEvent = new AutoResetEvent(false);
		private static Thread m_thd = null;
		private static TextBox m_tbLog = null;
		private delegate void TextBoxCallBack(String msg);

		// *** Methods ***
		public static void Init(TextBox log)
		{
			// Save handle
			m_tbLog = log;

			// Start Debug thread
			m_thd = new Thread(MsgProc);
			m_thd.IsBackground = true;
			m_thd.Start();
		}

		public static void Deinit()
		{
			// Stop thread
			if (m_thd != null)
			{
				// Join waits at most one second after the abort request.
				m_thd.Abort();
				m_thd.Join(1000);
			}

			// Clear handle
			m_tbLog = null;
		}

		public static void ShowLog(String s)
		{
			if (m_tbLog == null) return;

			// Put message
			lock (m_msg)
			{
				// Dropping the oldest entry before enqueueing keeps at most 1001 messages: at 1001
				// queued, one is removed and one added.
				if (m_msg.Count > MAX_MSG_COUNT)
					m_msg.Dequeue();
				m_msg.Enqueue(s);
			}
			// Several Set calls before the thread wakes collapse into one signal, which is enough
			// because the inner loop drains the whole queue.
			m_msgEvent.Set();
		}

		private static void MsgProc()
		{
			// Main loop
			while (true)
			{
				// Wait event
				m_msgEvent.WaitOne();

				// Show messages
				while (true)
				{
					// Get message
					String s;
					// The lock covers only the dequeue, so the blocking Invoke in ShowMsg never
					// holds it and ShowLog can keep enqueuing.
					lock (m_msg)
					{
						if (m_msg.Count == 0) break;
						s = m_msg.Dequeue();
					}

					// Display message
					try { ShowMsg(s); }
					catch { return; }
				}
			}
		}

		private static void ShowMsg(String msg)
		{
			if (m_tbLog != null)
			{
				// Invoke reruns ShowMsg on the UI thread and blocks the logger thread until it
				// finishes.
				if (m_tbLog.InvokeRequired)
				{
					TextBoxCallBack call = new TextBoxCallBack(ShowMsg);
					m_tbLog.Invoke(call, msg);
				}
				else
				{
					try
					{
						// Remove buffer
						if (m_tbLog.TextLength > BUFFER_SIZE)
						{
							// Past 102400 characters only the last 92160 are kept; at 102500 the
							// substring starts at index 10340.
							m_tbLog.Text =
							  m_tbLog.Text.Substring(m_tbLog.TextLength - KILL_SIZE,
							  KILL_SIZE);
						}

						// Show message
						m_tbLog.AppendText(msg + "\r\n");
						m_tbLog.ScrollToCaret();
					}
					catch { }
				}
			}
		}
	}
}
