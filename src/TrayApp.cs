/*
 * Shows a Windows tray icon whose colour and tooltip follow the state in a JSON status file, which
 * a supervised child process writes, and raises balloon and sound alerts for finished tasks and
 * for pending approvals or questions. The constructor builds the context menu, the NotifyIcon and
 * an optional global hotkey, starts the child process unless told not to, and starts a polling
 * timer. Each tick reads the file, decides whether the last good snapshot is stale, then updates
 * icon and tooltip, supervises the child, refreshes the balance menu item and processes alerts, in
 * that order. The last snapshot, the seen-key sets, the cached icon handle and the sound player
 * are shared by these steps, which all run on the WinForms UI thread. A test mode builds one fake
 * snapshot, feeds it through the normal alert path and then exits, and Shutdown tears everything
 * down once, guarded by a flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TalbeRa
{
    // 托盘应用主类。关键不变量：
    //   1. 不能静默“什么都不做”——每次刷新都落日志、异常全记录；
    //   2. NotifyIcon 由本类创建并独占，绝不在别处创建/释放第二个图标；
    //   3. 状态引擎（node.exe + status-agent.mjs）由 GUI 启动并守护，退出时一起停掉。
    internal sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// A snapshot whose GeneratedAt is more than 10 000 ms behind the current time is treated
        /// as stale: gray icon, a "not responding" tooltip and no alerts.
        /// </summary>
        private const int StaleAfterMs = 10000;
        /// <summary>
        /// Minimum gap between two logged status-read errors, so a file that stays broken does not
        /// log on every tick.
        /// </summary>
        private const int StatusErrorLogEveryMs = 10000;
        /// <summary>
        /// Cap applied by NormalizeTooltip, counting newlines and the ellipsis.
        /// </summary>
        private const int TooltipMaxLength = 60;
        private const int SeenKeyCapacity = 100;
        /// <summary>
        /// Cooldown between alert sounds, so a completion and an approval in the same or adjacent
        /// ticks give a single sound.
        /// </summary>
        private const int SoundMinIntervalMs = 800;
        /// <summary>
        /// Display time in milliseconds handed to ShowBalloonTip for every balloon.
        /// </summary>
        private const int BalloonTimeoutMs = 6000;
        /// <summary>
        /// Cap on balloon body text; longer text is cut to 119 characters plus an ellipsis by
        /// TruncateBalloonText.
        /// </summary>
        private const int BalloonTextMaxLength = 120;

        // 双击会连发两次 MouseClick(Clicks=1)、第三击是 Clicks=2，只开第一次。
        private const int LeftClickDebounceMs = 700;

        /// <summary>
        /// Read again on every tick and every menu opening (ShowBalance, colours, notify switches),
        /// so changes made to this object while running take effect without a restart.
        /// </summary>
        private readonly AppConfig _config;
        private readonly string _dataDir;
        private readonly string _statusPath;
        /// <summary>
        /// True when the caller asked for no agent or when test-notify mode is on; it skips both
        /// StartAgent and SuperviseAgent.
        /// </summary>
        private readonly bool _noAgent;
        /// <summary>
        /// Start time in epoch milliseconds; completions stamped before this are ignored, so one
        /// already in the status file at launch does not pop a balloon.
        /// </summary>
        private readonly long _trayStartedAtMs;
        /// <summary>
        /// Non-empty only in test mode; it also forces the notify and sound switches on inside
        /// ProcessAlertNotifications and PlayAlertSound.
        /// </summary>
        private readonly string _testNotifyKind;
        /// <summary>
        /// Hotkey text from the command line; when present it replaces the configured combo for
        /// this run only.
        /// </summary>
        private readonly string _hotkeyOverride;

        /// <summary>
        /// Owned by this class: created once in CreateNotifyIcon and released only in Shutdown.
        /// </summary>
        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _contextMenu;
        private ToolStripMenuItem _balanceItem;
        /// <summary>
        /// Tracks the visibility last applied to the balance item so UpdateBalanceItem only changes
        /// and logs it when the setting flips.
        /// </summary>
        private bool _balanceItemShown;
        private System.Windows.Forms.Timer _timer;
        private System.Windows.Forms.Timer _testNotifyTimer;
        private System.Windows.Forms.Timer _testExitTimer;
        /// <summary>
        /// Stays null when the agent is disabled or its start threw, and every use checks for null.
        /// </summary>
        private AgentSupervisor _agent;
        private HotkeyManager _hotkeyManager;
        private Icon _icon;
        private IntPtr _iconHandle = IntPtr.Zero;     // 自己持有的 HICON，必须显式 DestroyIcon
        private string _iconKey;                      // 当前图标对应的颜色（ARGB），避免无谓重建句柄
        /// <summary>
        /// Starts 60 000 ms in the past, more than the 10 000 ms throttle window, so the first
        /// status error after launch is logged at once.
        /// </summary>
        private int _lastStatusErrorTick = Environment.TickCount - 60000;
        /// <summary>
        /// Last snapshot that parsed; a failed or empty read leaves it unchanged, so the icon keeps
        /// showing the previous state until it becomes stale.
        /// </summary>
        private StatusSnapshot _lastSnapshot;
        /// <summary>
        /// Normalized text last applied to the NotifyIcon; an equal new text skips both the log
        /// line and the Text assignment.
        /// </summary>
        private string _lastTooltip;
        /// <summary>
        /// Set once by Shutdown; later timer ticks, exit clicks and Shutdown calls return early.
        /// </summary>
        private bool _shutdown;

        // 已提醒过的完成/审批 key。进程范围内保留，最多长期累积 100 条。
        private readonly SeenKeySet _seenCompletionKeys = new SeenKeySet(SeenKeyCapacity);
        /// <summary>
        /// Holds attention keys already shown, so the same pending approval or question read again
        /// on later ticks is announced once.
        /// </summary>
        private readonly SeenKeySet _seenAttentionKeys = new SeenKeySet(SeenKeyCapacity);

        // 单声提示音冷却。SoundPlayer 复用：切声音文件时重建、退出时 Dispose。
        private int _lastSoundTick = Environment.TickCount - SoundMinIntervalMs;
        /// <summary>
        /// Cached player for the resolved sound path held in _soundPlayerPath; a different path
        /// disposes it and loads a new one.
        /// </summary>
        private System.Media.SoundPlayer _soundPlayer;
        private string _soundPlayerPath;

        // 左键单击「打开控制台」去抖（仅左键）。
        private readonly ClickDebouncer _leftClickDebouncer =
            new ClickDebouncer(LeftClickDebounceMs);
        /// <summary>
        /// Tick of the last accepted left click; it is read only after the debouncer has accepted
        /// one, since before that the elapsed time is taken as int.MaxValue.
        /// </summary>
        private int _lastLeftClickTick;

        /// <summary>
        /// Normal start, with no test-notify kind.
        /// </summary>
        public TrayApp(Options options, AppConfig config, string dataDir)
            : this(options, config, dataDir, null)
        {
        }

        /// <summary>
        /// Order matters: the menu exists before the NotifyIcon, which attaches it, the status path
        /// is fixed before the agent is told where to write, and the timer starts before the first
        /// manual tick.
        /// </summary>
        public TrayApp(Options options, AppConfig config, string dataDir, string testNotifyKind)
        {
            _config = config;
            _dataDir = dataDir;
            _testNotifyKind = testNotifyKind;
            _hotkeyOverride = options.HotkeyOverride;
            // --test-notify 是一次性触发模式，不启动状态引擎、也不依赖 status.json。
            _noAgent = options.NoAgent || !string.IsNullOrEmpty(testNotifyKind);
            _trayStartedAtMs = TimeUtil.NowEpochMs();

            // With no path given, the file lives in the data directory; a given path is made
            // absolute, and a path that GetFullPath rejects is kept as given.
            string statusPath = options.StatusPath;
            if (string.IsNullOrEmpty(statusPath))
            {
                statusPath = Path.Combine(dataDir, "status.json");
            }
            else
            {
                try { statusPath = Path.GetFullPath(statusPath); }
                catch { }
            }
            _statusPath = statusPath;

            CreateMenu();
            CreateNotifyIcon();
            SetupHotkey();

            if (!_noAgent)
            {
                StartAgent(Path.Combine(dataDir, "agent.log"), dataDir);
            }

            // The poll interval is clamped to 250..10 000 ms, so PollMs 100 polls every 250 ms and
            // PollMs 30 000 every 10 000 ms.
            int interval = _config.PollMs;
            if (interval < 250) interval = 250;
            if (interval > 10000) interval = 10000;
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = interval;
            _timer.Tick += OnTimerTick;
            _timer.Start();

            if (!string.IsNullOrEmpty(_testNotifyKind))
            {
                // In test mode the first real tick is skipped; the fake snapshot arrives from the
                // test timer instead.
                SetupTestNotify();
            }
            else
            {
                // Runs one tick right away so the icon and tooltip reflect the file without
                // waiting a full interval.
                TickOnce();
            }
        }

        private void CreateMenu()
        {
            ToolStripMenuItem openConsoleItem;
            ToolStripMenuItem openWebItem;
            ToolStripMenuItem openStatusItem;
            ToolStripMenuItem balanceItem;
            ToolStripMenuItem hotkeyItem;
            ToolStripMenuItem exitItem;

            _contextMenu = BuildContextMenu(
                OnOpenConsoleClick,
                OnOpenWebChatClick,
                OnOpenStatusClick,
                OnBalanceClick,
                OnHotkeySettingsClick,
                OnExitClick,
                out openConsoleItem,
                out openWebItem,
                out openStatusItem,
                out balanceItem,
                out hotkeyItem,
                out exitItem);

            // Only the balance item is kept, as it is the one item whose text and visibility
            // change later.
            _balanceItem = balanceItem;
            _balanceItem.Visible = _config.ShowBalance;
            // Set to true regardless of ShowBalance; when the setting is false, the first
            // UpdateBalanceItem call sees the mismatch, re-applies hidden and logs it once.
            _balanceItemShown = true;
            _contextMenu.Opening += OnMenuOpening;

            Log.Info("右键菜单项: " + DescribeMenuItems(_contextMenu));
        }

        // 右键菜单的结构由这一个方法产出；showBalance=false 时 CreateMenu 会把余额项隐藏。
        internal static ContextMenuStrip BuildContextMenu(
            EventHandler onOpenConsole,
            EventHandler onOpenWeb,
            EventHandler onOpenStatus,
            EventHandler onOpenBalance,
            EventHandler onHotkeySettings,
            EventHandler onExit,
            out ToolStripMenuItem openConsoleItem,
            out ToolStripMenuItem openWebItem,
            out ToolStripMenuItem openStatusItem,
            out ToolStripMenuItem balanceItem,
            out ToolStripMenuItem hotkeyItem,
            out ToolStripMenuItem exitItem)
        {
            // Items are added in this order: three open actions, balance, separator, hotkey
            // settings, separator, exit; DescribeMenuItems logs the same order.
            openConsoleItem = CreateMenuItem("打开控制台", onOpenConsole);
            openWebItem = CreateMenuItem("打开网页版 DeepSeek", onOpenWeb);
            openStatusItem = CreateMenuItem("查看 DS 服务器状态", onOpenStatus);
            balanceItem = CreateMenuItem("充值余额：未登录", onOpenBalance);
            ToolStripSeparator separator = new ToolStripSeparator();
            hotkeyItem = CreateMenuItem("设置全局快捷键…", onHotkeySettings);
            ToolStripSeparator separator2 = new ToolStripSeparator();
            exitItem = CreateMenuItem("退出", onExit);

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(openConsoleItem);
            menu.Items.Add(openWebItem);
            menu.Items.Add(openStatusItem);
            menu.Items.Add(balanceItem);
            menu.Items.Add(separator);
            menu.Items.Add(hotkeyItem);
            menu.Items.Add(separator2);
            menu.Items.Add(exitItem);
            return menu;
        }

        private static ToolStripMenuItem CreateMenuItem(string text, EventHandler handler)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            // A null handler leaves the item with no Click handler attached.
            if (handler != null) item.Click += handler;
            return item;
        }

        // 把菜单各项拼成一行写日志，便于排查「菜单少了哪一项」。
        internal static string DescribeMenuItems(ContextMenuStrip menu)
        {
            // Produces entries such as "A | B | --- | C", with separators shown as three dashes; a
            // null menu gives an empty string.
            if (menu == null) return string.Empty;
            List<string> parts = new List<string>();
            for (int i = 0; i < menu.Items.Count; i++)
            {
                ToolStripItem item = menu.Items[i];
                if (item is ToolStripSeparator)
                {
                    parts.Add("---");
                }
                else
                {
                    parts.Add(item.Text);
                }
            }
            return string.Join(" | ", parts.ToArray());
        }

        private void CreateNotifyIcon()
        {
            // The menu is attached before the icon is made visible, so right-click works from the
            // first moment it appears.
            _notifyIcon = new NotifyIcon();
            _notifyIcon.ContextMenuStrip = _contextMenu;
            _notifyIcon.MouseClick += OnNotifyIconMouseClick;

            // 先设文字再设图标。
            ApplyTooltip("状态监视器启动中");
            // The idle colour is shown until the first tick applies the real state or the stale
            // gray.
            SetIcon(_config.GetColor("idle"));
            _notifyIcon.Visible = true;
        }

        // 只有左键单击才打开控制台；纯 bool 方法，不碰真实 NotifyIcon。
        internal static bool ShouldOpenConsoleOnMouseClick(MouseButtons button, int clicks)
        {
            // The click count does not affect the result; repeated clicks from a double-click are
            // filtered by the debouncer in OnNotifyIconMouseClick.
            return button == MouseButtons.Left;
        }

        // 全局快捷键（可选）。热键注册失败只写日志，状态监视与菜单入口照常工作。
        private void SetupHotkey()
        {
            try
            {
                // The manager is created even when no combo is set, so the settings window opened
                // from the menu still has one to work with.
                _hotkeyManager = new HotkeyManager();
                _hotkeyManager.HotkeyPressed += OnGlobalHotkeyPressed;
                string comboText = _config.Hotkey;
                if (!string.IsNullOrEmpty(_hotkeyOverride))
                {
                    // The override is trimmed before parsing; the configured value is passed as
                    // stored.
                    comboText = _hotkeyOverride.Trim();
                    Log.Info("--hotkey 覆盖本次运行: " + comboText);
                }
                if (string.IsNullOrEmpty(comboText))
                {
                    Log.Info("全局快捷键: 未设置");
                    return;
                }
                HotkeyDefinition combo;
                string parseReason;
                // An unparsable combo is logged with the parser's reason and left unregistered;
                // the rest of the tray keeps working.
                if (!HotkeyDefinition.TryParse(comboText, out combo, out parseReason))
                {
                    Log.Warn("全局快捷键配置非法，未注册: " + comboText + " (" + parseReason + ")");
                    return;
                }
                string regReason;
                if (_hotkeyManager.TryRegister(combo, out regReason))
                {
                    Log.Info("全局快捷键已注册: " + combo.ToComboString());
                }
                else
                {
                    Log.Warn("全局快捷键注册失败: " + combo.ToComboString() + " - " + regReason);
                }
            }
            catch (Exception ex)
            {
                // 热键是可选能力：构造失败也绝不影响托盘其余功能继续运行。
                Log.Error("初始化全局快捷键失败", ex);
            }
        }

        // 只复用现有「打开控制台」链路。
        private void OnGlobalHotkeyPressed(object sender, EventArgs e)
        {
            try
            {
                // The combo text is only for the log line; the action is the same console launch
                // that the menu item and left click use.
                string recordedCombo = _hotkeyManager == null
                    ? string.Empty : _hotkeyManager.CurrentCombo;
                string consoleUrl = _config.ConsoleUrl;
                Log.Info("全局快捷键触发: " + recordedCombo + " -> " + consoleUrl);
                ConsoleLauncher.Open(consoleUrl);
            }
            catch (Exception ex)
            {
                Log.Error("全局快捷键触发失败", ex);
            }
        }

        // 由菜单项「设置全局快捷键…」触发，以模态方式打开设置窗口。
        private void OpenHotkeySettings()
        {
            try
            {
                // A null manager means SetupHotkey threw while constructing it, so the settings
                // window has nothing to register against.
                if (_hotkeyManager == null)
                {
                    Log.Warn("全局快捷键管理器未初始化，无法打开设置窗口");
                    return;
                }
                // ShowDialog blocks this handler until the window closes, and the using block
                // disposes the form afterwards.
                using (HotkeySettingsForm form = new HotkeySettingsForm(_config, _hotkeyManager, _dataDir))
                {
                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Log.Error("打开全局快捷键设置窗口失败", ex);
            }
        }

        // 测试入口：--test-notify completion|approval
        // 延迟一帧后直接走与正常轮询一致的 ProcessAlertNotifications，
        // 复用 SeenKeySet/冷却/配置开关逻辑，保证验证的是真实链路。
        private void SetupTestNotify()
        {
            Log.Info("--test-notify 启动: " + _testNotifyKind);
            // Fires once after 400 ms, so the message loop and the NotifyIcon are running before
            // the balloon is requested.
            _testNotifyTimer = new System.Windows.Forms.Timer();
            _testNotifyTimer.Interval = 400;
            _testNotifyTimer.Tick += OnTestNotifyTick;
            _testNotifyTimer.Start();

            // 兜底：到点自动退出，避免测试模式被遗忘在后台。
            _testExitTimer = new System.Windows.Forms.Timer();
            // A 5000 ms guard ends the process even if the balloon or sound step fails.
            _testExitTimer.Interval = 5000;
            _testExitTimer.Tick += OnTestExitTick;
            _testExitTimer.Start();
        }

        private void OnTestNotifyTick(object sender, EventArgs e)
        {
            try
            {
                if (_testNotifyTimer != null)
                {
                    // The timer is stopped, unhooked and disposed before triggering, so the
                    // notification fires once.
                    _testNotifyTimer.Stop();
                    _testNotifyTimer.Tick -= OnTestNotifyTick;
                    _testNotifyTimer.Dispose();
                    _testNotifyTimer = null;
                }
                TriggerTestNotification(_testNotifyKind);
            }
            catch (Exception ex)
            {
                Log.Error("--test-notify 触发失败", ex);
            }
        }

        private void OnTestExitTick(object sender, EventArgs e)
        {
            try
            {
                if (_testExitTimer != null)
                {
                    _testExitTimer.Stop();
                    _testExitTimer.Tick -= OnTestExitTick;
                    _testExitTimer.Dispose();
                    _testExitTimer = null;
                }
            }
            catch { }
            // Shutdown runs first so the child process, hotkey and tray icon are released, then
            // Environment.Exit ends the process with code 0 without going through the message
            // loop.
            Shutdown();
            Environment.Exit(0);
        }

        private void TriggerTestNotification(string kind)
        {
            // The fake snapshot is stamped with the current time, which is not earlier than
            // _trayStartedAtMs, so the completion passes the start-time filter.
            long now = TimeUtil.NowEpochMs();
            StatusSnapshot snapshot = new StatusSnapshot();
            snapshot.GeneratedAt = now;
            // Defaults to the approval case; only the kind "completion", compared
            // case-insensitively, switches to a completion snapshot, and any other value gives an
            // approval.
            snapshot.State = "approval";
            snapshot.StateLabel = "需要审批";

            if (string.Equals(kind, "completion", StringComparison.OrdinalIgnoreCase))
            {
                snapshot.State = "idle";
                CompletionAlert completion = new CompletionAlert();
                // The key includes the timestamp, so repeated test runs never collide in the
                // seen-key sets.
                completion.Key = "test:completion:" + now.ToString(System.Globalization.CultureInfo.InvariantCulture);
                completion.At = now;
                completion.SessionId = "session-test";
                completion.Title = "DSH状态托盘监控工具";
                completion.Main = true;
                snapshot.Completion = completion;
            }
            else
            {
                AttentionAlert attention = new AttentionAlert();
                attention.Key = "test:attention:" + now.ToString(System.Globalization.CultureInfo.InvariantCulture);
                attention.Kind = "approval";
                attention.At = now;
                attention.ToolName = "pwsh";
                attention.SessionId = "session-test";
                attention.Title = "DSH状态托盘监控工具";
                attention.Main = true;
                attention.PendingCount = 1;
                snapshot.Attention = attention;
            }

            // Passed as not stale, so the same filters as a real tick apply.
            ProcessAlertNotifications(snapshot, false);
        }

        private void ProcessAlertNotifications(StatusSnapshot snapshot, bool stale)
        {
            // Stale data raises no alerts, so an old alert is not announced while the agent is not
            // responding.
            if (stale || snapshot == null) return;

            bool played = false;

            // --test-notify 模式绕过设置开关，方便验证。
            bool completionEnabled = _config.NotifyCompletion || !string.IsNullOrEmpty(_testNotifyKind);
            bool approvalEnabled = _config.NotifyApproval || !string.IsNullOrEmpty(_testNotifyKind);

            // A completion is announced once per key, only with a non-empty key and only if it
            // happened after the tray started; the key is recorded before the balloon is shown.
            if (completionEnabled && snapshot.Completion != null
                && !string.IsNullOrEmpty(snapshot.Completion.Key)
                && snapshot.Completion.At >= _trayStartedAtMs
                && !_seenCompletionKeys.Contains(snapshot.Completion.Key))
            {
                _seenCompletionKeys.Add(snapshot.Completion.Key);
                NotifyCompletion(snapshot.Completion);
                played = true;
            }

            // 审批与问题：只按 key 去重；仅当 status.state 为 "approval" 时提示。
            if (approvalEnabled && snapshot.State == "approval" && snapshot.Attention != null
                && !string.IsNullOrEmpty(snapshot.Attention.Key)
                && !_seenAttentionKeys.Contains(snapshot.Attention.Key))
            {
                _seenAttentionKeys.Add(snapshot.Attention.Key);
                NotifyAttention(snapshot.Attention);
                played = true;
            }

            // One sound per tick even when both a completion and an attention balloon were shown.
            if (played) PlayAlertSound();
        }

        private void NotifyCompletion(CompletionAlert alert)
        {
            // A null alert still shows a balloon, using the generic text with no session title.
            string sessionTitle = alert == null ? null : alert.Title;
            string text = BuildCompletionText(sessionTitle);
            ShowBalloon("任务完成", text, ToolTipIcon.Info);
            Log.Info("气泡通知(完成): " + text);
        }

        private void NotifyAttention(AttentionAlert alert)
        {
            if (alert == null) return;

            // kind=question 与 kind=approval 必须分开：问题单独标题、单独措辞，
            // 永远不能因为 kind=question 就弹「需要审批」。
            if (string.Equals(alert.Kind, "question", StringComparison.OrdinalIgnoreCase))
            {
                string text = BuildQuestionText(alert.PendingCount, alert.Title);
                ShowBalloon("需要你回答", text, ToolTipIcon.Warning);
                Log.Info("气泡通知(问题): " + text);
                return;
            }

            // Every kind other than question, including an empty one, uses the approval title and
            // text.
            string approvalText = BuildApprovalText(alert.ToolName, alert.Title);
            ShowBalloon("需要审批", approvalText, ToolTipIcon.Warning);
            Log.Info("气泡通知(审批): " + approvalText);
        }

        private void ShowBalloon(string title, string text, ToolTipIcon icon)
        {
            try
            {
                // A null icon, for example after Shutdown, skips the balloon silently; failures
                // are only logged.
                if (_notifyIcon != null)
                {
                    _notifyIcon.ShowBalloonTip(BalloonTimeoutMs, title, text, icon);
                }
            }
            catch (Exception ex)
            {
                Log.Error("弹出气泡通知失败", ex);
            }
        }

        internal static string BuildCompletionText(string sessionTitle)
        {
            // An empty or whitespace-only title gives the generic sentence; otherwise the title is
            // quoted in corner brackets.
            string title = TrimToSingleLine(sessionTitle);
            string raw = title.Length == 0
                ? "PRILAVEL 已完成本轮任务"
                : "「" + title + "」已完成本轮任务";
            return TruncateBalloonText(raw);
        }

        internal static string BuildApprovalText(string toolName, string sessionTitle)
        {
            // With a tool name, e.g. "pwsh", the text becomes the base sentence, a colon and the
            // name; the session title is then appended after " · ".
            string tool = string.IsNullOrEmpty(toolName) ? "有操作在等你批准" : "有操作在等你批准：" + TrimToSingleLine(toolName);
            string title = TrimToSingleLine(sessionTitle);
            string raw = title.Length == 0 ? tool : tool + " · " + title;
            return TruncateBalloonText(raw);
        }

        internal static string BuildQuestionText(int pendingCount, string sessionTitle)
        {
            // A pending count of zero or below is shown as 1, so the text never says zero
            // questions are waiting.
            int n = pendingCount > 0 ? pendingCount : 1;
            string count = "有 " + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 个问题待回答";
            string title = TrimToSingleLine(sessionTitle);
            string raw = title.Length == 0 ? count : count + " · " + title;
            return TruncateBalloonText(raw);
        }

        private static string TrimToSingleLine(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            // CRLF, CR, LF and tab each become a single space, then the ends are trimmed; inner
            // runs of spaces are kept.
            return raw.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        }

        private static string TruncateBalloonText(string text)
        {
            // Example: a 130-character text is cut to 119 characters; if the 119th is a high
            // surrogate it is dropped too, trailing spaces are trimmed and "…" is appended, so the
            // result is at most 120 characters.
            string clean = TrimToSingleLine(text);
            if (clean.Length <= BalloonTextMaxLength) return clean;
            // 超过 120 字：截到 119 字（不拆代理对）+ 省略号。
            clean = clean.Substring(0, BalloonTextMaxLength - 1);
            if (clean.Length > 0 && char.IsHighSurrogate(clean[clean.Length - 1]))
                clean = clean.Substring(0, clean.Length - 1);
            return clean.TrimEnd() + "…";
        }

        // 单声提示音：0.8 秒内只响一次。相对路径要锚到 AppBaseDir 解析成绝对路径
        // （SoundPlayer.SoundLocation 设相对路径时会报「找不到指定的文件」）。
        // 文件不存在 / 播放失败时：回退系统提示音 + 写日志。
        private void PlayAlertSound()
        {
            // Test mode plays even when sound is turned off in the config.
            if (!_config.PlaySound && string.IsNullOrEmpty(_testNotifyKind)) return;
            // The tick is stored before playing, so a failing play still starts the 800 ms
            // cooldown.
            if (TimeUtil.ElapsedMs(_lastSoundTick) < SoundMinIntervalMs) return;
            _lastSoundTick = Environment.TickCount;

            string resolved = ResolveSoundPath(_config.SoundFile);
            Log.Info("播放提示音: " + resolved);

            try
            {
                // Paths are compared case-insensitively, as Windows paths are; an unchanged path
                // reuses the loaded player.
                if (_soundPlayer == null || !string.Equals(_soundPlayerPath, resolved, StringComparison.OrdinalIgnoreCase))
                {
                    if (_soundPlayer != null)
                    {
                        try { _soundPlayer.Dispose(); } catch { }
                        _soundPlayer = null;
                        _soundPlayerPath = null;
                    }
                    System.Media.SoundPlayer player = new System.Media.SoundPlayer(resolved);
                    // Load reads the file synchronously, so a missing or unreadable file throws
                    // here and ends in the system-sound fallback below, not in a silent Play.
                    player.Load();
                    _soundPlayer = player;
                    _soundPlayerPath = resolved;
                }
                _soundPlayer.Play();
            }
            catch (Exception ex)
            {
                Log.Error("播放提示音失败，回退系统提示音: " + resolved, ex);
                try
                {
                    // The fallback is itself guarded, so a sound failure is logged and never
                    // escapes into the timer tick.
                    System.Media.SystemSounds.Exclamation.Play();
                }
                catch (Exception ex2)
                {
                    Log.Error("播放系统提示音失败", ex2);
                }
            }
        }

        // 绝对路径保持不变；相对路径按程序目录拼到程序目录之下。
        internal static string ResolveSoundPath(string configured)
        {
            string value = configured;
            // An empty or whitespace-only setting falls back to the default SoundFile of a fresh
            // AppConfig.
            if (string.IsNullOrEmpty(value) || value.Trim().Length == 0)
            {
                value = new AppConfig().SoundFile;
            }
            value = value.Trim();
            try
            {
                // A rooted path is returned unchanged; a relative "a.wav" with base dir C:\App
                // becomes C:\App\a.wav, and ProjectDir is used when AppBaseDir is empty.
                if (Path.IsPathRooted(value)) return value;
                string baseDir = Paths.AppBaseDir;
                if (string.IsNullOrEmpty(baseDir)) baseDir = Paths.ProjectDir;
                return Path.GetFullPath(Path.Combine(baseDir, value));
            }
            catch
            {
                // If path handling throws, the trimmed value is returned as is and the later Load
                // failure leads to the system sound.
                return value;
            }
        }

        // 状态引擎是 GUI 的子进程；GUI 是系统托盘应用，没有控制台窗口，静默启动即可。
        private void StartAgent(string agentLogPath, string dataDir)
        {
            try
            {
                string nodeExe = Paths.FindNodeExe();
                string agentScript = Paths.FindAgentScript();
                // The supervisor gets the same status path this class reads, so the writer and the
                // reader agree on the file.
                _agent = new AgentSupervisor(
                    nodeExe, agentScript, _statusPath, agentLogPath, _config.PollMs, dataDir,
                    _config.ShowBalance);
                // CanRun false is logged with the diagnostic and the tray runs on, showing stale
                // gray until a status file appears.
                if (_agent.CanRun)
                {
                    _agent.Start();
                    Log.Info("状态引擎已启动: " + agentScript);
                    Log.Info("状态引擎参数: " + _agent.LastArguments);
                }
                else
                {
                    Log.Info("状态引擎不可用: " + _agent.Diagnostic);
                }
            }
            catch (Exception ex)
            {
                Log.Error("启动状态引擎失败", ex);
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // Ticks already queued when Shutdown ran return here without touching released
            // resources.
            if (_shutdown) return;
            try
            {
                TickOnce();
            }
            catch (Exception ex)
            {
                Log.Error("托盘定时刷新失败", ex);
            }
        }

        private void TickOnce()
        {
            long now = TimeUtil.NowEpochMs();

            StatusSnapshot latest = null;
            try
            {
                // ReadStatusSnapshot handles its own errors and returns null; this outer catch
                // only covers anything that still escapes it.
                latest = ReadStatusSnapshot();
            }
            catch (Exception ex)
            {
                // 读失败时保留上次状态；下一轮重试。错误日志节流，避免刷爆日志。
                LogStatusError("读取 status.json 失败", ex);
            }

            if (latest != null)
            {
                _lastSnapshot = latest;
            }

            bool stale;
            // No snapshot yet, e.g. before the agent writes its first file, counts as stale.
            if (_lastSnapshot == null)
            {
                stale = true;
            }
            else
            {
                // Example: GeneratedAt 12 000 ms ago gives age 12 000 > 10 000, so stale; 9 000 ms
                // ago is fresh.
                long age = now - _lastSnapshot.GeneratedAt;
                stale = age > StaleAfterMs;
            }

            // ApplyStatus runs first so the icon reflects the data before alerts; the stale flag
            // also goes to the supervisor, balance refresh and alert processing.
            ApplyStatus(stale);
            SuperviseAgent(stale);
            UpdateBalanceItem();
            ProcessAlertNotifications(_lastSnapshot, stale);
        }

        private StatusSnapshot ReadStatusSnapshot()
        {
            try
            {
                // 不存在/为空都视为「还没数据」，不报错。
                if (!File.Exists(_statusPath)) return null;
                string text;
                // ReadWrite and Delete sharing let the writer keep writing or replacing the file
                // while it is being read.
                using (FileStream fs = new FileStream(_statusPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    if (fs.Length == 0) return null;
                    // UTF-8 is the default, and byte-order-mark detection is on, so a UTF-16 file
                    // with a BOM also reads correctly.
                    using (StreamReader reader = new StreamReader(fs, Encoding.UTF8, true))
                    {
                        text = reader.ReadToEnd();
                    }
                }
                if (text == null || text.Trim().Length == 0) return null;

                object root;
                try
                {
                    root = JsonParser.Parse(text);
                }
                catch (Exception ex)
                {
                    LogStatusError("status.json 不是合法 JSON", ex);
                    return null;
                }

                Dictionary<string, object> dict = root as Dictionary<string, object>;
                // A JSON value that is not an object, such as an array, is treated as no data.
                if (dict == null) return null;

                StatusSnapshot snapshot = StatusSnapshot.FromJson(dict);
                // A snapshot without a positive timestamp takes the file's last write time, so the
                // staleness check still has something to compare.
                if (snapshot.GeneratedAt <= 0)
                {
                    try
                    {
                        snapshot.GeneratedAt = TimeUtil.EpochMs(File.GetLastWriteTimeUtc(_statusPath));
                    }
                    catch { }
                }
                return snapshot;
            }
            catch (IOException)
            {
                // 与写文件的瞬间竞争：返回 null，沿用上一次状态，不报错。
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                LogStatusError("无权读取 status.json", ex);
                return null;
            }
            catch (Exception ex)
            {
                LogStatusError("读取 status.json 失败", ex);
                return null;
            }
        }

        /// <summary>
        /// Shared throttle: once any status error is logged, all others within the next 10 000 ms
        /// are dropped, whatever their message.
        /// </summary>
        private void LogStatusError(string message, Exception exception)
        {
            if (TimeUtil.ElapsedMs(_lastStatusErrorTick) < StatusErrorLogEveryMs) return;
            _lastStatusErrorTick = Environment.TickCount;
            if (exception == null) Log.ErrorText(message);
            else Log.Error(message, exception);
        }

        private void SuperviseAgent(bool stale)
        {
            if (_noAgent || _agent == null) return;
            try
            {
                // The stale flag is passed each tick; what the supervisor does with it is decided
                // inside that class.
                _agent.EnsureRunning(stale);
            }
            catch (Exception ex)
            {
                Log.Error("守护状态引擎失败", ex);
            }
        }

        // 状态过期时的灰色图标：有配置时取 "offline" 颜色，否则用固定灰色。
        internal static Color GetStaleIconColor(AppConfig config)
        {
            // With a config the "offline" colour is used; a null config gives the fixed gray,
            // which ColorToHex prints as #9AA0A6.
            if (config != null) return config.GetColor("offline");
            return Color.FromArgb(154, 160, 166);
        }

        private void ApplyStatus(bool stale)
        {
            if (stale)
            {
                SetIcon(GetStaleIconColor(_config));
                ApplyTooltip("状态监视器未响应");
                return;
            }

            // Not null here, because a null snapshot was already classed as stale.
            StatusSnapshot snapshot = _lastSnapshot;

            // The raw state string picks the colour from the config, and GetColor decides what an
            // unknown state maps to.
            SetIcon(_config.GetColor(snapshot.State));

            string line = snapshot.Tooltip;
            // A tooltip written by the agent is preferred; without one the text is built from the
            // state label and session title.
            if (string.IsNullOrEmpty(line))
            {
                line = BuildTooltipFallback(snapshot);
            }
            ApplyTooltip(line);
        }

        // 颜色用 ARGB 做 key：相同颜色不二次创建图标句柄。
        private void SetIcon(Color color)
        {
            // The ARGB integer as invariant text is the cache key; the same colour on the next
            // tick returns at once without a new icon handle.
            string key = color.ToArgb().ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (_notifyIcon != null && _notifyIcon.Icon != null && string.Equals(key, _iconKey, StringComparison.Ordinal))
            {
                return;
            }

            IntPtr newHandle = IntPtr.Zero;
            Icon newIcon = null;
            try
            {
                using (Bitmap bitmap = IconPainter.CreateBitmap(color))
                {
                    // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take
                    // ownership of, so this class must later call DestroyIcon on it.
                    newHandle = bitmap.GetHicon();
                }
                newIcon = Icon.FromHandle(newHandle);
                if (_notifyIcon != null)
                {
                    _notifyIcon.Icon = newIcon;
                }
                // 先把旧的换下来，再释放：避免前端有一帧拿到「已释放的托管对象」。
                Icon oldIcon = _icon;
                IntPtr oldHandle = _iconHandle;
                // Ownership moves to the fields, and the locals are cleared so the finally block
                // does not destroy the icon that is now in use.
                _icon = newIcon;
                _iconHandle = newHandle;
                _iconKey = key;
                newIcon = null;
                newHandle = IntPtr.Zero;
                Log.Info("托盘图标颜色: " + ColorToHex(color));
                // The previous icon and handle are released only after the NotifyIcon points at
                // the new one.
                if (oldIcon != null)
                {
                    try { oldIcon.Dispose(); } catch { }
                }
                if (oldHandle != IntPtr.Zero)
                {
                    try { NativeMethods.DestroyIcon(oldHandle); } catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Error("更新托盘图标失败", ex);
            }
            finally
            {
                // 没把新 Icon 挂到 _notifyIcon 上时，必须把新句柄归还给 GDI。
                if (newIcon != null)
                {
                    try { newIcon.Dispose(); } catch { }
                }
                if (newHandle != IntPtr.Zero)
                {
                    try { NativeMethods.DestroyIcon(newHandle); } catch { }
                }
            }
        }

        internal static string ColorToHex(Color color)
        {
            // Alpha is dropped: an opaque Color.FromArgb(154, 160, 166) gives "#9AA0A6".
            return "#"
                + color.R.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
                + color.G.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
                + color.B.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string BuildTooltipFallback(StatusSnapshot snapshot)
        {
            // The readable label is preferred; an empty one falls back to the raw state code.
            string label = string.IsNullOrEmpty(snapshot.StateLabel) ? snapshot.State : snapshot.StateLabel;
            // 会话标题只做只读显示，进托盘提示文字。
            if (!string.IsNullOrEmpty(snapshot.SessionTitle))
            {
                return "状态：" + label + " · " + snapshot.SessionTitle;
            }
            return "状态：" + label;
        }

        // 规范化后与上次相同则不重设；NotifyIcon.Text 设置失败只写日志。
        private void ApplyTooltip(string raw)
        {
            string text = NormalizeTooltip(raw);
            // Whitespace-only or empty input ends with the fixed default tooltip, so the icon
            // never has an empty hover text.
            if (string.IsNullOrEmpty(text))
            {
                text = "PRILAVEL 状态托盘";
            }
            if (string.Equals(text, _lastTooltip, StringComparison.Ordinal)) return;
            _lastTooltip = text;
            // Newlines are escaped in the log, so a multi-line tooltip stays on one log line.
            Log.Info(text.IndexOf('\n') >= 0
                ? "托盘提示(多行): " + text.Replace("\n", "\\n")
                : "托盘提示: " + text);
            try
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.Text = text;
                }
            }
            catch (Exception ex)
            {
                Log.Error("设置托盘提示文本失败", ex);
            }
        }

        // 统一 NotifyIcon.Text 较严格的长度规则：上限 60 字符（含换行），
        // 给系统 64 字符上限留余量；超长会抛 ArgumentOutOfRangeException。
        internal static string NormalizeTooltip(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;

            // Every line ending becomes a plain LF before splitting; each line is then collapsed
            // and empty lines are dropped.
            string cleaned = raw.Replace("\r\n", "\n").Replace('\r', '\n');

            string[] rawLines = cleaned.Split(new char[] { '\n' }, StringSplitOptions.None);
            List<string> lines = new List<string>();
            for (int i = 0; i < rawLines.Length; i++)
            {
                string line = CollapseTooltipLine(rawLines[i]);
                if (line.Length == 0) continue;
                lines.Add(line);
            }

            if (lines.Count == 0) return string.Empty;

            string joined = JoinTooltipLines(lines);
            // Text that fits is returned joined with LF, e.g. "a\nb".
            if (joined.Length <= TooltipMaxLength) return joined;

            // 超长：从末尾行起逐行尝试「截断末尾行」，先贴上限后并入换行。
            for (int truncate = lines.Count; truncate >= 1; truncate--)
            {
                List<string> candidate = lines.GetRange(0, truncate - 1);
                string prefix = JoinTooltipLines(candidate);
                int prefixLen = prefix.Length > 0 ? prefix.Length + 1 : 0; // + '\n'
                int tail = TooltipMaxLength - prefixLen - 1; // '…'
                // When the kept lines leave no room for even one character and the ellipsis, fewer
                // lines are tried.
                if (tail < 1) continue;

                string lastLine = lines[truncate - 1];
                // A last line that already fits is not cut; the loop then tries one line fewer.
                if (lastLine.Length > tail)
                {
                    candidate.Add(SafeSubstring(lastLine, tail) + "…");
                    return JoinTooltipLines(candidate);
                }
            }

            // 极端兜底：首行单行截成 59 字符 + 省略号。
            return SafeSubstring(lines[0], TooltipMaxLength - 1) + "…";
        }

        /// <summary>
        /// Runs of whitespace become one space, and leading and trailing whitespace is dropped,
        /// since a pending space is written only before a later non-space: "  a \t b  " gives "a
        /// b".
        /// </summary>
        private static string CollapseTooltipLine(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            StringBuilder builder = new StringBuilder(value.Length);
            bool pendingSpace = false;
            for (int i = 0; i < value.Length; i++)
            {
                char current = value[i];
                if (char.IsWhiteSpace(current))
                {
                    if (builder.Length > 0) pendingSpace = true;
                    continue;
                }

                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }

                builder.Append(current);
            }
            return builder.ToString();
        }

        private static string JoinTooltipLines(List<string> lines)
        {
            if (lines == null || lines.Count == 0) return string.Empty;
            // One line is returned without copying; null entries contribute nothing but still get
            // their separating LF.
            if (lines.Count == 1) return lines[0] ?? string.Empty;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0) builder.Append('\n');
                if (lines[i] != null) builder.Append(lines[i]);
            }
            return builder.ToString();
        }

        // 按 UTF-16 单元截断；若截在代理对中间，回退一格把尾随高位代理去掉。
        private static string SafeSubstring(string value, int maxLength)
        {
            // A limit of zero or below, or empty input, gives an empty string; the result can be
            // one shorter than the limit when a surrogate pair would be split.
            if (string.IsNullOrEmpty(value) || maxLength <= 0) return string.Empty;
            if (value.Length <= maxLength) return value;

            string clipped = value.Substring(0, maxLength);
            if (clipped.Length > 0 && char.IsHighSurrogate(clipped[clipped.Length - 1]))
            {
                clipped = clipped.Substring(0, clipped.Length - 1);
            }
            return clipped;
        }

        private void UpdateBalanceItem()
        {
            if (_balanceItem == null) return;

            // Runs on every tick and when the menu opens, so the item follows the current
            // ShowBalance value and the latest account data.
            bool showBalance = _config.ShowBalance;
            if (_balanceItemShown != showBalance)
            {
                _balanceItemShown = showBalance;
                _balanceItem.Visible = showBalance;
                Log.Info("余额菜单项: " + (showBalance ? "显示" : "隐藏（showBalance=false）"));
            }

            if (!showBalance) return;

            // The account comes from the last good snapshot even when it is stale, so the balance
            // text does not blank out while the agent is not responding.
            AccountInfo account = _lastSnapshot == null ? null : _lastSnapshot.Account;
            string menuText = BuildBalanceMenuText(account);
            // Text and tooltip are assigned only on change, which keeps the log to one line per
            // real change.
            if (!string.Equals(_balanceItem.Text, menuText, StringComparison.Ordinal))
            {
                _balanceItem.Text = menuText;
                Log.Info("余额菜单文字: " + menuText);
            }

            string tooltip = BuildBalanceTooltip(account);
            if (!string.Equals(_balanceItem.ToolTipText, tooltip, StringComparison.Ordinal))
            {
                _balanceItem.ToolTipText = tooltip;
            }
        }

        internal static string BuildBalanceMenuText(AccountInfo account)
        {
            if (account == null) return "充值余额：未登录";

            // Status and error are compared after trimming and lowercasing, so " Ready " matches
            // "ready".
            string status = NormalizeAccountToken(account.Status);
            if (status == "ready")
            {
                string money = FormatMoney(account.Balance, account.Currency);
                // A ready account whose balance does not parse shows the fetch-failed text, not a
                // zero amount.
                if (money != null) return "充值余额：" + money;
                return "充值余额：获取失败";
            }
            if (status == "loading")
            {
                return "充值余额：获取中…";
            }
            if (status == "error")
            {
                string error = NormalizeAccountToken(account.Error);
                if (error == "auth") return "充值余额：登录已过期";
                if (error == "network" || error == "protocol") return "充值余额：获取失败";
                // Error codes other than auth, network or protocol, and any unknown status, fall
                // back to the not-logged-in text.
                return "充值余额：未登录";
            }
            return "充值余额：未登录";
        }

        internal static string BuildBalanceTooltip(AccountInfo account)
        {
            if (account == null) return string.Empty;

            string status = NormalizeAccountToken(account.Status);
            if (status == "ready")
            {
                string bonus = FormatMoney(account.BonusBalance, account.Currency);
                // The fetch time is formatted as local HH:mm; an empty result drops the "updated"
                // part of the text.
                string fetched = TimeUtil.FormatLocalTime(account.FetchedAt, "HH:mm");
                if (bonus != null && fetched.Length > 0)
                {
                    return "赠送余额：" + bonus + " · " + fetched + " 更新";
                }
                if (bonus != null) return "赠送余额：" + bonus;
                if (fetched.Length > 0) return fetched + " 更新";
                return string.Empty;
            }
            if (status == "loading")
            {
                return "正在获取账户余额…";
            }
            if (status == "error")
            {
                string error = NormalizeAccountToken(account.Error);
                if (error == "auth") return "登录已过期，请在 PRILAVEL 中重新登录后自动刷新";
                if (error == "network" || error == "protocol") return "获取失败，稍后自动重试";
                return string.Empty;
            }
            return string.Empty;
        }

        // 金额按两位小数显示；CNY/USD 用符号，其他币种用代码前缀。无法解析时返回 null。
        internal static string FormatMoney(string rawBalance, string currency)
        {
            // Examples: ("12.5", "cny") gives "¥12.50", ("1,234", "USD") gives "$1234.00" because
            // Number style accepts group separators, ("3", "EUR") gives "EUR 3.00", and ("abc",
            // any) gives null.
            if (rawBalance == null || rawBalance.Trim().Length == 0) return null;

            decimal amount;
            if (!decimal.TryParse(rawBalance.Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out amount))
            {
                return null;
            }

            string prefix;
            string code = currency == null ? string.Empty : currency.Trim();
            if (string.Equals(code, "CNY", StringComparison.OrdinalIgnoreCase))
            {
                prefix = "¥";
            }
            else if (string.Equals(code, "USD", StringComparison.OrdinalIgnoreCase))
            {
                prefix = "$";
            }
            else if (code.Length > 0)
            {
                prefix = code + " ";
            }
            else
            {
                prefix = string.Empty;
            }
            // The invariant culture keeps the dot as decimal separator and the "0.00" format adds
            // no grouping, whatever the user's locale.
            return prefix + amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string NormalizeAccountToken(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Trim().ToLowerInvariant();
        }

        private void OnBalanceClick(object sender, EventArgs e)
        {
            try
            {
                // The last snapshot goes to the launcher as it is, possibly null or stale.
                TopUpLauncher.Open(_config, _lastSnapshot);
            }
            catch (Exception ex)
            {
                Log.Error("打开充值页失败", ex);
            }
        }

        private void OnMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Refreshes the balance item just before the menu shows, so it is current even
                // between timer ticks.
                UpdateBalanceItem();
            }
            catch (Exception ex)
            {
                Log.Error("刷新菜单余额项失败", ex);
            }
        }

        private void OnOpenConsoleClick(object sender, EventArgs e)
        {
            try
            {
                ConsoleLauncher.Open(_config.ConsoleUrl);
            }
            catch (Exception ex)
            {
                Log.Error("打开控制台失败", ex);
            }
        }

        private void OnOpenWebChatClick(object sender, EventArgs e)
        {
            try
            {
                // The launcher reports whether a launch happened; only a true result is logged
                // here.
                bool launched = ConsoleLauncher.Open(_config.WebChatUrl, "打开网页版 DeepSeek");
                if (launched)
                {
                    Log.Info("打开网页版 DeepSeek: " + _config.WebChatUrl);
                }
            }
            catch (Exception ex)
            {
                Log.Error("打开网页版 DeepSeek 失败", ex);
            }
        }

        private void OnOpenStatusClick(object sender, EventArgs e)
        {
            try
            {
                bool launched = ConsoleLauncher.Open(_config.StatusUrl, "打开 DS 服务器状态页");
                if (launched)
                {
                    Log.Info("打开 DS 服务器状态: " + _config.StatusUrl);
                }
            }
            catch (Exception ex)
            {
                Log.Error("打开 DS 服务器状态失败", ex);
            }
        }

        private void OnHotkeySettingsClick(object sender, EventArgs e)
        {
            OpenHotkeySettings();
        }

        private void OnNotifyIconMouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                // Right and middle clicks return here; a right click opens the attached context
                // menu.
                if (!ShouldOpenConsoleOnMouseClick(e.Button, e.Clicks)) return;

                // Before any click has been accepted there is no previous tick, so int.MaxValue
                // makes the first click count as far in the past.
                int elapsed = _leftClickDebouncer.HasAccepted
                    ? TimeUtil.ElapsedMs(_lastLeftClickTick)
                    : int.MaxValue;
                // Within the 700 ms window the click is only logged; this keeps the extra click
                // events of a double-click from opening a second console.
                if (!_leftClickDebouncer.TryAccept(elapsed))
                {
                    Log.Info("托盘左键重复点击已忽略（去抖 < "
                        + LeftClickDebounceMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + "ms）");
                    return;
                }
                // Recorded only for accepted clicks, so the window is measured from the last
                // console launch, not from the last click.
                _lastLeftClickTick = Environment.TickCount;

                Log.Info("托盘左键单击: 打开控制台");
                OnOpenConsoleClick(sender, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error("处理托盘图标点击失败", ex);
            }
        }

        private void OnExitClick(object sender, EventArgs e)
        {
            if (_shutdown) return;
            try { Log.Info("用户点击退出"); } catch { }
            Shutdown();
            // ExitThread ends this ApplicationContext's message loop after resources are released.
            ExitThread();
        }

        public void Shutdown()
        {
            // Idempotent: the exit menu item, the test exit timer or a caller can all call it, and
            // only the first call does any work.
            if (_shutdown) return;
            _shutdown = true;

            try
            {
                // Polling stops first so no tick reads fields while they are released.
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Tick -= OnTimerTick;
                    _timer.Dispose();
                    _timer = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("释放轮询 Timer 失败", ex);
            }

            try
            {
                if (_testNotifyTimer != null)
                {
                    _testNotifyTimer.Stop();
                    _testNotifyTimer.Dispose();
                    _testNotifyTimer = null;
                }
                if (_testExitTimer != null)
                {
                    _testExitTimer.Stop();
                    _testExitTimer.Dispose();
                    _testExitTimer = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("释放 --test-notify Timer 失败", ex);
            }

            try
            {
                // Each resource is released in its own try block, so one failure is logged and the
                // rest are still released.
                if (_soundPlayer != null)
                {
                    _soundPlayer.Dispose();
                    _soundPlayer = null;
                    _soundPlayerPath = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("释放提示音播放器失败", ex);
            }

            // 先停状态引擎子进程，再释放托盘资源。
            try
            {
                // The child process is stopped before the tray resources, as the class-level rule
                // requires that the agent ends with the GUI.
                if (_agent != null)
                {
                    _agent.Dispose();
                    _agent = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("停止状态引擎失败", ex);
            }

            // 释放全局快捷键登记。
            try
            {
                if (_hotkeyManager != null)
                {
                    // The handler is unhooked before Dispose, so a hotkey message arriving during
                    // teardown does not reach this instance.
                    _hotkeyManager.HotkeyPressed -= OnGlobalHotkeyPressed;
                    _hotkeyManager.Dispose();
                    _hotkeyManager = null;
                    Log.Info("全局快捷键已注销");
                }
            }
            catch (Exception ex)
            {
                Log.Error("注销全局快捷键失败", ex);
            }

            try
            {
                if (_notifyIcon != null)
                {
                    // Hiding before disposing removes the icon from the notification area at once,
                    // so no dead icon remains there.
                    _notifyIcon.Visible = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("隐藏托盘图标失败", ex);
            }

            try
            {
                if (_notifyIcon != null)
                {
                    // The menu is detached from the icon before either is disposed; the menu is
                    // disposed separately below.
                    _notifyIcon.ContextMenuStrip = null;
                    _notifyIcon.MouseClick -= OnNotifyIconMouseClick;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("释放 NotifyIcon 失败", ex);
            }

            try
            {
                if (_contextMenu != null)
                {
                    _contextMenu.Dispose();
                    _contextMenu = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("释放右键菜单失败", ex);
            }

            try
            {
                // The managed Icon wrapper goes first; the raw handle it was made from is
                // destroyed after it, as SetIcon does.
                if (_icon != null)
                {
                    _icon.Dispose();
                    _icon = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("释放图标对象失败", ex);
            }

            if (_iconHandle != IntPtr.Zero)
            {
                try { NativeMethods.DestroyIcon(_iconHandle); } catch { }
                _iconHandle = IntPtr.Zero;
            }

            Log.Info("托盘已退出");
        }
    }
}
