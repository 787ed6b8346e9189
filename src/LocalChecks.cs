/*
 * Builds a diagnostic snapshot of a local bootstrap agent and its sidecar from several sources:
 * TCP reachability of two hosts, a time-budgeted read-only HTTPS probe of a pinned route, WMI
 * scans of node.exe command lines, SHA-256 checks of script files, and two local JSON heartbeat
 * files. Probe gathers these raw signals into a Snapshot, then derives the repair-safety decision,
 * recovery plan and quarantine flag from that filled snapshot. Save writes the result as JSON, and
 * StartTrustedBootstrap repeats the process, hash and site checks against live state before
 * launching node. Two pieces of state are shared across calls: the cached native-route status with
 * its timestamp under NativeRouteLock, and the activity log under LogLock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;

namespace RemoteFormulaAgent
{
    /// <summary>
    /// Each path property is recomputed on every access from the current user's special folders, so
    /// it follows whichever profile the process runs under.
    /// </summary>
    internal static class Config
    {
        internal const string Version = "1.0.8.1-cloud-120s-heartbeat-truth";
        internal const string BootstrapFile = "manager-emd-bootstrap-agent.mjs";
        /// <summary>
        /// PinnedBootstrap compares against this value as lowercase hex with no separators, and the
        /// comparison is ordinal, so an uppercase digest would never match.
        /// </summary>
        internal const string TrustedBootstrapSha256 = "2360c662f2a4e4cb904d30446864ab1ee8e5b264a35d374959bca3dff2af8178";
        internal const string SidecarFile = "formula-v2-session-sidecar.mjs";
        internal const string Phase45SidecarFile = "formula-v2-phase45-sidecar.mjs";
        /// <summary>
        /// SourceMatchesObservedSha hashes the Phase45 source file on disk against this value, not
        /// the file a running process actually loaded.
        /// </summary>
        internal const string ObservedPhase45Sha256 = "c1be1d0c1a54502e5dddaecf4666f918d8cb7ac6ddbdb81f4df11d081bca97e7";
        internal const string CloudHost = "cloud-backend.example";
        internal const string PagesHost = "preview-pages.example";
        /// <summary>
        /// ProbeNativeReadOnlyRoute re-parses this string and rejects it unless the scheme, host
        /// and path equal the expected values, so editing only this constant yields
        /// PINNED_ROUTE_REJECTED.
        /// </summary>
        internal const string NativeSidecarEndpoint = "https://cloud-backend.example/functions/v1/formula-v2-sidecar-control";
        /// <summary>
        /// Base holds this agent's activity.log and diagnostic result, while ManagerBase is a
        /// separate sibling folder holding the bootstrap script and both heartbeat files.
        /// </summary>
        internal static string Base { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteFormulaAgent"); } }
        internal static string Script { get { return Path.Combine(ManagerBase, "bootstrap", BootstrapFile); } }
        /// <summary>
        /// The launcher uses only this fixed Program Files location; PATH is never searched, and
        /// StartTrustedBootstrap refuses to start if the file is absent.
        /// </summary>
        internal static string Node { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe"); } }
        internal static string ResultFile { get { return Path.Combine(Base, "diagnostic-last.json"); } }
        internal static string ManagerBase { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ManagerFormulaAgent"); } }
        internal static string BootstrapHeartbeat { get { return Path.Combine(ManagerBase, "emd-bootstrap-local-heartbeat.json"); } }
        /// <summary>
        /// One heartbeat file serves both sidecar generations, and MatchSidecarHeartbeat tells them
        /// apart by pid and reported version.
        /// </summary>
        internal static string SidecarHeartbeat { get { return Path.Combine(ManagerBase, "v2", "phase2-sidecar-heartbeat.json"); } }
        /// <summary>
        /// These two source paths are only read for site references and hashing; nothing ties them
        /// to the command lines of the running processes.
        /// </summary>
        internal static string SidecarSource { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "Codex", "garrobex-vehicle-r41-fresh", "scripts", "formula-v2-phase2", SidecarFile); } }
    internal static string Phase45Source { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "Codex", "garrobex-vehicle-r41-fresh", "scripts", Phase45SidecarFile); } }
    }

    /// <summary>
    /// JavaScriptSerializer emits these property names verbatim as JSON keys in the saved result,
    /// so renaming a property changes the output format.
    /// </summary>
    internal sealed class Snapshot
    {
        public string timeUtc { get; set; }
        public string version { get; set; }
        public bool internetReachable { get; set; }
        public bool cloudTcp443Reachable { get; set; }
        public bool previewTcp443Reachable { get; set; }
        public bool bootstrapProcessPresent { get; set; }
        public bool bootstrapFilePinned { get; set; }
        public bool bootstrapLegacySitesReference { get; set; }
        public bool sidecarProcessPresent { get; set; }
        public bool phase45SidecarProcessPresent { get; set; }
        public bool legacySidecarProcessPresent { get; set; }
        public bool sidecarHeartbeatPidMatchesProcess { get; set; }
        public bool phase45SourceMatchesObservedSha { get; set; }
        /// <summary>
        /// Holds one of the four codes returned by SidecarGeneration.
        /// </summary>
        public string activeSidecarGeneration { get; set; }
        public string localSidecarConnectivityTruth { get; set; }
        public bool bootstrapLocalHeartbeatFresh { get; set; }
        public bool bootstrapLocalHeartbeatHealthy { get; set; }
        /// <summary>
        /// Filled from the pid/version match result, which already requires a fresh heartbeat,
        /// rather than from the raw fresh flag.
        /// </summary>
        public bool sidecarLocalHeartbeatFresh { get; set; }
        public bool sidecarLocalHeartbeatHealthy { get; set; }
        public bool sidecarLegacySitesReference { get; set; }
        public string bootstrapLocalState { get; set; }
        public string sidecarLocalState { get; set; }
        public string sidecarErrorClass { get; set; }
        /// <summary>
        /// Left empty in the initializer and set after construction, because RepairSafety and
        /// RecoveryPlan read the other fields of the finished snapshot.
        /// </summary>
        public string repairSafetyDecision { get; set; }
        public string recoveryPlanCode { get; set; }
        public bool sidecarRateLimitQuarantine { get; set; }
        public bool nativeExecutionChannelAvailable { get; set; }
        public string connectivityTruth { get; set; }
        public string nativeSidecarRouteStatus { get; set; }
        public bool nativeSidecarRouteResponding { get; set; }
        public bool nativeAgentEnrollmentVerified { get; set; }
        public string nativeAgentSigningState { get; set; }
        public bool authorizedEmdChannelVerified { get; set; }
        public bool remoteCommandsEnabled { get; set; }
        public string note { get; set; }
    }

    internal static class LocalChecks
    {
        /// <summary>
        /// Serializes rotation and appends between threads of this process only; other processes
        /// writing the same file are not coordinated.
        /// </summary>
        internal static readonly object LogLock = new object();
        /// <summary>
        /// Writes one line of the form ISO-8601 UTC time, bracketed severity, then message. Every
        /// failure is swallowed, so logging never throws into a caller.
        /// </summary>
        internal static void Log(string severity, string message)
        {
            try
            {
                lock (LogLock)
                {
            Directory.CreateDirectory(Config.Base);
            string path = Path.Combine(Config.Base, "activity.log");
            // Rotation runs before the append. Once the file exceeds 1 MiB (1048576 bytes), it is
            // copied over any older .previous copy and truncated, which keeps at most two
            // generations. The file can therefore exceed the limit by one line.
            if (File.Exists(path) && new FileInfo(path).Length > 1048576) { File.Copy(path, path + ".previous", true); File.WriteAllText(path, ""); }
            File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " [" + severity + "] " + message + Environment.NewLine, System.Text.Encoding.UTF8);
                }
            }
            catch {}
        }

        /// <summary>
        /// Resolving DNS first makes an unresolvable name return false without a socket attempt.
        /// The connect then gets 2700 ms. Success means only that a TCP handshake completed, not
        /// TLS or identity, and any exception yields false.
        /// </summary>
        internal static bool Reach443(string host)
        {
            try
            {
                var entry = Dns.GetHostEntry(host);
                if (entry == null || entry.AddressList.Length == 0) { return false; }
                using (var c = new TcpClient())
                {
                    var r = c.BeginConnect(host, 443, null, null);
                    bool ok = r.AsyncWaitHandle.WaitOne(2700);
                    // On timeout the using block disposes the client and abandons the pending
                    // connect.
                    if (!ok) { return false; }
                    c.EndConnect(r);
                    return c.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// This is a pure mapping, and order matters: a 400 carrying the expected code is tested
        /// before the generic 400. Examples: 302 gives REDIRECT_REJECTED, 403 gives
        /// AUTH_GATE_PRESENT_NO_IDENTITY, and 204 or 418 fall through to NATIVE_ROUTE_UNVERIFIED.
        /// Even a 200 is labelled not trusted.
        /// </summary>
        internal static string NativeRouteStatus(int http, string remoteCode)
        {
            // Redirects are rejected.
            if (http >= 300 && http <= 399) { return "REDIRECT_REJECTED"; }
            if (http == 400 && remoteCode == "V2_RELAY_ENVELOPE_INVALID") { return "ROUTE_PRESENT_ENVELOPE_REQUIRED"; }
            if (http == 400) { return "UNEXPECTED_400_NOT_TRUSTED"; }
            if (http == 401 || http == 403) { return "AUTH_GATE_PRESENT_NO_IDENTITY"; }
            if (http == 404) { return "NATIVE_ROUTE_NOT_FOUND"; }
            if (http == 429) { return "NATIVE_RATE_LIMIT_NO_RETRY"; }
            if (http == 200) { return "UNSIGNED_SUCCESS_NOT_TRUSTED"; }
            // Matches every code of 500 and above, including non-standard ones.
            if (http >= 500) { return "NATIVE_SERVER_DEGRADED"; }
            return "NATIVE_ROUTE_UNVERIFIED";
        }

        // Rate-limit budget: the native route is probed at most every 30 minutes;
        // in between, the cached status is returned.
        private static readonly object NativeRouteLock = new object();
        /// <summary>
        /// Both fields are read and written only under NativeRouteLock. The initial MinValue makes
        /// the first call always probe.
        /// </summary>
        private static DateTime nativeRouteLastCheckUtc = DateTime.MinValue;
        private static string nativeRouteCachedStatus = "ROUTE_NOT_PROBED_YET";
        /// <summary>
        /// For example, with last = 10:00, a call at 10:29 returns false and one at 10:30 returns
        /// true. If the clock moves backwards the difference is negative, so probing stays off
        /// until the clock passes the old timestamp plus 30 minutes.
        /// </summary>
        internal static bool NativeProbeDue(DateTime last, DateTime now)
        {
            if (last == DateTime.MinValue) { return true; }
            return (now - last).TotalMinutes >= 30.0;
        }

        /// <summary>
        /// An unreachable cloud host returns at once without touching the cache or timestamp, so no
        /// probe budget is spent. Otherwise the probe runs while holding the lock, and a concurrent
        /// caller waits, possibly for the full request timeouts, then receives the fresh cached
        /// value.
        /// </summary>
        internal static string ProbeNativeBudgeted(bool cloudReachable)
        {
            if (!cloudReachable) { return "NATIVE_CLOUD_UNREACHABLE"; }
            lock (NativeRouteLock)
            {
                var now = DateTime.UtcNow;
                if (!NativeProbeDue(nativeRouteLastCheckUtc, now)) { return nativeRouteCachedStatus; }
                // The timestamp is recorded before probing, so a failed probe's status is also
                // cached and served for the next 30 minutes.
                nativeRouteLastCheckUtc = now;
                nativeRouteCachedStatus = ProbeNativeReadOnlyRoute();
                return nativeRouteCachedStatus;
            }
        }

        /// <summary>
        /// Returns one NativeRouteStatus code or one of two local codes (PINNED_ROUTE_REJECTED,
        /// TLS_OR_NETWORK_UNVERIFIED). The result feeds only the cached status, never any
        /// authorization field.
        /// </summary>
        internal static string ProbeNativeReadOnlyRoute()
        {
            // Read-only GET against the pinned native sidecar endpoint; only the status
            // code and, for 400, the response's "code" field are evaluated.
            try
            {
                var endpoint = new Uri(Config.NativeSidecarEndpoint);
                if (endpoint.Scheme != "https"
                    || endpoint.Host != Config.CloudHost
                    || endpoint.AbsolutePath != "/functions/v1/formula-v2-sidecar-control")
                { return "PINNED_ROUTE_REJECTED"; }
                // SecurityProtocol is a process-wide setting, so this limits every later
                // ServicePointManager-based request in the process to TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(endpoint);
                request.Method = "GET";
                // With redirects left visible, a 3xx reaches NativeRouteStatus and is rejected
                // instead of being followed to another host.
                request.AllowAutoRedirect = false;
                // Timeout caps waiting for the response at 5 s, and ReadWriteTimeout caps each
                // body read at 3 s.
                request.Timeout = 5000;
                request.ReadWriteTimeout = 3000;
                request.Accept = "application/json";
                request.UserAgent = "RemoteFormulaAgent/1.0.5-readonly";
                HttpWebResponse response = null;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException webError)
                {
                    // GetResponse throws WebException for 4xx and 5xx, so the status is taken from
                    // the exception's response. A null response means no HTTP reply at all, such
                    // as a DNS, TLS or timeout failure.
                    response = webError.Response as HttpWebResponse;
                    if (response == null) { return "TLS_OR_NETWORK_UNVERIFIED"; }
                }
                // Disposes the response whether it came from the normal path or from the
                // exception.
                using (response)
                {
                    int http = (int)response.StatusCode;
                    string remoteCode = "";
                    // Only a 400 body is read, because only that case depends on the remote "code"
                    // field.
                    if (http == 400)
                    {
                        try
                        {
                            using (var stream = response.GetResponseStream())
                            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                            {
                                // The buffer is one char larger than the 2048 limit, so a full
                                // read of 2049 signals an oversized body. Such a body is ignored,
                                // remoteCode stays empty, and the result is
                                // UNEXPECTED_400_NOT_TRUSTED.
                                var buffer = new char[2049];
                                int read = reader.ReadBlock(buffer, 0, buffer.Length);
                                if (read > 0 && read <= 2048)
                                {
                                    var body = new string(buffer, 0, read);
                                    var serializer = new JavaScriptSerializer();
                                    // A JSON array or scalar makes the cast null. A non-string
                                    // "code" also leaves remoteCode empty, and parse errors are
                                    // swallowed by the inner catch with the same effect.
                                    var parsed = serializer.DeserializeObject(body) as System.Collections.Generic.Dictionary<string, object>;
                                    remoteCode = (parsed != null && parsed.ContainsKey("code")) ? (parsed["code"] as string ?? "") : "";
                                }
                            }
                        }
                        catch {}
                    }
                    return NativeRouteStatus(http, remoteCode);
                }
            }
            catch (Exception routeError)
            {
                // Only the exception type name is logged, not its message.
                Log("WARN", "pinned native route probe failed " + routeError.GetType().Name);
                return "TLS_OR_NETWORK_UNVERIFIED";
            }
        }

        /// <summary>
        /// Returns the pid of the first node.exe whose command line contains the marker, ignoring
        /// case, in WMI enumeration order. It returns 0 when there is no match, when WMI fails, or
        /// when the pid will not convert. A CommandLine that WMI cannot supply is treated as empty
        /// and never matches.
        /// </summary>
        internal static int ProcessPid(string scriptMarker)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT CommandLine,ProcessId,Name FROM Win32_Process WHERE Name='node.exe'"))
                {
                    foreach (ManagementObject p in searcher.Get())
                    {
                        using (p)
                        {
                            var cmd = p["CommandLine"] as string ?? "";
                            if (cmd.IndexOf(scriptMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                try { return Convert.ToInt32(p["ProcessId"]); }
                                catch { return 0; }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Log("WARN", "node process id query failed: " + ex.GetType().Name); }
            // A command line containing both sidecar markers would count as both generations,
            // since each marker is searched independently.
            return 0;
        }

        /// <summary>
        /// For example, (true, true) gives MULTIPLE_GENERATIONS_MANUAL_REVIEW, (true, false) gives
        /// PHASE45_V2_4_LOCAL, and (false, false) gives NO_SIDECAR_LOCAL.
        /// </summary>
        internal static string SidecarGeneration(bool phase45Present, bool oldPresent)
        {
            if (phase45Present && oldPresent) { return "MULTIPLE_GENERATIONS_MANUAL_REVIEW"; }
            if (phase45Present) { return "PHASE45_V2_4_LOCAL"; }
            if (oldPresent) { return "LEGACY_SIDECAR_LOCAL"; }
            return "NO_SIDECAR_LOCAL";
        }

        internal static bool MatchSidecarHeartbeat(LocalHeartbeat h, int processPid, string generation)
        {
            // A heartbeat authenticates THIS sidecar only through its own pid:
            // present, fresh, non-zero pid, and identical to the live process.
            if (h == null || !h.fresh || processPid <= 0 || h.pid <= 0 || h.pid != processPid) { return false; }
            // For example, a fresh heartbeat with pid 4120, process 4120 and version
            // 2.4.0-phase4-phase5 matches for Phase45. The same heartbeat fails under the legacy
            // generation, because legacy requires any other version.
            if (generation == "PHASE45_V2_4_LOCAL") { return h.version == "2.4.0-phase4-phase5"; }
            // Any other version passes for legacy, including UNRECOGNIZED_VERSION, which
            // ReadLocalHeartbeat uses for unknown or missing versions. The multiple and none
            // generations always fall through to false.
            if (generation == "LEGACY_SIDECAR_LOCAL") { return h.version != "2.4.0-phase4-phase5"; }
            return false;
        }

        /// <summary>
        /// A missing or unreadable file yields false. BitConverter produces dash-separated
        /// uppercase pairs, and stripping dashes and lowercasing brings the result to the
        /// constant's format.
        /// </summary>
        internal static bool SourceMatchesObservedSha(string file)
        {
            try
            {
                if (!File.Exists(file)) { return false; }
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(file))
                {
                    var hash = sha.ComputeHash(stream);
                    var actual = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    return string.Equals(actual, Config.ObservedPhase45Sha256, StringComparison.Ordinal);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// This is the same WMI scan as ProcessPid but only reports a match. A WMI failure is
        /// logged and returns false, which is indistinguishable from no matching process.
        /// </summary>
        internal static bool ProcessPresent(string scriptMarker)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT CommandLine,Name FROM Win32_Process WHERE Name='node.exe'"))
                {
                    foreach (ManagementObject p in searcher.Get())
                    {
                        using (p)
                        {
                            var cmd = p["CommandLine"] as string ?? "";
                            if (cmd.IndexOf(scriptMarker, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
                        }
                    }
                }
            }
            catch (Exception ex) { Log("WARN", "local process query unavailable: " + ex.GetType().Name); }
            return false;
        }

        /// <summary>
        /// Scans the bootstrap script for either of two site host markers. A missing script counts
        /// as not referencing them, while a read error counts as referencing them.
        /// </summary>
        internal static bool LegacySitesReference()
        {
            try
            {
                if (!File.Exists(Config.Script)) { return false; }
                var source = File.ReadAllText(Config.Script);
                return source.IndexOf("chatgpt.site", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       source.IndexOf("chatgpt-team.site", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return true; }
        }

        /// <summary>
        /// Checks run in order, so text holding both HTTP_429 and 401 classifies as RATE_LIMIT_429.
        /// The 401/403 test matches those digits anywhere in the text.
        /// </summary>
        internal static string ErrorClass(string raw)
        {
            if (string.IsNullOrEmpty(raw)) { return "NONE"; }
            if (raw.IndexOf("HTTP_429", StringComparison.OrdinalIgnoreCase) >= 0) { return "RATE_LIMIT_429"; }
            if (raw.IndexOf("401", StringComparison.OrdinalIgnoreCase) >= 0 || raw.IndexOf("403", StringComparison.OrdinalIgnoreCase) >= 0) { return "AUTH_DENIED"; }
            if (raw.IndexOf("TIMEOUT", StringComparison.OrdinalIgnoreCase) >= 0) { return "TIMEOUT"; }
            return "UNCLASSIFIED";
        }

        /// <summary>
        /// Normalizes case, so "online" becomes ONLINE. Null becomes an empty string and maps to
        /// UNKNOWN, as does any unlisted state.
        /// </summary>
        internal static string StateClass(string raw)
        {
            switch ((raw ?? "").ToUpperInvariant())
            {
                case "ONLINE": case "RUNNING": case "DEGRADED": case "STARTING": case "RECONNECTING": case "STOPPED": case "DISABLED":
                    return raw.ToUpperInvariant();
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// The defaults mean "nothing usable read": not fresh, not healthy, pid 0, state UNKNOWN,
        /// no error class, empty version. Each early return in ReadLocalHeartbeat hands these back.
        /// </summary>
        internal sealed class LocalHeartbeat
        {
            internal bool fresh;
            internal bool healthy;
            internal int pid;
            internal string state = "UNKNOWN";
            internal string errorClass = "NONE";
            internal string version = "";
        }

        /// <summary>
        /// Files over 32768 bytes are rejected before being read. The schema must equal the
        /// expected string exactly. State, pid, version and error are filled before the timestamp
        /// is parsed, so a bad timestamp still returns those fields with fresh and healthy false.
        /// </summary>
        internal static LocalHeartbeat ReadLocalHeartbeat(string file, string schema, DateTime now)
        {
            var result = new LocalHeartbeat();
            try
            {
                if (!File.Exists(file)) { return result; }
                if (new FileInfo(file).Length > 32768) { return result; }
                var serializer = new JavaScriptSerializer();
                var raw = File.ReadAllText(file, System.Text.Encoding.UTF8);
                var data = serializer.DeserializeObject(raw) as System.Collections.Generic.Dictionary<string, object>;
                if (data == null || !data.ContainsKey("schema") || data["schema"] as string != schema) { return result; }
                var state = data.ContainsKey("state") ? (data["state"] as string) : null;
                result.state = StateClass(state);
                // A pid that is present but not convertible falls back to 0, which
                // MatchSidecarHeartbeat rejects.
                if (data.ContainsKey("pid") && data["pid"] != null) { try { result.pid = Convert.ToInt32(data["pid"]); } catch { result.pid = 0; } }
                var reportedVersion = data.ContainsKey("version") ? (data["version"] as string) : null;
                // Only three known version strings pass through. Anything else, including null,
                // becomes UNRECOGNIZED_VERSION.
                result.version = (reportedVersion == "2.4.0-phase4-phase5" || reportedVersion == "2.3.0-phase4-buffer" || reportedVersion == "2.0-sidecar-r0-0.3.0-relay") ? reportedVersion : "UNRECOGNIZED_VERSION";
                var err = data.ContainsKey("lastError") ? (data["lastError"] as string) : null;
                result.errorClass = ErrorClass(err);
                var updated = data.ContainsKey("updatedAt") ? (data["updatedAt"] as string) : null;
                DateTime updatedTime;
                // A timestamp without an offset is taken as UTC, and one with an offset is
                // converted to UTC. A null or unparsable value returns early with fresh false.
                if (!DateTime.TryParse(updated, System.Globalization.CultureInfo.InvariantCulture,
                      System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out updatedTime))
                { return result; }
                double delta = (now.ToUniversalTime() - updatedTime.ToUniversalTime()).TotalSeconds;
                // Accepts timestamps from 5 s in the future to 180 s old. For example, with now at
                // 12:03:00, 12:00:30 gives delta 150 (fresh), 11:59:59 gives 181 (stale), and
                // 12:03:04 gives -4 (fresh).
                result.fresh = delta >= -5.0 && delta <= 180.0;
                // Healthy requires freshness, a state of ONLINE or RUNNING, and an error class of
                // NONE. For example, a fresh DEGRADED heartbeat is not healthy.
                result.healthy = result.fresh && ((result.state == "ONLINE" || result.state == "RUNNING") && result.errorClass == "NONE");
            }
            catch (Exception ex) { Log("WARN", "local heartbeat unreadable " + ex.GetType().Name); }
            return result;
        }

        /// <summary>
        /// Unlike LegacySitesReference, a missing file here counts as still referencing the sites,
        /// as does any read error.
        /// </summary>
        internal static bool SourceHasSitesReference(string file)
        {
            try
            {
                if (!File.Exists(file)) { return true; }
                var source = File.ReadAllText(file, System.Text.Encoding.UTF8);
                return source.IndexOf("chatgpt.site", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       source.IndexOf("chatgpt-team.site", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return true; }
        }

        /// <summary>
        /// The first matching rule wins. Only the final code satisfies AutoStartAllowed, so a
        /// running bootstrap, site references, a hash mismatch or no reachable host each block a
        /// launch.
        /// </summary>
        internal static string RepairSafety(Snapshot h)
        {
            if (h.bootstrapProcessPresent) { return "PROCESS_PRESENT_NO_RESTART"; }
            if (h.bootstrapLegacySitesReference) { return "LEGACY_SITES_DEPENDENCY_BLOCKED"; }
            if (!h.bootstrapFilePinned) { return "UNVERIFIED_BOOTSTRAP_SOURCE"; }
            if (!h.internetReachable) { return "NETWORK_UNAVAILABLE"; }
            return "LOCAL_BOOTSTRAP_START_ELIGIBLE_ONLY_NO_REMOTE_AUTHORITY";
        }

        /// <summary>
        /// This is a first-match chain, and it tests internet reachability before anything else,
        /// unlike RepairSafety. For example, with internet up, the bootstrap running with a fresh
        /// healthy heartbeat, and generation PHASE45 whose heartbeat pid differs, the result is
        /// PHASE45_PID_OR_VERSION_MISMATCH_NO_AUTOREPAIR. That check comes before the 429 check.
        /// </summary>
        internal static string RecoveryPlan(Snapshot x)
        {
            if (!x.internetReachable) { return "NO_INTERNET_WAIT_FOR_NETWORK"; }
            if (!x.bootstrapProcessPresent)
            {
                if (x.bootstrapLegacySitesReference) { return "BOOTSTRAP_SITES_DEPENDENCY_BLOCKED"; }
                if (!x.bootstrapFilePinned) { return "BOOTSTRAP_BINARY_NOT_TRUSTED"; }
                return "LOCAL_BOOTSTRAP_START_ONLY_ELIGIBLE";
            }
            if (!x.bootstrapLocalHeartbeatFresh) { return "BOOTSTRAP_HEARTBEAT_STALE_NO_RESTART"; }
            if (!x.bootstrapLocalHeartbeatHealthy) { return "BOOTSTRAP_DEGRADED_NO_RESTART"; }
            if (x.activeSidecarGeneration == "MULTIPLE_GENERATIONS_MANUAL_REVIEW") { return "MULTIPLE_SIDECARS_NO_AUTOREPAIR"; }
            // Reached when the generation is NO_SIDECAR_LOCAL, since the multiple-generation case
            // returned just above.
            if (!x.sidecarProcessPresent) { return "SIDECAR_MISSING_MANUAL_REVIEW"; }
            if (x.phase45SidecarProcessPresent && !x.phase45SourceMatchesObservedSha) { return "PHASE45_SOURCE_DRIFT_MANUAL_REVIEW"; }
            if (x.activeSidecarGeneration == "PHASE45_V2_4_LOCAL" && !x.sidecarHeartbeatPidMatchesProcess) { return "PHASE45_PID_OR_VERSION_MISMATCH_NO_AUTOREPAIR"; }
            if (x.sidecarErrorClass == "RATE_LIMIT_429") { return "SIDECAR_429_BACKOFF_NO_AUTORETRY"; }
            if (x.sidecarLegacySitesReference) { return "SIDECAR_SITES_MIGRATION_REQUIRED"; }
            if (!x.sidecarLocalHeartbeatFresh) { return "SIDECAR_HEARTBEAT_STALE_MANUAL_REVIEW"; }
            if (!x.sidecarLocalHeartbeatHealthy) { return "SIDECAR_DEGRADED_MANUAL_REVIEW"; }
            return "LOCAL_HEARTBEATS_OK_CLOUD_AUTH_UNVERIFIED";
        }

        /// <summary>
        /// Derived only from the sidecar heartbeat's error class; the bootstrap heartbeat has no
        /// influence.
        /// </summary>
        internal static bool SidecarRateLimitQuarantine(Snapshot x)
        {
            return x.sidecarErrorClass == "RATE_LIMIT_429";
        }

        /// <summary>
        /// consecutiveAbsent is counted by the caller; 1 always fails. The gate also requires
        /// repairSafetyDecision to have been filled, so a Snapshot not passed through Probe, with
        /// its empty decision, never qualifies.
        /// </summary>
        internal static bool AutoStartAllowed(Snapshot x, int consecutiveAbsent)
        {
            // Two absent probes are required before any local bootstrap launch.
            // A quarantined or unpinned bootstrap can never pass this gate.
            return consecutiveAbsent >= 2
                && !x.bootstrapProcessPresent
                && !x.bootstrapLegacySitesReference
                && x.bootstrapFilePinned
                && x.internetReachable
                && !SidecarRateLimitQuarantine(x)
                && x.repairSafetyDecision == "LOCAL_BOOTSTRAP_START_ELIGIBLE_ONLY_NO_REMOTE_AUTHORITY";
        }

        /// <summary>
        /// Hashes the bootstrap script against the trusted digest. A missing or unreadable file
        /// yields false.
        /// </summary>
        internal static bool PinnedBootstrap()
        {
            try
            {
                if (!File.Exists(Config.Script)) { return false; }
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(Config.Script))
                {
                    byte[] hash = sha.ComputeHash(stream);
                    string actual = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    return string.Equals(actual, Config.TrustedBootstrapSha256, StringComparison.Ordinal);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Reachability is tested first because the native probe is skipped when the cloud host is
        /// unreachable. Each heartbeat read takes its own DateTime.UtcNow. internetReachable is
        /// true when either host accepts a TCP connection.
        /// </summary>
        internal static Snapshot Probe()
        {
            bool preview = Reach443(Config.PagesHost);
            bool cloud = Reach443(Config.CloudHost);
            string nativeRouteStatus = ProbeNativeBudgeted(cloud);
            var bootstrapHeartbeat = ReadLocalHeartbeat(Config.BootstrapHeartbeat, "manager-emd-bootstrap-local-heartbeat/v1", DateTime.UtcNow);
            var sidecarHeartbeat = ReadLocalHeartbeat(Config.SidecarHeartbeat, "manager-formula-v2-phase2-sidecar-heartbeat/v1", DateTime.UtcNow);
            int phase45Pid = ProcessPid(Config.Phase45SidecarFile);
            int legacyPid = ProcessPid(Config.SidecarFile);
            string generation = SidecarGeneration(phase45Pid > 0, legacyPid > 0);
            // For the multiple or none generations the legacy pid is used. MatchSidecarHeartbeat
            // returns false for those generations anyway.
            int processPid = generation == "PHASE45_V2_4_LOCAL" ? phase45Pid : legacyPid;
            bool mapped = MatchSidecarHeartbeat(sidecarHeartbeat, processPid, generation);
            bool phase45SourceOk = SourceMatchesObservedSha(Config.Phase45Source);
            bool sidecarLocalSitesReference;
            if (generation == "PHASE45_V2_4_LOCAL") { sidecarLocalSitesReference = SourceHasSitesReference(Config.Phase45Source); }
            else if (generation == "LEGACY_SIDECAR_LOCAL") { sidecarLocalSitesReference = SourceHasSitesReference(Config.SidecarSource); }
            else { sidecarLocalSitesReference = true; }
            var snapshot = new Snapshot
            {
                timeUtc = DateTime.UtcNow.ToString("o"),
                version = Config.Version,
                internetReachable = (preview || cloud),
                cloudTcp443Reachable = cloud,
                previewTcp443Reachable = preview,
                bootstrapProcessPresent = ProcessPresent(Config.BootstrapFile),
                bootstrapFilePinned = PinnedBootstrap(),
                bootstrapLegacySitesReference = LegacySitesReference(),
                sidecarProcessPresent = (phase45Pid > 0 || legacyPid > 0),
                phase45SidecarProcessPresent = phase45Pid > 0,
                legacySidecarProcessPresent = legacyPid > 0,
                activeSidecarGeneration = generation,
                sidecarHeartbeatPidMatchesProcess = mapped,
                phase45SourceMatchesObservedSha = phase45SourceOk,
                localSidecarConnectivityTruth = (mapped && sidecarHeartbeat.healthy) ? "LOCAL_PID_HEARTBEAT_VERIFIED_NOT_CLOUD_AUTH" : "LOCAL_UNVERIFIED_NEEDS_DIAGNOSIS",
                bootstrapLocalHeartbeatFresh = bootstrapHeartbeat.fresh,
                bootstrapLocalHeartbeatHealthy = bootstrapHeartbeat.healthy,
                sidecarLocalHeartbeatFresh = mapped,
                sidecarLocalHeartbeatHealthy = (mapped && sidecarHeartbeat.healthy),
                sidecarLegacySitesReference = sidecarLocalSitesReference,
                bootstrapLocalState = bootstrapHeartbeat.state,
                sidecarLocalState = sidecarHeartbeat.state,
                sidecarErrorClass = sidecarHeartbeat.errorClass,
                repairSafetyDecision = "",
                recoveryPlanCode = "",
                sidecarRateLimitQuarantine = false,
                authorizedEmdChannelVerified = false,
                remoteCommandsEnabled = false,
                // TCP443 alone does not authenticate either backend.
                // Never infer authorization from this diagnostic signal.
                nativeSidecarRouteStatus = nativeRouteStatus,
                nativeSidecarRouteResponding = nativeRouteStatus == "ROUTE_PRESENT_ENVELOPE_REQUIRED" || nativeRouteStatus == "AUTH_GATE_PRESENT_NO_IDENTITY",
                nativeAgentEnrollmentVerified = false,
                nativeAgentSigningState = "ENROLLED_IDENTITY_NOT_VALIDATED_NO_SIGNATURE_SENT",
                nativeExecutionChannelAvailable = false,
                connectivityTruth = "TCP443_ONLY_NOT_AUTHENTICATED",
                note = "Detected local Phase45 via WMI PID-bound heartbeat only. Cloud v2Bridge freshness and signed authorization require independent proof; no command was sent. Sites dependencies still present."
            };
            // These run after the initializer because each reads the completed snapshot; the empty
            // and false placeholders above are overwritten here.
            snapshot.repairSafetyDecision = RepairSafety(snapshot);
            snapshot.recoveryPlanCode = RecoveryPlan(snapshot);
            snapshot.sidecarRateLimitQuarantine = SidecarRateLimitQuarantine(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Overwrites the single result file on every call. Directory or write failures are only
        /// logged.
        /// </summary>
        internal static void Save(Snapshot x)
        {
            try
            {
                Directory.CreateDirectory(Config.Base);
                File.WriteAllText(Config.ResultFile, new JavaScriptSerializer().Serialize(x), System.Text.Encoding.UTF8);
            }
            catch (Exception ex) { Log("WARN", "diagnostic write failed " + ex.GetType().Name); }
        }

        /// <summary>
        /// Re-checks live state rather than trusting an earlier snapshot, in this order: already
        /// running, hash, site references, node path. Each refusal or outcome is returned as a
        /// user-facing message, not as a code.
        /// </summary>
        internal static string StartTrustedBootstrap(bool confirmAlreadyMissing)
        {
            if (ProcessPresent(Config.BootstrapFile)) { return "EMD Bootstrap 程序已存在；沒有重啟或中止。"; }
            if (!PinnedBootstrap()) { return "拒絕啟動：EMD 啟動檔不存在或 SHA-256 與已核驗版本不同。"; }
            if (LegacySitesReference()) { return "拒絕啟動：EMD Bootstrap 程式仍含舊 Sites 參照，必須先完成零 Sites 改造。"; }
            if (!File.Exists(Config.Node)) { return "拒絕啟動：未找到受信 Node.js 路徑。"; }
            try
            {
                // The script path is quoted so spaces in the profile path survive as one argument.
                // The working directory is the script's folder.
                var info = new ProcessStartInfo(Config.Node, "\"" + Config.Script + "\"")
                {
                    WorkingDirectory = Path.GetDirectoryName(Config.Script),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                var p = Process.Start(info);
                // A null result is turned into an exception so it reaches the same logged failure
                // message as other start errors.
                if (p == null) { throw new InvalidOperationException("start returned null"); }
                Log("INFO", "started pinned EMD bootstrap (only), pid=" + p.Id);
                // Only the handle is released. The child keeps running, and whether it started
                // correctly is left to later heartbeat checks.
                p.Dispose();
                return "已啟動經雜湊驗證的 EMD Bootstrap；等待後續心跳與雲端握手驗證。";
            }
            catch (Exception ex) { Log("WARN", "bootstrap start failure " + ex.GetType().Name); return "EMD Bootstrap 啟動失敗（" + ex.GetType().Name + "）。"; }
        }
    }
}
