using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace LanmeLio
{
    internal static class Program
    {
        static readonly string[] AllowedHostSuffixes = Csv(Cfg("HP.AllowedHostSuffixes", ".garveto.in,.amazonaws.com"));
        static readonly string ExpectedSigner = Cfg("HP.ExpectedSigner", "GarveTo");
        static readonly string ExpectedPayloadName = Cfg("HP.ExpectedPayloadName", "NortaRaCheck.exe");
        static readonly Version MinCheckerVersion = ParseVersion(Cfg("HP.MinCheckerVersion", "1.1.0.0"), new Version(1, 1, 0, 0));

        static volatile string RunId = "-";                 // correlation id for this launch; stamped on every log line
        static readonly int ListenerProbeMs = ParseInt(Cfg("HP.ListenerProbeMs", "8000"), 8000);
        static readonly int CheckerPort = ParseInt(Cfg("HP.WebSocketPort", "8777"), 8777);   // the port the checker listens on
        static readonly int ProbeRequestTimeoutMs = ParseInt(Cfg("HP.ProbeRequestTimeoutMs", "1500"), 1500); // timeout of ONE readiness probe request
        static readonly Version MinConfirmingCheckerVersion = new Version(1, 2, 1, 0);        // first checker that echoes ?rid confirmation
        static readonly string AppVersion = typeof(Program).Assembly.GetName().Version.ToString();
        const long MaxLogBytes = 1024 * 1024;       // rotate bootstrap.log past 1 MB
        const long MaxDownloadBytes = 50L * 1024 * 1024;   // refuse anything bigger than 50 MB
        const int DownloadTimeoutMs = 60000;
        const int MaxRedirects = 5;
        // Developer kill-switch for the Authenticode check (default on).
        static readonly bool VerifyDownload = !String.Equals(Cfg("HP.VerifyDownload", "true"), "false", StringComparison.OrdinalIgnoreCase);

        [STAThread]
        static int Main(string[] args)
        {
            string working = null;
            try
            {
                if (args == null || args.Length == 0)
                {
                    Log("Invoked: (no args)");
                    return Fail(2, "no arguments (expected -u <payload>)", null);
                }
                var parsed = ParseArgs(args);
                if (parsed == null)
                {
                    Log("Invoked: " + args.Length + " unrecognised argument(s)");   // shape only, never the contents
                    return Fail(2, "bad arguments (expected -u <payload> [-h <sha256>])", null);
                }
                string payload = parsed.ContainsKey("u") ? parsed["u"].Trim() : null;      // the encrypted launch payload
                string expectedSha = parsed.ContainsKey("h") ? parsed["h"].Trim() : null;   // optional hash pin
                string bareRid = parsed.ContainsKey("r") ? parsed["r"] : null;             // run id
                RunId = SanitiseRunId(bareRid);
                Log("Invoked: -u <" + (payload == null ? 0 : payload.Length) + " chars> -h " + (expectedSha ?? "-"));   // shape only
                LogEnvironment();
                if (String.IsNullOrEmpty(payload))
                {
                    return Fail(2, "missing -u (encrypted launch payload)", null);
                }

                string reason;
                string url = LaunchPayload.GetDownloadUrl(payload, out reason);
                if (url == null) return Fail(2, "bad launch payload: " + reason, null);
                Log("Download URL: " + StripQuery(url));
                Uri dl;
                if (!Uri.TryCreate(url, UriKind.Absolute, out dl)) return Fail(2, "u is not a valid URL", null);
                if (dl.Scheme != Uri.UriSchemeHttps) return Fail(3, "u is not https", null);
                if (!HostAllowed(dl.Host)) return Fail(3, "host not allowed: " + dl.Host, null);

                LogProxyFor(dl);   // a proxy changes what a corporate endpoint sees at TLS inspection, so record it

                // Single instance per profile: a double-clicked button or a launch while another is still on its
                // 60 s download timeout must not run two checkers (they would fight over the checker port).
                using (var singleInstance = new Mutex(false, "Local\\LanmeLio"))
                {
                    try { if (!singleInstance.WaitOne(TimeSpan.FromMinutes(2))) return Fail(1, "another launch is still in progress", null); }
                    catch (AbandonedMutexException) { /* a previous launch died holding it; we own it now */ }
                    try { return Run(dl, expectedSha, ref working); }
                    finally { try { singleInstance.ReleaseMutex(); } catch { } }
                }
            }
            catch (Exception ex)
            {
                return Fail(1, "unhandled: " + ex.Message, working);
            }
        }

        static int Run(Uri dl, string expectedSha, ref string working)
        {
            StopRunningCheckers();   // a previous run's checker would hold the port

            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string root = Path.Combine(localApp, "NortaRa");
            CleanOldRunFolders(root);
            PruneLogs(Path.Combine(Path.GetTempPath(), "NortaRa"), "checker-*.log");

            working = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(working);

            string dest = Path.Combine(working, "NortaRaCheck.exe");
            string why;
            int rc = Download(dl, dest, out why);
            if (rc != 0) return Fail(rc, why, working);
            Log("Downloaded " + new FileInfo(dest).Length + " bytes -> " + dest);

            // A failed download must not reach CreateProcess, whose “not a valid Win32 application” error carries no path.
            string notExe = DescribeIfNotExe(dest);
            if (notExe != null) return Fail(7, "not an executable: " + notExe + " — the download URL likely returned an error page", working);

            string wrong = DescribeIfNotChecker(dest);
            if (wrong != null) return Fail(8, "not the expected checker: " + wrong, working);

            if (!String.IsNullOrEmpty(expectedSha))
            {
                string got = Sha256Hex(dest);
                if (!got.Equals(expectedSha, StringComparison.OrdinalIgnoreCase))
                    return Fail(5, "hash mismatch (expected " + expectedSha + ", got " + got + ")", working);
                Log("Hash verified.");
            }

            if (VerifyDownload)
            {
                SignatureInfo sig = WinTrust.Verify(dest, ExpectedSigner);
                if (!sig.Signed || !sig.Valid || !sig.ChainsToExpectedSigner)
                    return Fail(6, "signature invalid (signed=" + sig.Signed + " valid=" + sig.Valid
                        + " chains=" + sig.ChainsToExpectedSigner + " subject=" + sig.SignerSubject + ")", working);
                Log("Authenticode verified (" + sig.SignerSubject + ").");
            }
            else
            {
                Log("WARNING: HP.VerifyDownload=false — signature check skipped (test mode only).");
            }

            // The readiness event is created and reset BEFORE the launch; the child signals it once its listener is up.
            EventWaitHandle ready = null;
            try
            {
                ready = new EventWaitHandle(false, EventResetMode.ManualReset, ReadyEventName(RunId));
                ready.Reset();
            }
            catch (Exception ex)
            {
                Log("Could not create the readiness event (continuing on the HTTP probe alone): " + ex.Message);
            }

            string args = "--self-delete --run-id " + RunId;   // checker deletes its own folder
            ProcessStartInfo psi = new ProcessStartInfo(dest, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = working
            };

            Process child;
            try { child = Process.Start(psi); }
            catch (Exception ex) { if (ready != null) ready.Dispose(); return Fail(9, "could not start the checker: " + ex.Message, working); }

            using (child)
            using (ready)
            {
                int childPid = -1;
                try { childPid = child.Id; } catch { }

                Log("Launched NortaRaCheck.exe " + args + " (pid " + childPid + ")");

                // The checker is alive if it answers an HTTP probe, or signals the event. A checker can be
                // perfectly healthy while this process can't reach it (proxy/TLS to localhost).
                long waitedMs; bool signalled;
                Readiness serving = WaitForChecker(child, ready, out waitedMs, out signalled);
                switch (serving)
                {
                    case Readiness.Confirmed:
                        Log("Checker confirmed on 127.0.0.1:" + CheckerPort + " after " + waitedMs + " ms (pid " + childPid + ", run id matched)");
                        break;
                    case Readiness.Listening:
                        Log("WARNING: checker answered on 127.0.0.1:" + CheckerPort + " after " + waitedMs + " ms (pid " + childPid
                            + ") but did not confirm the run id - expected for a checker older than " + MinConfirmingCheckerVersion + ".");
                        break;
                    case Readiness.Foreign:
                        PreserveCheckerLog(working);
                        StopChild(child, childPid);
                        return Fail(11, "port " + CheckerPort + " is held by a checker from a different run (run id mismatch after "
                            + waitedMs + " ms); ours is pid " + childPid, working);
                    default:
                        bool exited = false; int exitCode = -1;
                        try { exited = child.HasExited; if (exited) exitCode = child.ExitCode; } catch { }
                        if (signalled)
                        {
                            // It signalled, so its listener IS up; this process just can't HTTP-probe it. Warn only — never kill it.
                            Log("WARNING: could not reach 127.0.0.1:" + CheckerPort + " from this process within " + waitedMs
                                + " ms, but the checker signalled its listener was up (pid " + childPid + ", exited="
                                + exited + (exited ? ", exit code " + exitCode : "") + "). Treating as served; the probe request may be blocked locally.");
                            break;
                        }
                        PreserveCheckerLog(working);
                        if (exited)
                        {
                            return Fail(9, "checker exited after " + waitedMs + " ms without ever listening on " + CheckerPort
                                + " (pid " + childPid + ", exit code " + exitCode + ") - see the checker log in %TEMP%\\NortaRa\\", working);
                        }
                        StopChild(child, childPid);
                        return Fail(10, "checker is running (pid " + childPid + ") but never answered on 127.0.0.1:" + CheckerPort
                            + " within " + waitedMs + " ms, and never signalled its listener", working);
                }
            }
            Log("RESULT rid=" + RunId + " code=0 reason=checker launched and listening");
            return 0;
        }

        // Stops our checker when it is not serving, or when another run's checker holds the port.
        static void StopChild(Process child, int pid)
        {
            try
            {
                if (!child.HasExited)
                {
                    child.Kill();
                    child.WaitForExit(5000);
                    Log("Stopped the non-serving checker (pid " + pid + ")");
                }
            }
            catch (Exception ex)
            {
                Log("Could not stop the non-serving checker (pid " + pid + "): " + ex.Message);
            }
        }

        // Named event the checker signals when its listener is up; must match the checker's name for it.
        static string ReadyEventName(string runId) { return @"Local\NortaRaCheck.Ready." + (String.IsNullOrEmpty(runId) ? "-" : runId); }

        enum Readiness { None, Listening, Confirmed, Foreign }

        // Outcomes: could not connect / listener up / our checker confirmed / someone else's checker.
        static Readiness ProbeChecker()
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(
                    "http://127.0.0.1:" + CheckerPort + "/hp-ready?rid=" + Uri.EscapeDataString(RunId));
                req.Method = "GET";
                req.Timeout = ProbeRequestTimeoutMs;         // 200 must come quickly; the caller's loop bounds the total wait
                req.ReadWriteTimeout = ProbeRequestTimeoutMs;
                req.KeepAlive = false;
                req.Proxy = null;                            // 127.0.0.1 must never be proxied
                req.UserAgent = "LanmeLio/" + AppVersion;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    return ConfirmsOurRun(resp) ? Readiness.Confirmed : Readiness.Listening;   // a bare 200 could be anyone
                }
            }
            catch (WebException ex)
            {
                // Any HTTP response at all means something accepted the request and is listening on the port.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null) return Readiness.None;
                using (resp)
                {
                    return resp.StatusCode == HttpStatusCode.Conflict ? Readiness.Foreign : Readiness.Listening;
                }
            }
            catch { return Readiness.None; }                 // connection refused and the rest: not ready yet
        }

        // True only when the 200 is ours. An old checker's 200 body has no rid key (not a match, and not a conflict),
        // which is exactly what lets the bootstrapper keep accepting those.
        static bool ConfirmsOurRun(HttpWebResponse resp)
        {
            if (resp.StatusCode != HttpStatusCode.OK) return false;
            try
            {
                using (Stream s = resp.GetResponseStream())
                {
                    if (s == null) return false;
                    byte[] buf = new byte[8192];
                    int total = 0, n;
                    while (total < buf.Length && (n = s.Read(buf, total, buf.Length - total)) > 0) total += n;
                    string body = Encoding.UTF8.GetString(buf, 0, total);
                    return body.IndexOf("hp_ready", StringComparison.Ordinal) >= 0
                        && body.IndexOf("\"rid\":\"" + RunId + "\"", StringComparison.Ordinal) >= 0;
                }
            }
            catch { return false; }                          // could not read it: no confirmation (warning path), never an error
        }

        // Probe + poll until the checker is listening, goes away, or ListenerProbeMs elapses. Probing at once rather
        // than after an initial sleep lets an already-serving checker return as soon as it is known to be serving.
        // waitedMs and signalled are resolved on every exit.
        static Readiness WaitForChecker(Process child, EventWaitHandle ready, out long waitedMs, out bool signalled)
        {
            Stopwatch sw = Stopwatch.StartNew();
            signalled = false;
            while (true)
            {
                if (!signalled) signalled = IsSignalled(ready);
                var readiness = ProbeChecker();
                if (readiness != Readiness.None)
                {
                    waitedMs = sw.ElapsedMilliseconds;
                    if (!signalled) signalled = IsSignalled(ready);   // one last look on the way out
                    return readiness;
                }
                // The checker has exited: stop waiting.
                try { if (child.HasExited) { waitedMs = sw.ElapsedMilliseconds; if (!signalled) signalled = IsSignalled(ready); return Readiness.None; } }
                catch { }
                if (sw.ElapsedMilliseconds >= ListenerProbeMs) { waitedMs = sw.ElapsedMilliseconds; if (!signalled) signalled = IsSignalled(ready); return Readiness.None; }
                Thread.Sleep(200);
            }
        }

        // False whenever the event is unavailable or unsignalled, so the HTTP probe stays decisive on its own.
        static bool IsSignalled(EventWaitHandle ready)
        {
            if (ready == null) return false;
            try { return ready.WaitOne(0); }
            catch { return false; }
        }

        // Copies the checker's per-run log out of the run folder (which is about to be deleted) so a
        // terminal failure still leaves its attribution behind. Run-id-prefixed, so parallel or
        // subsequent runs can never clobber one another.
        static void PreserveCheckerLog(string working)
        {
            if (String.IsNullOrEmpty(working)) return;
            try
            {
                string keepDir = Path.Combine(Path.GetTempPath(), "NortaRa");
                Directory.CreateDirectory(keepDir);
                foreach (string file in Directory.GetFiles(working, "*.log"))
                {
                    string keep = Path.Combine(keepDir, "checker-" + RunId + "-" + Path.GetFileName(file));
                    File.Copy(file, keep, true);
                    Log("Preserved checker log -> " + keep);
                }
            }
            catch (Exception ex)
            {
                Log("Could not preserve the checker log from " + working + ": " + ex.Message);
            }
        }

        static Dictionary<string, string> ParseArgs(string[] args)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].TrimStart('-', '/');
                if ((a != "u" && a != "h" && a != "r") || i + 1 >= args.Length || a == args[i]) return null;
                dict[a] = args[++i];
            }
            return dict;
        }

        // Stops already-running checker processes (images with the checker's file name) before start.
        static void StopRunningCheckers()
        {
            string name = Path.GetFileNameWithoutExtension(ExpectedPayloadName);
            foreach (Process p in Process.GetProcessesByName(name))
            {
                using (p)
                {
                    int pid = p.Id;
                    try
                    {
                        p.Kill();
                        if (p.WaitForExit(5000)) Log("Stopped running checker (pid " + pid + ")");
                        else Log("Checker pid " + pid + " did not exit within 5 s");
                    }
                    catch (Exception ex) { Log("Could not stop checker pid " + pid + ": " + ex.Message); }
                }
            }
        }

        static bool HostAllowed(string host)
        {
            return AllowedHostSuffixes.Any(s => s == "*" || host.EndsWith(s, StringComparison.OrdinalIgnoreCase)
                || (s.StartsWith(".") && host.Equals(s.Substring(1), StringComparison.OrdinalIgnoreCase)));
        }

        // Removes leftover run folders (safety net in case the checker's self-delete did not run).
        static void CleanOldRunFolders(string root)
        {
            if (!Directory.Exists(root)) return;
            foreach (string dir in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(dir);
                if (name.Length != 32 || !name.All(Uri.IsHexDigit)) continue;
                PreserveOldRunLogs(dir, name);
                try { Directory.Delete(dir, true); Log("Removed old run folder " + name); }
                catch (Exception ex) { Log("Could not remove old run folder " + name + " (in use?): " + ex.Message); }
            }
        }

        // Copies a run folder's diagnostics to %TEMP%\NortaRa before the folder goes.
        static void PreserveOldRunLogs(string dir, string folderName)
        {
            try
            {
                string keepDir = Path.Combine(Path.GetTempPath(), "NortaRa");
                Directory.CreateDirectory(keepDir);
                foreach (string file in Directory.GetFiles(dir, "*.log"))
                {
                    string keep = Path.Combine(keepDir, "checker-" + folderName + "-" + Path.GetFileName(file));
                    if (!File.Exists(keep)) File.Copy(file, keep);
                }
                PruneLogs(keepDir, "checker-*.log");
            }
            catch (Exception ex)
            {
                Log("Could not preserve logs from old run folder " + folderName + ": " + ex.Message);
            }
        }

        static int Download(Uri url, string dest, out string reason)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            Uri current = url;
            for (int hop = 0; hop <= MaxRedirects; hop++)
            {
                if (current.Scheme != Uri.UriSchemeHttps) { reason = "redirected to non-https " + StripQuery(current.ToString()); return 3; }
                if (!HostAllowed(current.Host)) { reason = "redirected to host not allowed: " + current.Host; return 3; }

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(current);
                req.AllowAutoRedirect = false;   // every hop is re-checked against the allow-list above
                req.Timeout = DownloadTimeoutMs;
                req.ReadWriteTimeout = DownloadTimeoutMs;
                req.UserAgent = "LanmeLio/" + AppVersion;

                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex)
                {
                    // HttpWebRequest surfaces non-2xx/3xx (such as 404) here; keep the status so the exit code is specific.
                    resp = ex.Response as HttpWebResponse;
                    if (resp == null) { reason = "download failed: " + ex.Message; return 4; }
                }
                using (resp)
                {
                    int status = (int)resp.StatusCode;
                    if (status >= 300 && status < 400)
                    {
                        string loc = resp.Headers["Location"];
                        if (String.IsNullOrEmpty(loc)) { reason = "HTTP " + status + " redirect without Location"; return 4; }
                        current = new Uri(current, loc);
                        Log("Redirect -> " + StripQuery(current.ToString()));
                        continue;
                    }
                    if (status != 200) { reason = "download failed: HTTP " + status + ErrorBodyHint(resp); return 4; }
                    if (resp.ContentLength > MaxDownloadBytes) { reason = "download too large (" + resp.ContentLength + " bytes)"; return 4; }
                    using (Stream io = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
                    {
                        byte[] buf = new byte[81920];
                        long total = 0; int n;
                        while ((n = io.Read(buf, 0, buf.Length)) > 0)
                        {
                            total += n;
                            if (total > MaxDownloadBytes) { reason = "download too large (over " + MaxDownloadBytes + " bytes)"; return 4; }
                            fs.Write(buf, 0, n);
                        }
                    }
                    reason = null; return 0;   // success
                }
            }
            reason = "too many redirects";
            return 4;
        }

        // Extracts S3 Code/Message from an error body so "HTTP 404" carries its cause.
        static string ErrorBodyHint(HttpWebResponse resp)
        {
            try
            {
                byte[] head = new byte[1024];
                int n;
                using (Stream s = resp.GetResponseStream()) n = s.Read(head, 0, head.Length);
                string body = Encoding.UTF8.GetString(head, 0, n);
                var code = System.Text.RegularExpressions.Regex.Match(body, "<Code>(.*?)</Code>");
                var msg = System.Text.RegularExpressions.Regex.Match(body, "<Message>(.*?)</Message>");
                if (code.Success || msg.Success)
                    return " (" + (code.Success ? code.Groups[1].Value : "") + (msg.Success ? ": " + msg.Groups[1].Value : "") + ")";
                return "";
            }
            catch { return ""; }
        }

        static string StripQuery(string url)
        {
            if (String.IsNullOrEmpty(url)) return "-";
            int q = url.IndexOf('?');
            return q < 0 ? url : url.Substring(0, q) + "?…";
        }

        // Returns a short description when the file at path is not an executable, else null.
        static string DescribeIfNotExe(string path)
        {
            byte[] head = new byte[64];
            int n;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                n = fs.Read(head, 0, head.Length);
            if (n >= 2 && head[0] == (byte)'M' && head[1] == (byte)'Z') return null;   // PE executable

            long total = new FileInfo(path).Length;
            string text = Encoding.ASCII.GetString(head, 0, n).TrimStart();
            string kind = text.StartsWith("<") ? "HTML/XML" : text.StartsWith("{") ? "JSON" : "unknown data";
            return kind + ", " + total + " bytes";
        }

        // Returns a description when the file's original name or version is not the expected checker's, else null.
        static string DescribeIfNotChecker(string path)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            string internalName = info.OriginalFilename ?? info.InternalName ?? "";
            if (!internalName.Equals(ExpectedPayloadName, StringComparison.OrdinalIgnoreCase))
                return "internal name '" + internalName + "', expected '" + ExpectedPayloadName + "'";

            Version v = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            if (v < MinCheckerVersion)
                return "version " + v + " is older than the minimum " + MinCheckerVersion;
            return null;
        }

        static Version ParseVersion(string s, Version fallback)
        {
            Version v; return Version.TryParse(s, out v) ? v : fallback;
        }

        static string Sha256Hex(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        static int Fail(int code, string why, string working)
        {
            Log("REJECT(" + code + "): " + why);
            Log("RESULT rid=" + RunId + " code=" + code + " reason=" + why);
            if (working != null) { try { Directory.Delete(working, true); } catch { } }
            return code;
        }

        // Keep only letters, digits and '-', so a crafted -r cannot inject log lines or paths.
        static string SanitiseRunId(string raw)
        {
            string clean = new string((raw ?? "").Trim().Where(c => Char.IsLetterOrDigit(c) || c == '-').Take(32).ToArray());
            return clean.Length == 0 ? "-" : clean;
        }

        static int ParseInt(string s, int fallback)
        {
            int v; return int.TryParse(s, out v) ? v : fallback;
        }

        // Keeps the newest `keep` files matching pattern in dir so leftovers cannot fill the disk.
        static void PruneLogs(string dir, string pattern, int keep = 5)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                foreach (var old in new DirectoryInfo(dir).GetFiles(pattern)
                    .OrderByDescending(f => f.LastWriteTimeUtc).Skip(keep))
                {
                    try { old.Delete(); } catch { }
                }
            }
            catch (Exception ex) { Log("Could not prune " + pattern + " in " + dir + ": " + ex.Message); }
        }


        // One diagnostics line per run: OS, bitness, user and elevation, so a failure report needs no back-and-forth.
        static void LogEnvironment()
        {
            try
            {
                Assembly self = Assembly.GetExecutingAssembly();
                bool elevated = false;
                try
                {
                    using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                        elevated = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { }

                Log("Environment: bootstrapper v" + self.GetName().Version
                    + ", OS " + Environment.OSVersion.VersionString
                    + ", 64-bit OS " + Environment.Is64BitOperatingSystem
                    + ", user " + Environment.UserName + ", elevated " + elevated
                    + ", temp " + Path.GetTempPath());
            }
            catch (Exception ex) { Log("Could not describe the environment: " + ex.Message); }
        }

        // Proxy in effect for the download URL (URL stripped of any secrets in its path/query for safety).
        static void LogProxyFor(Uri url)
        {
            try
            {
                IWebProxy proxy = WebRequest.DefaultWebProxy;
                if (proxy == null) { Log("Proxy: none configured."); return; }
                Uri p = proxy.GetProxy(url);
                Log(p == null || p.Equals(url)
                    ? "Proxy: direct connection (no proxy for this host)."
                    : "Proxy: " + StripQuery(p.ToString()));
            }
            catch (Exception ex) { Log("Proxy: could not be determined (" + ex.Message + ")"); }
        }

        static string Cfg(string key, string fallback)
        {
            try { string v = System.Configuration.ConfigurationManager.AppSettings[key]; return String.IsNullOrWhiteSpace(v) ? fallback : v; }
            catch { return fallback; }
        }

        static string[] Csv(string s)
        {
            return (s ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }

        // Once the log passes 1 MB the previous one is moved aside, so repeated runs cannot fill %TEMP%.
        static void Log(string msg)
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "NortaRa");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "bootstrap.log");
                RotateLogIfLarge(path);
                File.AppendAllText(path,
                    String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [rid={1}] {2}{3}", DateTime.Now, RunId, msg, Environment.NewLine),
                    Encoding.UTF8);
            }
            catch { /* logging must never break a launch */ }
        }

        static void RotateLogIfLarge(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists || fi.Length <= MaxLogBytes) return;
                string old = path + ".1";
                if (File.Exists(old)) File.Delete(old);
                File.Move(path, old);
            }
            catch { }
        }
    }
}
