/*
 * Checks the tray's text and timing rules without starting it. These cover tooltip normalization
 * and its 60-character cap, balance menu and tooltip texts for each account status, and alert
 * texts. They also cover the order in which the top-up URL is chosen, hotkey parsing and
 * formatting, the bounded seen-key set and the click debouncer. No test here touches the file
 * system, so the class does not derive from Sandbox.
 */
using System.Windows.Forms;
using Xunit;

namespace TalbeRa.Tests
{
    /// <summary>The text rules behind the tooltip, the balance item, the balloons and the top-up link.</summary>
    public class TextRuleTests
    {
        [Fact]
        public void TooltipIsCollapsedAndCutToSixtyCharacters()
        {
            // Runs of spaces and tabs become one space, each line is trimmed and blank lines are
            // dropped.
            Assert.Equal("a b\nc", TrayApp.NormalizeTooltip("  a \t b \r\n\r\n c  "));
            Assert.Equal(string.Empty, TrayApp.NormalizeTooltip(" \n "));

            string longLine = new string('x', 70);
            // A 70-character line is cut to 59 characters plus an ellipsis, 60 in all.
            Assert.Equal(new string('x', 59) + "…", TrayApp.NormalizeTooltip(longLine));
            string twoLines = TrayApp.NormalizeTooltip("head\n" + longLine);
            // The cap covers the whole text: "head", the newline and 54 x's plus the ellipsis make
            // 60.
            Assert.Equal("head\n" + new string('x', 54) + "…", twoLines);
            Assert.Equal(60, twoLines.Length);

            // 58 y's plus two emoji is 62 chars; cutting at 59 would split a surrogate pair, so
            // the pair is dropped and only 58 y's stay before the ellipsis.
            string surrogates = TrayApp.NormalizeTooltip(new string('y', 58) + "\U0001F600\U0001F600");
            Assert.Equal(new string('y', 58) + "…", surrogates);
        }

        [Fact]
        public void BalanceMenuTextAndTooltipFollowTheAccountState()
        {
            // Status is trimmed and matched regardless of case, the thousands separator is
            // accepted, and amounts get two decimals.
            AccountInfo ready = new AccountInfo { Status = " Ready ", Balance = "1,234.5", BonusBalance = "2", Currency = "EUR" };
            Assert.Equal("充值余额：EUR 1234.50", TrayApp.BuildBalanceMenuText(ready));
            Assert.Equal("赠送余额：EUR 2.00", TrayApp.BuildBalanceTooltip(ready));
            // An unlisted code such as EUR is shown as a prefix, while lower-case usd still maps
            // to the $ sign.
            ready.Currency = "usd";
            // With a fetch time set, the tooltip gains a separator followed by more text.
            ready.FetchedAt = TimeUtil.NowEpochMs();
            Assert.StartsWith("赠送余额：$2.00 · ", TrayApp.BuildBalanceTooltip(ready));
            // An unparsable balance reads as a failed fetch even when the status is ready.
            ready.Balance = "n/a";
            Assert.Equal("充值余额：获取失败", TrayApp.BuildBalanceMenuText(ready));

            Assert.Equal("充值余额：未登录", TrayApp.BuildBalanceMenuText(null));
            Assert.Equal(string.Empty, TrayApp.BuildBalanceTooltip(null));
            AccountInfo loading = new AccountInfo { Status = "loading" };
            Assert.Equal("充值余额：获取中…", TrayApp.BuildBalanceMenuText(loading));
            Assert.Equal("正在获取账户余额…", TrayApp.BuildBalanceTooltip(loading));
            AccountInfo error = new AccountInfo { Status = "error", Error = "network" };
            Assert.Equal("充值余额：获取失败", TrayApp.BuildBalanceMenuText(error));
            Assert.Equal("获取失败，稍后自动重试", TrayApp.BuildBalanceTooltip(error));
            // An auth error means an expired login; an unknown error code falls back to the
            // not-logged-in text.
            error.Error = "auth";
            Assert.Equal("充值余额：登录已过期", TrayApp.BuildBalanceMenuText(error));
            error.Error = "teapot";
            Assert.Equal("充值余额：未登录", TrayApp.BuildBalanceMenuText(error));
        }

