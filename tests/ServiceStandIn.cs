using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CalraDex.Tests
{
    /// <summary>
    /// Runs the stand-in service on a free port and points the program at it.
    /// </summary>
    internal sealed class ServiceStandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        internal ServiceStandIn(string arguments = "")
        {
            // Binding to port 0 lets the system choose a free port; the port is read and the
            // listener released so the service can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var exe = Path.Combine(AssistantTests.Repo, "stubs", "service", "bin", "Debug", "net48", "GalsaliaService.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --port " + port + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output arrives on another thread, so every access to lines takes the same lock. A
            // null Data value is skipped.
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            Wait(line => line.StartsWith("listening"));
            Environment.SetEnvironmentVariable("GALSALIA_SERVICE", "http://127.0.0.1:" + port);
        }

        /// <summary>
        /// The first console line that matches, waiting up to ten seconds for it.
        /// </summary>
        internal string Wait(Func<string, bool> match)
        {
            // 100 polls of 100 ms make up the ten-second limit. The lock is released during each
            // sleep so the output handler can append lines.
            for (int i = 0; i < 100; i++)
            {
                lock (lines) { var found = lines.FirstOrDefault(match); if (found != null) return found; }
                Thread.Sleep(100);
            }
            throw new TimeoutException("stand-in service said nothing matching");
        }

        internal bool Said(Func<string, bool> match) { lock (lines) return lines.Any(match); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GALSALIA_SERVICE", null);
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }
}
