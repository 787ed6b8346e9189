/*
 * Exercises LocalChecks against real files and processes in the sandbox: sidecar detection through
 * a live node process, the 30-minute cache of the native route probe (by setting its private
 * static fields through reflection), heartbeat parsing limits, source pinning, legacy host
 * detection and log rotation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace RemoteFormulaAgent.Tests
{
    public class LocalChecksTests : Sandbox
    {
        private const string SidecarSchema = "manager-formula-v2-phase2-sidecar-heartbeat/v1";

        /// <summary>
        /// The pid is spliced in unquoted, so callers can pass a number or a quoted JSON string.
        /// </summary>
        private static string Heartbeat(string pid)
        {
            return "{\"schema\":\"" + SidecarSchema + "\",\"state\":\"ONLINE\",\"pid\":" + pid + ",\"version\":\"2.4.0-phase4-phase5\",\"updatedAt\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
        }

        private static void Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        [Fact]
        public void ProbeSeesALiveSidecarOnlyThroughItsOwnPid()
        {
            // A real node process running a script of this name lets Probe find the sidecar among
            // the running processes; the heartbeat file then decides whether its pid matches.
            string script = Path.Combine(Root, "formula-v2-phase45-sidecar.mjs");
            File.WriteAllText(script, "console.log('running'); setInterval(() => {}, 1000);");
            using (Process sidecar = Process.Start(new ProcessStartInfo("node", "\"" + script + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // Reading the first output line waits until node has actually started the
                    // script.
                    Assert.Equal("running", sidecar.StandardOutput.ReadLine());
                    Write(Config.SidecarHeartbeat, Heartbeat(sidecar.Id.ToString()));
                    Snapshot live = LocalChecks.Probe();
                    Assert.Equal("PHASE45_V2_4_LOCAL", live.activeSidecarGeneration);
                    Assert.True(live.sidecarHeartbeatPidMatchesProcess);

                    // A heartbeat naming a different pid (here the live one plus 1) no longer
                    // counts as matching, even though the process still runs.
                    Write(Config.SidecarHeartbeat, Heartbeat((sidecar.Id + 1).ToString()));
                    Assert.False(LocalChecks.Probe().sidecarHeartbeatPidMatchesProcess);
                }
                finally { sidecar.Kill(); }
            }
        }

        [Fact]
        public void NativeRouteIsProbedAtMostEvery30MinutesAndUnreachableIsNotCached()
        {
            Type type = typeof(LocalChecks);
            FieldInfo last = type.GetField("nativeRouteLastCheckUtc", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo cached = type.GetField("nativeRouteCachedStatus", BindingFlags.NonPublic | BindingFlags.Static);
            // 29 minutes ago is inside the 30-minute window: a reachable result returns the cached
            // status, but an unreachable one is answered fresh and not taken from the cache.
            last.SetValue(null, DateTime.UtcNow.AddMinutes(-29));
            cached.SetValue(null, "CACHED");
            Assert.Equal("NATIVE_CLOUD_UNREACHABLE", LocalChecks.ProbeNativeBudgeted(false));
            Assert.Equal("CACHED", LocalChecks.ProbeNativeBudgeted(true));

            // At exactly 30 minutes the cache has expired, so a new probe runs and the last-check
            // time is reset to about now.
            last.SetValue(null, DateTime.UtcNow.AddMinutes(-30));
            Assert.NotEqual("CACHED", LocalChecks.ProbeNativeBudgeted(true));
            Assert.True(DateTime.UtcNow - (DateTime)last.GetValue(null) < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void HeartbeatOverLimitIsIgnoredAndANonNumericPidReadsAsZero()
        {
            string path = Path.Combine(Root, "heartbeat.json");
            // The pid is the JSON string "abc": it reads as 0, yet the heartbeat is still healthy.
            File.WriteAllText(path, Heartbeat("\"abc\""));
            LocalChecks.LocalHeartbeat text = LocalChecks.ReadLocalHeartbeat(path, SidecarSchema, DateTime.UtcNow);
            Assert.Equal(0, text.pid);
            Assert.True(text.healthy);

            // With 32768 spaces appended, the file is over the size limit and is ignored as a
            // whole: not fresh, pid 0 and state UNKNOWN, even though its JSON is valid.
            File.WriteAllText(path, Heartbeat("7") + new string(' ', 32768));
            LocalChecks.LocalHeartbeat oversized = LocalChecks.ReadLocalHeartbeat(path, SidecarSchema, DateTime.UtcNow);
            Assert.False(oversized.fresh);
            Assert.Equal(0, oversized.pid);
            Assert.Equal("UNKNOWN", oversized.state);
        }

        [Fact]
        public void SourcesOtherThanThePinnedOnesAreNotTrustedOrStarted()
        {
            // These contents cannot match the pinned hashes, so neither file is trusted and
            // StartTrustedBootstrap refuses with its bootstrap-file message.
            Write(Config.Script, "console.log('bootstrap');");
            Write(Config.Phase45Source, "console.log('sidecar');");
            Assert.False(LocalChecks.PinnedBootstrap());
            Assert.False(LocalChecks.SourceMatchesObservedSha(Config.Phase45Source));
            Assert.StartsWith("拒絕啟動：EMD 啟動檔", LocalChecks.StartTrustedBootstrap(false));
        }

        [Fact]
        public void LegacySitesReferenceLooksForEitherSitesHostInTheBootstrap()
        {
            Assert.False(LocalChecks.LegacySitesReference());
            // An upper-case host still matches, so the search ignores case.
            Write(Config.Script, "fetch('https://x.CHATGPT-TEAM.site/api');");
            Assert.True(LocalChecks.LegacySitesReference());
            Write(Config.Script, "fetch('https://cloud-backend.example/api');");
            Assert.False(LocalChecks.LegacySitesReference());
        }

        [Fact]
        public void LogRotatesPastOneMebibyte()
        {
            string log = Data("activity.log");
            // 1048577 bytes is one mebibyte plus one, just past the rotation limit.
            Write(log, new string('x', 1048577));
            LocalChecks.Log("INFO", "after rotation");
            Assert.Equal(1048577, new FileInfo(log + ".previous").Length);
            Assert.EndsWith("[INFO] after rotation" + Environment.NewLine, File.ReadAllText(log));
            // The rotated file keeps all of the old content, and the new log holds only the one
            // new line.
            Assert.True(new FileInfo(log).Length < 200);
        }
    }
}
