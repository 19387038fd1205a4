/*
 * Shows a small dialog that, on load, sets the working directory to the executable's folder, logs
 * the OS description and version, then starts MeldeTec.exe from the bin subfolder through the
 * shell. If the start succeeds the form closes itself; otherwise it logs an error and waits for
 * Exit.
 */
namespace Install
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;

    public class Form1 : Form
    {
        private IContainer components;
        private TextBox tbLog;
        private Button btExit;
        private OperatingSystem m_os = Environment.OSVersion;
        /// <summary>
        /// Relative path, resolved against the current directory that Form1_Load sets before Run.
        /// </summary>
        private string m_path = "bin\\";

        public Form1()
        {
            this.InitializeComponent();
        }

        private void btExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            FileInfo fi = new FileInfo(Assembly.GetEntryAssembly().Location);
            // Makes the relative m_path resolve beside the executable, not wherever the program
            // was launched from.
            Directory.SetCurrentDirectory(fi.DirectoryName);
            this.ShowLog(this.m_os.ToString() + " " + (Environment.Is64BitOperatingSystem ? "64" : "32") + "Bits");
            this.ShowLog("os version : " + this.m_os.Version.Major + "." + this.m_os.Version.Minor);
            this.Run();
        }

        private void InitializeComponent()
        {
            this.tbLog = new TextBox();
            this.btExit = new Button();
            base.SuspendLayout();
            this.tbLog.BackColor = Color.White;
            this.tbLog.Font = new Font("新細明體", 12f, FontStyle.Regular, GraphicsUnit.Point, 136);
            this.tbLog.Location = new Point(16, 15);
            this.tbLog.Margin = new Padding(4, 4, 4, 4);
            this.tbLog.Multiline = true;
            this.tbLog.Name = "tbLog";
            this.tbLog.ReadOnly = true;
            this.tbLog.ScrollBars = ScrollBars.Vertical;
            this.tbLog.Size = new Size(591, 252);
            this.tbLog.TabIndex = 0;
            this.btExit.Font = new Font("新細明體", 20.25f, FontStyle.Regular, GraphicsUnit.Point, 136);
            this.btExit.Location = new Point(231, 278);
            this.btExit.Margin = new Padding(4, 4, 4, 4);
            this.btExit.Name = "btExit";
            this.btExit.Size = new Size(163, 54);
            this.btExit.TabIndex = 1;
            this.btExit.Text = "Exit";
            this.btExit.UseVisualStyleBackColor = true;
            this.btExit.Click += new EventHandler(this.btExit_Click);
            base.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.FromArgb(192, 255, 255);
            base.ClientSize = new Size(623, 344);
            base.ControlBox = false;
            base.Controls.Add(this.btExit);
            base.Controls.Add(this.tbLog);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Margin = new Padding(4, 4, 4, 4);
            base.Name = "Form1";
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Quanotra Virtual Printer Install v1.002a";
            base.TopMost = true;
            base.Load += new EventHandler(this.Form1_Load);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        private void Run()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = this.m_path;
            startInfo.FileName = "MeldeTec.exe";
            // On major version 6 or higher, asks for elevation with the "runas" verb, which needs
            // UseShellExecute.
            if (this.m_os.Version.Major >= 6)
            {
                startInfo.Verb = "runas";
            }
            try
            {
                Process.Start(startInfo);
                CloseCallBack cb = new CloseCallBack(this.Close);
                // Posted with BeginInvoke, so the close runs after the Load handler returns.
                this.BeginInvoke(cb);
            }
            catch
            {
                this.ShowLog("Quanotra Printer Manager exectue fail!");
            }
        }

        private void ShowLog(string msg)
        {
            this.tbLog.AppendText(msg + "\r\n");
            this.tbLog.ScrollToCaret();
        }

        private delegate void CloseCallBack();
    }
}
