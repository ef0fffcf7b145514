/*
 * Runs the tray application from a status file. Each test writes status JSON through the sandbox
 * and starts a TrayApp with the agent disabled. It then advances the app by invoking its private
 * tick, and reads private fields for the tooltip, the icon key and the context menu. Assertions
 * compare against the config's colors and against the log, which records balloons, sounds, menu
 * contents and ignored clicks. Dispose shuts the tray down before the sandbox's own cleanup.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TalbeRa.Tests
{
    /// <summary>Jobs 1, 2, 4, 5, 6, 9 and 10: the tray as Program.Main builds it, on a status file.</summary>
    public class TrayAppTests : Sandbox
    {
        private TrayApp _app;
        private AppConfig _config;

        /// <summary>
        /// Start must run before the helpers below, since they all read _app. It loads or creates
        /// config.json in DataDir and keeps it in _config, so tests can change switches between
        /// ticks. A null testNotifyKind requests no test balloon.
        /// </summary>
        private TrayApp Start(string statusPath, string testNotifyKind = null)
        {
            Options options = Options.Parse(new[] { "--no-agent", "--status", statusPath });
            _config = AppConfig.LoadOrCreate(DataDir);
            _app = new TrayApp(options, _config, DataDir, testNotifyKind);
            return _app;
        }

        private void Tick()
        {
            // TickOnce is private and reached by reflection, so each call runs exactly one update
            // step on demand and tests need no waiting.
            Call(_app, "TickOnce");
        }

        private string Tooltip()
        {
            return Field<NotifyIcon>(_app, "_notifyIcon").Text;
        }

        private string IconColor()
        {
            // The icon key is the color's ARGB integer rendered as a string, which is why
            // assertions compare it with GetColor(...).ToArgb().ToString().
            return Field<string>(_app, "_iconKey");
        }

        private ToolStripItem MenuItem(string text)
        {
            // Matching by prefix finds the balance item by its label, whatever amount follows the
            // colon. First throws if no item matches.
            return Field<ContextMenuStrip>(_app, "_contextMenu").Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(text));
        }

        public override void Dispose()
        {
            // _app stays null when a test never called Start, so Shutdown runs only for a tray
            // that was built.
            if (_app != null) _app.Shutdown();
            base.Dispose();
        }

        [Fact]
        public void TrayStartShowsTheStatusAndBuildsTheMenu()
        {
            Start(WriteStatus("\"state\": \"working\", \"stateLabel\": \"工作中\", \"sessionTitle\": \"修复登录\""));

            Assert.True(File.Exists(Path.Combine(DataDir, "config.json")));
            Assert.Equal("状态：工作中 · 修复登录", Tooltip());
            Assert.Equal(_config.GetColor("working").ToArgb().ToString(), IconColor());
            Assert.Contains("状态监视器启动中", LogText());
            // Separators are logged as ---. The balance item reads as not logged in because this
            // status carries no account.
            Assert.Contains("右键菜单项: 打开控制台 | 打开网页版 DeepSeek | 查看 DS 服务器状态 | 充值余额：未登录 | --- | 设置全局快捷键… | --- | 退出", LogText());
        }

        [Fact]
        public void StatusDisplayFollowsTheFileAndGoesOfflineWhenStale()
        {
            // The tooltip has outer spaces and a blank line, and it is expected back trimmed with
            // the empty line dropped: "等你\n批准".
            string path = WriteStatus("\"state\": \"approval\", \"stateLabel\": \"待审批\", \"tooltip\": \" 等你\\n\\n  批准 \"");
            Start(path);
            Assert.Equal("等你\n批准", Tooltip());
            Assert.Equal(_config.GetColor("approval").ToArgb().ToString(), IconColor());

            // Passing 11000 to WriteStatus makes this file stale, so the tray goes offline even
            // though the state is idle.
            WriteStatus("\"state\": \"idle\"", 11000);
            Tick();
            Assert.Equal("状态监视器未响应", Tooltip());
            Assert.Equal(_config.GetColor("offline").ToArgb().ToString(), IconColor());

            // A JSON array in place of an object keeps the offline display rather than failing.
            File.WriteAllText(path, "[1, 2]");
            Tick();
            Assert.Equal("状态监视器未响应", Tooltip());

            WriteStatus("\"state\": \"idle\"");
            Tick();
            // With no stateLabel, the raw state value is shown after the prefix.
            Assert.Equal("状态：idle", Tooltip());
            Assert.Equal(_config.GetColor("idle").ToArgb().ToString(), IconColor());
        }

        [Fact]
        public void MissingStatusFileShowsOffline()
        {
            Start(Path.Combine(Root, "none.json"));
            Assert.Equal("状态监视器未响应", Tooltip());
            Assert.Equal(_config.GetColor("offline").ToArgb().ToString(), IconColor());
        }

        [Fact]
        public void AlertsPopOncePerKeyWithOneSoundPerTick()
        {
            // A completion already present at startup (key "old", at 1) pops no balloon.
            Start(WriteStatus("\"state\": \"idle\", \"completion\": {\"key\": \"old\", \"at\": 1}"));
            Assert.Equal(0, LogCount("气泡通知"));

            long at = TimeUtil.NowEpochMs();
            WriteStatus("\"state\": \"approval\", \"completion\": {\"key\": \"c1\", \"at\": " + at + ", \"title\": \"会话A\"},"
                + " \"attention\": {\"key\": \"a1\", \"kind\": \"approval\", \"toolName\": \"bash\"}");
            // Two ticks over the same file prove that each key alerts once, and that the two
            // alerts of one tick share a single sound.
            Tick();
            Tick();
            Assert.Equal(1, LogCount("气泡通知(完成): 「会话A」已完成本轮任务"));
            Assert.Equal(1, LogCount("气泡通知(审批): 有操作在等你批准：bash"));
            Assert.Equal(1, LogCount("播放提示音: "));

            // q0 arrives while the state is working and is never logged. q1 then uses pendingCount
            // 2 to build the counted question text.
            WriteStatus("\"state\": \"working\", \"attention\": {\"key\": \"q0\", \"kind\": \"question\"}");
            Tick();
            WriteStatus("\"state\": \"approval\", \"attention\": {\"key\": \"q1\", \"kind\": \"question\", \"pendingCount\": 2}");
            Tick();
            Assert.Equal(0, LogCount("q0"));
            Assert.Equal(1, LogCount("气泡通知(问题): 有 2 个问题待回答"));
            Assert.Equal(0, LogCount("播放提示音失败"));
        }

        [Fact]
        public void AlertSwitchesAndAMissingSoundFile()
        {
            Start(WriteStatus("\"state\": \"idle\""));
            // Switches changed in memory after Start take effect on the next tick, without a
            // reload.
            _config.NotifyCompletion = false;
            _config.SoundFile = Path.Combine(Root, "missing.wav");
            long at = TimeUtil.NowEpochMs();
            WriteStatus("\"state\": \"approval\", \"completion\": {\"key\": \"c1\", \"at\": " + at + "},"
                + " \"attention\": {\"key\": \"a1\", \"kind\": \"approval\"}");
            Tick();
            Assert.Equal(0, LogCount("气泡通知(完成)"));
            Assert.Equal(1, LogCount("气泡通知(审批)"));
            Assert.Equal(1, LogCount("播放提示音失败，回退系统提示音"));

            _config.NotifyApproval = false;
            WriteStatus("\"state\": \"approval\", \"attention\": {\"key\": \"a2\", \"kind\": \"approval\"}");
            Tick();
            // The total stays at one balloon: a2 is suppressed once NotifyApproval is off.
            Assert.Equal(1, LogCount("气泡通知"));
        }

        [Fact]
        public void BalanceItemFollowsTheAccountAndOpensTheTopUpPage()
        {
            Start(WriteStatus("\"state\": \"idle\", \"account\": {\"status\": \"ready\", \"balance\": 12.3, \"currency\": \"CNY\","
                + " \"topUpUrl\": \"https://pay.test/top\"}"));
            ToolStripItem balance = MenuItem("充值余额");
            // A balance of 12.3 in CNY is shown with ¥ and two decimals.
            Assert.Equal("充值余额：¥12.30", balance.Text);

            balance.PerformClick();
            Assert.Equal(new[] { "https://pay.test/top" }, BrowserUrls(1));

            WriteStatus("\"state\": \"idle\", \"account\": {\"status\": \"error\", \"error\": \"auth\"}");
            Tick();
            Assert.Equal("充值余额：登录已过期", balance.Text);
            // An auth error keeps the item visible with the expired-login text. Turning off
            // ShowBalance hides it on the next tick.
            Assert.True(balance.Available);

            _config.ShowBalance = false;
            Tick();
            Assert.False(balance.Available);
        }

        [Fact]
        public void MenuLinksAndLeftClickOpenTheBrowser()
        {
            Start(WriteStatus("\"state\": \"idle\""));
            MenuItem("打开控制台").PerformClick();
            MenuItem("打开网页版 DeepSeek").PerformClick();
            MenuItem("查看 DS 服务器状态").PerformClick();
            MouseEventArgs left = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
            // The second left click is ignored as a repeat and the right click opens nothing. That
            // leaves four launches, with the console opened twice, and they are sorted because
            // launch order is not asserted.
            Call(_app, "OnNotifyIconMouseClick", null, left);
            Call(_app, "OnNotifyIconMouseClick", null, left);
            Call(_app, "OnNotifyIconMouseClick", null, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));

            string[] expected = { _config.ConsoleUrl, _config.ConsoleUrl, _config.StatusUrl, _config.WebChatUrl };
            Assert.Equal(expected.OrderBy(u => u), BrowserUrls(4).OrderBy(u => u));
            Assert.Equal(1, LogCount("托盘左键重复点击已忽略"));
        }

        [Fact]
        public void ExitReleasesTheTray()
        {
            Start(WriteStatus("\"state\": \"idle\""));
            MenuItem("退出").PerformClick();
            // Exit clears _notifyIcon. Dispose later calls Shutdown on the same app again.
            Assert.Null(Field<NotifyIcon>(_app, "_notifyIcon"));
            Assert.Contains("托盘已退出", LogText());
        }

        [Fact]
        public void TestNotifyPopsTheApprovalBalloonThroughTheAlertPath()
        {
            // With no status file, approval as the test kind and Pump(1200), the test balloon
            // arrives through the normal alert path, carrying sample tool text and a sound.
            Start(Path.Combine(Root, "none.json"), "approval");
            Pump(1200);
            Assert.Equal(1, LogCount("气泡通知(审批): 有操作在等你批准：pwsh · DSH状态托盘监控工具"));
            Assert.Equal(1, LogCount("播放提示音: "));
        }
    }
}
