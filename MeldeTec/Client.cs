/*
 * Probes a network printer. CheckNetPrinter opens a TCP connection to the stored IP on a fixed
 * port. Only if that connect succeeds does it hand the client to Check, which sends a three-byte
 * query and reads one reply byte. Check sets the shared m_found flag, which CheckNetPrinter clears
 * first and then returns. Errors from the connect and from the probe are written to the log
 * instead of propagating.
 */
using System;
using System.Net;			// For IP config
using System.Net.Sockets;	// For socket service
using System.Windows.Forms;


namespace MeldeTec
{
	/// <summary>
	/// Summary description for Client.
	/// </summary>
	public class Client: LogClass
	{
		private IPAddress m_ip;
		private int m_port;
		private	bool m_found;
		private string m_model;
		private uint m_width;
		private BTADDR m_btaddr;

		/// <summary>
		/// The port is not taken here; CheckNetPrinter sets it on every call.
		/// </summary>
		public Client(TextBox tb,string model,IPAddress ip,BTADDR btaddr,uint width)
		{
			m_tbLog = tb;
			m_ip = ip;
			m_btaddr = btaddr;
			m_model = model;
			m_width = width;
		}

		public uint PrintWidth
		{
			get
			{
				return m_width;
			}
		}

		public string Model
		{
			get
			{
				return m_model;
			}
		}

		public IPAddress IP
		{
			get
			{
				return m_ip;
			}
		}

		public BTADDR BTAddr
		{
			get
			{
				return m_btaddr;
			}
		}

		public bool CheckNetPrinter()
		{	
			TcpClient tcpClient = new TcpClient();
			bool ret = false;
			// Cleared so that a failed connect or a silent device returns false, not the result of
			// an earlier call.
			m_found = false;
			m_port = 9100;

			ShowLog("Connect IP = "+m_ip.ToString()+"\r\n");
			IPEndPoint ipEnd = new IPEndPoint(m_ip,m_port);
			
			try
			{
				tcpClient.Connect(ipEnd);
				if (tcpClient.Connected)
				{
					ShowLog("Connected!\r\n");
					ret = true;
				}
			}
			catch(Exception ex)
			{
				ShowLog(ex.Message+"\r\n");
			}
			
			if (ret)
			{
				try
				{
					Check(tcpClient);
				}
				catch(Exception ex2)
				{
					ShowLog(ex2.Message+"\r\n");
				}
			}
			// Runs whether or not the connect or the probe succeeded.
			tcpClient.Close();
			return m_found;
		}

		private void Check(TcpClient tcpClient)
		{
			byte[] buff = new byte[1];
			const int IO_TIMEOUT = 1000;
			
			using (NetworkStream stream = tcpClient.GetStream())
			{
				stream.ReadTimeout = IO_TIMEOUT;
				if (stream.CanWrite) 
				{
					byte[] cmd = new byte[3] { 0x1D, 0x49, 0x01 };	// GS I 1
					stream.Write(cmd, 0, cmd.Length);                  
				}
                
				if (stream.CanRead) 
				{
					int rdln;
					try
					{
						// Waits at most IO_TIMEOUT (1000 ms) for one byte; a timeout or read error
						// counts as no reply.
						rdln = stream.Read(buff, 0, 1);
					}
					catch (Exception)
					{
						rdln = 0;
					}

					if (rdln == 1) 
					{
						char	hdr = (char)buff[0];
						// Only the first reply byte is tested. For example, 'K' gives true, while
						// any other byte, or no byte at all, leaves m_found false.
						m_found = (hdr == 'P' || hdr == 'K' || hdr == 'C' || hdr == ']');
					}
				}                
			}
		}
	}
}
