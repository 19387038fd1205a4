using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MeldeTec
{
    /// <summary>
    /// A window with a list of devices, a column of buttons on its right and a log box below: the
    /// main window and the add dialog.
    /// </summary>
    public class DeviceListForm : Form
    {
        public ListView lvPrinter = new ListView();
        protected TextBox tbLog = new TextBox();
        protected FlowLayoutPanel pnButtons = new FlowLayoutPanel();

        protected DeviceListForm(Size size, int logHeight)
        {
            SuspendLayout();
            lvPrinter.Dock = DockStyle.Fill;
            lvPrinter.View = View.LargeIcon;
            lvPrinter.MultiSelect = false;
            lvPrinter.HideSelection = false;

            tbLog.Dock = DockStyle.Bottom;
            tbLog.Multiline = true;
            tbLog.ReadOnly = true;
            tbLog.ScrollBars = ScrollBars.Vertical;
            tbLog.Height = logHeight;

            pnButtons.Dock = DockStyle.Right;
            pnButtons.FlowDirection = FlowDirection.TopDown;
            pnButtons.Width = 160;

            ClientSize = size;
            Controls.Add(lvPrinter);
            Controls.Add(pnButtons);
            Controls.Add(tbLog);
            ResumeLayout(false);
        }

        protected Button AddButton(string text, EventHandler click)
        {
            Button bt = new Button();
            bt.Text = text;
            bt.Size = new Size(140, 40);
            bt.Click += click;
            pnButtons.Controls.Add(bt);
            return bt;
        }

        /// <summary>
        /// The "Device Parameters" key of a virtual device, such as ROOT\PORTS\0001.
        /// </summary>
        protected static RegistryKey DeviceParameters(string instance, bool writable)
        {
            return Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instance + @"\Device Parameters", writable);
        }

        /// <summary>
        /// Installs a virtual device with the driver in the driver folder; devicename is its
        /// instance ID.
        /// </summary>
        protected static bool AddRootDevice(string hwid, out string devicename)
        {
            return DeviceClass.Install(DeviceClass.WinPntDrvPath + "\\vPrinter.inf", hwid, out devicename);
        }
    }
}
