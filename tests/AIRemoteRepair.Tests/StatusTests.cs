/*
 * Tests Status.Take and Status.ReportText, plus the --check mode of the built program run under
 * mono. Take is called from a chosen working folder with TS_* variables set, and these variables
 * change what the Stubs folder reports. Results are checked through Snapshot fields such as
 * Overall, Headline, Ip, Source and SshOpen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests change the working folder, the TS_* variables and the client-info file, so none
// runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AIRemoteRepair.Tests
{
    public class StatusTests
    {
        /// <summary>
        /// Climbs five folders up from the test output folder, so it depends on the build output
        /// layout.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));

        // Runs Status.Take from dir with the given TS_* variables ("NAME=value") set.
        internal static Snapshot Take(string dir, params string[] env)
        {
            string old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            foreach (var e in env) Environment.SetEnvironmentVariable(e.Split('=')[0], e.Substring(e.IndexOf('=') + 1));
            try { return Status.Take(); }
            finally {
                Environment.CurrentDirectory = old;
                // Setting null removes each variable, including any value it had before the call.
                foreach (var e in env) Environment.SetEnvironmentVariable(e.Split('=')[0], null);
            }
        }

        static string EmptyDir()
        {
            // A random name under the temp folder gives a folder with no Tailscale CLI in it.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void CheckPrintsPayloadAndExitsByStatus()
        {
            string exe = typeof(Status).Assembly.Location;
            Func<string, Tuple<string, int>> check = dir => {
                // Runs the assembly as its own process so its output and exit code can be checked;
                // the variables go only to that child process.
                var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --check") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
                psi.EnvironmentVariables["TS_STATE"] = "Running";
                psi.EnvironmentVariables["TS_IPS"] = "100.88.1.2";
                psi.EnvironmentVariables["TS_DNSNAME"] = "pc.example.ts.net.";
                using (var p = Process.Start(psi)) {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return Tuple.Create(output, p.ExitCode);
                }
            };

            var ok = check(Stubs);
            Assert.Contains("\"Status\":\"ok\"", ok.Item1);
            Assert.Contains("\"Source\":\"cli\"", ok.Item1);
            Assert.Contains("\"TailscaleIP\":\"100.88.1.2\"", ok.Item1);
            // The trailing dot of TS_DNSNAME is dropped in FQDN.
            Assert.Contains("\"FQDN\":\"pc.example.ts.net\"", ok.Item1);
            Assert.Equal(0, ok.Item2);

            var bad = check(EmptyDir());
            Assert.Contains("\"Status\":\"bad\"", bad.Item1);
            Assert.Equal(1, bad.Item2);
        }

        [Fact]
        public void CliStatesMapToOverall()
        {
            var offline = Take(Stubs, "TS_ONLINE=false");
            Assert.Equal(Overall.Warn, offline.Overall);
            Assert.Equal("連線異常", offline.Headline);
            Assert.Equal(Overall.Bad, Take(Stubs, "TS_STATE=NeedsLogin").Overall);
            Assert.Equal("尚未加入維修網路", Take(Stubs, "TS_STATE=NoState").Headline);
            Assert.Equal("服務已停止", Take(Stubs, "TS_STATE=Stopped").Headline);
            var other = Take(Stubs, "TS_STATE=Starting");
            Assert.Equal(Overall.Warn, other.Overall);
            Assert.Contains("Starting", other.Headline);

            // When both an IPv6 and an IPv4 address are listed, Ip is the IPv4 one.
            Assert.Equal("100.70.0.9", Take(Stubs, "TS_IPS=fd7a::9 100.70.0.9").Ip);

            // TS_DOWN makes the CLI path fail, so Source comes from elsewhere and BackendState
            // stays null.
            var down = Take(Stubs, "TS_DOWN=1");
            Assert.NotEqual("cli", down.Source);
            Assert.Null(down.BackendState);
        }

        [Fact]
        public void HangingCliFallsThroughAfterTimeout()
        {
            string dir = EmptyDir();
            string cli = Path.Combine(dir, "Tailscale", "tailscale.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(cli));
            // This tailscale.exe is a shell script that sleeps for 120 seconds, so Take must
            // abandon it on a timeout; the 60-second bound shows it didn't wait.
            File.WriteAllText(cli, "#!/bin/sh\nexec sleep 120\n");
            Process.Start("chmod", "+x \"" + cli + "\"").WaitForExit();

            var watch = Stopwatch.StartNew();
            var snap = Take(dir);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "took " + watch.Elapsed);
            Assert.NotEqual("cli", snap.Source);
        }

        [Fact]
        public void SshOpenWhilePort22Listens()
        {
            // A listener on loopback port 22 is enough for SshOpen to be true.
            var listener = new TcpListener(IPAddress.Loopback, 22);
            listener.Start();
            try { Assert.True(Take(Stubs).SshOpen); }
            finally { listener.Stop(); }
        }

        [Fact]
        public void ReportTextLeavesOutEmptyLines()
        {
            var snap = new Snapshot { Computer = "PC1", Headline = "可以連線", Ip = "100.64.0.5" };
            // A JobId of "n/a" is left out like an empty one, and the 主機名稱 line is skipped while
            // Fqdn is unset.
            var info = new ClientInfo { JobId = "n/a" };
            string text = Status.ReportText(snap, info);
            Assert.Contains("IP 位址:100.64.0.5", text);
            Assert.DoesNotContain("案件編號", text);
            Assert.DoesNotContain("主機名稱", text);
            info.JobId = "";
            Assert.DoesNotContain("案件編號", Status.ReportText(snap, info));

            snap.Fqdn = "pc.example.ts.net"; info.JobId = "J-7";
            text = Status.ReportText(snap, info);
            Assert.Contains("主機名稱:pc.example.ts.net", text);
            Assert.Contains("案件編號:J-7", text);
        }
    }
}
