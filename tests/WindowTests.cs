/*
 * Runs AgentForm on its own STA thread through Application.Run, as Program does, with the periodic
 * timer stopped, and waits for the first scan before each test. Tests find controls by text
 * prefix, reach private fields by reflection, and marshal every UI action through Invoke. Dispose
 * leaves through the tray's exit item so the UI thread can end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Microsoft.Win32;
using Xunit;

namespace RemoteFormulaAgent.Tests
{
    /// <summary>Drives the window as Program starts it, reaching controls by their text.</summary>
    public class WindowTests : Sandbox
    {
        /// <summary>
        /// Under Mono this key lives in the Mono registry under HOME, which Sandbox empties at the
        /// start of each run.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private AgentForm form;
        private readonly Thread ui;

        public WindowTests()
        {
            // The 45-second timer is stopped, so only Shown and the tests' clicks start a scan.
            ui = new Thread(() => { form = new AgentForm(); ((Timer)Field("periodic")).Stop(); Application.Run(form); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The window is ready only once its handle exists, the first snapshot file is written
            // and the scanning flag is back to 0.
            WaitFor(() => form != null && form.IsHandleCreated && File.Exists(Config.ResultFile) && !ScanRunning(), "the window's first scan");
        }

        private object Field(string name)
        {
            return typeof(AgentForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// The private scanning field is an int, nonzero while a scan is in progress.
        /// </summary>
        private bool ScanRunning() { return (int)Field("scanning") != 0; }

        private T Control<T>(string text) where T : Control
        {
            // Single throws if no control or more than one control of type T starts with the given
            // text, so each prefix used must be unique.
            return (T)form.Invoke((Func<Control>)(() => form.Controls.OfType<T>().Single(c => c.Text.StartsWith(text))));
        }

        private string Row(string title)
        {
            Label label = Control<Label>(title);
            // A row's value is the one other label at exactly the same Top as its title label.
            return (string)form.Invoke((Func<string>)(() => form.Controls.OfType<Label>().Single(c => c.Top == label.Top && c != label).Text));
        }

        private ToolStripItem TrayItem(string text)
        {
            // Tray menu items are matched by their exact text, not by prefix.
            return ((NotifyIcon)Field("tray")).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
        }

        private void Do(Action action) { form.Invoke(action); }

        private static object RunValue()
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey)) return run.GetValue("RemoteFormulaAgent_Wifi");
        }

        private static string Log() { return File.Exists(Data("activity.log")) ? File.ReadAllText(Data("activity.log")) : ""; }

        public override void Dispose()
        {
            // BeginInvoke queues the exit click without waiting on the UI thread; the Join then
            // waits up to 60 seconds for Application.Run to return.
            if (ui.IsAlive) form.BeginInvoke((Action)(() => TrayItem("結束程式").PerformClick()));
            ui.Join(60000);
            base.Dispose();
        }

        [Fact]
        public void FirstScanSavesTheSnapshotAndFillsTheRows()
        {
            // The last-check row must begin with a yyyy-MM-dd HH:mm:ss time once the scan has
            // filled it.
            WaitFor(() => Regex.IsMatch(Row("最後檢查"), @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d"), "the last-check time");
            Assert.StartsWith("正式指令：封鎖｜", Control<Label>("正式指令").Text);
        }

        [Fact]
        public void CheckNowRunsANewScan()
        {
            // Deleting the file first means only the scan started by the button can recreate it.
            File.Delete(Config.ResultFile);
            Button check = Control<Button>("立即診斷");
            Do(() => check.PerformClick());
            WaitFor(() => File.Exists(Config.ResultFile), "a new diagnostic-last.json");
        }

        [Fact]
        public void StartAtLogonWritesAndRemovesTheRunValue()
        {
            // The key is created first so RunValue can open it even when no value has been
            // written.
            Registry.CurrentUser.CreateSubKey(RunKey).Close();
            CheckBox atLogon = Control<CheckBox>("登入 Windows 時啟動");
            Assert.False(atLogon.Checked);
            Do(() => atLogon.Checked = true);
            // The value written is the executable path in double quotes.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", RunValue());
            Do(() => atLogon.Checked = false);
            Assert.Null(RunValue());

            Do(() => atLogon.Checked = true);
            // A second window must read the checkbox as checked from the Run value; its
            // constructor points XDG_DATA_HOME at its own Root, so this test's Root is restored
            // afterwards.
            using (WindowTests second = new WindowTests())
                Assert.True(second.Control<CheckBox>("登入 Windows 時啟動").Checked);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            Do(() => atLogon.Checked = false);
        }

        [Fact]
        public void AutoHeartbeatBoxWritesAndRemovesTheDisabledFlag()
        {
            CheckBox box = Control<CheckBox>("自動維持原生簽章心跳");
            // Unchecking writes the disabled flag and checking removes it, both at once.
            Do(() => box.Checked = false);
            Assert.True(File.Exists(AutoHeartbeat.DisabledFile));
            Do(() => box.Checked = true);
            Assert.False(File.Exists(AutoHeartbeat.DisabledFile));
        }

        [Fact]
        public void AutoRepairBoxLogsEachChange()
        {
            CheckBox box = Control<CheckBox>("自動恢復缺失的受信 EMD Bootstrap");
            Do(() => box.Checked = false);
            Assert.Contains("automatic bootstrap repair disabled", Log());
            Do(() => box.Checked = true);
            Assert.Contains("automatic bootstrap repair enabled", Log());
        }

        [Fact]
        public void ClosingHidesTheWindowAndExitEndsTheProgram()
        {
            // Closing only hides the window: the UI thread keeps running until the tray's exit
            // item is clicked.
            Do(() => form.Close());
            WaitFor(() => !(bool)form.Invoke((Func<bool>)(() => form.Visible)), "the window to hide");
            Assert.True(ui.IsAlive);
            Do(() => TrayItem("結束程式").PerformClick());
            Assert.True(ui.Join(60000), "the program did not end");
        }

        [Fact]
        public void WindowsShutdownIsNotCancelled()
        {
            FormClosingEventArgs shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            // OnFormClosing is protected, so reflection raises it directly with a shutdown reason;
            // the handler must neither cancel it nor hide the window.
            Do(() => typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { shutdown }));
            Assert.False(shutdown.Cancel);
            Assert.True((bool)form.Invoke((Func<bool>)(() => form.Visible)));
        }
    }
}
