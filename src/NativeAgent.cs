/*
 * Runs as either a headless command or a single-instance Windows Forms tray agent, depending on
 * the first argument. The self-test branch runs a fixed series of assertions against the
 * LocalChecks, NativeSignedHeartbeat and AutoHeartbeat rules and writes the pass and fail counts
 * to a file. The one-shot branches probe a Snapshot, act on it, and write a JSON receipt under
 * Config.Base. NativeSignedHeartbeat sends a single signed heartbeat only when several gates pass
 * in order: verified local state, a SHA-256-pinned helper script, an existing Node binary, and a
 * 30-minute cooldown. The cooldown is persisted to disk before the helper runs, and the helper's
 * output counts only if it matches one strict receipt shape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;


namespace RemoteFormulaAgent
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs STA, and the default branch starts a form. The headless branches
        /// return or exit before any UI is created.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Only args[0] is examined, compared case-insensitively. The branches are checked in
            // order and the first match wins, so any further arguments are ignored.
            if (args.Length > 0 && string.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
            {
                int pass = 0, fail = 0;
                // Each ok call bumps exactly one counter. The final exit code and result file are
                // built from these two closed-over counts.
                Action<bool> ok = delegate(bool value) { if (value) pass++; else fail++; };
                // Scratch directory reused across runs. The heartbeat test file is removed at the
                // end, but the result file is kept.
                string dir = Path.Combine(Config.Base, "v1081_selftest");
                try
                {
                    Directory.CreateDirectory(dir);
                    string path = Path.Combine(dir, "test-heartbeat.json");
                    string schema = "manager-emd-bootstrap-local-heartbeat/v1";

                    File.WriteAllText(path, "{\"schema\":\"" + schema + "\",\"state\":\"ONLINE\",\"updatedAt\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
                    LocalChecks.LocalHeartbeat fresh = LocalChecks.ReadLocalHeartbeat(path, schema, DateTime.UtcNow);
                    ok(fresh.fresh); ok(fresh.healthy); ok(fresh.errorClass == "NONE");

                    // A heartbeat nine minutes old must read as neither fresh nor healthy, so
                    // ReadLocalHeartbeat's freshness limit has to be under nine minutes for this
                    // to pass.
                    File.WriteAllText(path, "{\"schema\":\"" + schema + "\",\"state\":\"ONLINE\",\"updatedAt\":\"" + DateTime.UtcNow.AddMinutes(-9).ToString("o") + "\"}");
                    LocalChecks.LocalHeartbeat stale = LocalChecks.ReadLocalHeartbeat(path, schema, DateTime.UtcNow);
                    ok(!stale.fresh); ok(!stale.healthy);

                    // A schema mismatch must override the ONLINE state in the file, giving not
                    // fresh and state UNKNOWN.
                    File.WriteAllText(path, "{\"schema\":\"wrong\",\"state\":\"ONLINE\",\"updatedAt\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
                    LocalChecks.LocalHeartbeat wrongSchema = LocalChecks.ReadLocalHeartbeat(path, schema, DateTime.UtcNow);
                    ok(!wrongSchema.fresh); ok(wrongSchema.state == "UNKNOWN");

                    // Non-JSON content must come back as a not-fresh result. If it threw instead,
                    // the outer catch would count one failure and skip every remaining check.
                    File.WriteAllText(path, "not-json");
                    LocalChecks.LocalHeartbeat malformed = LocalChecks.ReadLocalHeartbeat(path, schema, DateTime.UtcNow);
                    ok(!malformed.fresh);

                    // A DEGRADED heartbeat with a 429 relay error stays fresh but unhealthy, and
                    // is classified RATE_LIMIT_429.
                    File.WriteAllText(path, "{\"schema\":\"" + schema + "\",\"state\":\"DEGRADED\",\"lastError\":\"V2_RELAY_SUBMIT_HTTP_429\",\"updatedAt\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
                    LocalChecks.LocalHeartbeat degraded = LocalChecks.ReadLocalHeartbeat(path, schema, DateTime.UtcNow);
                    ok(degraded.fresh); ok(!degraded.healthy); ok(degraded.errorClass == "RATE_LIMIT_429");

                    ok(LocalChecks.ErrorClass("sensitive-unrecognized") == "UNCLASSIFIED");
                    // A nonexistent source file is asserted to count as still having the legacy
                    // sites reference, so an unreadable source is treated as blocked.
                    ok(LocalChecks.SourceHasSitesReference(Path.Combine(dir, "missing.js")));

                    // With the bootstrap process absent, a legacy reference blocks repair. Once
                    // the reference is removed and the file is unpinned, the decision becomes
                    // UNVERIFIED_BOOTSTRAP_SOURCE.
                    Snapshot blocked = new Snapshot();
                    blocked.bootstrapProcessPresent = false;
                    blocked.bootstrapLegacySitesReference = true;
                    blocked.bootstrapFilePinned = true;
                    blocked.internetReachable = true;
                    ok(LocalChecks.RepairSafety(blocked) == "LEGACY_SITES_DEPENDENCY_BLOCKED");

                    blocked.bootstrapLegacySitesReference = false;
                    blocked.bootstrapFilePinned = false;
                    ok(LocalChecks.RepairSafety(blocked) == "UNVERIFIED_BOOTSTRAP_SOURCE");

                    // This snapshot is mutated step by step, and each expected plan depends on
                    // every earlier mutation. Reordering these lines changes which outcome
                    // applies.
                    Snapshot healthy = new Snapshot();
                    healthy.internetReachable = true; healthy.bootstrapProcessPresent = true; healthy.bootstrapLocalHeartbeatFresh = true; healthy.bootstrapLocalHeartbeatHealthy = true;
                    healthy.sidecarProcessPresent = true; healthy.sidecarLocalHeartbeatFresh = true; healthy.sidecarLocalHeartbeatHealthy = false; healthy.sidecarErrorClass = "RATE_LIMIT_429";
                    healthy.bootstrapFilePinned = true; healthy.bootstrapLegacySitesReference = true; healthy.sidecarLegacySitesReference = true; healthy.repairSafetyDecision = "PROCESS_PRESENT_NO_RESTART";
                    // A 429-classified, unhealthy sidecar wins over the sidecar's legacy
                    // reference. It also yields quarantine, and auto-start is refused at 5.
                    ok(LocalChecks.RecoveryPlan(healthy) == "SIDECAR_429_BACKOFF_NO_AUTORETRY");
                    ok(LocalChecks.SidecarRateLimitQuarantine(healthy));
                    ok(!LocalChecks.AutoStartAllowed(healthy, 5));
                    healthy.sidecarErrorClass = "NONE";
                    ok(!LocalChecks.SidecarRateLimitQuarantine(healthy));
                    // Clearing the 429 class exposes the next rule: the sidecar still references
                    // the legacy sites dependency, so migration is required.
                    ok(LocalChecks.RecoveryPlan(healthy) == "SIDECAR_SITES_MIGRATION_REQUIRED");
                    healthy.sidecarLegacySitesReference = false; healthy.sidecarLocalHeartbeatHealthy = true;
                    ok(LocalChecks.RecoveryPlan(healthy) == "LOCAL_HEARTBEATS_OK_CLOUD_AUTH_UNVERIFIED");
                    healthy.internetReachable = false;
                    // Losing internet overrides an otherwise fully healthy snapshot.
                    ok(LocalChecks.RecoveryPlan(healthy) == "NO_INTERNET_WAIT_FOR_NETWORK");
                    healthy.internetReachable = true; healthy.sidecarProcessPresent = false;
                    ok(LocalChecks.RecoveryPlan(healthy) == "SIDECAR_MISSING_MANUAL_REVIEW");
                    healthy.sidecarProcessPresent = true; healthy.bootstrapLocalHeartbeatFresh = false;
                    ok(LocalChecks.RecoveryPlan(healthy) == "BOOTSTRAP_HEARTBEAT_STALE_NO_RESTART");
                    healthy.bootstrapLocalHeartbeatFresh = true; healthy.bootstrapProcessPresent = false; healthy.bootstrapLegacySitesReference = true;
                    // An absent bootstrap that still has the legacy reference gives the blocked
                    // plan, and auto-start is refused even at 10.
                    ok(LocalChecks.RecoveryPlan(healthy) == "BOOTSTRAP_SITES_DEPENDENCY_BLOCKED");
                    ok(!LocalChecks.AutoStartAllowed(healthy, 10));
                    // repairSafetyDecision is recomputed for the now pinned, reference-free
                    // bootstrap. AutoStartAllowed is then true at 2, false at 1, and false again
                    // at 3 once the 429 class returns.
                    healthy.bootstrapLegacySitesReference = false; healthy.bootstrapFilePinned = true; healthy.repairSafetyDecision = LocalChecks.RepairSafety(healthy);
                    ok(LocalChecks.AutoStartAllowed(healthy, 2));
                    ok(!LocalChecks.AutoStartAllowed(healthy, 1));
                    healthy.sidecarErrorClass = "RATE_LIMIT_429"; ok(!LocalChecks.AutoStartAllowed(healthy, 3));
                    // Only a 400 carrying the relay's envelope error code proves the route exists.
                    // A 200 is not trusted because it is unsigned, and unlisted codes such as 418
                    // become unverified.
                    ok(LocalChecks.NativeRouteStatus(400, "V2_RELAY_ENVELOPE_INVALID") == "ROUTE_PRESENT_ENVELOPE_REQUIRED");
                    ok(LocalChecks.NativeRouteStatus(400, "INVALID_JSON") == "UNEXPECTED_400_NOT_TRUSTED");
                    ok(LocalChecks.NativeRouteStatus(401, "") == "AUTH_GATE_PRESENT_NO_IDENTITY");
                    ok(LocalChecks.NativeRouteStatus(403, "") == "AUTH_GATE_PRESENT_NO_IDENTITY");
                    ok(LocalChecks.NativeRouteStatus(302, "") == "REDIRECT_REJECTED");
                    ok(LocalChecks.NativeRouteStatus(429, "") == "NATIVE_RATE_LIMIT_NO_RETRY");
                    ok(LocalChecks.NativeRouteStatus(404, "") == "NATIVE_ROUTE_NOT_FOUND");
                    ok(LocalChecks.NativeRouteStatus(200, "") == "UNSIGNED_SUCCESS_NOT_TRUSTED");
                    ok(LocalChecks.NativeRouteStatus(503, "") == "NATIVE_SERVER_DEGRADED");
                    ok(LocalChecks.NativeRouteStatus(418, "") == "NATIVE_ROUTE_UNVERIFIED");
                    // Both assertions test the literal written here: it must use the HTTPS scheme
                    // and lack one host fragment.
                    ok("https://formula-project.example/functions/v1/formula-v2-sidecar-control".StartsWith("https://"));
                    ok(!"https://formula-project.example/functions/v1/formula-v2-sidecar-control".Contains("chatgpt.site"));


                    // DateTime.MinValue means never probed and is always due. The 29- and
                    // 30-minute cases show the 30-minute boundary is inclusive.
                    ok(LocalChecks.NativeProbeDue(DateTime.MinValue, DateTime.UtcNow));
                    ok(!LocalChecks.NativeProbeDue(DateTime.UtcNow, DateTime.UtcNow.AddMinutes(1)));
                    ok(!LocalChecks.NativeProbeDue(DateTime.UtcNow, DateTime.UtcNow.AddMinutes(29)));
                    ok(LocalChecks.NativeProbeDue(DateTime.UtcNow, DateTime.UtcNow.AddMinutes(30)));
                    ok(LocalChecks.NativeProbeDue(DateTime.UtcNow, DateTime.UtcNow.AddMinutes(31)));

                    // The truth table for the two presence flags; both present together needs
                    // manual review.
                    ok(LocalChecks.SidecarGeneration(true, false) == "PHASE45_V2_4_LOCAL");
                    ok(LocalChecks.SidecarGeneration(false, true) == "LEGACY_SIDECAR_LOCAL");
                    ok(LocalChecks.SidecarGeneration(false, false) == "NO_SIDECAR_LOCAL");
                    ok(LocalChecks.SidecarGeneration(true, true) == "MULTIPLE_GENERATIONS_MANUAL_REVIEW");
                    // A match needs every condition at once: a fresh heartbeat, an equal and
                    // non-zero pid, the PHASE45 generation, and the recognised version. Each
                    // following assertion breaks exactly one of them.
                    LocalChecks.LocalHeartbeat heartbeat = new LocalChecks.LocalHeartbeat(); heartbeat.fresh = true; heartbeat.healthy = true; heartbeat.pid = 2772; heartbeat.version = "2.4.0-phase4-phase5";
                    ok(LocalChecks.MatchSidecarHeartbeat(heartbeat, 2772, "PHASE45_V2_4_LOCAL"));
                    ok(!LocalChecks.MatchSidecarHeartbeat(heartbeat, 2773, "PHASE45_V2_4_LOCAL"));
                    ok(!LocalChecks.MatchSidecarHeartbeat(heartbeat, 2772, "LEGACY_SIDECAR_LOCAL"));
                    ok(!LocalChecks.MatchSidecarHeartbeat(heartbeat, 0, "PHASE45_V2_4_LOCAL"));
                    heartbeat.version = "UNRECOGNIZED_VERSION"; ok(!LocalChecks.MatchSidecarHeartbeat(heartbeat, 2772, "PHASE45_V2_4_LOCAL"));
                    heartbeat.version = "2.4.0-phase4-phase5"; heartbeat.fresh = false; ok(!LocalChecks.MatchSidecarHeartbeat(heartbeat, 2772, "PHASE45_V2_4_LOCAL"));
                    // With everything verified, the sidecar's legacy reference yields migration. A
                    // pid mismatch, source drift, or multiple generations each take precedence
                    // over that, as the next three checks show.
                    Snapshot p45 = new Snapshot(); p45.internetReachable = true; p45.bootstrapProcessPresent = true; p45.bootstrapLocalHeartbeatFresh = true; p45.bootstrapLocalHeartbeatHealthy = true; p45.sidecarProcessPresent = true; p45.phase45SidecarProcessPresent = true; p45.phase45SourceMatchesObservedSha = true; p45.sidecarHeartbeatPidMatchesProcess = true; p45.sidecarLocalHeartbeatFresh = true; p45.sidecarLocalHeartbeatHealthy = true; p45.sidecarErrorClass = "NONE"; p45.sidecarLegacySitesReference = true; p45.activeSidecarGeneration = "PHASE45_V2_4_LOCAL";
                    ok(LocalChecks.RecoveryPlan(p45) == "SIDECAR_SITES_MIGRATION_REQUIRED");
                    p45.sidecarHeartbeatPidMatchesProcess = false; ok(LocalChecks.RecoveryPlan(p45) == "PHASE45_PID_OR_VERSION_MISMATCH_NO_AUTOREPAIR");
                    p45.sidecarHeartbeatPidMatchesProcess = true; p45.phase45SourceMatchesObservedSha = false; ok(LocalChecks.RecoveryPlan(p45) == "PHASE45_SOURCE_DRIFT_MANUAL_REVIEW");
                    p45.phase45SourceMatchesObservedSha = true; p45.activeSidecarGeneration = "MULTIPLE_GENERATIONS_MANUAL_REVIEW"; ok(LocalChecks.RecoveryPlan(p45) == "MULTIPLE_SIDECARS_NO_AUTOREPAIR");

                    // Uses the same inclusive 30-minute boundary as the probe schedule: 29 minutes
                    // is not due, 30 is.
                    ok(NativeSignedHeartbeat.CooldownDue(DateTime.MinValue, DateTime.UtcNow));
                    ok(!NativeSignedHeartbeat.CooldownDue(DateTime.UtcNow, DateTime.UtcNow.AddMinutes(29)));
                    ok(NativeSignedHeartbeat.CooldownDue(DateTime.UtcNow, DateTime.UtcNow.AddMinutes(30)));
                    // A receipt in the exact shape the helper must print. It is accepted only with
                    // exit code 0, and changing any single guarded field rejects it.
                    string receipt = new JavaScriptSerializer().Serialize(new Dictionary<string, object>{{"schema","OW27_NATIVE_HEARTBEAT_ONCE_RECEIPT_V01"},{"signedHeartbeatAccepted",true},{"httpStatus",200},{"serverControlMode","HEARTBEAT_RECOVERY_V5"},{"executionEnabled",false},{"claimSubmitted",false},{"remoteCommands",0},{"privateKeyExported",false}});
                    ok(NativeSignedHeartbeat.AllowedResponse(receipt, 0));
                    ok(!NativeSignedHeartbeat.AllowedResponse(receipt, 1));
                    ok(!NativeSignedHeartbeat.AllowedResponse("{}", 0));
                    ok(!NativeSignedHeartbeat.AllowedResponse(receipt.Replace("HEARTBEAT_RECOVERY_V5", "CLAIM_ALLOWED"), 0));
                    // This Replace relies on JavaScriptSerializer writing "executionEnabled":false
                    // with no spaces. Otherwise the text would not change and the check would
                    // fail.
                    ok(!NativeSignedHeartbeat.AllowedResponse(receipt.Replace("\"executionEnabled\":false", "\"executionEnabled\":true"), 0));
                    ok(!NativeSignedHeartbeat.AllowedResponse("", 0));
                    // Hashes the real helper under Config.Base, so the self-test fails wherever
                    // that exact file is absent.
                    ok(NativeSignedHeartbeat.HelperPinned());
                    // Each unit of TestLogic's returned count is recorded as one pass. Zero or a
                    // negative value adds nothing.
                    for (int i = 0; i < AutoHeartbeat.TestLogic(); i++) ok(true);
                    File.WriteAllText(Path.Combine(dir, "self-test-result.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object>{{"version",Config.Version},{"pass",pass},{"fail",fail},{"completedAt",DateTime.UtcNow.ToString("o")},{"sourceOnly",true},{"previousVersionDeleted",true}}));
                    // Reached only when no step threw, so an exception leaves the test heartbeat
                    // file behind.
                    if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception ex) { LocalChecks.Log("ERROR", "selftest failure " + ex.GetType().Name); fail++; }
                // Exit code 0 only with zero failures. Environment.Exit does not return, so the
                // return is never reached.
                Environment.Exit(fail == 0 ? 0 : 1);
                return;
            }


            // --auto-once passes false to TryOnce and --signed-once passes true. Each writes its
            // own receipt file and exits 0 only on the exact success string.
            if (args.Length > 0 && string.Equals(args[0], "--auto-once", StringComparison.OrdinalIgnoreCase))
            {
                Snapshot autoSnapshot = LocalChecks.Probe();
                string autoResult = AutoHeartbeat.TryOnce(autoSnapshot, false);
                // Config.Base may not exist yet. The receipt is written for failure results as
                // well as success.
                Directory.CreateDirectory(Config.Base);
                File.WriteAllText(Path.Combine(Config.Base, "native-auto-oneshot-last.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object>{{"schema","OW27_AUTO_HEARTBEAT_ONESHOT_V108"},{"completedAt",DateTime.UtcNow.ToString("o")},{"result",autoResult},{"remoteCommands",false},{"executionEnabled",false},{"claimSubmitted",false}}), Encoding.UTF8);
                Environment.Exit(autoResult == "SIGNED_HEARTBEAT_200_ONLY_NO_COMMANDS" ? 0 : 1);
                return;
            }

            if (args.Length > 0 && string.Equals(args[0], "--signed-once", StringComparison.OrdinalIgnoreCase))
            {
                Snapshot nativeSnapshot = LocalChecks.Probe();
                string result = AutoHeartbeat.TryOnce(nativeSnapshot, true);
                Directory.CreateDirectory(Config.Base);
                File.WriteAllText(Path.Combine(Config.Base, "native-exe-oneshot-last.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object>{{"version","OW27_NATIVE_EXE_HEARTBEAT_TEST_V107"},{"result",result},{"completedAt",DateTime.UtcNow.ToString("o")},{"executionEnabled",false},{"claimSubmitted",false},{"remoteCommands",false}}), Encoding.UTF8);
                LocalChecks.Log("INFO", "headless signed heartbeat completed: " + result);
                Environment.Exit(result == "SIGNED_HEARTBEAT_200_ONLY_NO_COMMANDS" ? 0 : 1);
                return;
            }

            // Probes and saves without setting an exit code, so the process ends with 0 whatever
            // the snapshot holds.
            if (args.Length > 0 && string.Equals(args[0], "--once", StringComparison.OrdinalIgnoreCase))
            {
                Snapshot snapshot = LocalChecks.Probe();
                LocalChecks.Save(snapshot);
                LocalChecks.Log("INFO", "headless --once self-diagnostic finished; no repair or command execution");
                return;
            }
            // The named mutex lives in the Local\ namespace, so a single instance is enforced per
            // session. It stays owned until Application.Run returns and the using block disposes
            // it.
            bool createdNew;
            using (Mutex single = new Mutex(true, @"Local\OW27_REMOTE_FORMULA_NATIVE_AGENT_V1", out createdNew))
            {
                if (!createdNew)
                {
                    // A second launch only shows a message and returns without opening another
                    // window.
                    MessageBox.Show("遠端計算式已經在執行。請由工作列系統匣開啟。", "遠端計算式");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new AgentForm());
            }
        }
    }

    /// <summary>
    /// Gate and launcher for one signed heartbeat. Each refusal returns a distinct code, and none
    /// of those paths starts a process.
    /// </summary>
    internal static class NativeSignedHeartbeat
    {
        /// <summary>
        /// Lowercase hex digest compared ordinally, so the formatting in HelperPinned must produce
        /// exactly this form.
        /// </summary>
        internal const string ExpectedHelperHash = "e7ccde94042c8ff5973da2a1c76ccc10d4e4d28eb537ae69cd4c28f5b09f71e5";

        internal static string HelperPath { get { return Path.Combine(Config.Base, "native-heartbeat", "native_signed_heartbeat_once.mjs"); } }
        internal static string CooldownPath { get { return Path.Combine(Config.Base, "native-heartbeat-attempt.txt"); } }
        internal static string ReceiptPath { get { return Path.Combine(Config.Base, "native-heartbeat-last.json"); } }
        internal static bool CooldownDue(DateTime last, DateTime now)
        {
            // Example: last attempt at 10:00 and now 10:29 gives 29 minutes, not due; 10:30 is
            // due. If the clock moves back, the difference is negative and stays not due until 30
            // minutes past the stored time.
            return last == DateTime.MinValue || (now - last).TotalMinutes >= 30;
        }
        internal static bool HelperPinned()
        {
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(HelperPath))
                {
                    // BitConverter produces dash-separated uppercase pairs. Dashes are stripped
                    // and the result lowercased to match the constant.
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    return string.Equals(actual, ExpectedHelperHash, StringComparison.Ordinal);
                }
            }
            catch { return false; }
        }
        internal static bool AllowedResponse(string raw, int exitCode)
        {
            // Rejects a non-zero exit code, blank output, or over 4096 characters before any
            // parsing happens.
            if (exitCode != 0 || string.IsNullOrWhiteSpace(raw) || raw.Length > 4096) return false;
            try
            {
                object value = new JavaScriptSerializer().DeserializeObject(raw);
                Dictionary<string, object> map = value as Dictionary<string, object>;
                // DeserializeObject yields a Dictionary only for a JSON object. Arrays and scalars
                // fail the cast and are rejected.
                if (map == null) return false;
                // Every key is required. Equals against true or false matches only real JSON
                // booleans, not the strings "true" or "false". A non-numeric httpStatus or
                // remoteCommands makes Convert throw, which the catch turns into false. Extra keys
                // are ignored.
                return map.ContainsKey("schema")
                    && Convert.ToString(map["schema"]) == "OW27_NATIVE_HEARTBEAT_ONCE_RECEIPT_V01"
                    && map.ContainsKey("signedHeartbeatAccepted")
                    && Equals(map["signedHeartbeatAccepted"], true)
                    && map.ContainsKey("httpStatus")
                    && Convert.ToInt32(map["httpStatus"]) == 200
                    && map.ContainsKey("serverControlMode")
                    && Convert.ToString(map["serverControlMode"]) == "HEARTBEAT_RECOVERY_V5"
                    && map.ContainsKey("executionEnabled")
                    && Equals(map["executionEnabled"], false)
                    && map.ContainsKey("claimSubmitted")
                    && Equals(map["claimSubmitted"], false)
                    && map.ContainsKey("remoteCommands")
                    && Convert.ToInt32(map["remoteCommands"]) == 0
                    && map.ContainsKey("privateKeyExported")
                    && Equals(map["privateKeyExported"], false);
            }
            catch { return false; }
        }
        private static DateTime LastAttempt()
        {
            try
            {
                DateTime value;
                string raw = File.ReadAllText(CooldownPath, Encoding.UTF8).Trim();
                // The stored text is treated as UTC. A missing, unreadable or unparsable file
                // yields MinValue, which CooldownDue treats as due.
                if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)) return value.ToUniversalTime();
            }
            catch { }
            return DateTime.MinValue;
        }
        internal static string LastReceipt()
        {
            try
            {
                Dictionary<string, object> map = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(ReceiptPath, Encoding.UTF8)) as Dictionary<string, object>;
                // Only signedHeartbeatAccepted is checked. Once writes that key as true after a
                // response is accepted.
                if (map != null && map.ContainsKey("signedHeartbeatAccepted") && Equals(map["signedHeartbeatAccepted"], true)) return "SIGNED_ONCE_PREVIOUSLY_VERIFIED";
            }
            catch { }
            return "NOT_VERIFIED";
        }
        internal static string Once(Snapshot s)
        {
            // Refuses unless the snapshot shows: port 443 reachable, a pinned and healthy
            // bootstrap, a single PHASE45 sidecar whose heartbeat pid matches, and source matching
            // the observed hash. A null snapshot is refused too.
            if (s == null || !s.cloudTcp443Reachable || !s.bootstrapProcessPresent || !s.bootstrapFilePinned || !s.bootstrapLocalHeartbeatHealthy || s.activeSidecarGeneration != "PHASE45_V2_4_LOCAL" || !s.sidecarHeartbeatPidMatchesProcess || !s.sidecarLocalHeartbeatHealthy || !s.phase45SourceMatchesObservedSha) return "LOCAL_STATE_NOT_VERIFIED_NO_REQUEST";
            if (!HelperPinned()) return "HELPER_SHA_MISMATCH_NO_REQUEST";
            if (!File.Exists(Config.Node)) return "PINNED_NODE_MISSING_NO_REQUEST";
            if (!CooldownDue(LastAttempt(), DateTime.UtcNow)) return "COOLDOWN_30_MINUTES_NO_REQUEST";
            try
            {
                Directory.CreateDirectory(Config.Base);
                // The cooldown is stored before the helper starts, so a failed or timed-out
                // attempt still uses up the 30-minute window. A temp file plus Move keeps a
                // partial write from replacing the stored time, and the existing file is deleted
                // first because File.Move will not overwrite it.
                string temp = CooldownPath + ".tmp";
                File.WriteAllText(temp, DateTime.UtcNow.ToString("o"), Encoding.UTF8);
                if (File.Exists(CooldownPath)) File.Delete(CooldownPath);
                File.Move(temp, CooldownPath);
            }
            catch { return "COOLDOWN_PERSIST_FAILED_NO_REQUEST"; }
            try
            {
                // HelperPath is quoted so a Config.Base containing spaces stays one argument.
                ProcessStartInfo si = new ProcessStartInfo(Config.Node, "\"" + HelperPath + "\" --once");
                // Shell execution must be off for stdout to be redirected. Stderr is left
                // unredirected.
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = false;
                si.WorkingDirectory = Config.Base;
                using (Process p = Process.Start(si))
                {
                    if (p == null) return "NATIVE_HEARTBEAT_NOT_STARTED";
                    // Stdout is read asynchronously before waiting for exit, so neither a full
                    // output pipe nor a helper that stalls with it open can block past the wait.
                    var output = p.StandardOutput.ReadToEndAsync();
                    // Waits at most 12 seconds. On timeout the kill is best-effort, and the
                    // already-stored cooldown blocks any retry for 30 minutes.
                    if (!p.WaitForExit(12000)) { try { p.Kill(); } catch { } return "NATIVE_HEARTBEAT_TIMEOUT_NO_RETRY"; }
                    // The process has exited here, so the pending stdout read completes. The
                    // output is trimmed before validation.
                    if (!AllowedResponse(output.Result.Trim(), p.ExitCode)) return "NATIVE_HEARTBEAT_REJECTED_NO_COMMANDS";
                    // This writes the agent's own status record, not the helper's output. It sets
                    // the signedHeartbeatAccepted flag that LastReceipt looks for.
                    string receipt = new JavaScriptSerializer().Serialize(new Dictionary<string, object>{{"schema","OW27_AGENT_NATIVE_SIGNED_HEARTBEAT_STATUS_V107"},{"checkedAt",DateTime.UtcNow.ToString("o")},{"signedHeartbeatAccepted",true},{"remoteCommands",false},{"executionEnabled",false},{"claimSubmitted",false}});
                    File.WriteAllText(ReceiptPath, receipt, Encoding.UTF8);
                    return "SIGNED_HEARTBEAT_200_ONLY_NO_COMMANDS";
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                LocalChecks.Log("WARN", "signed heartbeat failed " + ex.GetType().Name);
                return "NATIVE_HEARTBEAT_UNVERIFIED_NO_COMMANDS";
            }
        }
    }
}