        [Fact]
        public void AlertTextsAreSingleLineAndBounded()
        {
            // The name is collapsed to one line and quoted; a blank name falls back to a fixed
            // label without quotes.
            Assert.Equal("「修 复」已完成本轮任务", TrayApp.BuildCompletionText(" 修\r\n复 "));
            Assert.Equal("PRILAVEL 已完成本轮任务", TrayApp.BuildCompletionText("  "));
            Assert.Equal("有操作在等你批准", TrayApp.BuildApprovalText(null, null));
            Assert.Equal("有操作在等你批准：git push · 会话", TrayApp.BuildApprovalText("git\npush", "会话"));
            // A question count of 0 is shown as 1.
            Assert.Equal("有 1 个问题待回答", TrayApp.BuildQuestionText(0, ""));
            // 200 characters are cut to 120, including the ellipsis.
            string text = TrayApp.BuildCompletionText(new string('t', 200));
            Assert.Equal(120, text.Length);
            Assert.EndsWith("…", text);
        }

        [Fact]
        public void TopUpUrlComesFromConfigThenAccountThenTheDefault()
        {
            AppConfig config = new AppConfig();
            StatusSnapshot snapshot = new StatusSnapshot { Account = new AccountInfo { TopUpUrl = " https://a.test " } };
            // With no config URL the trimmed account URL is used; a config URL wins once set;
            // whitespace-only or empty values, and a null config and snapshot, fall through to the
            // built-in default.
            Assert.Equal("https://a.test", TopUpLauncher.ResolveUrl(config, snapshot));
            config.TopUpUrl = "https://c.test";
            Assert.Equal("https://c.test", TopUpLauncher.ResolveUrl(config, snapshot));
            config.TopUpUrl = "  ";
            snapshot.Account.TopUpUrl = "";
            Assert.Equal("https://platform.deepseek.com/top_up", TopUpLauncher.ResolveUrl(config, snapshot));
            Assert.Equal("https://platform.deepseek.com/top_up", TopUpLauncher.ResolveUrl(null, null));
        }

        [Fact]
        public void HotkeyTextParsesAndFormatsCanonically()
        {
            HotkeyDefinition def;
            string error;
            // Modifier names ignore case and spacing and are reordered to Ctrl, Alt, Shift, Win;
            // PageDown is virtual key 0x22.
            Assert.True(HotkeyDefinition.TryParse(" shift + alt+control+pagedown", out def, out error));
            Assert.Equal("Ctrl+Alt+Shift+PageDown", def.ToComboString());
            Assert.Equal(0x22u, def.VirtualKey);
            Assert.True(HotkeyDefinition.TryParse("Win+f11", out def, out error));
            Assert.Equal(HotkeyDefinition.ModWin, def.Modifiers);
            Assert.Equal(0x7Au, def.VirtualKey);

            // Rejected in turn: empty text, no modifier, an empty part, a trailing plus, an
            // unknown modifier, F25, a modifier as the key, and Escape.
            foreach (string bad in new[] { "", "S", "Ctrl++S", "Ctrl+", "Hyper+S", "Ctrl+F25", "Ctrl+Ctrl", "Ctrl+Esc" })
            {
                Assert.False(HotkeyDefinition.TryParse(bad, out def, out error), bad);
                Assert.NotNull(error);
            }

            HotkeyDefinition captured = HotkeyDefinition.FromKeys(Keys.K | Keys.Control | Keys.Alt, false);
            Assert.Equal("Ctrl+Alt+K", captured.ToComboString());
            Assert.Equal(0u, HotkeyDefinition.FromKeys(Keys.D7, false).Modifiers);
            // FromKeys allows a key without modifiers but returns null for Escape even with Ctrl.
            Assert.Null(HotkeyDefinition.FromKeys(Keys.Escape | Keys.Control, false));
            // The true argument adds Win; formatting and parsing again gives the same canonical
            // text.
            Assert.True(HotkeyDefinition.TryParse(HotkeyDefinition.FromKeys(Keys.F24 | Keys.Shift, true).ToComboString(), out def, out error));
            Assert.Equal("Shift+Win+F24", def.ToComboString());
        }

        [Fact]
        public void SeenKeysEvictTheOldestAndClicksAreDebounced()
        {
            // Capacity 2: re-adding "a" does not refresh it, so adding "c" evicts "a" as the
            // oldest.
            SeenKeySet seen = new SeenKeySet(2);
            seen.Add("a");
            seen.Add("b");
            seen.Add("a");
            seen.Add("c");
            Assert.False(seen.Contains("a"));
            Assert.True(seen.Contains("b") && seen.Contains("c"));
            Assert.False(seen.Contains(null));

            // A 700 ms window: 699 is rejected and exactly 700 is accepted; a time earlier than
            // the last accepted one is also accepted, so a backwards clock does not block clicks.
            ClickDebouncer debouncer = new ClickDebouncer(700);
            Assert.True(debouncer.TryAccept(0));
            Assert.False(debouncer.TryAccept(699));
            Assert.True(debouncer.TryAccept(700));
            Assert.True(debouncer.TryAccept(-5));
        }
    }
}
