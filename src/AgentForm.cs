/*
 * Runs a tray-resident window that shows local network and EMD process diagnostics and can start a
 * trusted EMD bootstrap. The 45-second timer, the Shown event, the buttons and the tray menu all
 * lead into CheckNow. CheckNow runs LocalChecks.Probe on a pool thread, saves the snapshot, wakes
 * AutoHeartbeat, and sends label updates back to the UI thread through BeginInvoke. Successive
 * checks share the scanning flag, the missed-bootstrap counter and the launch limiter. A user
 * close only hides the window; ExitNow or a system close ends the program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer=System.Windows.Forms.Timer;
namespace RemoteFormulaAgent {
    internal sealed class AgentForm : Form {
        private Label wifi, web, native, boot, side, last, gate;
        private Button check,repair,exit,folder;
        private CheckBox autoRepair,atLogon;
        private NotifyIcon tray;
        private Timer periodic;
        /// <summary>
        /// scanning is 0 or 1 and only changes through Interlocked, so at most one check runs at a
        /// time. missedBootstrap counts consecutive probes with no bootstrap process. launches
        /// counts automatic starts in the current hour window.
        /// </summary>
        private bool quitting; private int scanning; private int missedBootstrap; private int launches;
        /// <summary>
        /// automaticRepairEnabled is volatile because the checkbox handler writes it on the UI
        /// thread while pool threads read it in CheckNow. lastLaunch starts at MinValue so the
        /// first automatic start is not held back by the five-minute gap. runKeyName is the value
        /// name under the per-user Run key.
        /// </summary>
        private volatile bool automaticRepairEnabled=true; private DateTime lastLaunch=DateTime.MinValue; private DateTime launchWindow=DateTime.UtcNow; private readonly string runKeyName="RemoteFormulaAgent_Wifi";
        public AgentForm(){
            this.Text="遠端計算式"; this.Width=640; this.Height=590; this.StartPosition=FormStartPosition.CenterScreen; this.MinimumSize=new Size(580,580);
            this.BackColor=Color.FromArgb(246,250,255); this.Font=new Font("Microsoft JhengHei",10f); this.MaximizeBox=false;
            // If extraction fails, the form keeps its default icon, and the tray icon reuses
            // whatever icon the form ends up with.
            try{this.Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
            Label heading=new Label(){Text="◉  遠端計算式",Font=new Font("Microsoft JhengHei",20f,FontStyle.Bold),ForeColor=Color.FromArgb(25,66,122),AutoSize=true,Location=new Point(26,19)};
            Label subtitle=new Label(){Text="電腦端代理 v1.0.8.1  ·  雲端120秒心跳狀態核對",AutoSize=true,ForeColor=Color.FromArgb(81,102,132),Location=new Point(31,65)};
            Controls.Add(heading); Controls.Add(subtitle);
            wifi=AddRow("電腦網路",104); web=AddRow("遠端雲端",143); native=AddRow("原生 Sidecar 入口",182); boot=AddRow("EMD Bootstrap",221);
            side=AddRow("EMD Sidecar",260); last=AddRow("最後檢查",299);
            gate=new Label(){Text="正式指令：封鎖；安全診斷不代表雲端握手成功",Location=new Point(29,333),ForeColor=Color.FromArgb(160,87,28),Width=550,Height=32,AutoEllipsis=true};
            Controls.Add(gate);
            check=Btn("立即診斷",29,373,100); check.Click+=delegate{CheckNow();};
            repair=Btn("安全修復 EMD",139,373,126); repair.Click+=delegate{Repair();};
            // The log folder is created first so explorer has something to open even before
            // anything is written there; any error is swallowed.
            folder=Btn("開啟診斷紀錄",275,373,135);folder.Click+=delegate{try{Directory.CreateDirectory(Config.Base);Process.Start("explorer.exe",Config.Base);}catch{}};
            exit=Btn("結束程式",420,373,115); exit.Click+=delegate{ExitNow();};
            autoRepair=new CheckBox(){Text="自動恢復缺失的受信 EMD Bootstrap",Checked=true,AutoSize=true,Location=new Point(31,412),Font=new Font("Microsoft JhengHei",9f)};
            Controls.Add(autoRepair);autoRepair.CheckedChanged+=delegate{ automaticRepairEnabled=autoRepair.Checked; LocalChecks.Log("INFO", automaticRepairEnabled?"automatic bootstrap repair enabled":"automatic bootstrap repair disabled"); };
            atLogon=new CheckBox(){Text="登入 Windows 時啟動（手動勾選）",AutoSize=true,Location=new Point(332,412),Font=new Font("Microsoft JhengHei",9f)};
            // Checked is loaded from the registry before the handler is attached, so reading the
            // current state neither writes it back nor logs a change.
            Controls.Add(atLogon); atLogon.Checked=GetAutostart(); atLogon.CheckedChanged+=delegate{SetAutostart(atLogon.Checked);};
            Button nativeHeartbeat=Btn("驗證原生簽章心跳",29,456,155);
            nativeHeartbeat.Click+=delegate{VerifyNativeHeartbeat(nativeHeartbeat);};
            Controls.Add(new Label{Text="手動一次、30 分鐘冷卻；不送 CLAIM／Windows 指令",Location=new Point(199,463),Width=384,Height=23,ForeColor=Color.FromArgb(122,103,58)});
            // The initial state comes from AutoHeartbeat.Enabled, and toggles go straight to
            // AutoHeartbeat.SetEnabled with no local copy kept.
            CheckBox autoHb=new CheckBox{Text="自動維持原生簽章心跳（有額度上限，可關閉）",Checked=AutoHeartbeat.Enabled,AutoSize=true,Location=new Point(31,505),Font=new Font("Microsoft JhengHei",9f)};
            Controls.Add(autoHb);
            autoHb.CheckedChanged+=delegate{AutoHeartbeat.SetEnabled(autoHb.Checked);};
            tray=new NotifyIcon();tray.Icon=this.Icon;tray.Text="遠端計算式｜安全本機代理";tray.Visible=true;
            ContextMenuStrip menu=new ContextMenuStrip();menu.Items.Add("開啟遠端計算式",null,delegate{RestoreWindow();});menu.Items.Add("立即檢查",null,delegate{CheckNow();});menu.Items.Add("結束程式",null,delegate{ExitNow();});
            tray.ContextMenuStrip=menu;tray.DoubleClick+=delegate{RestoreWindow();};
            // 45000 ms gives one check every 45 seconds, even while hidden in the tray; ticks that
            // land during a running check are dropped by CheckNow.
            periodic=new Timer();periodic.Interval=45000;periodic.Tick+=delegate{CheckNow();};periodic.Start();
            this.Shown+=delegate{CheckNow();};
            this.FormClosing+=delegate(object s,FormClosingEventArgs e){
                // The user closing the window only hides it to the tray, so checks keep running.
                // ExitNow sets quitting; that, or a close that is not the user's (such as logoff
                // or shutdown), lets the close go ahead and tears down the timer and the tray icon.
                if(!quitting&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;this.Hide();tray.ShowBalloonTip(1000,"遠端計算式","已縮到系統匣，仍會檢查網路與 EMD；右鍵可結束。",ToolTipIcon.Info);return;}
                periodic.Stop();tray.Visible=false;tray.Dispose();
            };
            LocalChecks.Log("INFO","app started; local diagnostics only; no remote command execution");
        }
        /// <summary>
        /// Adds a fixed caption at x=30 and returns the value label at x=179 on the same row, which
        /// CheckNow later rewrites.
        /// </summary>
        private Label AddRow(string title,int y){Label k=new Label{Text=title,Location=new Point(30,y),Width=148,ForeColor=Color.FromArgb(60,81,111)};Controls.Add(k);Label v=new Label{Text="檢測中…",Location=new Point(179,y),Width=397,ForeColor=Color.FromArgb(30,69,111),AutoEllipsis=true};Controls.Add(v);return v;}
        private Button Btn(string text,int x,int y,int w){Button b=new Button(){Text=text,Location=new Point(x,y),Size=new Size(w,29),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(232,242,254),ForeColor=Color.FromArgb(29,74,132)};b.FlatAppearance.BorderColor=Color.FromArgb(167,198,234);Controls.Add(b);return b;}
        private void RestoreWindow(){this.Show();this.WindowState=FormWindowState.Normal;this.Activate();}
        private void ExitNow(){quitting=true;this.Close();}
        private void CheckNow(){
            // Claims the scanning flag and returns at once if a check is already in progress, so
            // overlapping ticks or clicks never queue extra probes. The finally block releases the
            // flag even when the probe throws.
            if(Interlocked.CompareExchange(ref scanning,1,0)!=0)return;
            ThreadPool.QueueUserWorkItem(delegate(object state){
                try{
                Snapshot snap=null; string result="";
                // missedBootstrap resets to zero whenever the bootstrap process is seen and
                // otherwise grows by one per probe. For example, three probes in a row without it
                // pass 3 to AutoStartAllowed. Automatic repair also requires the checkbox to be
                // on.
                try{snap=LocalChecks.Probe(); LocalChecks.Save(snap); AutoHeartbeat.Wake(snap); if(snap.bootstrapProcessPresent)missedBootstrap=0; else missedBootstrap++; bool ok=automaticRepairEnabled && LocalChecks.AutoStartAllowed(snap,missedBootstrap);
                    // Labels are only touched on the UI thread and are skipped if the window
                    // handle does not exist yet; the repair decision below runs either way.
                    if(this.IsHandleCreated)this.BeginInvoke((Action)(delegate{wifi.Text=snap.internetReachable?"網路已可達（TCP 443）":"無法確認網路可達";web.Text="Supabase "+(snap.cloudTcp443Reachable?"可達":"不可達")+"｜預覽站 "+(snap.previewTcp443Reachable?"可達":"不可達");native.Text=snap.nativeSidecarRouteStatus+" | "+AutoHeartbeat.LastStatus();boot.Text=(snap.bootstrapProcessPresent?"程序存在":"程序缺失")+" · "+snap.bootstrapLocalState+(snap.bootstrapLocalHeartbeatFresh?" · 心跳新鮮":" · 心跳逾時")+(snap.bootstrapLegacySitesReference?" · 舊 Sites 阻擋":"");side.Text=snap.activeSidecarGeneration+" · "+(snap.sidecarHeartbeatPidMatchesProcess?"PID 已核對":"PID 尚未核對")+" · "+snap.sidecarLocalState+(snap.sidecarLocalHeartbeatFresh?" · 心跳新鮮":" · 心跳逾時")+" · "+snap.sidecarErrorClass+(snap.sidecarLegacySitesReference?" · 舊 Sites 相依":"");gate.Text="正式指令：封鎖｜"+snap.recoveryPlanCode;last.Text=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"（僅本機診斷／TCP 443）";}));
                    // Automatic starts need at least five minutes between them, and at most three
                    // are allowed per window. The window resets once more than an hour has passed
                    // since it began. For example, starts at minutes 0, 5 and 10 use up the quota,
                    // and a fourth is refused until after minute 60. This passes true where Repair
                    // passes false.
                    if(ok && DateTime.UtcNow-lastLaunch>TimeSpan.FromMinutes(5)){if(DateTime.UtcNow-launchWindow>TimeSpan.FromHours(1)){launchWindow=DateTime.UtcNow;launches=0;} if(launches<3){launches++;lastLaunch=DateTime.UtcNow;result=LocalChecks.StartTrustedBootstrap(true);LocalChecks.Log("INFO","auto EMD bootstrap repair attempted: "+result);}}}
                catch(Exception ex){LocalChecks.Log("ERROR","status probe "+ex.GetType().Name);}
                }finally{Interlocked.Exchange(ref scanning,0);}
            });
        }
        /// <summary>
        /// Asks for confirmation, then disables the button so it cannot be pressed again while a
        /// pool thread probes and calls AutoHeartbeat.TryOnce with true. result keeps its default
        /// text if either call throws. Back on the UI thread, the button is re-enabled and a fresh
        /// check starts.
        /// </summary>
        private void VerifyNativeHeartbeat(Button button){
            string intro="只透過已核對 SHA-256 的本機輔助程式送一次原生 HEARTBEAT；每 30 分鐘最多一次，不能提交 CLAIM 或 Windows 命令。是否執行？"; if(MessageBox.Show(intro,"原生簽章心跳",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            button.Enabled=false;
            ThreadPool.QueueUserWorkItem(delegate {
                string result="UNVERIFIED_NO_COMMANDS";
                try{Snapshot after=LocalChecks.Probe();result=AutoHeartbeat.TryOnce(after,true);}catch(Exception ex){LocalChecks.Log("WARN","native heartbeat exception "+ex.GetType().Name);}
                LocalChecks.Log("INFO","native signed heartbeat result "+result);
                if(this.IsHandleCreated)this.BeginInvoke((Action)delegate{button.Enabled=true;MessageBox.Show(result+"\n沒有授權任何 Windows 遠端指令。","原生心跳回執",MessageBoxButtons.OK,MessageBoxIcon.Information);CheckNow();});
            });
        }
        /// <summary>
        /// After confirmation, runs StartTrustedBootstrap synchronously on the UI thread, outside
        /// the automatic rate limit and regardless of the checkbox, then shows the returned text
        /// and refreshes.
        /// </summary>
        private void Repair(){string intro="只允許在 EMD Bootstrap 缺失、來源雜湊吻合且沒有舊 Sites 參照時啟動。不會中止既有程序、重啟 Sidecar 或執行遠端命令。是否執行？"; if(MessageBox.Show(intro,"EMD 安全修復確認",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;string result=LocalChecks.StartTrustedBootstrap(false);LocalChecks.Log("INFO","manual repair: "+result);MessageBox.Show(result,"修復回執",MessageBoxButtons.OK,MessageBoxIcon.Information);CheckNow();}
        /// <summary>
        /// Autostart reads as on only if the Run value equals the quoted current executable path,
        /// ignoring case. A value pointing elsewhere, a missing key or any registry error all read
        /// as off.
        /// </summary>
        private bool GetAutostart(){try{using(RegistryKey k=Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run",false)){return k!=null&&string.Equals(k.GetValue(runKeyName) as string,"\""+Application.ExecutablePath+"\"",StringComparison.OrdinalIgnoreCase);}}catch{return false;}}
        /// <summary>
        /// The path is stored in quotes to match what GetAutostart compares against. DeleteValue
        /// with false makes removing an absent value a no-op. On failure, the error type is logged
        /// and shown, but the checkbox keeps its new state.
        /// </summary>
        private void SetAutostart(bool enabled){try{using(RegistryKey k=Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run",true)){if(k==null)throw new InvalidOperationException("HKCU Run key unavailable");if(enabled)k.SetValue(runKeyName,"\""+Application.ExecutablePath+"\"");else k.DeleteValue(runKeyName,false);}LocalChecks.Log("INFO",enabled?"user enabled startup at Windows logon":"user disabled startup at Windows logon");}catch(Exception ex){LocalChecks.Log("WARN","start-at-login setting failed "+ex.GetType().Name);MessageBox.Show("設定失敗："+ex.GetType().Name);}}
    }
}
