/*
 * Discovers printers and related devices over four channels and lists the new ones in a ListView.
 * When no list is given, it only records whether any new one exists. Open binds a UDP listener,
 * starts three background loops (a subnet broadcast probe every 3 s, a Bluetooth scan every 3 s
 * and a BLE poll every 5 s) and hooks the form's USB add and remove events; Close undoes all of
 * it. Every hit from any channel goes through FoundDevice, which moves to the list's UI thread and
 * drops duplicates, unselectable models and devices whose driver is installed. List items hold
 * "display name\nport or address", and the USB code parses that second line back out.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
namespace MeldeTec
{
    class FindDevice
    {
		private Form1 m_pForm;
        private Thread m_thd = null;
        private Thread m_thdBLE = null;
        private Thread m_thdBth = null;
        private UdpClient m_udpClient = null;
        private const int m_port = 9100;
        private DeviceClass m_Device;
        private ListView m_lvPrinter;
        private DeviceMode m_mode;
        /// <summary>
        /// Set true in find-only mode when a device without an installed driver appears. Once true,
        /// FoundDevice treats every later hit as already found, so it works as a latch for the
        /// caller to read.
        /// </summary>
        public bool FindNewPnt = false;
        /// <summary>
        /// True when constructed without a ListView; nothing is then added to a list, and only
        /// FindNewPnt changes.
        /// </summary>
        private bool m_FindPntOnly;
        /// <summary>
        /// Probe payload that SearchPrinter broadcasts; Receive accepts only replies whose first
        /// field is this same text.
        /// </summary>
        private byte[] m_QuanotraPnt = Encoding.ASCII.GetBytes("QuanotraPrinter");
        /// <summary>
        /// Static, so all instances share it: Open of any instance sets it and Close of any
        /// instance clears it.
        /// </summary>
        private static bool m_IsOpen = false;
        public static bool IsOpen { get { return m_IsOpen; } }

        public FindDevice(Form1 pf, ListView lvPnt, DeviceMode mode)
        {
			m_pForm = pf;
            m_Device = pf.GetDevice();
            m_mode = mode;
            m_lvPrinter = lvPnt;
            // A null list selects find-only mode, and the image list is not copied because there
            // is no list to show icons in.
            if (lvPnt == null)
            {
                m_FindPntOnly = true;
                return;
            }
            // Items are added with dm.ToString() as the image key, so sharing the form's image
            // list gives them their model icons.
            m_lvPrinter.LargeImageList = pf.lvPrinter.LargeImageList;
        }

        public void Open()
        {
            Debug.ShowLog("FindDevice.Open()");
            m_IsOpen = true;
            // Listener on port 9102 on every interface. It must exist before StartListening below
            // begins the async receive loop on it; SearchPrinter sends from separate clients.
            m_udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, 9102));
            m_thd = new Thread(SearchPrinter);
            m_thd.IsBackground = true;
            m_thd.Start();
            StartListening();
            m_thdBth = new Thread(SearchBthPrinter);
            m_thdBth.IsBackground = true;
            m_thdBth.Start();
            m_thdBLE = new Thread(SearchBLEPrinter);
            m_thdBLE.IsBackground = true;
            m_thdBLE.Start();
            // USB events are hooked only when there is a list to update; Close unhooks them under
            // the same condition.
            if (!m_FindPntOnly)
            {
                m_pForm.OnUsbRemoved += new EventHandler(PForm_OnUsbRemoved);
                m_pForm.OnUsbAdded += new EventHandler(PForm_OnUsbAdded);
            }
            // Fills the first USB entries on the calling thread while the background loops may
            // already be posting network hits through FoundDevice.
            ShowUsbPnt();
        }

        /// <summary>
        /// Lists USB devices by mode. LocalDevice shows those with a port but no printer name, and
        /// VirtualDevice shows those not Exist as "Usb:&lt;serial&gt;". The system-printer mode
        /// needs both conditions, and in find-only mode that branch only sets FindNewPnt.
        /// </summary>
        private void ShowUsbPnt()
        {            
            foreach (HardwareInfo hi in m_Device.HardwareInfo)
            {
                if (m_mode == DeviceMode.LocalDevice)
                {
                    if (hi.PortName != null && hi.PrinterName == null)
                    {
                        DeviceModel dm = PrintModel.GetDeviceModelByModelName(hi.Model);

                        string item = PrintModel.GetPrinterInfo(dm).DisplayName + "\n" + hi.PortName;
                        m_lvPrinter.Items.Add(item, dm.ToString());
                    }
                }
                else if (m_mode == DeviceMode.VirtualDevice)
                {
                    if (!hi.Exist)
                    {
                        DeviceModel dm = PrintModel.GetDeviceModelByModelName(hi.Model);
                        string item = PrintModel.GetPrinterInfo(dm).DisplayName + "\nUsb:" + hi.SerialNo;
                        m_lvPrinter.Items.Add(item, dm.ToString());
                    }
                }
                else  // System printer
                {
                    if (!hi.Exist)
                    {
                        if (hi.PortName != null && hi.PrinterName == null)
                        {
                            if (m_FindPntOnly)
                            {
                                FindNewPnt = true;
                            }
                            else
                            {
                                DeviceModel dm = PrintModel.GetDeviceModelByModelName(hi.Model);

                                string item = PrintModel.GetPrinterInfo(dm).DisplayName + "\n" + hi.PortName;
                                m_lvPrinter.Items.Add(item, dm.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether an item's second line still matches enumerated hardware. It matches by
        /// exact PortName, or in VirtualDevice mode by "Usb:"+SerialNo, so serial "A12" matches
        /// "Usb:A12".
        /// </summary>
        private bool FindUsbPnt(string portname)
        {
			HardwareInfo hd;
            // printer disconnected?
            hd = m_Device.HardwareInfo.Find(
                delegate(HardwareInfo x)
                {
                    return x.PortName == portname;
                }
            );

            if (m_mode == DeviceMode.LocalDevice)
                return hd != null;
            else if (m_mode == DeviceMode.VirtualDevice)
                return m_Device.HardwareInfo.Find(x => "Usb:" + x.SerialNo == portname) != null;
            else
                return hd != null;
        }

        private void RemoveUsbPnt()
		{
			// Re-enumerates first so FindUsbPnt sees the current hardware. Removal then only
			// touches items whose second line starts with "USB" in any case, so IP, "BT:" and
			// "BLE:" items stay.
			m_Device.EnumQuanotraPrinter();

            // remove
			foreach(ListViewItem lvi in m_lvPrinter.Items)
			{
				string[] tmp = lvi.Text.Split(new char[]{'\n'});
				if (tmp.Length > 1  &&  tmp[1].ToUpper().StartsWith("USB") && !FindUsbPnt(tmp[1]))
				{
					m_lvPrinter.Items.Remove(lvi);
				}
			}
        }

        private delegate void SAFECALLBACK();
        /// <summary>
        /// Runs RemoveUsbPnt on the list's UI thread: called from another thread, it re-invokes
        /// itself through Invoke, which blocks until the UI thread has run it.
        /// </summary>
        private void SafeUsbRemoved()
        {
            if (m_lvPrinter.InvokeRequired)
            {
                SAFECALLBACK SafeRemove = new SAFECALLBACK(SafeUsbRemoved);
                m_lvPrinter.Invoke(SafeRemove);
            }
            else
            {
                RemoveUsbPnt();
            }
        }

        private bool UsbPntExist(string portname)
        {
            foreach (ListViewItem lvi in m_lvPrinter.Items)
            {
                string[] tmp = lvi.Text.Split(new char[] { '\n' });
                // Exact, case-sensitive match on the second line, so "Usb:A12" and "USB:A12" count
                // as different entries.
                if (tmp.Length > 1 && tmp[1] == portname)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Re-enumerates, then adds each device with a port and no printer name whose key is not
        /// yet listed. The key is the serial form in VirtualDevice mode, else PortName. Unlike
        /// ShowUsbPnt, this does not consult Exist.
        /// </summary>
        private void AddUsbPnt()
        {
			m_Device.EnumQuanotraPrinter();
            // add
			foreach(HardwareInfo hrd in m_Device.HardwareInfo)
			{
				if ( hrd.PortName!=null && hrd.PrinterName==null)
				{
					Debug.ShowLog("chk prot:"+hrd.PortName+" pnt:"+hrd.PrinterName);

					if (!UsbPntExist(m_mode == DeviceMode.VirtualDevice ? "Usb:" + hrd.SerialNo : hrd.PortName))
					{
						DeviceModel dm = PrintModel.GetDeviceModelByModelName(hrd.Model);
						
						string item = PrintModel.GetPrinterInfo(dm).DisplayName + "\n";
						if (m_mode == DeviceMode.VirtualDevice)
							item += "Usb:" + hrd.SerialNo;
						else
							item += hrd.PortName;
						m_lvPrinter.Items.Add(item ,dm.ToString());
					}
				}

			}
        }

        /// <summary>
        /// Same UI-thread pattern as SafeUsbRemoved, for AddUsbPnt.
        /// </summary>
        public void SafeUsbAdded()
        {
            if (m_lvPrinter.InvokeRequired)
            {
                SAFECALLBACK SafeAdd = new SAFECALLBACK(SafeUsbAdded);
                m_lvPrinter.Invoke(SafeAdd);
            }
            else
            {
                AddUsbPnt();
            }
        }

        void PForm_OnUsbRemoved(object sender, EventArgs e)
        {
            Debug.ShowLog("[OnUsbRemoved]");
            SafeUsbRemoved();
        }

        void PForm_OnUsbAdded(object sender, EventArgs e)
        {
            Debug.ShowLog("[OnUsbAdded]");
            SafeUsbAdded();
        }

        /// <summary>
        /// Polls BLE devices every 5 s. Each entry must be "type,name,address" with a 12-character
        /// address, and other shapes are skipped.
        /// </summary>
        private void SearchBLEPrinter()
        {
            while (true)
            {
                List<string> lst = DeviceClass.GetBLEDevices();
                foreach (string str in lst)
                {
                    string[] strs = str.Split(new char[] {','});
                    if (strs.Length != 3)
                        continue;
                    if(strs[0] == "QuanotraPrinter")
                    {
                        // Inserts colons, so "A1B2C3D4E5F6" becomes "BLE:A1:B2:C3:D4:E5:F6"; the
                        // name field goes to FoundDevice as the model.
                        if(strs[2].Length == 12)
                        {
                            string strAddress = "BLE:";
                            for(int i = 0; i < 6; i++)
                            {
                                strAddress += strs[2].Substring(i * 2, 2);
                                if(i != 5)
                                {
                                    strAddress += ":";
                                }
                            }
                            FoundDevice(strs[1], strAddress);
                        }
                    }
                    else if(strs[0] == "QuanotraBLEScale" || strs[0] == "QuanotraBLEScanner")
                    {
                        // Scale and scanner entries get the same address format and also reach
                        // FoundDevice, where the model lookup and CanSelect decide whether they
                        // show.
                        if (strs[2].Length == 12)
                        {
                            string strAddress = "BLE:";
                            for (int i = 0; i < 6; i++)
                            {
                                strAddress += strs[2].Substring(i * 2, 2);
                                if (i != 5)
                                {
                                    strAddress += ":";
                                }
                            }
                            FoundDevice(strs[1], strAddress);
                        }
                    }
                }

                Thread.Sleep(5 * 1000);
            }
        }

        /// <summary>
        /// Repeats a Bluetooth scan every 3 s. BthNextScan fills btAdd and the name buffer and sets
        /// br false when no results remain.
        /// </summary>
        private void SearchBthPrinter()
        {
            byte[] btAdd = new Byte[6];
            while(true)
            {
                if(DeviceClass.BthBeginScan())
                {
                    bool br = true;
                    // Room for 260 UTF-16 characters of device name, read back with
                    // PtrToStringUni.
                    IntPtr ptrName = Marshal.AllocHGlobal(260 * sizeof(char));
                    try
                    {
                        while(br)
                        {
                            if(DeviceClass.BthNextScan(btAdd,out br, ptrName ))
                            {
                                string strName = Marshal.PtrToStringUni(ptrName);
                                string strAdd = "BT";
                                // Bytes are written last-first, so btAdd {01,02,03,04,05,06} gives
                                // "BT:06:05:04:03:02:01" in lowercase hex.
                                for (int i = 0; i < 6; i++)
                                {
                                    strAdd += string.Format(":{0}",btAdd[5 - i].ToString("x2"));
                                
                                }

                                FoundDevice(strName, strAdd);
                            }
                        }
                    }
                    finally
                    {
                        // Also when Close aborts the thread during the scan.
                        Marshal.FreeHGlobal(ptrName);
                        DeviceClass.BthEndScan();
                    }
                }


                Thread.Sleep(3000);
            }
        }

        /// <summary>   
        /// Get Local IP Address. 
        /// </summary>   
        private IPAddress[] LocalIPAddress
        {
            get
            {
                // Returns null rather than an empty array when no network is up; SearchPrinter
                // checks for this.
                if (!NetworkInterface.GetIsNetworkAvailable())
                    return null;

                IPHostEntry ipHost = Dns.GetHostEntry(Dns.GetHostName());
                return ipHost.AddressList;
            }
        }

        /// <summary>
        /// Every 3 s sends the probe to port 9100 at the .255 address of each IPv4 host address.
        /// Replies are read by the listener on port 9102 opened in Open, not by these clients.
        /// </summary>
        private void SearchPrinter()
        {
            while (true)
            {
                IPAddress[] localIPs = LocalIPAddress;
                if (localIPs != null)
                {
                    foreach (IPAddress ip in localIPs)
                    {
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            UdpClient uc = new UdpClient();
                            // A subnet's .255 is a broadcast address, which takes the broadcast
                            // option.
                            uc.EnableBroadcast = true;
                            byte[] ipbytes = ip.GetAddressBytes();
                            ipbytes[3] = 0xff;
                            IPEndPoint endPoint = new IPEndPoint(new IPAddress(ipbytes), m_port);
                            try
                            {
                                uc.Send(m_QuanotraPnt, m_QuanotraPnt.Length, endPoint);
                            }
                            catch (SocketException)
                            {
                                // A failed send, such as while the network changes, skips this
                                // address until the next round.
                            }
                            uc.Close();
                        }
                    }
                }
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// 开启接收
        /// </summary>
        private void StartListening()
        {
            try
            {
                // Exceptions from BeginReceive, such as after the client is closed, are swallowed,
                // which stops the receive loop.
                m_udpClient.BeginReceive(Receive, null);
            }
            catch
            { }
        }

        /// <summary>
        /// 数据接收
        /// </summary>
        /// <param name="ar"></param>
        private void Receive(IAsyncResult ar)
        {
            byte[] bytRecv = null;
            // EndReceive overwrites this with the sender's endpoint, whose address is what
            // FoundDevice gets.
            IPEndPoint point = new IPEndPoint(IPAddress.Any, 9102);
            try
            {
                bytRecv = m_udpClient.EndReceive(ar, ref point);
            }
            catch
            {
            }

            // When EndReceive throws, as it does after Close disposes the client, bytRecv stays
            // null and no new receive starts, ending the loop. Any datagram received, matching or
            // not, re-arms it.
            if (bytRecv != null)
            {
                string sMessage = Encoding.ASCII.GetString(bytRecv);
                string[] sArray = sMessage.Split(new char[] { ',' });
                // A reply must be exactly "QuanotraPrinter,<model>". The address is taken from the
                // sender, not from the payload.
                if (sArray[0].CompareTo("QuanotraPrinter") == 0  &&  sArray.Length == 2)
                {
                    FoundDevice(sArray[1], point.Address.ToString());
                }
                StartListening();
            }
        }

        private delegate void FOUNDDEVICECALLBACK(string model, string ip);
        /// <summary>
        /// Common sink for every channel. model is a model name or BLE/BT device name and ip is the
        /// address text. The item text "DisplayName\nip" is both the duplicate key and the format
        /// the USB code parses.
        /// </summary>
        private void FoundDevice(string model, string ip)
        {
            // In find-only mode m_lvPrinter is null, so the rest runs on the caller's thread.
            if (m_lvPrinter != null && m_lvPrinter.InvokeRequired)
            {
                FOUNDDEVICECALLBACK callback = new FOUNDDEVICECALLBACK(FoundDevice);
                m_lvPrinter.Invoke(callback, new object[] { model, ip });
            }
            else
            {
                DeviceModel dm = PrintModel.GetDeviceModelByModelName(model);
                ModelInfo mi = PrintModel.GetPrinterInfo(dm);
                // Hits whose model info is not selectable are dropped without notice.
                if (mi.CanSelect)
                {
                    string item = mi.DisplayName + "\n" + ip;
                    bool found = false;
                    if (!m_FindPntOnly)
                    {
                        foreach (ListViewItem lvi in m_lvPrinter.Items)
                        {
                            if (lvi.Text.CompareTo(item) == 0)
                            {
                                found = true;
                            }
                        }
                    }
                    else
                    {
                        found = FindNewPnt;
                    }
                    // check if installed
                    if (!found)
                    {
                        // A device not in the list is still skipped when a driver for this mode
                        // and address is already installed.
                        found = m_Device.IsPntDrvInstall(m_mode, ip, null);
                    }
                    if (!found)
                    {
                        if (m_FindPntOnly)
                        {
                            FindNewPnt = true;
                            return;
                        }
                        m_lvPrinter.Items.Add(item, dm.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Shows a modal error box with the localized not-found texts, blocking the calling thread
        /// until it is dismissed.
        /// </summary>
        public void ErrorNotFound()
        {
            MessageBox.Show(
                UI.ErrorDeviceNotFound,
                UI.TitleDeviceNotFound,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        public void InstallOK()
        {
            // The driver version text is appended on its own line after the success message.
            MessageBox.Show(
                UI.AutoInstallForm_InstallOK + "\nVersion:" + UI.WinPntDrvVersion,
                UI.MessageInformation,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Unhooking with new delegate instances works because delegate equality compares target
        /// and method. Closing the UDP client first makes the pending receive fail and end in
        /// Receive. The loops are then aborted, and the Bluetooth loop's finally still frees its
        /// buffer and ends the scan.
        /// </summary>
        public void Close()
        {
            Debug.ShowLog("FindDevice.Close()");
            if (!m_FindPntOnly)
            {
                m_pForm.OnUsbRemoved -= new EventHandler(PForm_OnUsbRemoved);
                m_pForm.OnUsbAdded -= new EventHandler(PForm_OnUsbAdded);
            }

            if (m_udpClient != null)
                m_udpClient.Close();
            if (m_thd != null)
            {
                m_thd.Abort();
                m_thd = null;
            }

            if (m_thdBth != null)
            {
                m_thdBth.Abort();
                m_thdBth = null;
            }

            if(m_thdBLE != null)
            {
                m_thdBLE.Abort();
                m_thdBLE = null;
            }

            m_IsOpen = false;
        }
    }
}
