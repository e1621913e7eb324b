/*
 * Runs a Windows endpoint-protection agent that watches new processes through WMI and kills those
 * that fail a chain of local rules or an external file-reputation check. Main allows startup only
 * when the process is elevated and an online license or trial check passes. It then hides its
 * console, restricts its data folder, loads a name allow-list, adds outbound firewall blocks,
 * plants decoy files and starts a second copy of itself in -watchdog mode that restarts the agent
 * whenever it exits. After that, three loops block for good: the process-start listener on the
 * main thread, and the decoy and fixed-drive file watchers on background threads. All of them kill
 * through KillProcess and log through LogEvent. The allow-list cache, guarded by WhitelistLock, is
 * reloaded by a debounced watcher on its file and read by the process-start handler and both
 * isolation sweeps.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace DesktopSecurity
{
    /// <summary>
    /// All state is static and is shared by the WMI callback, the file watcher callbacks, the
    /// debounce timer and the thread-pool log writers. For that reason the one mutable set is
    /// locked, the change counter is a concurrent dictionary, and the other sets are only ever
    /// read.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Managed mirror of the native file-info block that WinVerifyTrust reads.
        /// IsMicrosoftSigned copies it into unmanaged memory with StructureToPtr, which also
        /// allocates the path string, and releases that string with DestroyStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirror of the native trust-data block, passed by pointer. After a verify call,
        /// WinVerifyTrust writes a state handle into hWVTStateData, and the later close call must
        /// carry that same handle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFileInfo;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// The generic Authenticode verification action, WINTRUST_ACTION_GENERIC_VERIFY_V2, given
        /// to both WinVerifyTrust calls.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        // --- CONFIGURATION (ENV-DRIVEN) ---
        private static string PhpUrl => Environment.GetEnvironmentVariable("EDR_PHP_URL") ?? "https://license.example/validade.php";
        /// <summary>
        /// The ?? fallback applies only when the variable is unset. A variable set to an empty
        /// string comes through as empty, and that is the only case that trips the empty check in
        /// CheckLicenseAndTrial.
        /// </summary>
        private static string SecretToken => Environment.GetEnvironmentVariable("EDR_SECRET_TOKEN") ?? "YOUR_SECRET_TOKEN";
        private static string EncryptKey => Environment.GetEnvironmentVariable("EDR_ENCRYPT_KEY") ?? "YOUR_ENCRYPT_KEY";

        /// <summary>
        /// The trailing backslash matters for the hostile-path exemption in OnProcessStart: a
        /// StartsWith test against it matches only paths inside this folder, not a sibling folder
        /// whose name merely begins the same way.
        /// </summary>
        private static readonly string BaseDirectory = @"C:\ProgramData\SolrolinDesktopSecurity\";
        internal static readonly string UserWhitelistPath = Path.Combine(BaseDirectory, "user_whitelist.txt");
        internal static readonly string LogPath = Path.Combine(BaseDirectory, "log.txt");
        internal static readonly string LicenseFilePath = Path.Combine(BaseDirectory, "license.lic");
        internal static readonly string ModeFilePath = Path.Combine(BaseDirectory, "mode.dat");
        /// <summary>
        /// The decoy folder sits at the drive root, outside BaseDirectory, so the restricted ACL
        /// set by InitializeSecureEnvironment does not reach it.
        /// </summary>
        internal static readonly string HoneypotPath = @"C:\$sys_backup_meta";
        /// <summary>
        /// Serialises appends to the log file across the thread-pool items that LogEvent queues.
        /// </summary>
        private static readonly object LogLock = new object();
        /// <summary>
        /// Guards every read and every rebuild of CachedWhitelist, because the debounce timer
        /// reloads it on a pool thread while the callbacks are reading it.
        /// </summary>
        internal static readonly object WhitelistLock = new object();
        private static FileSystemWatcher? _whitelistWatcher;
        // Held here so the decoy and drive watchers are not collected while their threads block.
        private static FileSystemWatcher? _honeypotWatcher;
        /// <summary>
        /// Holds the per-drive watchers so they stay referenced while StartRansomwareFileWatcher
        /// blocks.
        /// </summary>
        private static readonly List<FileSystemWatcher> _driveWatchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Holds the pending reload timer; each whitelist change event disposes it and replaces it.
        /// </summary>
        private static Timer? _debounceTimer;

        /// <summary>
        /// Entries are process names without an extension, compared case-insensitively.
        /// OnProcessStart looks up the lowercased name with ".exe" stripped, and the isolation
        /// sweeps look up Process.ProcessName, which carries no extension.
        /// </summary>
        internal static HashSet<string> CachedWhitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Anti-loop honeypot debounce state
        private static long _lastHoneypotTick = 0;
        // The 5000 ms tick window that FileChangeCounts counts.
        private static long _fileChangeWindow = 0;
        /// <summary>
        /// Only key 0 is ever used, so the dictionary acts as one thread-safe counter for the
        /// current tick window.
        /// </summary>
        private static readonly ConcurrentDictionary<int, int> FileChangeCounts = new ConcurrentDictionary<int, int>();

        /// <summary>
        /// Entries are lowercased names with ".exe" removed, as OnProcessStart produces them. A
        /// match is killed only when the new process's token is not elevated.
        /// </summary>
        private static readonly HashSet<string> RestrictedTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "cmd","powershell","pwsh","powershell_ise","windowsterminal","wt","regedit","mmc","compmgmt","eventvwr","msconfig","netsh","reg","sc","wmic","mshta","cscript","wscript","regsvr32","rundll32","installutil","certutil","bitsadmin","msiexec","at","schtasks","whoami"
        };

        // Printer services are never inspected.
        private static readonly HashSet<string> PrinterProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "spoolsv","printfilterpipelinesvc","printisolationhost","splwow64","printtool"
        };

        /// <summary>
        /// KillProcess refuses to kill any of these names, and both isolation sweeps skip them.
        /// </summary>
        private static readonly HashSet<string> CriticalSystem = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "idle","system","smss","csrss","wininit","services","lsass","svchost","winlogon","fontdrvhost","dwm","registry","securityhealthservice"
        };

        /// <summary>
        /// Parent names checked by the L5 rule, which kills an ExploitChildren entry only when
        /// GetParentProcessName returns one of these.
        /// </summary>
        private static readonly HashSet<string> VulnerableParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "excel","winword","powerpnt","outlook","onenote","mspub","chrome","msedge","firefox","iexplore","opera","brave","w3wp","tomcat","java","javaw","python","pythonw","node","php-cgi","acrobat","acrord32"
        };

        private static readonly HashSet<string> ExploitChildren = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "cmd","powershell","pwsh","wscript","cscript","mshta","bitsadmin","certutil","regsvr32","rundll32","installutil","wmic","net","netsh","schtasks","at","reg"
        };

        // Trusted ERP, SQL Server and remote support processes.
        private static readonly HashSet<string> EntersoftProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "essessionsrvconsole","esimport","esexport","esimpexp","esmainapp","esconfig",
            "sqlservr","sqlagent","ssms","sqlmangr","isqlw",
            "eserpserver","teamviewer","teamviewer_service","teamviewer_desktop","tvupdateinfo"
        };

        /// <summary>
        /// Lowercase prefixes with a trailing separator, matched case-insensitively. They exempt
        /// only processes whose names are also in the allow-listed set above; a name in that set
        /// running from anywhere else is still checked.
        /// </summary>
        private static readonly string[] SafePaths = new string[] {
            @"c:\program files\entersoft\",
            @"c:\program files\microsoft sql server\",
            @"c:\program files\teamviewer\"
        };

        /// <summary>
        /// Compared with Path.GetExtension, which returns only the last extension: "a.docx.locked"
        /// yields ".locked" and matches, while "a.locked.txt" does not.
        /// </summary>
        private static readonly HashSet<string> RansomExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".locked",".encrypted",".enc",".crypted",".crypt",".crypto",".vault",".wnry",".wncry",".wannacry",".locky",".zepto",".cerber",".cerber2",".cerber3",".thor",".aesir",".osiris",".ezz",".exx",".vvv",".abc",".xyz",".zzz",".aaa",".micro"
        };

        /// <summary>
        /// Substring tests against a lowercased full path, each bounded by backslashes so that only
        /// whole folder names match. "\temp\" also matches any path that "\appdata\local\temp\"
        /// matches.
        /// </summary>
        private static readonly string[] HostilePaths = new string[] {
            @"\appdata\local\temp\",@"\appdata\roaming\",@"\users\public\",@"\temp\",@"\tmp\",@"\downloads\"
        };

        /// <summary>
        /// Each [\s\S]{0,n} gap allows up to n characters of any kind, including newlines, between
        /// keywords. "vssadmin delete shadows /all" matches the first branch. OnProcessStart strips
        /// quotes, carets and backticks first, so that inserting those characters does not split a
        /// keyword.
        /// </summary>
        internal static readonly Regex RansomwareCommandRegex = new Regex(
            @"(vssadmin[\s\S]{0,60}delete[\s\S]{0,60}shadows)|(bcdedit[\s\S]{0,60}\/set[\s\S]{0,60}bootstatuspolicy)|(wevtutil[\s\S]{0,30}cl[\s\S]{0,60})|(wbadmin[\s\S]{0,60}delete[\s\S]{0,60}(catalog|systemstatebackup))|(cipher[\s\S]{0,60}\/w:)|(sdelete[\s\S]{0,60}-p)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The order is fixed. Watchdog mode returns before any gate; a non-admin or unlicensed run
        /// exits after a 4 s message; the rest of setup runs only when both gates pass.
        /// StartNativeMonitor blocks the main thread for good, which keeps the process, and its
        /// background watcher threads, alive.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                // A -watchdog copy skips the elevation and license gates and runs only the restart
                // loop.
                if (args.Any(a => a.Equals("-watchdog", StringComparison.OrdinalIgnoreCase)))
                {
                    RunKernelWatchdog();
                    return;
                }

                // The WMI trace subscription, the ACL changes and the process kills that follow
                // all run under this token, so startup stops here without elevation.
                if (!IsRunningAsAdmin())
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[ERROR] Run as Administrator!");
                    Console.ResetColor();
                    Thread.Sleep(4000);
                    return;
                }

                // Blocks until an online license or trial check passes or the user chooses exit.
                // The menu inside needs the console, which is why the window is hidden only after
                // this call.
                if (!CheckLicenseAndTrial())
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[ERROR] Access Denied: Invalid License or Trial Expired!");
                    Console.ResetColor();
                    Thread.Sleep(4000);
                    return;
                }

                // GetConsoleWindow returns zero when no console is attached, and the whole hide
                // step is then skipped.
                var hWnd = GetConsoleWindow();
                if (hWnd != IntPtr.Zero)
                {
                    ShowWindow(hWnd, SW_HIDE);
                    var hSysMenu = GetSystemMenu(hWnd, false);
                    var count = GetMenuItemCount(hSysMenu);
                    // Removes the last two entries of the window's system menu by position. After
                    // the first removal, count - 2 is the new last entry.
                    if (count > 0) { RemoveMenu(hSysMenu, (uint)(count - 1), MF_BYPOSITION); RemoveMenu(hSysMenu, (uint)(count - 2), MF_BYPOSITION); }
                }

                // The data folder's ACL is set before the whitelist is read from it, and the cache
                // is filled before the watcher that reloads it starts.
                InitializeSecureEnvironment();
                LoadWhitelistCache();
                SetupFirewallRules();
                // The decoys are written before the decoy watcher thread starts, so their creation
                // does not trip the trap.
                SetupHoneypotTrap();
                SetupWhitelistWatcher();
                StartWatchdogProcess();

                // Background threads end with the process, so they stop if StartNativeMonitor
                // throws and Main returns.
                new Thread(StartHoneypotMonitor) { IsBackground = true }.Start();
                new Thread(StartRansomwareFileWatcher) { IsBackground = true }.Start();

                LogEvent("Solrolin Desktop Security v2.1 started (hardened + VT mode).");
                // Runs on the main thread and does not return while the subscription is alive.
                StartNativeMonitor();
            }
            catch (Exception ex) { LogEvent("Critical Failure in Main: " + ex.Message); }
        }

        /// <summary>
        /// Subscribes to Win32_ProcessStartTrace, so WMI pushes one event per new process to
        /// OnProcessStart. Waiting on an AutoResetEvent that is never set parks this thread for
        /// good and keeps the local watcher reachable.
        /// </summary>
        private static void StartNativeMonitor()
        {
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
                scope.Connect();
                ManagementEventWatcher watcher = new ManagementEventWatcher(scope, new EventQuery("SELECT * FROM Win32_ProcessStartTrace"));
                watcher.EventArrived += OnProcessStart;
                watcher.Start();
                LogEvent("Native Monitor running (push events, 0 ms polling).");
                // Any failure to connect or subscribe lands in the catch below, and Main then
                // returns.
                new AutoResetEvent(false).WaitOne();
            }
            catch (Exception ex) { LogEvent("Monitor error: " + ex.Message); }
        }

        /// <summary>
        /// Runs the rules in a fixed order and returns at the first kill or exemption: L1
        /// restricted tool, then the allow-list, the path-limited exemption, the reputation check,
        /// L4 hostile path, L5 parent-child, L6 LOLBin arguments, L7 injection-style path, L8
        /// destructive command and L9 fake extension. Because L1 runs before the allow-list,
        /// listing a restricted tool does not protect it from L1.
        /// </summary>
        private static void OnProcessStart(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // A trace name such as "PowerShell.exe" becomes "powershell". Replace removes
                // every ".exe" in the name, not only a trailing one.
                string name = e.NewEvent["ProcessName"]?.ToString().ToLower().Replace(".exe", "").Trim() ?? "";
                int pid = Convert.ToInt32(e.NewEvent["ProcessId"]);
                int parentPid = Convert.ToInt32(e.NewEvent["ParentProcessId"]);
                // Skips events for this process itself, so it never tries to kill itself.
                if (pid == Process.GetCurrentProcess().Id) return;
                if (PrinterProcesses.Contains(name)) return;

                // Waits 40 ms before the process is queried. If the process has already exited by
                // the time the queries run, path and cmdLine stay empty, and the path-based rules
                // below then return false.
                Thread.Sleep(40);

                // IsProcessElevated returns true whenever the token cannot be read, so in that
                // case this rule does not kill.
                if (RestrictedTools.Contains(name) && !IsProcessElevated(pid)) { KillProcess(pid, name, "[L1] Restricted tool without elevation"); return; }

                string path = "";
                string cmdLine = "";
                GetProcessInfo(pid, ref path, ref cmdLine);

                // Exempts every rule after L1 for names in the user list.
                lock (WhitelistLock) { if (CachedWhitelist.Contains(name)) return; }

                // An empty path fails every StartsWith test, so an allowed name whose path could
                // not be read is still checked.
                if (EntersoftProcesses.Contains(name) && SafePaths.Any(sp => path.StartsWith(sp, StringComparison.OrdinalIgnoreCase))) return;

                // Computed once and reused by the reputation gate, L4 and L7. A missing path
                // counts as not signed.
                bool microsoftSigned = !string.IsNullOrEmpty(path) && File.Exists(path) && IsMicrosoftSigned(path);

                // --- VIRUSTOTAL ZERO-TRUST LAYER ---
                if (!microsoftSigned && !string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    // The check runs on the thread pool so that the wait below can bound it. On a
                    // timeout the task keeps running and its result is dropped.
                    var vtTask = Task.Run(() => VirusTotalChecker.CheckFile(path));
                    // If CheckFile throws, Wait throws as well. The outer catch then logs the
                    // error and none of the later rules run for this process.
                    if (vtTask.Wait(TimeSpan.FromSeconds(20)))
                    {
                        var vt = vtTask.Result;
                        // Only a Malicious verdict kills. Every other verdict is logged and the
                        // process continues through the local rules.
                        switch (vt.Verdict)
                        {
                            case VirusTotalChecker.VtVerdict.Malicious:
                                KillProcess(pid, name, $"[VT-BLOCK] {vt.Detections}/{vt.TotalEngines} engines | Hash: {vt.Hash}");
                                return;
                            case VirusTotalChecker.VtVerdict.Clean:
                                LogEvent($"[VT-CLEAN] {name} | {vt.Detections}/{vt.TotalEngines} | Cached:{vt.FromCache}");
                                break;
                            case VirusTotalChecker.VtVerdict.Unknown:
                                LogEvent($"[VT-UNKNOWN] {name} not in VT DB. Hash:{vt.Hash}");
                                break;
                            case VirusTotalChecker.VtVerdict.ApiError:
                            case VirusTotalChecker.VtVerdict.NoApiKey:
                                LogEvent($"[VT-SKIP] {name} | {vt.Message}");
                                break;
                        }
                    }
                    else
                    {
                        // A timeout only logs; the local rules still run.
                        LogEvent($"[VT-TIMEOUT] {name} — falling back to local rules.");
                    }
                }

                string lPath = path.ToLower();
                if (HostilePaths.Any(hp => lPath.Contains(hp)) && !lPath.StartsWith(BaseDirectory.ToLower()) && !microsoftSigned)
                {
                    KillProcess(pid, name, $"[L4] Hostile-path execution: {path}"); return;
                }

                if (ExploitChildren.Contains(name))
                {
                    // Re-reads the parent through WMI, returning a lowercased name without
                    // extension, or "unknown" when the parent has exited, which never matches.
                    string parentName = GetParentProcessName(pid);
                    if (VulnerableParents.Contains(parentName)) { KillProcess(pid, name, $"[L5-ZERODAY] '{parentName}' spawned '{name}'"); return; }
                }

                if (DetectLolBinAbuse(name, cmdLine)) { KillProcess(pid, name, $"[L6-LOLBIN] Abuse detected: {cmdLine}"); return; }
                // Limited to unsigned files, because the short vowel-free-name test in
                // IsInjectionSuspect would also match built-in tools.
                if (!microsoftSigned && IsInjectionSuspect(path)) { KillProcess(pid, name, $"[L7-INJECT] Injection suspect: {name}"); return; }

                if (!string.IsNullOrEmpty(cmdLine))
                {
                    // Strips characters that shells treat as quoting or escapes, so that
                    // "v^ssadmin" or "'delete'" still reaches the regex as plain keywords.
                    string clCleaned = cmdLine.Replace("\"", "").Replace("'", "").Replace("^", "").Replace("`", "");
                    if (RansomwareCommandRegex.IsMatch(clCleaned)) { KillProcess(pid, name, "[L8-RANSOM] Shadow-copy/backup deletion command!"); return; }
                }

                // This is the last rule, so no return follows the kill.
                if (HasSuspiciousExtension(path)) { KillProcess(pid, name, $"[L9-FAKEEXT] Double/fake extension: {path}"); }
            }
            catch (Exception ex) { LogEvent($"Event handler error: {ex.Message}"); }
        }

        /// <summary>
        /// The name must already be lowercased without ".exe", because the cases compare exactly.
        /// An empty command line never matches. Each case matches lowercase substrings of the
        /// arguments, so their order and spacing do not matter.
        /// </summary>
        internal static bool DetectLolBinAbuse(string name, string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return false;
            string lower = cmd.ToLower();
            switch (name)
            {
                // "-f " needs a trailing space, so a command line that ends in "-f" does not match
                // through this test.
                case "certutil": return lower.Contains("-decode") || lower.Contains("-urlcache") || lower.Contains("-f ");
                case "bitsadmin": return lower.Contains("/transfer") || lower.Contains("/download") || lower.Contains("/addfile");
                case "regsvr32": return lower.Contains("/s") && lower.Contains("/n") && lower.Contains("/i:http");
                case "mshta": return lower.Contains("http://") || lower.Contains("https://") || lower.Contains("javascript:");
                case "wmic": return lower.Contains("process") && lower.Contains("call") && lower.Contains("create");
                case "installutil": return lower.Contains("/logfile=") || lower.Contains("/logtoconsole=") || lower.Contains("/u ");
                case "rundll32": return lower.Contains("\\appdata\\") || lower.Contains("\\temp\\") || lower.Contains("javascript:");
                default: return false;
            }
        }

        internal static bool IsInjectionSuspect(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string lower = path.ToLower();
            // Matches by folder anywhere in the path, whatever the file name.
            bool hostileWindowsDir = lower.Contains("\\windows\\fonts\\") || lower.Contains("\\windows\\debug\\") || lower.Contains("\\appdata\\local\\microsoft\\windows\\");
            string fileName = Path.GetFileNameWithoutExtension(lower);
            // A name of 1 to 6 characters with no a, e, i, o or u counts as random, for example
            // "xqzt" in "xqzt.exe". "cmd" also matches, which is why the caller only applies this
            // to files not signed by Microsoft. Short real names such as "vlc" match too, so files
            // under Program Files, where installed programs live, are not counted.
            bool randomName = fileName.Length <= 6 && fileName.Length > 0 && !fileName.Any(c => "aeiou".Contains(c)) && !lower.Contains("\\program files");
            return hostileWindowsDir || randomName;
        }

        /// <summary>
        /// Flags a document or image extension followed by an executable one anywhere in the file
        /// name, not only at the end.
        /// </summary>
        internal static bool HasSuspiciousExtension(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string fileName = Path.GetFileName(path).ToLower();
            // Example: "invoice.pdf.exe" contains ".pdf.exe" and matches, while "invoice.exe" has
            // no document part and does not. "a.docx.scr" matches through ".docx", not through
            // ".doc".
            return new[] { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".jpg", ".png", ".zip" }
                .Any(ext => fileName.Contains(ext + ".exe") || fileName.Contains(ext + ".scr") || fileName.Contains(ext + ".com") || fileName.Contains(ext + ".pif"));
        }

        // 64 KB buffer; mass modification of documents counts as ransomware behaviour.
        private static void StartRansomwareFileWatcher()
        {
            try
            {
                // Only fixed drives that are ready at startup are watched; drives attached later
                // get no watcher.
                var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady);
                foreach (var drive in drives)
                {
                    var watcher = new FileSystemWatcher(drive.RootDirectory.FullName)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                        Filter = "*.*",
                        IncludeSubdirectories = true,
                        EnableRaisingEvents = true,
                        InternalBufferSize = 65536
                    };
                    watcher.Renamed += OnFileRenamed;
                    watcher.Changed += OnFileChanged;
                    // Kept in a static list so the watchers stay referenced while this thread
                    // blocks.
                    _driveWatchers.Add(watcher);
                }
                // Parks this background thread for good; the watchers deliver events on their own
                // threads.
                new AutoResetEvent(false).WaitOne();
            }
            catch (Exception ex) { LogEvent("Ransomware watcher error: " + ex.Message); }
        }

        /// <summary>
        /// Reacts only to the new name's last extension. KillProcessesOwningPath then finds the
        /// culprits by command line, so a process that renames files without naming them in its
        /// arguments is not found here.
        /// </summary>
        internal static void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            try
            {
                // Example: a rename to "budget.xlsx.wnry" yields ".wnry", which is in
                // RansomExtensions.
                string ext = Path.GetExtension(e.FullPath).ToLower();
                if (!RansomExtensions.Contains(ext)) return;
                LogEvent($"[CRITICAL-RANSOM] Ransom extension rename: {e.FullPath}");
                // Logging comes first, so the event is recorded even if no process matches.
                KillProcessesOwningPath(e.FullPath);
            }
            catch { }
        }

        /// <summary>
        /// Counts document and image changes per 5000 ms tick window and runs the isolation sweep
        /// once a window passes 80. Each Changed event counts, so one file saved twice adds 2.
        /// </summary>
        internal static void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                string ext = Path.GetExtension(e.FullPath).ToLower();
                // Only these extensions count, compared after lowercasing.
                if (!(new[] { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".jpg", ".png", ".bmp", ".zip", ".7z", ".mdb" }).Contains(ext)) return;

                // The count resets with the first matching change of each 5000 ms tick window, so
                // the threshold of more than 80 is a rate of changes per window.
                long window = Environment.TickCount64 / 5000;
                // Exchange stores the current window and returns the previous one, so the first
                // call in a new window clears the counter. Example: a tick count of 12345 gives
                // window 2, and 15001 gives window 3, which clears.
                if (Interlocked.Exchange(ref _fileChangeWindow, window) != window) FileChangeCounts.Clear();
                FileChangeCounts.AddOrUpdate(0, 1, (k, v) => v + 1);
                // The 81st counted change in one window triggers the sweep. The counter is then
                // cleared, so a further trigger needs another 81 changes.
                if (FileChangeCounts.TryGetValue(0, out int cur) && cur > 80)
                {
                    LogEvent($"[CRITICAL-RANSOM] Mass file modification ({cur} files). Isolating threats.");
                    FileChangeCounts.Clear();
                    IsolateRansomwareProcesses();
                }
            }
            catch { }
        }

        /// <summary>
        /// Kills every process whose executable path contains a HostilePaths folder, unless it is
        /// this process, a critical name, on the user list or in the allow-listed set. Processes
        /// whose MainModule cannot be read throw inside the try and are skipped.
        /// </summary>
        private static void IsolateRansomwareProcesses()
        {
            foreach (var p in Process.GetProcesses())
            {
                try {
                    if (p.Id == Process.GetCurrentProcess().Id) continue;
                    if (CriticalSystem.Contains(p.ProcessName.ToLower())) continue;
                    // Lowercased so that the HostilePaths substrings, which are lowercase, can
                    // match.
                    string mp = p.MainModule?.FileName?.ToLower() ?? "";
                    if (!HostilePaths.Any(hp => mp.Contains(hp))) continue;
                    // ProcessName carries no extension, which matches how whitelist entries are
                    // written, and the set ignores case.
                    lock (WhitelistLock) { if (CachedWhitelist.Contains(p.ProcessName)) continue; }
                    if (EntersoftProcesses.Contains(p.ProcessName.ToLower())) continue;
                    KillProcess(p.Id, p.ProcessName, "[RANSOM-ISOLATE] Mass-encrypt attacker killed");
                } catch { }
            }
        }

        /// <summary>
        /// Kills every process whose command line contains the renamed file's full path. The name
        /// passed is "(ransomware)", which is not in CriticalSystem, so KillProcess's critical-name
        /// guard never stops these kills.
        /// </summary>
        private static void KillProcessesOwningPath(string filePath)
        {
            try
            {
                // The path is inserted into a WQL string literal between % wildcards, so its
                // backslashes and quotes must be escaped first.
                string safe = EscapeWql(filePath);
                using (var s = new ManagementObjectSearcher($"SELECT ProcessId FROM Win32_Process WHERE CommandLine LIKE '%{safe}%'"))
                    using (var c = s.Get())
                        foreach (ManagementObject mo in c) KillProcess(Convert.ToInt32(mo["ProcessId"]), "(ransomware)", "[RANSOM-KILL] Owns: " + filePath);
            }
            catch { }
        }

        // Escapes backslashes and quotes for WQL string literals.
        private static string EscapeWql(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");

        /// <summary>
        /// Creates the hidden decoy folder and writes each decoy only if it is missing, so existing
        /// decoys keep their content and the attributes are set only when the folder is first
        /// created.
        /// </summary>
        internal static void SetupHoneypotTrap()
        {
            try
            {
                // CreateDirectory returns the folder's DirectoryInfo, and its Attributes are set
                // on that object directly.
                if (!Directory.Exists(HoneypotPath)) Directory.CreateDirectory(HoneypotPath).Attributes = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory;
                string[] decoys = { "fiscal_report_2026_Q1.xlsx", "payroll_master_2026.xlsx", "client_contracts_archive.docx", "database_backup_full.bak", "admin_credentials_secure.kdbx" };
                foreach (string d in decoys)
                {
                    string fp = Path.Combine(HoneypotPath, d);
                    // Each decoy gets the same short text; any write, rename or delete of it trips
                    // the monitor.
                    if (!File.Exists(fp)) File.WriteAllText(fp, "DECOY FILE – internal integrity check.");
                }
            }
            catch (Exception ex) { LogEvent("Honeypot setup error: " + ex.Message); }
        }

        /// <summary>
        /// Watches the decoy folder for changes, renames and deletions, including attribute
        /// changes, but not creations. Every event goes to OnHoneypotTripped, and the thread then
        /// parks.
        /// </summary>
        internal static void StartHoneypotMonitor()
        {
            try
            {
                var watcher = new FileSystemWatcher(HoneypotPath)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.LastWrite,
                    Filter = "*.*",
                    EnableRaisingEvents = true
                };
                // Changed also fires for attribute and last-write updates, as NotifyFilter asks.
                watcher.Changed += (s, e) => OnHoneypotTripped(e.FullPath);
                watcher.Renamed += (s, e) => OnHoneypotTripped(e.FullPath);
                watcher.Deleted += (s, e) => OnHoneypotTripped(e.FullPath);
                // Stored in a static field so the watcher stays referenced while this thread
                // blocks.
                _honeypotWatcher = watcher;
                new AutoResetEvent(false).WaitOne();
            }
            catch (Exception ex) { LogEvent("Honeypot monitor error: " + ex.Message); }
        }

        // Anti-loop: 10 s cooldown between trips.
        private static void OnHoneypotTripped(string path)
        {
            long now = Environment.TickCount64;
            // Within 10000 ms of the last accepted trip, further events are dropped. A single
            // tampering action often raises several events, and only the first one starts a sweep.
            if (now - Interlocked.Read(ref _lastHoneypotTick) < 10000) return;
            Interlocked.Exchange(ref _lastHoneypotTick, now);
            LogEvent($"[HONEYPOT-TRIPPED] {path}");
            IsolateHoneypotAttacker();
        }

        /// <summary>
        /// Same sweep as IsolateRansomwareProcesses, except that explorer is also skipped.
        /// </summary>
        private static void IsolateHoneypotAttacker()
        {
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == Process.GetCurrentProcess().Id) continue;
                    // explorer is skipped by name here, even though it would rarely run from a
                    // HostilePaths folder.
                    if (p.ProcessName.ToLower() == "explorer") continue;
                    if (CriticalSystem.Contains(p.ProcessName.ToLower())) continue;
                    string mp = p.MainModule?.FileName?.ToLower() ?? "";
                    if (!HostilePaths.Any(hp => mp.Contains(hp))) continue;
                    lock (WhitelistLock) { if (CachedWhitelist.Contains(p.ProcessName)) continue; }
                    if (EntersoftProcesses.Contains(p.ProcessName.ToLower())) continue;
                    KillProcess(p.Id, p.ProcessName, "[HONEYPOT] Attacker isolated.");
                } catch { }
            }
        }

        /// <summary>
        /// Native TOKEN_ELEVATION layout: one 32-bit flag that is non-zero when the token is
        /// elevated.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_ELEVATION { public uint TokenIsElevated; }

        private const uint TOKEN_QUERY = 0x0008;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const int TokenElevation = 20;

        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr h, uint access, out IntPtr t);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr t, int cls, IntPtr i, uint len, out uint ret);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        /// <summary>
        /// Opens the process for limited query, opens its token and reads the TokenElevation class.
        /// Any failure at any step returns true. Nested finally blocks free the buffer, then the
        /// token handle, then the process handle.
        /// </summary>
        private static bool IsProcessElevated(int pid)
        {
            try
            {
                IntPtr hP = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                // A process that cannot be opened, for example one that has already exited, counts
                // as elevated.
                if (hP == IntPtr.Zero) return true;
                try
                {
                    if (!OpenProcessToken(hP, TOKEN_QUERY, out IntPtr hT)) return true;
                    try
                    {
                        uint len = (uint)Marshal.SizeOf<TOKEN_ELEVATION>();
                        IntPtr buf = Marshal.AllocHGlobal((int)len);
                        // Passes the struct's exact size; a false return from the call also counts
                        // as elevated.
                        try { if (!GetTokenInformation(hT, TokenElevation, buf, len, out _)) return true; return Marshal.PtrToStructure<TOKEN_ELEVATION>(buf).TokenIsElevated != 0; }
                        finally { Marshal.FreeHGlobal(buf); }
                    }
                    finally { CloseHandle(hT); }
                }
                finally { CloseHandle(hP); }
            }
            catch { return true; }
        }

        // WinVerifyTrust + Microsoft chain verification.
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, IntPtr data);

        private const uint MF_BYPOSITION = 0x00000400;
        private const int SW_HIDE = 0;
        [DllImport("user32.dll")] private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")] private static extern int GetMenuItemCount(IntPtr hMenu);
        [DllImport("user32.dll")] private static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);
        [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Passes only when WinVerifyTrust accepts the file's Authenticode signature and the
        /// certificate-chain test below also succeeds. Any exception returns false.
        /// </summary>
        private static bool IsMicrosoftSigned(string filePath)
        {
            if (!File.Exists(filePath)) return false;
            // All three unmanaged buffers, and the path string marshalled into the first, are freed
            // in finally, whether or not verification succeeds.
            IntPtr pFileInfoPtr = IntPtr.Zero, pWVTDataPtr = IntPtr.Zero, pCloseDataPtr = IntPtr.Zero;
            try
            {
                // cbStruct must hold the struct's own size.
                var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = filePath };
                pFileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                Marshal.StructureToPtr(fileInfo, pFileInfoPtr, false);

                // Set for no UI, whole-chain revocation, the file-info union member, a verify
                // state action, and the revocation-check-none provider flag.
                var wvtData = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(), dwUIChoice = 2, fdwRevocationChecks = 1, dwUnionChoice = 1,
                    pFileInfo = pFileInfoPtr, dwStateAction = 1, dwProvFlags = 0x00000010
                };
                pWVTDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
                Marshal.StructureToPtr(wvtData, pWVTDataPtr, false);

                // A zero status means the signature verified. Any other value means it did not.
                int trustStatus = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION, pWVTDataPtr);

                // WTD_STATEACTION_CLOSE (2) releases the verification state.
                var closeData = Marshal.PtrToStructure<WINTRUST_DATA>(pWVTDataPtr);
                // The struct is read back from the verified buffer so the copy carries the state
                // handle that WinVerifyTrust wrote, and only the action changes to close.
                closeData.dwStateAction = 2;
                pCloseDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
                Marshal.StructureToPtr(closeData, pCloseDataPtr, false);
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION, pCloseDataPtr);

                // Checked after the close call, so the verification state is released on both
                // success and failure.
                if (trustStatus != 0) return false;

                // Loads the signing certificate from the signed file and builds its chain.
                using (var cert = new X509Certificate2(filePath))
                using (var chain = new X509Chain())
                {
                    // Revocation is not checked while this chain is built.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    if (!chain.Build(cert)) return false;
                    // Passes only if the signer itself and some element of a successfully built
                    // chain have the Microsoft organisation in their subject, and that element
                    // verifies on its own. A Microsoft-run issuing CA alone does not pass another
                    // publisher. Revocation is not checked here.
                    return cert.Subject.ToUpper().Contains("O=MICROSOFT CORPORATION") && chain.ChainElements.Cast<X509ChainElement>().Any(el =>
                        el.Certificate.Subject.ToUpper().Contains("O=MICROSOFT CORPORATION") && el.Certificate.Verify());
                }
            }
            catch { return false; }
            finally { if (pFileInfoPtr != IntPtr.Zero) { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFileInfoPtr); Marshal.FreeHGlobal(pFileInfoPtr); } if (pWVTDataPtr != IntPtr.Zero) Marshal.FreeHGlobal(pWVTDataPtr); if (pCloseDataPtr != IntPtr.Zero) Marshal.FreeHGlobal(pCloseDataPtr); }
        }

        /// <summary>
        /// Returns the UUID of the first Win32_ComputerSystemProduct row, or "UNKNOWN" when there
        /// is no row, the value is null or the query throws. The value is shown in the menu, posted
        /// to the server and compared against the ID in the decrypted reply.
        /// </summary>
        private static string GetHardwareId()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                using (var c = s.Get())
                    foreach (ManagementObject mo in c) return mo["UUID"]?.ToString() ?? "UNKNOWN";
            }
            catch { }
            return "UNKNOWN";
        }

        /// <summary>
        /// Tries the saved mode first. If that fails, the saved files are deleted and the menu
        /// loops until a check passes (true) or option 3 is chosen (false). Any other input just
        /// shows the menu again.
        /// </summary>
        internal static bool CheckLicenseAndTrial()
        {
            string hwid = GetHardwareId();
            // The menu below writes the key and the mode file into the data folder, which on a
            // first run does not exist yet.
            if (!Directory.Exists(BaseDirectory)) Directory.CreateDirectory(BaseDirectory);
            while (true)
            {
                // The environment-derived settings are re-read on every loop pass; an empty one
                // ends the check with false.
                if (string.IsNullOrEmpty(PhpUrl) || string.IsNullOrEmpty(SecretToken) || string.IsNullOrEmpty(EncryptKey))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[ERROR] Environment variables not set (EDR_PHP_URL, EDR_SECRET_TOKEN, EDR_ENCRYPT_KEY).");
                    Console.ResetColor();
                    Thread.Sleep(5000);
                    return false;
                }

                // A saved LICENSE mode without a license file falls to the final else and only the
                // mode file is deleted. An unknown mode is deleted the same way.
                if (File.Exists(ModeFilePath))
                {
                    string savedMode = File.ReadAllText(ModeFilePath).Trim();
                    // A key that fails online validation deletes both files, so the user is asked
                    // again instead of being retried on every start.
                    if (savedMode == "LICENSE" && File.Exists(LicenseFilePath))
                    {
                        if (ValidateLicenseOnline(File.ReadAllText(LicenseFilePath).Trim(), hwid)) return true;
                        SafeDelete(LicenseFilePath); SafeDelete(ModeFilePath);
                    }
                    else if (savedMode == "TRIAL")
                    {
                        if (ValidateTrialOnline(hwid)) return true;
                        SafeDelete(ModeFilePath);
                    }
                    else SafeDelete(ModeFilePath);
                }

                Console.Clear();
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("==============================================");
                Console.WriteLine("         SOLROLIN DESKTOP SECURITY           ");
                Console.WriteLine("==============================================");
                Console.ResetColor();
                Console.WriteLine("Hardware ID: " + hwid + "\n");
                Console.WriteLine("1. Enter 1-Year License Key");
                Console.WriteLine("2. Activate 10-Day Free Trial");
                Console.WriteLine("3. Exit");
                Console.Write("\nChoice (1-3): ");
                string? choice = Console.ReadLine()?.Trim();

                // An empty key is ignored. Otherwise the key and mode are saved and the loop
                // continues, so the new key is validated online at the top of the next pass.
                if (choice == "1") { Console.Write("License Key: "); string? k = Console.ReadLine()?.Trim(); if (!string.IsNullOrEmpty(k)) { File.WriteAllText(LicenseFilePath, k); File.WriteAllText(ModeFilePath, "LICENSE"); SecureFile(LicenseFilePath); } }
                else if (choice == "2")
                {
                    Console.WriteLine("Connecting...");
                    // The TRIAL mode is saved only after the server approves, and the next start
                    // calls the server again with the same hardware ID.
                    if (ValidateTrialOnline(hwid)) { File.WriteAllText(ModeFilePath, "TRIAL"); return true; }
                    Console.ForegroundColor = ConsoleColor.Red; Console.WriteLine("Trial denied or expired."); Console.ResetColor(); Thread.Sleep(3000);
                }
                else if (choice == "3") break;
            }
            return false;
        }

        /// <summary>
        /// Posts the key, token and hardware ID as form fields and blocks for at most 10 s.
        /// Plain-text refusals, HTTP errors, undecryptable replies and exceptions all return false.
        /// </summary>
        internal static bool ValidateLicenseOnline(string key, string hwid)
        {
            try
            {
                using (HttpClient c = new HttpClient())
                {
                    c.Timeout = TimeSpan.FromSeconds(10);
                    var v = new Dictionary<string, string> { { "action", "check_license" }, { "key", key }, { "token", SecretToken }, { "hwid", hwid } };
                    var res = c.PostAsync(PhpUrl, new FormUrlEncodedContent(v)).Result;
                    if (!res.IsSuccessStatusCode) return false;
                    string raw = res.Content.ReadAsStringAsync().Result.Trim();
                    // These refusals arrive unencrypted, so they are matched before the decryption
                    // step.
                    if (raw == "LICENSE_INVALID" || raw == "ACCESS_DENIED" || raw == "HARDWARE_MISMATCH_LOCK") return false;
                    string? dec = DecryptPhpResponse(raw, EncryptKey);
                    if (dec == null || !dec.StartsWith("LICENSE_APPROVED")) return false;
                    string[] parts = dec.Split('|');
                    // The decrypted reply must have exactly three fields: an approval word, the
                    // same hardware ID compared case-insensitively, and an expiry in yyyy-MM-dd
                    // form. The expiry parses as midnight at the start of that day, so validity
                    // ends as soon as that day begins.
                    return parts.Length == 3 && parts[1].Equals(hwid, StringComparison.OrdinalIgnoreCase) && DateTime.TryParseExact(parts[2], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime exp) && DateTime.Now <= exp;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Same exchange as ValidateLicenseOnline, with the start_trial action, no key field, and
        /// TRIAL_EXPIRED as the plain-text refusal.
        /// </summary>
        private static bool ValidateTrialOnline(string hwid)
        {
            try
            {
                using (HttpClient c = new HttpClient())
                {
                    c.Timeout = TimeSpan.FromSeconds(10);
                    var v = new Dictionary<string, string> { { "action", "start_trial" }, { "token", SecretToken }, { "hwid", hwid } };
                    var res = c.PostAsync(PhpUrl, new FormUrlEncodedContent(v)).Result;
                    if (!res.IsSuccessStatusCode) return false;
                    string raw = res.Content.ReadAsStringAsync().Result.Trim();
                    if (raw == "TRIAL_EXPIRED" || raw == "ACCESS_DENIED") return false;
                    string? dec = DecryptPhpResponse(raw, EncryptKey);
                    if (dec == null || !dec.StartsWith("TRIAL_APPROVED")) return false;
                    string[] parts = dec.Split('|');
                    return parts.Length == 3 && parts[1].Equals(hwid, StringComparison.OrdinalIgnoreCase) && DateTime.TryParseExact(parts[2], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime exp) && DateTime.Now <= exp;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Decodes Base64 and treats the first 16 bytes as the IV and the rest as AES-CBC
        /// ciphertext with PKCS7 padding. The 32-byte key is derived by PBKDF2-SHA256 over the
        /// password with a fixed UTF-8 salt and 50000 iterations. Any failure returns null.
        /// </summary>
        internal static string? DecryptPhpResponse(string cipherText, string password)
        {
            try
            {
                byte[] cip = Convert.FromBase64String(cipherText);
                // Input that decodes to fewer than 16 bytes gives a negative array size, which
                // throws and returns null. A 48-byte input splits into a 16-byte IV and two
                // 16-byte ciphertext blocks.
                byte[] iv = new byte[16]; byte[] data = new byte[cip.Length - 16];
                Buffer.BlockCopy(cip, 0, iv, 0, 16); Buffer.BlockCopy(cip, 16, data, 0, data.Length);
                // The salt and iteration count must match the server's, or decryption fails or
                // produces text that the callers reject.
                using (var kd = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes("Solrolin"), 50000, HashAlgorithmName.SHA256))
                using (Aes a = Aes.Create()) { a.Key = kd.GetBytes(32); a.IV = iv; a.Mode = CipherMode.CBC; a.Padding = PaddingMode.PKCS7;
                    using (var ms = new MemoryStream(data)) using (var cs = new CryptoStream(ms, a.CreateDecryptor(), CryptoStreamMode.Read)) using (var sr = new StreamReader(cs)) return sr.ReadToEnd(); }
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates the data folder if needed, removes its inherited permissions and grants full
        /// control to Administrators and SYSTEM, inherited by everything beneath it. Explicit rules
        /// already on the folder are kept. Errors are logged, not thrown.
        /// </summary>
        internal static void InitializeSecureEnvironment()
        {
            try
            {
                if (!Directory.Exists(BaseDirectory)) Directory.CreateDirectory(BaseDirectory);
                DirectoryInfo di = new DirectoryInfo(BaseDirectory);
                DirectorySecurity ds = di.GetAccessControl();
                // true blocks inheritance from the parent, and false drops the inherited rules
                // instead of copying them as explicit ones.
                ds.SetAccessRuleProtection(true, false);
                var adm = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var sys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                FileSystemRights r = FileSystemRights.FullControl;
                // Lets subfolders and files inherit both rules, so files created here later get
                // the same access.
                InheritanceFlags inh = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                ds.AddAccessRule(new FileSystemAccessRule(adm, r, inh, PropagationFlags.None, AccessControlType.Allow));
                ds.AddAccessRule(new FileSystemAccessRule(sys, r, inh, PropagationFlags.None, AccessControlType.Allow));
                di.SetAccessControl(ds);
                // Each file is secured only if it already exists.
                SecureFile(UserWhitelistPath); SecureFile(LicenseFilePath); SecureFile(ModeFilePath);
            }
            catch (Exception ex) { LogEvent("Env init error: " + ex.Message); }
        }

        /// <summary>
        /// Gives one existing file the same protected, two-rule ACL as the folder, without
        /// inheritance flags. A missing file is skipped.
        /// </summary>
        private static void SecureFile(string filePath)
        {
            try
            {
                // A missing file is skipped silently, not logged.
                if (!File.Exists(filePath)) return;
                FileInfo fi = new FileInfo(filePath);
                FileSecurity fs = fi.GetAccessControl();
                fs.SetAccessRuleProtection(true, false);
                var adm = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var sys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                fs.AddAccessRule(new FileSystemAccessRule(adm, FileSystemRights.FullControl, AccessControlType.Allow));
                fs.AddAccessRule(new FileSystemAccessRule(sys, FileSystemRights.FullControl, AccessControlType.Allow));
                fi.SetAccessControl(fs);
            }
            catch (Exception ex) { LogEvent("SecureFile error: " + ex.Message); }
        }

        private static void SafeDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

        /// <summary>
        /// A missing whitelist file leaves the cache as it is. Otherwise the cache is cleared and
        /// refilled under the lock, skipping blank lines and lines that start with "#" after
        /// leading spaces, and trimming each entry.
        /// </summary>
        internal static void LoadWhitelistCache()
        {
            try
            {
                if (!File.Exists(UserWhitelistPath)) return;
                // Each entry is trimmed, so "  notepad  " is stored as "notepad".
                lock (WhitelistLock) { CachedWhitelist.Clear(); foreach (string l in File.ReadAllLines(UserWhitelistPath)) { if (!string.IsNullOrWhiteSpace(l) && !l.TrimStart().StartsWith("#")) CachedWhitelist.Add(l.Trim()); } }
            }
            catch (Exception ex) { LogEvent("Whitelist error: " + ex.Message); }
        }

        internal static void SetupWhitelistWatcher()
        {
            // Watches only the whitelist file's last-write time; BaseDirectory already exists by
            // this point in Main.
            _whitelistWatcher = new FileSystemWatcher(BaseDirectory, "user_whitelist.txt")
            {
                NotifyFilter = NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            _whitelistWatcher.Changed += (s, e) => {
                _debounceTimer?.Dispose();
                // Each change event disposes the pending timer and schedules a single reload 150
                // ms later, so a burst of events produces one reload 150 ms after the last.
                _debounceTimer = new Timer(_ => { LoadWhitelistCache(); }, null, 150, Timeout.Infinite);
            };
        }

        /// <summary>
        /// Adds outbound block rules for six script and download binaries through the firewall COM
        /// API, skipping any rule whose name already exists. Errors are swallowed without logging.
        /// </summary>
        private static void SetupFirewallRules()
        {
            try
            {
                // Late-bound COM objects, so every member access below is resolved at runtime.
                dynamic fwPolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")!)!;
                var rulesToBlock = new[] {
                    (Name: "EDR_Block_RunDLL32", App: @"%SystemRoot%\System32\rundll32.exe"),
                    (Name: "EDR_Block_Mshta", App: @"%SystemRoot%\System32\mshta.exe"),
                    (Name: "EDR_Block_Certutil", App: @"%SystemRoot%\System32\certutil.exe"),
                    (Name: "EDR_Block_Bitsadmin", App: @"%SystemRoot%\System32\bitsadmin.exe"),
                    (Name: "EDR_Block_Wscript", App: @"%SystemRoot%\System32\wscript.exe"),
                    (Name: "EDR_Block_Cscript", App: @"%SystemRoot%\System32\cscript.exe")
                };
                Type ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule")!;
                foreach (var r in rulesToBlock)
                {
                    bool exists = false;
                    // Scans every existing rule for a name match before adding, so a restart does
                    // not create duplicates.
                    foreach (dynamic rule in (System.Collections.IEnumerable)fwPolicy.Rules) { if (rule.Name == r.Name) { exists = true; break; } }
                    if (!exists)
                    {
                        dynamic fwRule = Activator.CreateInstance(ruleType)!;
                        fwRule.Name = r.Name;
                        fwRule.Description = "Solrolin EDR";
                        fwRule.ApplicationName = r.App;
                        // Direction 2 is outbound and Action 0 is block.
                        fwRule.Direction = 2; fwRule.Action = 0; fwRule.Enabled = true;
                        // Uses the profiles active when the rule is created.
                        fwRule.Profiles = fwPolicy.CurrentProfileTypes;
                        fwPolicy.Rules.Add(fwRule);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts a -watchdog copy of this executable, unless another process with the same name is
        /// already running.
        /// </summary>
        private static void StartWatchdogProcess()
        {
            try
            {
                string? myPath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(myPath)) return;
                // A service that the watchdog started again finds it running under the same name,
                // and starts no second watchdog.
                if (FindOtherInstance() != null) return;
                // Runs hidden and without the shell, and inherits this process's token.
                Process.Start(new ProcessStartInfo(myPath, "-watchdog") { CreateNoWindow = true, UseShellExecute = false });
            }
            catch (Exception ex) { LogEvent("Watchdog start error: " + ex.Message); }
        }

        /// <summary>
        /// Loops for good. When no other instance is found, it starts one without arguments and
        /// checks again after 5 s. Otherwise it waits for that process to exit, or re-checks after
        /// 2 s if waiting throws.
        /// </summary>
        private static void RunKernelWatchdog()
        {
            string myPath = Environment.ProcessPath!;
            while (true)
            {
                var running = FindOtherInstance();
                // A process started without arguments runs the full startup path in Main,
                // including the elevation and license gates.
                if (running == null) { try { Process.Start(new ProcessStartInfo(myPath) { CreateNoWindow = true, UseShellExecute = false }); } catch { } Thread.Sleep(5000); }
                else { try { running.WaitForExit(); } catch { Thread.Sleep(2000); } }
            }
        }

        // Another process of this program: the service for the watchdog, the watchdog for a service.
        private static Process? FindOtherInstance()
        {
            string myName = Process.GetCurrentProcess().ProcessName;
            // Matches by process name only, so any other process with the same executable name
            // counts; with several, the first one found is returned.
            return Process.GetProcesses().FirstOrDefault(p => p.ProcessName == myName && p.Id != Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// Fills path from the process's main module and cmdLine from WMI, using WMI's
        /// ExecutablePath when the module could not be read. Both are lowercased, and each stays
        /// empty when its source fails.
        /// </summary>
        private static void GetProcessInfo(int pid, ref string path, ref string cmdLine)
        {
            // Throws for exited or inaccessible processes; the exception is caught and path stays
            // empty.
            try { using (Process p = Process.GetProcessById(pid)) path = p.MainModule?.FileName?.ToLower() ?? ""; }
            catch { }
            // The PID is an int, so interpolating it into the WQL filter needs no escaping.
            try { using (var s = new ManagementObjectSearcher($"SELECT CommandLine,ExecutablePath FROM Win32_Process WHERE ProcessId={pid}"))
                using (var c = s.Get()) foreach (ManagementObject mo in c) { cmdLine = mo["CommandLine"]?.ToString()?.ToLower() ?? ""; if (string.IsNullOrEmpty(path)) path = mo["ExecutablePath"]?.ToString()?.ToLower() ?? ""; } }
            catch { }
        }

        /// <summary>
        /// Looks up the parent PID through WMI and returns that process's lowercased name, or
        /// "unknown" when either lookup finds nothing or throws.
        /// </summary>
        private static string GetParentProcessName(int pid)
        {
            try
            {
                using (var s = new ManagementObjectSearcher($"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId={pid}"))
                using (var c = s.Get())
                    foreach (ManagementObject mo in c)
                    {
                        int ppid = Convert.ToInt32(mo["ParentProcessId"]);
                        // ProcessName has no extension, which matches the entries in
                        // VulnerableParents.
                        try { using (Process p = Process.GetProcessById(ppid)) return p.ProcessName.ToLower(); } catch { }
                    }
            }
            catch { }
            return "unknown";
        }

        /// <summary>
        /// Kills the process and its whole tree, logging either the mitigation or the failure. It
        /// never throws.
        /// </summary>
        internal static void KillProcess(int pid, string name, string reason)
        {
            try
            {
                // The guard checks only the name passed in, not the live process behind the PID.
                if (CriticalSystem.Contains(name.ToLower())) { LogEvent($"[WARNING] Kill ignored for critical: {name} (PID:{pid})"); return; }
                // Kill(true) also ends child processes, so a killed script host takes its children
                // with it.
                using (Process p = Process.GetProcessById(pid)) { p.Kill(true); LogEvent($"[MITIGATED] {name} (PID:{pid}) | {reason}"); }
            }
            catch (Exception ex) { LogEvent($"Kill failed {name} (PID:{pid}): {ex.Message}"); }
        }

        /// <summary>
        /// Queues each line on the thread pool and timestamps it when written, not when queued.
        /// Queued items can run in any order, so lines may not appear in call order.
        /// </summary>
        private static void LogEvent(string msg)
        {
            // Writes on the thread pool so event callbacks are never blocked by file I/O.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The lock keeps concurrent appends from interleaving, and write errors are
                // dropped.
                lock (LogLock) { try { File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {msg}{Environment.NewLine}"); } catch { } }
            });
        }

        /// <summary>
        /// Under UAC this is true only for an elevated token, so an administrator running
        /// unelevated fails the check in Main.
        /// </summary>
        private static bool IsRunningAsAdmin()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
