/*
 * Runs the Stubs program as a child process for a test. It binds port 0 to find a free port,
 * releases it, then starts Stubs from the test output folder with that port, the samples path and
 * the token in its environment. The constructor returns only after the "listening" line. A
 * background thread then collects every further stdout line under a lock, and Lines polls that
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Security.Tests
{
    /// <summary>
    /// Starts the stand-in servers of stubs/ on a free loopback port and records the lines it
    /// prints, one a request.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public StubServer(string secretToken, string samplesPath = "")
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            // The quoted path keeps an empty samples path as its own argument, which Stubs then
            // finds no file for.
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Stubs"), $"{port} \"{samplesPath}\"") { RedirectStandardOutput = true };
            psi.Environment["EDR_SECRET_TOKEN"] = secretToken;
            _process = Process.Start(psi)!;
            // Reading this first line blocks until the listener has started.
            if (_process.StandardOutput.ReadLine() != "listening") throw new InvalidOperationException("the stand-in did not start");
            new Thread(() => { string? line; while ((line = _process.StandardOutput.ReadLine()) != null) lock (_lines) _lines.Add(line); }) { IsBackground = true }.Start();
        }

        public string Url { get; }

        /// <summary>Waits until the stand-in has printed at least <paramref name="count"/> lines.</summary>
        public string[] Lines(int count)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (true)
            {
                // After 10 s whatever has arrived is returned, so the caller's assertions show the
                // actual lines.
                lock (_lines) if (_lines.Count >= count || DateTime.Now > until) return _lines.ToArray();
                Thread.Sleep(20);
            }
        }

        public void Dispose() { _process.Kill(); _process.Dispose(); }
    }
}
