/*
 * Starts the main form after taking a named mutex whose name is the assembly's Guid attribute.
 * When another instance already holds it, this process asks the other processes named MeldeTec to
 * close their main window, then runs its own form anyway.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace MeldeTec
{
    static class Program
    {
        private static Mutex _mutex;

        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createdNew;
            var attribute = (GuidAttribute)GuidAttribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(GuidAttribute));
            string mutexName = attribute.Value;
            // This process owns the mutex only when createdNew is true, which is why the release
            // at the end depends on it.
            _mutex = new Mutex(true, mutexName, out createdNew);
            if (!createdNew)
            {
                foreach (var process in Process.GetProcesses())
                {
                    if (process.ProcessName == "MeldeTec" && process.Id != Process.GetCurrentProcess().Id)
                    {
                        process.CloseMainWindow();
                    }
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());

            if (createdNew)
            {
                _mutex.ReleaseMutex();
            }
        }
    }
}
