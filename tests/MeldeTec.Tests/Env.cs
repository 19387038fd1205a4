using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldeTec.Tests
{
    /// <summary>
    /// The world of a test: the vPrintTools stand-in's state folder (VPRINTTOOLS_STATE), Mono's
    /// registry store (MONO_REGISTRY_PATH), both set by run-tests.sh, and the main window.
    /// </summary>
    internal static class Env
    {
        public const string RootKey = @"SYSTEM\CurrentControlSet\Enum\ROOT";
        public static readonly string State = Environment.GetEnvironmentVariable("VPRINTTOOLS_STATE");

        /// <summary>
        /// Runs once, as Assembly.GetEntryAssembly(): LoadDll finds the driver folder from the
        /// entry assembly's folder, and this one lies in out/tests beside out/bin.
        /// </summary>
        private static void Main()
        {
        }

        static Env()
        {
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(Env).Assembly.Location);
        }

        /// <summary>
        /// No devices anywhere: empty stand-in state, no virtual devices in the registry.
        /// </summary>
        public static void Reset()
        {
            foreach (string file in Directory.GetFiles(State))
                File.Delete(file);
            Registry.LocalMachine.DeleteSubKeyTree(RootKey, false);
        }

        public static void Write(string file, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(State, file), lines);
        }

        public static string[] Read(string file)
        {
            string path = Path.Combine(State, file);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>
        /// A virtual device ROOT\PORTS\key on port, with Device Parameters name/value pairs.
        /// </summary>
        public static void AddDevice(string key, string port, params string[] values)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RootKey + @"\PORTS\" + key))
            {
                k.SetValue("HardwareID", new[] { @"UMDF\vPrinter" }, RegistryValueKind.MultiString);
                using (RegistryKey p = k.CreateSubKey("Device Parameters"))
                {
                    p.SetValue("PortName", port);
                    for (int i = 0; i < values.Length; i += 2)
                        p.SetValue(values[i], values[i + 1]);
                }
            }
        }

        public static string Usb(string serial, string model = "PP7C", string location = "Port_#0001.Hub_#0001")
        {
            return location + "\tMFG:QUANOTRA;CMD:ESC;MDL:" + model + ";CLS:PRINTER;SER:" + serial + ";\tUSB\\VID_1234&PID_5678\\" + serial;
        }

        public static T Start<T>() where T : Form1, new()
        {
            T form = new T();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static Form1 Start()
        {
            return Start<Form1>();
        }

        public static string[] Items(Form1 form)
        {
            return form.lvPrinter.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.ImageKey).ToArray();
        }

        public static T Find<T>(Control parent, string text = null) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                if (c is T && (text == null || c.Text == text))
                    return (T)c;
                T inner = Find<T>(c, text);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        public static void Click(Control parent, string caption)
        {
            Find<Button>(parent, caption).PerformClick();
        }

        /// <summary>
        /// Runs start, which opens modal windows, and on their window loop does the steps in turn,
        /// each retried until it returns true. Each message box is answered with answer; their
        /// texts come back. After 30 s the modal windows are closed and the test fails.
        /// </summary>
        public static List<string> Drive(DialogResult answer, Action start, params Func<bool>[] steps)
        {
            List<string> texts = new List<string>();
            FieldInfo text = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
                .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            int next = 0;
            DateTime end = DateTime.Now.AddSeconds(30);
            // Mono does not re-enter a timer that is still in its Tick, so the message boxes that
            // a step opens are answered by a timer of their own.
            System.Windows.Forms.Timer answering = new System.Windows.Forms.Timer(), stepping = new System.Windows.Forms.Timer();
            answering.Interval = stepping.Interval = 50;
            answering.Tick += delegate
            {
                Form[] open = Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToArray();
                Form box = open.FirstOrDefault(f => f.GetType() == text.DeclaringType);
                if (box != null)
                {
                    texts.Add((string)text.GetValue(box));
                    box.DialogResult = answer;
                }
                else if (DateTime.Now > end)
                {
                    foreach (Form f in open)
                        f.Close();
                }
            };
            stepping.Tick += delegate
            {
                if (next < steps.Length && DateTime.Now < end && steps[next]())
                    next++;
            };
            answering.Start();
            stepping.Start();
            try
            {
                start();
            }
            finally
            {
                answering.Dispose();
                stepping.Dispose();
            }
            Assert.Equal(steps.Length, next);
            return texts;
        }

        public static T Open<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
        }

        /// <summary>
        /// Selects the list item labelled text, once it is there.
        /// </summary>
        public static bool Select(Form form, string text)
        {
            ListViewItem item = Find<ListView>(form).Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == text);
            if (item != null)
                item.Selected = true;
            return item != null;
        }

        /// <summary>
        /// The network printer stand-in on ip, until disposed.
        /// </summary>
        public static IDisposable NetPrinter(string model, string ip = "127.0.0.1", params string[] more)
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "netprinter.py");
            Process process = Run("python3", string.Join(" ", new[] { script, "--model", model, "--ip", ip }.Concat(more)));
            Assert.Equal("listening", process.StandardOutput.ReadLine());
            return new Stopper(process);
        }

        /// <summary>
        /// The serial port name in the working directory as a pty joined to target (a socat
        /// address), until disposed.
        /// </summary>
        public static IDisposable Pty(string name, string target)
        {
            string link = Path.Combine(Environment.CurrentDirectory, name);
            Process process = Run("socat", "PTY,link=" + link + ",raw,echo=0 " + target);
            for (int i = 0; i < 100 && !File.Exists(link); i++)
                Thread.Sleep(20);
            // socat sets the pty up after it links it.
            Thread.Sleep(200);
            return new Stopper(process);
        }

        public static Process Run(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        private class Stopper : IDisposable
        {
            private readonly Process m_process;

            public Stopper(Process process)
            {
                m_process = process;
            }

            public void Dispose()
            {
                m_process.Kill();
                m_process.WaitForExit();
            }
        }
    }
}
