using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DesktopSecurity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Runs each test in a new temporary working directory, where the program's Windows paths
    /// are plain relative file names on Linux.
    /// </summary>
    public abstract class WorkDir : IDisposable
    {
        private readonly string _previous = Environment.CurrentDirectory;

        protected WorkDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
        }

        public void Dispose() => Environment.CurrentDirectory = _previous;

        /// <summary>LogEvent writes on the thread pool, so the line is waited for.</summary>
        protected static string WaitForLog(string text)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (true)
            {
                string log = "";
                try { log = File.ReadAllText(Program.LogPath); } catch (IOException) { }
                if (log.Contains(text)) return log;
                Assert.True(DateTime.Now < until, $"log never held \"{text}\":\n{log}");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A copy of sleep named C:\Users\Public\evil in the working directory: its path holds
        /// \users\public\, so the hostile-path rule matches it.
        /// </summary>
        protected static Process StartFromHostilePath()
        {
            string exe = Path.GetFullPath(@"C:\Users\Public\evil");
            File.Copy("/bin/sleep", exe);
            return Process.Start(exe, "60");
        }
    }
}
