// Stand-in for Galsalia's uninstaller (Uninstall.exe, installed beside Galsalia.exe). It removes
// what the install made: the app-* folders and receipts under the program root, the install
// record and the Galsalia.lnk shortcuts. The customer workspace, the assistant's skills and the
// other files and backups in the data root are kept.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace UninstallStandIn
{
    internal static class Program
    {
        private static bool failed;

        private static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "--wait-for-pid"), pid;
            if (at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out pid))
                WaitForExit(pid);

            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var programRoot = Path.Combine(local, "Programs", "Galsalia");
            var dataRoot = Path.Combine(local, "Galsalia");

            if (Directory.Exists(programRoot))
            {
                foreach (var dir in Directory.GetDirectories(programRoot, "app-*"))
                    RemoveDirectory(dir);
                RemoveDirectory(Path.Combine(programRoot, "receipts"));
                if (Directory.GetFileSystemEntries(programRoot).Length == 0)
                    RemoveDirectory(programRoot);
                else
                    Console.WriteLine("kept " + programRoot + " (not empty)");
            }
            RemoveFile(Path.Combine(dataRoot, "install.json"));
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                var path = Environment.GetFolderPath(folder);
                if (path != "") RemoveFile(Path.Combine(path, "Galsalia.lnk"));
            }
            Console.WriteLine(failed ? "uninstall incomplete" : "uninstall done; workspace, skills and backups kept");
            return failed ? 1 : 0;
        }

        // Polls, since Mono's Process.WaitForExit returns at once for a process that is not its child.
        private static void WaitForExit(int pid)
        {
            bool told = false;
            while (true)
            {
                try
                {
                    using (var process = Process.GetProcessById(pid))
                    {
                        if (process.HasExited) return;
                    }
                }
                catch (ArgumentException)
                {
                    return;
                }
                if (!told) Console.WriteLine("waiting for process " + pid + " to exit");
                told = true;
                Thread.Sleep(200);
            }
        }

        // A link is removed as a link; its target is not touched.
        private static void RemoveDirectory(string path)
        {
            if (!Directory.Exists(path)) return;
            try
            {
                Directory.Delete(path, true);
                Console.WriteLine("removed " + path);
            }
            catch (Exception error)
            {
                Console.WriteLine("could not remove " + path + ": " + error.Message);
                failed = true;
            }
        }

        private static void RemoveFile(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                File.Delete(path);
                Console.WriteLine("removed " + path);
            }
            catch (Exception error)
            {
                Console.WriteLine("could not remove " + path + ": " + error.Message);
                failed = true;
            }
        }
    }
}
