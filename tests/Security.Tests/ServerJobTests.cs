using System;
using System.IO;
using System.Linq;
using DesktopSecurity;
using Xunit;

namespace Security.Tests
{
    public class ServerJobTests : WorkDir
    {
        [Fact]
        public void LicenceAndTrial_RefusedByTheServer()
        {
            using var server = new StubServer("token");
            Environment.SetEnvironmentVariable("EDR_PHP_URL", server.Url + "validade.php");
            Environment.SetEnvironmentVariable("EDR_SECRET_TOKEN", "token");
            Assert.Contains("Trial denied or expired.", RefusedAtTheMenu("2\n3\n"));
            Assert.Contains("POST action=start_trial key= -> TRIAL_EXPIRED", server.Lines(1));

            Assert.False(Program.ValidateLicenseOnline("KEY-1", "UNKNOWN"));
            Environment.SetEnvironmentVariable("EDR_SECRET_TOKEN", "wrong");
            Assert.False(Program.ValidateLicenseOnline("KEY-1", "UNKNOWN"));
            // Three lines are awaited: the trial, then two checks, answered LICENSE_INVALID with
            // the right token and ACCESS_DENIED with the wrong one.
            Assert.Equal(new[] { "LICENSE_INVALID", "ACCESS_DENIED" }, server.Lines(3).Where(l => l.Contains("check_license")).Select(l => l.Split(' ').Last()));

            // Both malformed replies yield null rather than an exception.
            Assert.Null(Program.DecryptPhpResponse("not base64!", "key"));
            Assert.Null(Program.DecryptPhpResponse(Convert.ToBase64String(new byte[15]), "key"));
        }

        [Fact]
        public void LicenceKeyOnAFirstRun_IsSentAndRefused()
        {
            using var server = new StubServer("token");
            Environment.SetEnvironmentVariable("EDR_PHP_URL", server.Url + "validade.php");
            Environment.SetEnvironmentVariable("EDR_SECRET_TOKEN", "token");

            string output = RefusedAtTheMenu("1\nKEY-1\n3\n");

            // A refused key is sent once, and neither the licence file nor the mode file is
            // written.
            Assert.Contains("POST action=check_license key=KEY-1 -> LICENSE_INVALID", server.Lines(1));
            Assert.False(File.Exists(Program.LicenseFilePath));
            Assert.False(File.Exists(Program.ModeFilePath));
            // Splitting on the prompt counts its showings; two mean the menu came back after the
            // refusal.
            Assert.Equal(2, output.Split("Choice (1-3): ").Length - 1);
        }

        /// <summary>Answers the licence menu with <paramref name="input"/>; the check must refuse.</summary>
        private static string RefusedAtTheMenu(string input)
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Output is captured and stdin is replaced by the scripted answers; Out is restored in
            // finally.
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            try { Assert.False(Program.CheckLicenseAndTrial()); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        [Fact]
        public void VirusTotal_VerdictFromTheServerThenFromCache()
        {
            File.WriteAllText("listed.exe", "listed sample");
            File.WriteAllText("unlisted.exe", "unlisted sample");
            // Sample line: malicious 2, suspicious 1, undetected 60, harmless 7.
            File.WriteAllText("samples.txt", VirusTotalChecker.ComputeSha256("listed.exe") + " 2 1 60 7\n");
            using var server = new StubServer("token", Path.GetFullPath("samples.txt"));
            Environment.SetEnvironmentVariable("EDR_VT_API_URL", server.Url + "files/");
            Environment.SetEnvironmentVariable("EDR_VT_API_KEY", "key");

            var listed = VirusTotalChecker.CheckFile("listed.exe");
            // The expected detections are 3 = 2 + 1 and the expected engine count is 70 = 2 + 1 +
            // 60 + 7.
            Assert.Equal((VirusTotalChecker.VtVerdict.Malicious, 3, 70, false), (listed.Verdict, listed.Detections, listed.TotalEngines, listed.FromCache));
            var again = VirusTotalChecker.CheckFile("listed.exe");
            Assert.Equal((VirusTotalChecker.VtVerdict.Malicious, 3, true), (again.Verdict, again.Detections, again.FromCache));
            Assert.Equal(VirusTotalChecker.VtVerdict.Unknown, VirusTotalChecker.CheckFile("unlisted.exe").Verdict);
            var missing = VirusTotalChecker.CheckFile("missing.exe");
            Assert.Equal((VirusTotalChecker.VtVerdict.Unknown, "File not found."), (missing.Verdict, missing.Message));
        }
    }
}
