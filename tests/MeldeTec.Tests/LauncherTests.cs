/*
 * Checks that start.sh in launcher mode starts MeldeTec and then exits by itself. The launcher
 * must end within 30 s. /proc is then polled until some process maps both out/bin/MeldeTec.exe and
 * out/x64/vPrintTools.dll, and any process still running is killed at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MeldeTec.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// The process that runs out/bin/MeldeTec.exe and whose main window has loaded the device
        /// tools from out/x64, or 0.
        /// </summary>
        private static int FindManager(string root)
        {
            // Only numeric /proc entries are processes; each maps file lists the files mapped into
            // that process.
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(proc), out pid))
                    continue;
                try
                {
                    string maps = File.ReadAllText(proc + "/maps");
                    if (maps.Contains(Path.Combine(root, "out", "bin", "MeldeTec.exe")) && maps.Contains(Path.Combine(root, "out", "x64", "vPrintTools.dll")))
                        return pid;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
            return 0;
        }

        [Fact]
        public void LauncherStartsMeldeTecAndCloses()
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
            Process launcher = Env.Run("sh", Path.Combine(root, "start.sh") + " launcher");
            int manager = 0;
            try
            {
                Assert.True(launcher.WaitForExit(30000), "the launcher stayed open");
                // Up to 300 tries 100 ms apart, about 30 s for the window to load the tools.
                for (int i = 0; i < 300 && manager == 0; i++, Thread.Sleep(100))
                    manager = FindManager(root);
                Assert.NotEqual(0, manager);
            }
            finally
            {
                // Kills whatever is still running, even when an assertion failed, so no window
                // outlives the test.
                if (!launcher.HasExited)
                    launcher.Kill();
                if (manager != 0)
                    Process.GetProcessById(manager).Kill();
            }
        }
    }
}
