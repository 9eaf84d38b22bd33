using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LanmeLio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.Tests
{
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }

    // Prepares the stand-ins (stubs/prepare.sh), serves a folder of downloads over HTTPS on localhost with
    // stubs/serve.py, and runs LanmeLio.exe as a launch link does, each run in a folder of its own.
    public class StandIns : IDisposable
    {
        public const int CheckerPort = 8777;
        public readonly string Stubs;
        /// <summary>
        /// Field initializers run before the constructor body, so Www and Port are already set when
        /// the redirect files below are written.
        /// </summary>
        public readonly string Www = NewFolder();
        public readonly int Port = FreePort();
        readonly Process server;

        public StandIns()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "prepare.sh"))) dir = Path.GetDirectoryName(dir);
            Stubs = Path.Combine(dir, "stubs");
            // prepare.sh must exit 0; its out/www is copied so the additions below leave it
            // untouched.
            Assert.Equal(0, Exec("bash", Quote(Path.Combine(Stubs, "prepare.sh")), null).Item1);

            CopyTree(Path.Combine(Stubs, "out", "www"), Www);
            Directory.CreateDirectory(Path.Combine(Www, "wrong"));
            // LanmeLio.exe itself under the checker's name, whose internal name gives the "not the
            // expected checker" refusal.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanmeLio.exe"), Path.Combine(Www, "wrong", "NortaRaCheck.exe"));
            // 33 bytes of HTML, the size the "not an executable" refusal quotes.
            File.WriteAllText(Path.Combine(Www, "page.html"), "<html><body>Sign in</body></html>");
            // 50 MiB plus one byte, 52428801, the size the "download too large" refusal quotes.
            using (var big = File.Create(Path.Combine(Www, "big.exe"))) big.SetLength(50L * 1024 * 1024 + 1);
            // Each .redirect file gives the URL its namesake redirects to; loop.exe points at
            // itself, tohttp.exe at plain http and away.exe at a host that is not allowed.
            File.WriteAllText(Path.Combine(Www, "hop.exe.redirect"), Url("NortaRaCheck.exe"));
            File.WriteAllText(Path.Combine(Www, "loop.exe.redirect"), Url("loop.exe"));
            File.WriteAllText(Path.Combine(Www, "tohttp.exe.redirect"), "http://localhost:" + Port + "/NortaRaCheck.exe");
            File.WriteAllText(Path.Combine(Www, "away.exe.redirect"), "https://example.invalid/NortaRaCheck.exe");

            server = Process.Start(new ProcessStartInfo("python3", Quote(Path.Combine(Stubs, "serve.py")) + " " + Quote(Www) + " " + Port)
                { UseShellExecute = false });
            // Waits at most 50 times 100 ms, about 5 s, for the server's port to accept
            // connections, and goes on even if it never does.
            for (int i = 0; i < 50 && !Listening(Port); i++) Thread.Sleep(100);
        }

        public string Url(string path) { return "https://localhost:" + Port + "/" + path; }

        public string SignedChecker { get { return Path.Combine(Stubs, "out", "www", "NortaRaCheck.exe"); } }

        // {"v":1,"rcu":url} encrypted as the launch-link service does, with LanmeLio's own key and IV.
        public static string Payload(string url) { return Encrypt("{\"v\":1,\"rcu\":\"" + url + "\"}"); }

        /// <summary>
        /// Encrypts as the launch-link service does with LaunchPayload's own key: its private
        /// static MaskedKey is XORed byte by byte with Mask, and that key with IV drives DES, whose
        /// provider defaults to CBC with PKCS7 padding, before Base64.
        /// </summary>
        public static string Encrypt(string plaintext)
        {
            Func<string, byte[]> field = name => (byte[])typeof(LaunchPayload)
                .GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            byte[] masked = field("MaskedKey"), mask = field("Mask");
            byte[] key = masked.Select((b, i) => (byte)(b ^ mask[i])).ToArray();
            using (var des = new DESCryptoServiceProvider())
            using (ICryptoTransform enc = des.CreateEncryptor(key, field("IV")))
            {
                byte[] data = Encoding.UTF8.GetBytes(plaintext);
                return Convert.ToBase64String(enc.TransformFinalBlock(data, 0, data.Length));
            }
        }

        // Runs LanmeLio.exe in a folder of its own with the local settings (allowed host localhost) plus the given
        // ones, once any checker left by an earlier run has gone from its port.
        public Launch Run(params string[] args) { return RunWith(null, args); }

        public Launch RunWith(Dictionary<string, string> settings, params string[] args)
        {
            // Given settings are applied after the localhost host allowance, so they can override
            // it; values go into the XML unescaped and must hold no quotes or angle brackets.
            var all = new Dictionary<string, string> { { "HP.AllowedHostSuffixes", "localhost" } };
            if (settings != null) foreach (var kv in settings) all[kv.Key] = kv.Value;
            return RunIn(new Launch(), "<configuration><appSettings>"
                + String.Concat(all.Select(kv => "<add key=\"" + kv.Key + "\" value=\"" + kv.Value + "\" />"))
                + "</appSettings></configuration>", args);
        }

        public Launch RunIn(Launch run, string config, params string[] args)
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanmeLio.exe"), Path.Combine(run.Folder, "LanmeLio.exe"), true);
            File.WriteAllText(Path.Combine(run.Folder, "LanmeLio.exe.config"), config);
            for (int i = 0; i < 100 && Listening(CheckerPort); i++) Thread.Sleep(100);

            // Under Mono, TMPDIR and XDG_DATA_HOME steer the temp path and local application data
            // into the run folder, which is where bootstrap.log and the NortaRa run folders are
            // looked for.
            var env = new Dictionary<string, string> { { "TMPDIR", run.Temp }, { "XDG_DATA_HOME", run.Data } };
            run.ExitCode = Exec("mono", Quote(Path.Combine(run.Folder, "LanmeLio.exe")) + " " + String.Join(" ", args.Select(Quote)), env).Item1;
            string log = Path.Combine(run.Temp, "NortaRa", "bootstrap.log");
            // A run that wrote no log gives an empty Log, so a Contains assertion fails instead of
            // the read throwing.
            run.Log = File.Exists(log) ? File.ReadAllText(log) : "";
            return run;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lanmelio-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static bool Listening(int port)
        {
            try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return true; } }
            catch (SocketException) { return false; }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is released again before returning, so
            // another process could take it in between.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Tuple<int, string> Exec(string file, string args, Dictionary<string, string> env)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var kv in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                // Standard error is drained in the background while standard output is read, so a
                // child filling either pipe cannot block; callers here use only the exit code.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + err.Result;
                // A child that runs for more than 120 s fails the test.
                Assert.True(p.WaitForExit(120000), file + " " + args + " did not finish");
                return Tuple.Create(p.ExitCode, output);
            }
        }

        /// <summary>
        /// Only wraps in double quotes, which keeps paths with spaces together; a double quote
        /// inside the argument is not escaped.
        /// </summary>
        static string Quote(string arg) { return "\"" + arg + "\""; }

        static void CopyTree(string from, string to)
        {
            // Directories are made first so each copied file has its folder; the relative part is
            // whatever follows the source prefix.
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(to + dir.Substring(from.Length));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, to + file.Substring(from.Length));
        }

        public void Dispose()
        {
            // Deletes the shared lanmelio-tests root, taking Www and every run folder with it.
            try { server.Kill(); } catch { }
            try { Directory.Delete(Path.Combine(Path.GetTempPath(), "lanmelio-tests"), true); } catch { }
        }
    }

    /// <summary>
    /// One run's folder with its tmp and data subfolders, plus the exit code and bootstrap.log text
    /// that RunIn fills in.
    /// </summary>
    public class Launch
    {
        public readonly string Folder, Temp, Data;
        public int ExitCode;
        public string Log;

        public Launch()
        {
            Folder = StandIns.NewFolder();
            Temp = Path.Combine(Folder, "tmp");
            Data = Path.Combine(Folder, "data");
            // Only tmp is created; data is left for LanmeLio to make, which the refusal test
            // relies on when it allows that folder to be absent.
            Directory.CreateDirectory(Temp);
        }

        public string[] PreservedCheckerLogs(string rid)
        {
            string dir = Path.Combine(Temp, "NortaRa");
            // Finds checker logs kept under this run id, named checker-<rid>-*.log.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "checker-" + rid + "-*.log") : new string[0];
        }
    }
}
