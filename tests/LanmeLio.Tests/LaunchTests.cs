using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace LanmeLio.Tests
{
    // LanmeLio.exe run as its user runs it, against the stand-ins: exit code and bootstrap.log.
    [Collection("stand-ins")]
    public class LaunchTests
    {
        readonly StandIns standIns;
        public LaunchTests(StandIns standIns) { this.standIns = standIns; }

        /// <summary>
        /// Every run made here carries a run id, which shows up in the RESULT line and in the names
        /// of preserved checker logs.
        /// </summary>
        Launch RunFor(string url, string rid, Dictionary<string, string> settings = null)
        {
            return standIns.RunWith(settings, "-u", StandIns.Payload(url), "-r", rid);
        }

        [Fact]
        public void Launches_the_checker_through_a_redirect_and_confirms_the_run_id()
        {
            // hop.exe is served as a redirect to NortaRaCheck.exe, so the log must record the hop
            // as well as the signature check and the launch.
            Launch run = RunFor(standIns.Url("hop.exe"), "job1");
            // Passing the log as the message prints it when the exit code is wrong; later tests
            // use the same pattern.
            Assert.True(run.ExitCode == 0, run.Log);
            Assert.Contains("Redirect -> " + standIns.Url("NortaRaCheck.exe"), run.Log);
            Assert.Contains("Authenticode verified (CN=GarveTo).", run.Log);
            Assert.Contains("Launched NortaRaCheck.exe --self-delete --run-id job1", run.Log);
            Assert.Matches(@"Checker confirmed on 127\.0\.0\.1:8777 after \d+ ms \(pid \d+, run id matched\)", run.Log);
            Assert.Contains("RESULT rid=job1 code=0 reason=checker launched and listening", run.Log);
        }

        [Fact]
        public void A_pinned_hash_is_checked()
        {
            string sha;
            // The pin is the upper-case hex SHA-256 of the signed checker, while the mismatch
            // message prints hashes in lower case, so the match case shows the comparison ignores
            // case.
            using (var hash = SHA256.Create())
                sha = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(standIns.SignedChecker))).Replace("-", "");
            string payload = StandIns.Payload(standIns.Url("NortaRaCheck.exe"));

            Launch match = standIns.Run("-u", payload, "-h", sha, "-r", "pinned");
            Assert.True(match.ExitCode == 0, match.Log);
            Assert.Contains("Hash verified.", match.Log);

            // Sixty-four zeros is a well-formed SHA-256 that cannot match the file, which must end
            // the run with exit 5.
            Launch mismatch = standIns.Run("-u", payload, "-h", new string('0', 64), "-r", "pinned");
            Assert.Equal(5, mismatch.ExitCode);
            Assert.Contains("REJECT(5): hash mismatch (expected " + new string('0', 64) + ", got " + sha.ToLowerInvariant() + ")", mismatch.Log);
        }

        [Theory]
        [InlineData("", "REJECT(2): no arguments (expected -u <payload>)")]
        [InlineData("-u", "REJECT(2): bad arguments (expected -u <payload> [-h <sha256>])")]
        [InlineData("-x y", "REJECT(2): bad arguments")]
        [InlineData("-r x -u not*base64", "REJECT(2): bad launch payload: payload is not base64")]
        public void Bad_arguments_and_payloads_exit_2(string args, string expected)
        {
            // Splitting on spaces with empty entries removed turns the empty case into no
            // arguments at all; the last case puts -r before -u.
            Launch run = standIns.Run(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(2, run.ExitCode);
            Assert.Contains(expected, run.Log);
        }

        /// <summary>
        /// wrong/ holds a copy of LanmeLio.exe under the checker's name, other/ a checker signed by
        /// another certificate, and big.exe is 52428801 bytes; the first two URLs are refused from
        /// the URL alone.
        /// </summary>
        [Theory]
        [InlineData("http://localhost/NortaRaCheck.exe", 3, "u is not https")]
        [InlineData("https://example.invalid/NortaRaCheck.exe", 3, "host not allowed: example.invalid")]
        [InlineData("away.exe", 3, "redirected to host not allowed: example.invalid")]
        [InlineData("tohttp.exe", 3, "redirected to non-https http://localhost:")]
        [InlineData("missing.exe", 4, "download failed: HTTP 404 (NoSuchKey: The specified key does not exist.)")]
        [InlineData("loop.exe", 4, "too many redirects")]
        [InlineData("big.exe", 4, "download too large (52428801 bytes)")]
        [InlineData("page.html", 7, "not an executable: HTML/XML, 33 bytes")]
        [InlineData("wrong/NortaRaCheck.exe", 8, "not the expected checker: internal name 'LanmeLio.exe', expected 'NortaRaCheck.exe'")]
        [InlineData("other/NortaRaCheck.exe", 6, "signature invalid (signed=True valid=True chains=False subject=CN=OtherSigner)")]
        public void What_must_not_run_is_refused_with_its_code_and_reason(string url, int code, string reason)
        {
            Launch run = RunFor(url.Contains("://") ? url : standIns.Url(url), "refused");
            Assert.True(code == run.ExitCode, run.Log);
            Assert.Contains("REJECT(" + code + "): " + reason, run.Log);
            Assert.Contains("RESULT rid=refused code=" + code + " reason=" + reason, run.Log);
            // A refusal must leave no run folder under data/NortaRa; the assertion also passes
            // when that folder was never made.
            Assert.False(Directory.Exists(Path.Combine(run.Data, "NortaRa")) && Directory.GetDirectories(Path.Combine(run.Data, "NortaRa")).Any());
        }

        // The checker's port is held first: by a listener that never answers (our checker cannot listen and exits),
        // by another run's checker answering 409, or by an older checker's bare 200.
        [Theory]
        [InlineData(0, 9, "REJECT(9): checker exited after")]
        [InlineData(409, 11, "REJECT(11): port 8777 is held by a checker from a different run (run id mismatch after")]
        [InlineData(200, 0, "did not confirm the run id - expected for a checker older than 1.2.1.0.")]
        public void A_checker_that_does_not_come_up_is_reported(int heldWith, int code, string expected)
        {
            var held = new TcpListener(IPAddress.Loopback, StandIns.CheckerPort);
            var http = new HttpListener();
            if (heldWith == 0) held.Start();
            else
            {
                http.Prefixes.Add("http://127.0.0.1:" + StandIns.CheckerPort + "/");
                http.Start();
                new Thread(() =>
                {
                    try { while (true) { var ctx = http.GetContext(); ctx.Response.StatusCode = heldWith; ctx.Response.Close(); } }
                    catch { }
                }) { IsBackground = true }.Start();
            }
            try
            {
                Launch run = standIns.RunWith(new Dictionary<string, string> { { "HP.ProbeRequestTimeoutMs", "500" } },
                    "-u", StandIns.Payload(standIns.Url("NortaRaCheck.exe")), "-r", "held");
                Assert.True(code == run.ExitCode, run.Log);
                Assert.Contains(expected, run.Log);
                // Only the checker that exited is expected to leave its log behind under the run
                // id.
                if (code == 9) Assert.NotEmpty(run.PreservedCheckerLogs("held"));
            }
            finally
            {
                // The port is released in finally so a failed assertion does not leave 8777 held
                // for the next test.
                held.Stop();
                if (http.IsListening) http.Close();
            }
        }

        [Fact]
        public void A_checker_that_never_answers_is_stopped()
        {
            // HP.WebSocketPort is pointed at a port FreePort has just released, where nothing
            // listens, and the run must report the checker as never answering, stop it and exit
            // with 10.
            Launch run = standIns.RunWith(new Dictionary<string, string> { { "HP.WebSocketPort", StandIns.FreePort().ToString() }, { "HP.ListenerProbeMs", "1500" } },
                "-u", StandIns.Payload(standIns.Url("NortaRaCheck.exe")), "-r", "silent");
            Assert.True(run.ExitCode == 10, run.Log);
            Assert.Contains("Stopped the non-serving checker", run.Log);
            Assert.Contains("never answered on 127.0.0.1:", run.Log);
            Assert.NotEmpty(run.PreservedCheckerLogs("silent"));
        }

        [Fact]
        public void Logs_are_pruned_and_rotated_and_old_run_folders_removed_with_their_logs_kept()
        {
            // Both runs share this one Launch, so the files seeded here and those left by the
            // first run are still there for the second.
            var run = new Launch();
            string temp = Path.Combine(run.Temp, "NortaRa"), old = Path.Combine(run.Data, "NortaRa", new string('a', 32));
            Directory.CreateDirectory(temp);
            // Seven checker logs aged one to seven hours; afterwards only r0 to r4, the five
            // newest, may remain.
            for (int i = 0; i < 7; i++)
            {
                string log = Path.Combine(temp, "checker-r" + i + "-NortaRaCheck.log");
                File.WriteAllText(log, "checker log " + i);
                File.SetLastWriteTimeUtc(log, DateTime.UtcNow.AddHours(-1 - i));
            }
            // One byte over 1 MiB, so the run must rotate it to bootstrap.log.1 and write its
            // RESULT line to a fresh bootstrap.log.
            File.WriteAllText(Path.Combine(temp, "bootstrap.log"), new string('x', 1024 * 1024 + 1));
            string config = File.ReadAllText(Path.Combine(standIns.Stubs, "LanmeLio.exe.config"));
            // missing.exe fails the download with exit 4, showing the pruning and rotation also
            // happen on a run that is refused.
            string[] args = { "-u", StandIns.Payload(standIns.Url("missing.exe")), "-r", "tidy" };

            standIns.RunIn(run, config, args);
            Assert.Equal(4, run.ExitCode);
            Assert.Equal(new[] { "checker-r0-NortaRaCheck.log", "checker-r1-NortaRaCheck.log", "checker-r2-NortaRaCheck.log",
                "checker-r3-NortaRaCheck.log", "checker-r4-NortaRaCheck.log" },
                Directory.GetFiles(temp, "checker-*.log").Select(Path.GetFileName).OrderBy(n => n).ToArray());
            Assert.True(new FileInfo(Path.Combine(temp, "bootstrap.log.1")).Length > 1024 * 1024);
            Assert.Contains("RESULT rid=tidy code=4", File.ReadAllText(Path.Combine(temp, "bootstrap.log")));

            // A run folder named by 32 characters is placed under data/NortaRa; the second run
            // must remove it and keep its log in the temp folder as checker-<folder
            // name>-NortaRaCheck.log.
            Directory.CreateDirectory(old);
            File.WriteAllText(Path.Combine(old, "NortaRaCheck.log"), "old run");
            standIns.RunIn(run, config, args);
            Assert.False(Directory.Exists(old));
            Assert.Equal("old run", File.ReadAllText(Path.Combine(temp, "checker-" + new string('a', 32) + "-NortaRaCheck.log")));
        }

        [Fact]
        public void Settings_come_from_the_config_and_the_shipped_one_keeps_the_production_defaults()
        {
            string shipped = File.ReadAllText(Path.Combine(standIns.Stubs, "..", "src", "LanmeLio", "App.config"));
            // The shipped App.config does not allow localhost, so even a valid payload is refused
            // with exit 3; no -r is given here.
            Launch production = standIns.RunIn(new Launch(), shipped, "-u", StandIns.Payload(standIns.Url("NortaRaCheck.exe")));
            Assert.Equal(3, production.ExitCode);
            Assert.Contains("REJECT(3): host not allowed: localhost", production.Log);

            Launch newer = RunFor(standIns.Url("NortaRaCheck.exe"), "min", new Dictionary<string, string> { { "HP.MinCheckerVersion", "1.3.0.0" } });
            Assert.Equal(8, newer.ExitCode);
            Assert.Contains("REJECT(8): not the expected checker: version 1.2.1.0 is older than the minimum 1.3.0.0", newer.Log);
        }
    }
}
