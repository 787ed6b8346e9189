/*
 * Tests AutoHeartbeat's on-disk state in a fresh sandbox: the disabled-flag file that SetEnabled
 * writes, how TryOnce answers with and without it, and how LastStatus accepts or rejects a ledger
 * file.
 */
using System;
using System.IO;
using Xunit;

namespace RemoteFormulaAgent.Tests
{
    public class AutoHeartbeatTests : Sandbox
    {
        /// <summary>
        /// Every probe field is set healthy, so no failed check in the snapshot explains a refusal;
        /// the answer depends only on what AutoHeartbeat checks itself.
        /// </summary>
        private static Snapshot Ready()
        {
            return new Snapshot { cloudTcp443Reachable = true, bootstrapProcessPresent = true, bootstrapLocalHeartbeatHealthy = true, bootstrapFilePinned = true, activeSidecarGeneration = "PHASE45_V2_4_LOCAL", sidecarHeartbeatPidMatchesProcess = true, sidecarLocalHeartbeatHealthy = true, phase45SourceMatchesObservedSha = true };
        }

        [Fact]
        public void DisabledFlagStopsAutomaticTriesButNotAManualOne()
        {
            AutoHeartbeat.SetEnabled(false);
            Assert.False(AutoHeartbeat.Enabled);
            Assert.True(File.Exists(AutoHeartbeat.DisabledFile));
            // With the flag set, an automatic try (second argument false) is refused first, but a
            // manual one gets past it and still stops at the helper pin.
            Assert.Equal("AUTO_DISABLED_NO_REQUEST", AutoHeartbeat.TryOnce(Ready(), false));
            Assert.Equal("HELPER_PIN_FAIL_NO_REQUEST", AutoHeartbeat.TryOnce(Ready(), true));

            AutoHeartbeat.SetEnabled(true);
            Assert.True(AutoHeartbeat.Enabled);
            // Once re-enabled, the automatic try reaches the same helper-pin refusal as the manual
            // one, so the flag is checked before the pin.
            Assert.Equal("HELPER_PIN_FAIL_NO_REQUEST", AutoHeartbeat.TryOnce(Ready(), false));
        }

        [Fact]
        public void LastStatusReadsOnlyAValidLedger()
        {
            // The fresh sandbox has no ledger file yet.
            Assert.Equal("AUTO_SIGNED_NOT_YET_VERIFIED", AutoHeartbeat.LastStatus());

            Directory.CreateDirectory(Config.Base);
            string now = DateTime.UtcNow.ToString("o");
            // The round-trip "o" format begins yyyy-MM-ddT..., so characters 0–10 give the UTC day
            // and 0–7 the month, which match today.
            string valid = "{\"schema\":\"" + AutoHeartbeat.Schema + "\",\"utcDay\":\"" + now.Substring(0, 10) + "\",\"utcMonth\":\"" + now.Substring(0, 7) + "\",\"lastAttemptUtc\":\"" + now + "\",\"lastSuccessUtc\":\"" + now + "\",\"dailyUsed\":1,\"monthlyUsed\":1,\"failedSequence\":0}";
            File.WriteAllText(AutoHeartbeat.FileName, valid);
            Assert.Equal("SIGNED_HEARTBEAT_RECENT_120S_NO_EXECUTION", AutoHeartbeat.LastStatus());

            // Only dailyUsed changes, to 601, and that is enough to make the ledger invalid.
            File.WriteAllText(AutoHeartbeat.FileName, valid.Replace("\"dailyUsed\":1", "\"dailyUsed\":601"));
            Assert.Equal("INVALID_LEDGER_NO_REQUEST", AutoHeartbeat.LastStatus());

            // Trailing spaces keep the JSON parseable, so this rejection comes from the file's
            // size alone.
            File.WriteAllText(AutoHeartbeat.FileName, valid + new string(' ', 4096));
            Assert.Equal("INVALID_LEDGER_NO_REQUEST", AutoHeartbeat.LastStatus());
        }
    }
}
