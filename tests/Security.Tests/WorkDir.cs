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
            string log = "";
            WaitUntil(() => { try { log = File.ReadAllText(Program.LogPath); } catch (IOException) { } return log.Contains(text); }, 15, $"log never held \"{text}\"");
            return log;
        }

        /// <summary>Fails when <paramref name="done"/> does not hold within <paramref name="seconds"/>.</summary>
        protected static void WaitUntil(Func<bool> done, int seconds, string failure)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < until, failure);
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
