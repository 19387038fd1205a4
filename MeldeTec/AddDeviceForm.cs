using System;
using System.Collections;
using System.Configuration;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MeldeTec
{
    /// <summary>
    /// The add dialog. FindDevice fills its list in the dialog's mode while it is open; Add
    /// installs the selected device, or with none selected the printer at the IP typed in, as a
    /// Windows printer (WindowsPrinter) or as a virtual device (VirtualDevice). In AllPrinter mode
    /// it is the auto-install dialog, which installs the selected or all found printers as Windows
    /// printers, and unless "Windows printer driver only" is checked as virtual devices too.
    /// </summary>
    public class AddDeviceForm : DeviceListForm
    {
        private Form1 m_main;
        private DeviceMode m_mode;
        private FindDevice m_find;
        private LogClass m_log = new LogClass();
        private IpInputBox ipInput = new IpInputBox(ConfigurationManager.AppSettings["PrinterIP"]);
        private CheckBox cbWinDrv;

        public AddDeviceForm(Form1 main, DeviceMode mode)
            : base(new Size(640, 400), 90)
        {
            m_main = main;
            m_mode = mode;
            InitializeComponent();
            m_log.SetTextBox(tbLog);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            if (m_mode == DeviceMode.AllPrinter)
            {
                Label lbTop = new Label();
                lbTop.Text = UI.AutoInstallForm_lbTop1 + "\n" + UI.AutoInstallForm_lbTop2;
                lbTop.Dock = DockStyle.Top;
                lbTop.Height = 40;
                Label lbBottom = new Label();
                lbBottom.Text = UI.AutoInstallForm_lbBottom;
                lbBottom.AutoSize = true;
                lbBottom.MaximumSize = new Size(150, 0);
                cbWinDrv = new CheckBox();
                cbWinDrv.Text = UI.AutoInstallForm_cbWinDrv;
                // Mono clips an auto-sized check box at its maximum width, so it gets the height
                // of its caption wrapped beside the box.
                int width = lbBottom.MaximumSize.Width;
                cbWinDrv.Size = new Size(width, TextRenderer.MeasureText(cbWinDrv.Text, cbWinDrv.Font, new Size(width - 20, 0), TextFormatFlags.WordBreak).Height + 6);
                pnButtons.Controls.Add(lbBottom);
                pnButtons.Controls.Add(cbWinDrv);
                AddButton(UI.AutoInstallForm_btInstallAll, delegate { InstallFound(lvPrinter.Items); });
                AddButton(UI.AutoInstallForm_btInstall, delegate { InstallFound(lvPrinter.SelectedItems); });
                AddButton(UI.AutoInstallForm_btCancel, delegate { Close(); });
                Controls.Add(lbTop);
                Text = UI.AutoInstallForm_Title;
            }
            else
            {
                pnButtons.Controls.Add(ipInput);
                AddButton(UI.ButtonAdd, btAdd_Click);
                AddButton(UI.ButtonRefresh, delegate { RefreshList(); });
                Text = m_mode == DeviceMode.WindowsPrinter ? UI.TitleAddWinPnt + UI.WinPntDrvVersion : UI.TitleAddVirtualDevice;
            }
            StartPosition = FormStartPosition.CenterParent;
            Shown += delegate { OpenFinder(); };
            FormClosed += delegate { m_find.Close(); };
            ResumeLayout(false);
        }

        private void OpenFinder()
        {
            lvPrinter.Items.Clear();
            m_find = new FindDevice(m_main, lvPrinter, m_mode);
            m_find.Open();
        }

        /// <summary>
        /// Refreshes the main list, then finds anew, so that what is installed now drops out.
        /// </summary>
        private void RefreshList()
        {
            m_find.Close();
            m_main.RefreshDevices();
            OpenFinder();
        }

        private void btAdd_Click(object sender, EventArgs e)
        {
            bool ok;
            if (lvPrinter.SelectedItems.Count > 0)
            {
                ok = InstallItem(lvPrinter.SelectedItems[0], m_mode);
            }
            else
            {
                if (!ValidateChildren())
                    return;
                Client client = new Client(tbLog, null, ipInput.IP, null, 0);
                if (!client.CheckNetPrinter())
                    return;
                ok = Install(PrintModel.GetPrinterInfo(DeviceModel.NETPNT), client.IP.ToString(), m_mode);
            }

            if (ok)
                MessageBox.Show(UI.InstallOK, UI.MessageInformation, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(UI.InstallBAD, UI.MessageError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            RefreshList();
        }

        /// <summary>
        /// Installs each found printer as a Windows printer, and unless cbWinDrv is checked as a
        /// virtual device too; then tells how it went and closes.
        /// </summary>
        private void InstallFound(IList items)
        {
            if (items.Count == 0)
                return;
            bool ok = true;
            foreach (ListViewItem item in new ArrayList(items))
            {
                // A Bluetooth or BLE device has no port for a Windows printer: it gets its
                // virtual device alone.
                if (!item.Text.Contains("\nBT:") && !item.Text.Contains("\nBLE:"))
                {
                    ok &= InstallItem(item, DeviceMode.WindowsPrinter);
                    m_main.RefreshDevices();
                }
                if (!cbWinDrv.Checked)
                {
                    ok &= InstallItem(item, DeviceMode.VirtualDevice);
                    m_main.RefreshDevices();
                }
            }
            if (ok)
                m_find.InstallOK();
            else
                MessageBox.Show(UI.InstallBAD, UI.MessageError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }

        private bool InstallItem(ListViewItem item, DeviceMode mode)
        {
            // A found item reads "DisplayName\naddress".
            string[] label = item.Text.Split('\n');
            return Install(PrintModel.GetModelByDisplayName(label[0]), label[1], mode);
        }

        /// <summary>
        /// Installs a device found at address (an IP, "BT:..", "BLE:..", a USB port or
        /// "Usb:serial") as a Windows printer or a virtual device; false when it fails.
        /// </summary>
        private bool Install(ModelInfo model, string address, DeviceMode mode)
        {
            if (model == null)
                return false;
            try
            {
                return mode == DeviceMode.WindowsPrinter ? InstallWinPrinter(model, address) : InstallVirtualDevice(model, address);
            }
            catch (Exception ex)
            {
                ShowLog(ex.Message);
                return false;
            }
        }

        private void ShowLog(string msg)
        {
            m_log.ShowLog(msg + "\r\n");
        }

        private bool InstallWinPrinter(ModelInfo model, string address)
        {
            IPAddress ip;
            string port = address;
            DeviceClass.ModifyUseForm(model);
            IntPtr environment = Marshal.AllocHGlobal(520);
            bool ok = DeviceClass.InstallWinPntDrv(environment);
            Marshal.FreeHGlobal(environment);
            if (ok && IPAddress.TryParse(address, out ip))
            {
                bool newPort;
                port = DeviceClass.GetNewNetPort(out newPort);
                ok = port != null && DeviceClass.AddNetPort(port, address, 9100, newPort);
            }
            else if (!address.StartsWith("USB"))
            {
                ok = false;
            }
            string name = DeviceClass.GetNewPntName();
            if (!ok || name == null)
                return false;
            ShowLog(UI.InstallTO + name);
            return DeviceClass.AddWinPnt(name, port, IntPtr.Zero);
        }

        /// <summary>
        /// Writes the Device Parameters that Refresh reads back: Model, and DeviceIP, BTAddr,
        /// BLEAddr or DeviceID (a USB printer's serial number).
        /// </summary>
        private bool InstallVirtualDevice(ModelInfo model, string address)
        {
            string hwid = @"UMDF\vPrinter";
            if (model.DevType == devType.EScale)
                hwid = @"UMDF\BLEScale";
            else if (model.DevType == devType.Scanner)
                hwid = @"UMDF\BLEScanner";
            string devicename;
            ShowLog(UI.InstallNetPrinter);
            if (!AddRootDevice(hwid, out devicename))
                return false;
            using (RegistryKey key = DeviceParameters(devicename, true))
            {
                key.SetValue("Model", model.Name);
                if (address.StartsWith("Usb:"))
                {
                    key.SetValue("DeviceID", address.Substring(4));
                }
                else if (address.StartsWith("USB"))
                {
                    // A USB printer found by its port: the device is known by its serial number.
                    key.SetValue("DeviceID", m_main.GetDevice().HardwareInfo.Find(x => x.PortName == address).SerialNo);
                }
                else if (address.StartsWith("BT:") || address.StartsWith("BLE:"))
                {
                    BTADDR addr = new BTADDR(address, true);
                    key.SetValue(addr.type == BTADDR.TYPE.BLE ? "BLEAddr" : "BTAddr", addr.ToString());
                }
                else
                {
                    key.SetValue("DeviceIP", address);
                }
            }
            return DeviceClass.RestartPrinter(devicename, false, false);
        }
    }
}
