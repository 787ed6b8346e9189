/*
 * Starts the built program as a child mono process in each headless mode and checks its exit code
 * and the JSON or log files it leaves under this test's data folder.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace RemoteFormulaAgent.Tests
{
    /// <summary>Runs the built exe under mono as a user does, and reads its exit code and file.</summary>
    public class HeadlessModeTests : Sandbox
    {
        private int Run(string mode)
        {
            // typeof(Config).Assembly.Location is the program assembly itself, so mono runs the
            // same exe a user would, with the mode as its only argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(Config).Assembly.Location + "\" " + mode) { UseShellExecute = false };
            // Both variables are set on the child explicitly, so it writes into this test's Root,
            // which Data reads back through Config.Base.
            info.EnvironmentVariables["XDG_DATA_HOME"] = Root;
            info.EnvironmentVariables["HOME"] = Home;
            using (Process process = Process.Start(info))
            {
                // A mode that hangs fails the test after two minutes instead of blocking the run.
                Assert.True(process.WaitForExit(120000), mode + " did not end");
                return process.ExitCode;
            }
        }

        private static Dictionary<string, object> Json(string path)
        {
            // JavaScriptSerializer gives JSON objects as Dictionary<string, object> and small
            // integers as int, which is why the counts below compare against int literals.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
        }

        [Fact]
        public void OnceSavesASnapshotAndLogsIt()
        {
            Assert.Equal(0, Run("--once"));
            Dictionary<string, object> snapshot = Json(Data("diagnostic-last.json"));
            Assert.Equal("1.0.8.1-cloud-120s-heartbeat-truth", snapshot["version"]);
            Assert.False(string.IsNullOrEmpty(snapshot["recoveryPlanCode"] as string));
            Assert.Contains("headless --once", File.ReadAllText(Data("activity.log")));
        }

        [Fact]
        public void SelfTestFailsOnlyTheHelperPin()
        {
            // Exit code 1 with exactly one failure: of the 93 checks, only the helper pin fails in
            // the sandbox.
            Assert.Equal(1, Run("--self-test"));
            Dictionary<string, object> result = Json(Data(Path.Combine("v1081_selftest", "self-test-result.json")));
            Assert.Equal(1, result["fail"]);
            Assert.Equal(92, result["pass"]);
        }

        [Theory]
        [InlineData("--auto-once", "native-auto-oneshot-last.json")]
        [InlineData("--signed-once", "native-exe-oneshot-last.json")]
        public void HeartbeatModesStopAtThePreflight(string mode, string file)
        {
            // Both heartbeat modes exit with 1 and record the same preflight refusal, each in its
            // own result file.
            Assert.Equal(1, Run(mode));
            Assert.Equal("EMD_PREFLIGHT_FAIL_NO_REQUEST", Json(Data(file))["result"]);
        }
    }
}
