/*
 * Tests Program's detection and response routines on Linux, each in a fresh working directory.
 * Every test first calls InitializeSecureEnvironment, then either checks return values directly or
 * checks lines in the log file. Log lines are waited for with WaitForLog because they arrive
 * later. The kill tests run real sleep processes, some copied under a C:\Users\Public path, and
 * check that they exit or survive. The watchdog test starts the built program itself and counts
 * its child processes through /proc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DesktopSecurity;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Deriving from WorkDir gives each test an empty current directory, where Program's log and
    /// data paths resolve as plain relative names.
    /// </summary>
    public class JobTests : WorkDir
    {
        [Fact]
        public void Start_CreatesDataFolderAndLogsTheRefusedAclStep()
        {
            Program.InitializeSecureEnvironment();
            Assert.True(Directory.Exists(Path.GetDirectoryName(Program.LogPath)));
            // After initialisation the log folder exists, and the log is expected to hold an "Env
            // init error" line.
            WaitForLog("Env init error");
        }

        [Fact]
        public void ProcessStartLayers_FlagAbuseAndKillAllButCriticalNames()
        {
            Program.InitializeSecureEnvironment();
            // The certutil download switches are flagged, but the same tool hashing a file is not.
            // The notepad case shows that a suspicious-looking switch on another program is not
            // flagged either.
            Assert.True(Program.DetectLolBinAbuse("certutil", "certutil -urlcache -split -f http://host/a.exe"));
            Assert.False(Program.DetectLolBinAbuse("certutil", "certutil -hashfile report.txt"));
            Assert.False(Program.DetectLolBinAbuse("notepad", "notepad -decode"));
            // The regex must tell shadow-copy deletion apart from a mere listing of shadows.
            Assert.Matches(Program.RansomwareCommandRegex, "vssadmin.exe delete shadows /all /quiet");
            Assert.DoesNotMatch(Program.RansomwareCommandRegex, "vssadmin list shadows");
            Assert.True(Program.HasSuspiciousExtension("/home/a/invoice.pdf.exe"));
            Assert.False(Program.HasSuspiciousExtension("/home/a/invoice.pdf"));
            // The odd name and the fonts folder are both expected to be flagged; an ordinary name
            // in an application folder is not.
            Assert.True(Program.IsInjectionSuspect("/opt/app/xqzt.exe"));
            Assert.True(Program.IsInjectionSuspect(@"c:\windows\fonts\fontupdate.exe"));
            Assert.False(Program.IsInjectionSuspect("/opt/app/notepad.exe"));
            // The last separator is '/', which Windows reads too, so Linux finds the name "vlc".
            Assert.False(Program.IsInjectionSuspect(@"c:\program files\videolan\vlc/vlc.exe"));

            using var victim = Process.Start("sleep", "60");
            // A real child process is killed, and the log line must name it, give its PID and give
            // the reason passed in.
            Program.KillProcess(victim.Id, "sleep", "test kill");
            Assert.True(victim.WaitForExit(10000));
            WaitForLog($"[MITIGATED] sleep (PID:{victim.Id}) | test kill");

            using var spared = Process.Start("sleep", "60");
            try
            {
                // The name argument decides the critical-process check, so a sleep process passed
                // as csrss is only logged and keeps running; finally kills it so it does not
                // outlive the test.
                Program.KillProcess(spared.Id, "csrss", "test kill");
                WaitForLog($"[WARNING] Kill ignored for critical: csrss (PID:{spared.Id})");
                Assert.False(spared.HasExited);
            }
            finally { spared.Kill(); }
        }

        [Fact]
        public void Decoys_WritingOneLogsTheTripAndKillsTheHostilePathProcess()
        {
            Program.InitializeSecureEnvironment();
            Program.SetupHoneypotTrap();
            // The trap is expected to lay out exactly five decoy files.
            Assert.Equal(5, Directory.GetFiles(Program.HoneypotPath).Length);
            // The monitor blocks, so it runs on a background thread that dies with the test
            // process.
            new Thread(Program.StartHoneypotMonitor) { IsBackground = true }.Start();
            using var attacker = StartFromHostilePath();
            // The pause gives the monitor time to start watching before any decoy is touched.
            Thread.Sleep(1000);
            // The watcher must outlive a collection while the monitor thread blocks.
            GC.Collect();

            // Appending to one decoy must log the trip and end the process running from the
            // hostile path.
            File.AppendAllText(Path.Combine(Program.HoneypotPath, "payroll_master_2026.xlsx"), "changed");

            WaitForLog("[HONEYPOT-TRIPPED]");
            Assert.True(attacker.WaitForExit(10000));
            WaitForLog("[HONEYPOT] Attacker isolated.");
        }

        [Fact]
        public void RansomwareWatch_MassChangeKillsAndRansomRenameLogs()
        {
            Program.InitializeSecureEnvironment();
            using var attacker = StartFromHostilePath();
            string dir = Environment.CurrentDirectory;
            // Eighty changes in one 5 s tick window and one more in the next are no mass change.
            while (Environment.TickCount64 % 5000 is < 200 or > 4000) Thread.Sleep(10);
            // The wait just above keeps this batch between 200 and 4000 ms into a 5 s window, so
            // all eighty land in one window.
            for (int i = 0; i < 80; i++)
                Program.OnFileChanged(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, dir, $"save{i}.docx"));
            // Window index: at tick 12,345 this is 2, and the loop below waits for index 3 and a
            // safe offset.
            long window = Environment.TickCount64 / 5000;
            while (Environment.TickCount64 / 5000 == window || Environment.TickCount64 % 5000 is < 200 or > 4000) Thread.Sleep(10);
            Program.OnFileChanged(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, dir, "save80.docx"));
            // The process must still be alive, since neither window held more than eighty changes.
            Assert.False(attacker.WaitForExit(1000));

            while (Environment.TickCount64 % 5000 > 4000) Thread.Sleep(10);
            // Eighty-one changes within one window cross the threshold, and the log reports the
            // count.
            for (int i = 0; i < 81; i++)
                Program.OnFileChanged(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, dir, $"doc{i}.docx"));

            WaitForLog("[CRITICAL-RANSOM] Mass file modification (81 files)");
            Assert.True(attacker.WaitForExit(10000));

            // Only the second rename is expected to be logged: a .txt file becoming .docx is not,
            // a .docx.locked file becoming .docx is, by its old full path.
            Program.OnFileRenamed(this, new RenamedEventArgs(WatcherChangeTypes.Renamed, dir, "plain.txt", "plain.docx"));
            Program.OnFileRenamed(this, new RenamedEventArgs(WatcherChangeTypes.Renamed, dir, "report.docx.locked", "report.docx"));
            string log = WaitForLog("[CRITICAL-RANSOM] Ransom extension rename: " + Path.Combine(dir, "report.docx.locked"));
            Assert.DoesNotContain("plain.txt", log);
        }

        [Fact]
        public void UserWhitelist_LoadsEntriesAndReloadsWhenRewritten()
        {
            Program.InitializeSecureEnvironment();
            // Entries are trimmed, and comment and blank lines are dropped.
            File.WriteAllText(Program.UserWhitelistPath, "  notepad  \n# comment\n\n   \nfoo\n");
            Program.LoadWhitelistCache();
            // CachedWhitelist is read under WhitelistLock and sorted, because a set has no fixed
            // order.
            lock (Program.WhitelistLock) Assert.Equal(new[] { "foo", "notepad" }, Program.CachedWhitelist.Order());

            Program.SetupWhitelistWatcher();
            File.WriteAllText(Program.UserWhitelistPath, "bar\n");
            // SetEquals shows that a reload replaces the old entries rather than adding to them.
            WaitUntil(() => { lock (Program.WhitelistLock) return Program.CachedWhitelist.SetEquals(new[] { "bar" }); }, 10, "the rewritten whitelist was not reloaded");
        }

        [Fact]
        public void Watchdog_StartsTheServiceAgainAfterItEnds()
        {
            // Dropping the extension from the assembly's path gives the native launcher beside it.
            string exe = Path.ChangeExtension(typeof(Program).Assembly.Location, null);
            using var watchdog = Process.Start(exe, "-watchdog");
            try
            {
                var children = new HashSet<int>();
                var until = DateTime.Now.AddSeconds(20);
                // Distinct PIDs are gathered for up to 20 s. Two of them mean the watchdog started
                // the service a second time, since the set keeps PIDs that have already exited.
                while (children.Count < 2 && DateTime.Now < until)
                {
                    children.UnionWith(ChildrenNamed(watchdog.Id, "Security"));
                    Thread.Sleep(20);
                }
                Assert.True(children.Count >= 2, $"watchdog started {children.Count} service process(es)");
            }
            finally { watchdog.Kill(true); }
        }

        /// <summary>Reads /proc/PID/stat, "pid (name) state ppid ...".</summary>
        private static IEnumerable<int> ChildrenNamed(int parent, string name)
        {
            // Only numeric /proc entries are processes.
            foreach (string dir in Directory.GetDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _)))
            {
                string stat;
                // A process can exit between the listing and the read, so that entry is skipped.
                try { stat = File.ReadAllText(Path.Combine(dir, "stat")); } catch (IOException) { continue; }
                // The last ')' is used because a process name may itself contain parentheses or
                // spaces.
                int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
                if (open < 0 || close < open || stat[(open + 1)..close] != name) continue;
                // "4242 (Security) S 4200 …" gives ppid 4200 as field 1 after ") ", and the PID
                // 4242 before " (".
                if (stat[(close + 2)..].Split(' ')[1] == parent.ToString()) yield return int.Parse(stat[..(open - 1)]);
            }
        }
    }
}
