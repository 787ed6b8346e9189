using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The tests share the process-wide XDG_DATA_HOME and HOME, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteFormulaAgent.Tests
{
    /// <summary>
    /// Points every file that a test or the program under test writes at temp folders: a fresh
    /// XDG_DATA_HOME (Config.Base) for each test, and the HOME (Mono's registry) that
    /// test.runsettings gives the run.
    /// </summary>
    public abstract class Sandbox : IDisposable
    {
        protected static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "rfa-data-" + Guid.NewGuid().ToString("N"));

        static Sandbox()
        {
            // test.runsettings gives the test host this HOME; each run starts with an empty one.
            if (Home != "/tmp/RemoteFormulaAgent.Tests/home") throw new InvalidOperationException("run the tests with tests/test.runsettings");
            if (Directory.Exists(Home)) Directory.Delete(Home, true);
            Directory.CreateDirectory(Home);
        }

        protected Sandbox()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        protected static string Data(string name) { return Path.Combine(Config.Base, name); }

        protected static void WaitFor(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(50);
            Assert.True(condition(), "timed out waiting for " + what);
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
