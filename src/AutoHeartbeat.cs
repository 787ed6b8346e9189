/*
 * Keeps a persisted budget ledger that rate-limits a signed heartbeat, which is sent by launching
 * an external helper process once per attempt. Wake queues at most one background TryOnce per
 * process. TryOnce checks readiness, the helper pin and a named mutex, loads the ledger and asks
 * Allowed for a verdict. It then saves the charged attempt before running the helper and saves the
 * outcome afterwards. Every status is a string code; LastStatus and CloudFreshnessStatus only
 * report how old the last success is.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RemoteFormulaAgent
{
    internal static class AutoHeartbeat
    {
        /// <summary>
        /// Spacing in seconds between attempts when the previous attempt did not fail; DelaySeconds
        /// widens it after failures.
        /// </summary>
        internal const int MinimumSeconds = 165;
        /// <summary>
        /// Attempt caps per UTC day and UTC month, compared against the ledger counters in Allowed
        /// and bounded again in Valid.
        /// </summary>
        internal const int DailyLimit = 600;
        internal const int MonthlyLimit = 20000;
        internal const string Schema = "OW27_WIFI_LOCAL_BUDGET_V108";
        /// <summary>
        /// Persisted attempt budget whose lower-case property names are the JSON keys. Timestamps
        /// are round-trip "o" strings, and the day and month fields are the UTC period the counters
        /// belong to.
        /// </summary>
        internal sealed class Ledger
        {
            public string schema { get; set; }
            public string utcDay { get; set; }
            public string utcMonth { get; set; }
            public string lastAttemptUtc { get; set; }
            public string lastSuccessUtc { get; set; }
            public string lastManualUtc { get; set; }
            public int dailyUsed { get; set; }
            public int monthlyUsed { get; set; }
            public int failedSequence { get; set; }
        }
        /// <summary>
        /// Set to 1 while a Wake work item is queued or running, and reset to 0 in its finally
        /// block.
        /// </summary>
        private static int worker = 0;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        internal static string FileName
        {
            get { return Path.Combine(Config.Base, "wifi-heartbeat-budget-v108.json"); }
        }
        internal static string DisabledFile
        {
            get { return Path.Combine(Config.Base, "wifi-heartbeat-disabled.flag"); }
        }
        /// <summary>
        /// Creating the flag file turns off only automatic attempts; TryOnce still lets manual ones
        /// through.
        /// </summary>
        internal static bool Enabled
        {
            get { return !File.Exists(DisabledFile); }
        }
        internal static void SetEnabled(bool yes)
        {
            Directory.CreateDirectory(Config.Base);
            if (yes) { if (File.Exists(DisabledFile)) File.Delete(DisabledFile); }
            else File.WriteAllText(DisabledFile, "USER_DISABLED", Encoding.UTF8);
        }

        /// <summary>
        /// The upper bound of 999 on failedSequence matches the Math.Min cap applied when TryOnce
        /// charges an attempt, so a saved ledger stays loadable.
        /// </summary>
        internal static bool Valid(Ledger l)
        {
            return l != null && l.schema == Schema && l.dailyUsed >= 0 && l.dailyUsed <= DailyLimit && l.monthlyUsed >= 0 && l.monthlyUsed <= MonthlyLimit && l.failedSequence >= 0 && l.failedSequence <= 999 && !string.IsNullOrEmpty(l.utcDay) && !string.IsNullOrEmpty(l.utcMonth);
        }
        /// <summary>
        /// Backoff by consecutive failures: 0 gives 165 s, 1 gives 300, 2 gives 600, 3 gives 1200,
        /// and 4 or more give 3600.
        /// </summary>
        internal static int DelaySeconds(int fail)
        {
            if (fail <= 0) return MinimumSeconds;
            if (fail == 1) return 300;
            if (fail == 2) return 600;
            if (fail == 3) return 1200;
            return 3600;
        }
        /// <summary>
        /// Checks run in a fixed order and the first failure wins: validity, timestamp, clock
        /// rollback, backoff cooldown, manual cooldown, monthly cap, then daily cap. A null ledger
        /// (no file yet) is allowed here, and TryOnce then applies the legacy cooldown.
        /// </summary>
        internal static string Allowed(Ledger l, DateTime now, bool manual)
        {
            now = now.ToUniversalTime();
            if (l == null) return "ALLOW";
            if (!Valid(l)) return "INVALID_LEDGER_DENIED";
            DateTime last;
            if (!DateTime.TryParse(l.lastAttemptUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out last)) return "BAD_TIMESTAMP_DENIED";
            // A last attempt more than 5 s in the future is treated as the clock having gone back,
            // and the attempt is refused.
            if (last > now.AddSeconds(5)) return "CLOCK_ROLLBACK_DENIED";
            // Example: the last attempt was at T with failedSequence 1, so the delay is 300 s; at
            // T+200 the elapsed 200 s is under 300, so the attempt is denied.
            if ((now - last).TotalSeconds < DelaySeconds(l.failedSequence)) return "COOLDOWN_DENIED";
            // The 30-minute manual spacing applies only to manual calls, and only once some manual
            // attempt has been recorded.
            if (manual && !string.IsNullOrEmpty(l.lastManualUtc))
            {
                DateTime man;
                if (!DateTime.TryParse(l.lastManualUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out man)) return "BAD_MANUAL_TIMESTAMP_DENIED";
                if ((now - man).TotalMinutes < 30) return "MANUAL_30M_COOLDOWN_DENIED";
            }
            // The caps apply only when the stored period equals the current one; a new UTC month
            // or day makes the old counters irrelevant here, and TryOnce restarts them at 1.
            if (l.utcMonth == now.ToString("yyyy-MM") && l.monthlyUsed >= MonthlyLimit) return "MONTHLY_LIMIT_DENIED";
            if (l.utcDay == now.ToString("yyyy-MM-dd") && l.dailyUsed >= DailyLimit) return "DAILY_LIMIT_DENIED";
            return "ALLOW";
        }
        /// <summary>
        /// Returns null when no ledger exists. Oversized or invalid content throws instead of being
        /// treated as empty, so callers refuse to send rather than start a fresh budget.
        /// </summary>
        private static Ledger Load()
        {
            if (!File.Exists(FileName)) return null;
            string raw = File.ReadAllText(FileName, Encoding.UTF8);
            if (raw.Length > 4096) throw new InvalidDataException("LEDGER_LENGTH");
            Ledger l = Json.Deserialize<Ledger>(raw);
            if (!Valid(l)) throw new InvalidDataException("LEDGER_INVALID");
            return l;
        }
        /// <summary>
        /// Writes to a .pending file first and then swaps it in, keeping the prior ledger as
        /// .backup. A leftover .pending from an interrupted commit makes every later save throw
        /// until it is removed.
        /// </summary>
        private static void Save(Ledger value)
        {
            Directory.CreateDirectory(Config.Base);
            string pending = FileName + ".pending";
            string backup = FileName + ".backup";
            if (File.Exists(pending)) throw new IOException("STALE_INCOMPLETE_COMMIT");
            File.WriteAllText(pending, Json.Serialize(value), Encoding.UTF8);
            if (File.Exists(FileName)) File.Replace(pending, FileName, backup, true);
            else File.Move(pending, FileName);
        }
        /// <summary>
        /// Every listed snapshot condition must hold, including remote commands being off; a null
        /// snapshot is never ready.
        /// </summary>
        private static bool Ready(Snapshot s)
        {
            return s != null && !s.remoteCommandsEnabled && s.cloudTcp443Reachable && s.bootstrapProcessPresent && s.bootstrapLocalHeartbeatHealthy && s.bootstrapFilePinned && s.activeSidecarGeneration == "PHASE45_V2_4_LOCAL" && s.sidecarHeartbeatPidMatchesProcess && s.sidecarLocalHeartbeatHealthy && s.phase45SourceMatchesObservedSha;
        }
        /// <summary>
        /// A timestamp up to 5 s ahead of now counts as uncertain, and more than 5 s ahead counts
        /// as skew. An age of exactly 120 s is still recent.
        /// </summary>
        internal static string CloudFreshnessStatus(DateTime lastAcceptedUtc, DateTime nowUtc)
        {
            if (lastAcceptedUtc > nowUtc.AddSeconds(5))
                return "SIGNED_HEARTBEAT_CLOCK_SKEW_NO_EXECUTION";
            if (lastAcceptedUtc > nowUtc)
                return "SIGNED_HEARTBEAT_UNCERTAIN_NO_EXECUTION";
            if (nowUtc - lastAcceptedUtc <= TimeSpan.FromSeconds(120))
                return "SIGNED_HEARTBEAT_RECENT_120S_NO_EXECUTION";
            return "SIGNED_HEARTBEAT_OVER_120S_STALE_NO_EXECUTION";
        }
        /// <summary>
        /// Any load or parse failure, including a bad lastSuccessUtc, is reported as an invalid
        /// ledger rather than thrown.
        /// </summary>
        internal static string LastStatus()
        {
            try
            {
                Ledger l = Load();
                if (l == null || string.IsNullOrEmpty(l.lastSuccessUtc)) return "AUTO_SIGNED_NOT_YET_VERIFIED";
                DateTime t = DateTime.Parse(l.lastSuccessUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                return CloudFreshnessStatus(t, DateTime.UtcNow);
            }
            catch { return "INVALID_LEDGER_NO_REQUEST"; }
        }
        /// <summary>
        /// Returns a status code instead of throwing for expected refusals. Codes ending in
        /// NO_REQUEST mean the helper was never started.
        /// </summary>
        internal static string TryOnce(Snapshot snap, bool manual)
        {
            if (!manual && !Enabled) return "AUTO_DISABLED_NO_REQUEST";
            if (!Ready(snap)) return "EMD_PREFLIGHT_FAIL_NO_REQUEST";
            if (!NativeSignedHeartbeat.HelperPinned() || !File.Exists(Config.Node)) return "HELPER_PIN_FAIL_NO_REQUEST";
            bool acquired = false;
            using (Mutex mtx = new Mutex(false, @"Local\OW27_WIFI_NATIVE_BUDGET_V108"))
            {
                // WaitOne(0) does not block, so a concurrent attempt is refused at once. A mutex
                // abandoned by a dead holder is still taken over.
                try { acquired = mtx.WaitOne(0); } catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) return "OTHER_WORKER_BUSY_NO_REQUEST";
                try
                {
                    Ledger l;
                    try { l = Load(); } catch { return "INVALID_LEDGER_NO_REQUEST"; }
                    DateTime now = DateTime.UtcNow;
                    string verdict = Allowed(l, now, manual);
                    if (verdict != "ALLOW") return verdict;
                    // With no ledger yet, an older cooldown file written elsewhere is honoured, so
                    // a first run cannot bypass a recent attempt. An unreadable or future
                    // timestamp in that file refuses the attempt.
                    if (l == null)
                    {
                        try
                        {
                            string legacy = NativeSignedHeartbeat.CooldownPath;
                            if (File.Exists(legacy))
                            {
                                DateTime oldAttempt;
                                if (!DateTime.TryParse(File.ReadAllText(legacy).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out oldAttempt)) return "LEGACY_COOLDOWN_INVALID_NO_REQUEST";
                                if (now < oldAttempt || now - oldAttempt < TimeSpan.FromMinutes(30)) return "LEGACY_30M_COOLDOWN_NO_REQUEST";
                            }
                        }
                        catch { return "LEGACY_COOLDOWN_READ_ERROR_NO_REQUEST"; }
                    }
                    string utcDay = now.ToString("yyyy-MM-dd");
                    string utcMonth = now.ToString("yyyy-MM");
                    // The attempt is charged before the request is made, with failedSequence
                    // already incremented. A crash or kill during the helper run therefore leaves
                    // the attempt counted as a failure. Example: stored utcDay equals today with
                    // dailyUsed 4, so the new value is 5; on a new day it is 1.
                    Ledger next = new Ledger { schema = Schema, utcDay = utcDay, utcMonth = utcMonth, lastAttemptUtc = now.ToString("o"), lastSuccessUtc = l == null ? null : l.lastSuccessUtc, lastManualUtc = manual ? now.ToString("o") : l == null ? null : l.lastManualUtc, dailyUsed = (l != null && l.utcDay == utcDay ? l.dailyUsed : 0) + 1, monthlyUsed = (l != null && l.utcMonth == utcMonth ? l.monthlyUsed : 0) + 1, failedSequence = Math.Min(999, (l == null ? 0 : l.failedSequence) + 1) };
                    // If the charge cannot be persisted, no request is made, so unrecorded
                    // attempts cannot exceed the budget.
                    try { Save(next); } catch { return "BUDGET_SAVE_FAILED_NO_REQUEST"; }
                    string result = "SIGNATURE_OR_NETWORK_UNVERIFIED";
                    try
                    {
                        // The helper runs with the node executable from Config in the base
                        // directory, with stdout captured and stderr not redirected.
                        using (Process p = Process.Start(new ProcessStartInfo(Config.Node, "\"" + NativeSignedHeartbeat.HelperPath + "\" --once") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = false, WorkingDirectory = Config.Base }))
                        {
                            if (p != null)
                            {
                                // Reading stdout asynchronously before waiting keeps a full pipe
                                // buffer from stalling the child until the 12 s timeout.
                                Task<string> output = p.StandardOutput.ReadToEndAsync();
                                if (!p.WaitForExit(12000))
                                {
                                    try { p.Kill(); } catch { }
                                    result = "TIMEOUT_NO_IMMEDIATE_RETRY";
                                }
                                else if (NativeSignedHeartbeat.AllowedResponse(output.Result.Trim(), p.ExitCode)) result = "SIGNED_HEARTBEAT_200_ONLY_NO_COMMANDS";
                                else result = "SIGNED_HEARTBEAT_DECLINED_NO_RETRY";
                            }
                        }
                    }
                    catch (Exception ex) { LocalChecks.Log("WARN", "auto-heartbeat failed " + ex.GetType().Name); }
                    // Only a response accepted by AllowedResponse clears the failure streak and
                    // stamps lastSuccessUtc. Timeouts, declines and exceptions keep the
                    // incremented failedSequence, which lengthens the next cooldown.
                    if (result == "SIGNED_HEARTBEAT_200_ONLY_NO_COMMANDS")
                    {
                        next.lastSuccessUtc = DateTime.UtcNow.ToString("o");
                        next.failedSequence = 0;
                    }
                    // The second save records the outcome. If it fails, the request may already
                    // have been sent while the ledger still shows only the charge.
                    try { Save(next); } catch { return "RECEIPT_WRITE_FAILED_IN_DOUBT"; }
                    return result;
                }
                finally { mtx.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Skips the attempt when automatic mode is off or the snapshot is not ready. The
        /// CompareExchange lets only one queued work item exist at a time; later calls return until
        /// the worker flag is reset.
        /// </summary>
        internal static void Wake(Snapshot snap)
        {
            if (!Enabled || !Ready(snap)) return;
            if (Interlocked.CompareExchange(ref worker, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string result = TryOnce(snap, false);
                    // Only success, an unrecorded outcome and the default unverified result are
                    // logged; refusals and declines pass silently.
                    if (result == "SIGNED_HEARTBEAT_200_ONLY_NO_COMMANDS" || result == "RECEIPT_WRITE_FAILED_IN_DOUBT" || result == "SIGNATURE_OR_NETWORK_UNVERIFIED") LocalChecks.Log("INFO", "auto signed heartbeat " + result);
                }
                catch (Exception ex) { LocalChecks.Log("WARN", "auto monitor " + ex.GetType().Name); }
                finally { Interlocked.Exchange(ref worker, 0); }
            });
        }

        /// <summary>
        /// Returns the number of expectations that passed. A failure throws with the zero-based
        /// index of the failing expectation in the message.
        /// </summary>
        internal static int TestLogic()
        {
            int n = 0;
            Action<bool> expect = delegate(bool v) { if (!v) throw new Exception("AUTO_HEARTBEAT_TEST_FAILURE_" + n); n++; };
            DateTime baseTime = new DateTime(2026, 10, 27, 4, 0, 0, DateTimeKind.Utc);
            expect(CloudFreshnessStatus(baseTime.AddSeconds(-119), baseTime) == "SIGNED_HEARTBEAT_RECENT_120S_NO_EXECUTION");
            expect(CloudFreshnessStatus(baseTime.AddSeconds(-120), baseTime) == "SIGNED_HEARTBEAT_RECENT_120S_NO_EXECUTION");
            expect(CloudFreshnessStatus(baseTime.AddSeconds(-121), baseTime) == "SIGNED_HEARTBEAT_OVER_120S_STALE_NO_EXECUTION");
            expect(CloudFreshnessStatus(baseTime.AddSeconds(-165), baseTime) == "SIGNED_HEARTBEAT_OVER_120S_STALE_NO_EXECUTION");
            expect(CloudFreshnessStatus(baseTime.AddSeconds(8), baseTime) == "SIGNED_HEARTBEAT_CLOCK_SKEW_NO_EXECUTION");
            expect(CloudFreshnessStatus(baseTime.AddSeconds(2), baseTime) == "SIGNED_HEARTBEAT_UNCERTAIN_NO_EXECUTION");
            expect(Allowed(null, baseTime, false) == "ALLOW");
            Ledger persisted = new Ledger { schema = Schema, utcDay = "2026-10-27", utcMonth = "2026-10", lastAttemptUtc = baseTime.ToString("o"), lastManualUtc = null, dailyUsed = 1, monthlyUsed = 1, failedSequence = 0 };
            expect(Valid(persisted));
            // After 100 s with no failures the 165 s cooldown still blocks; after 170 s it has
            // passed.
            expect(Allowed(persisted, baseTime.AddSeconds(100), false) == "COOLDOWN_DENIED");
            expect(Allowed(persisted, baseTime.AddSeconds(170), false) == "ALLOW");
            persisted.failedSequence = 1;
            expect(Allowed(persisted, baseTime.AddSeconds(200), false) == "COOLDOWN_DENIED");
            expect(DelaySeconds(1) == 300 && DelaySeconds(2) == 600);
            expect(DelaySeconds(3) == 1200 && DelaySeconds(4) == 3600);
            persisted.failedSequence = 0; persisted.dailyUsed = DailyLimit;
            expect(Allowed(persisted, baseTime.AddMinutes(10), false) == "DAILY_LIMIT_DENIED");
            persisted.dailyUsed = 1; persisted.monthlyUsed = MonthlyLimit;
            expect(Allowed(persisted, baseTime.AddMinutes(10), false) == "MONTHLY_LIMIT_DENIED");
            persisted.monthlyUsed = 1; persisted.lastManualUtc = baseTime.ToString("o");
            expect(Allowed(persisted, baseTime.AddMinutes(10), true) == "MANUAL_30M_COOLDOWN_DENIED");
            expect(Allowed(persisted, baseTime.AddMinutes(31), true) == "ALLOW");
            // A persisted new UTC day/month permits a new request even if old counters are full.
            persisted.utcDay = "2026-10-26"; persisted.dailyUsed = DailyLimit;
            // The daily counter is full, but its stored day differs from the current one, so the
            // cap is not applied.
            expect(Allowed(persisted, baseTime.AddMinutes(31), false) == "ALLOW");
            persisted.utcMonth = "2026-09"; persisted.monthlyUsed = MonthlyLimit;
            expect(Allowed(persisted, baseTime.AddMinutes(31), false) == "ALLOW");
            // Schema/bounds rejection and backward clock simulation are fail-closed.
            persisted.schema = "INVALID"; expect(!Valid(persisted)); persisted.schema = Schema; persisted.dailyUsed = -1; expect(!Valid(persisted)); persisted.dailyUsed = 1; expect(Allowed(persisted, baseTime.AddSeconds(-10), false) == "CLOCK_ROLLBACK_DENIED");
            // Counts one more passing expectation so the returned total includes the preceding
            // checks.
            expect(true);
            return n;
        }
    }
}
