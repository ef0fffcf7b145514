/*
 * Checks config.json and status.json handling in the sandbox data folder. It covers AppConfig save
 * and load round trips, fallback to defaults on mistyped or unparsable files, and
 * StatusSnapshot.FromJson over nested blocks. It also checks that JsonParser rejects malformed
 * input with FormatException. Parsed JSON objects arrive as Dictionary<string, object> and arrays
 * as List<object>, which the tests cast before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TalbeRa.Tests
{
    /// <summary>config.json and status.json: the files every job reads.</summary>
    public class ConfigAndStatusTests : Sandbox
    {
        [Fact]
        public void ConfigRoundTripsThroughSaveAndLoad()
        {
            AppConfig config = AppConfig.LoadOrCreate(DataDir);
            // A freshly created config has an empty hotkey string, not null.
            Assert.Equal(string.Empty, config.Hotkey);
            config.SetHotkey("Ctrl+Alt+K");
            // The embedded quotes check that string escaping survives writing and reading back.
            config.TopUpUrl = "https://pay.test/\"q\"";
            config.ShowBalance = false;
            config.PollMs = 2500;
            config.Save(DataDir);

            AppConfig loaded = AppConfig.Load(DataDir);
            Assert.Equal("Ctrl+Alt+K", loaded.Hotkey);
            Assert.Equal("https://pay.test/\"q\"", loaded.TopUpUrl);
            Assert.False(loaded.ShowBalance);
            Assert.Equal(2500, loaded.PollMs);
            Assert.Equal(config.GetColor("approval"), loaded.GetColor("approval"));
            // The raw file is checked as well, pinning the key name and the spacing after the
            // colon.
            Assert.Contains("\"showBalance\": false", File.ReadAllText(Path.Combine(DataDir, "config.json")));
        }

        [Fact]
        public void BrokenOrMistypedConfigFallsBackToDefaults()
        {
            string path = Path.Combine(DataDir, "config.json");
            // Each field has the wrong type: a null hotkey, a string poll interval and an
            // unparsable colour.
            File.WriteAllText(path, "{\"hotkey\": null, \"pollMs\": \"fast\", \"colors\": {\"idle\": \"not a colour\"}}");
            AppConfig defaults = new AppConfig();
            AppConfig mistyped = AppConfig.Load(DataDir);
            Assert.Equal(string.Empty, mistyped.Hotkey);
            Assert.Equal(defaults.PollMs, mistyped.PollMs);
            // The mistyped idle colour, an unlisted state and a null state all resolve to the
            // default offline colour.
            Assert.Equal(defaults.GetColor("offline"), mistyped.GetColor("idle"));
            Assert.Equal(defaults.GetColor("offline"), mistyped.GetColor("thinking"));
            Assert.Equal(defaults.GetColor("offline"), mistyped.GetColor(null));

            // Truncated JSON: LoadOrCreate returns defaults, logs the read failure and leaves the
            // broken file exactly as it was.
            File.WriteAllText(path, "{\"hotkey\": \"Ctrl+A\",");
            AppConfig broken = AppConfig.LoadOrCreate(DataDir);
            Assert.Equal(string.Empty, broken.Hotkey);
            Assert.Equal("{\"hotkey\": \"Ctrl+A\",", File.ReadAllText(path));
            Assert.Contains("config.json 读取失败", LogText());
        }

        [Fact]
        public void StatusJsonParsesNestedBlocksAndBalancesAsStringsOrNumbers()
        {
            string json = "{\"generatedAt\": 1700000000123, \"state\": \"approval\", \"stateLabel\": \"待审批\\u2026\","
                + " \"completion\": {\"key\": \"c\", \"at\": 5, \"main\": true},"
                + " \"attention\": {\"key\": \"a\", \"kind\": \"question\", \"pendingCount\": 3, \"toolName\": \"bash\"},"
                + " \"account\": {\"status\": \"ready\", \"balance\": \"8.5\", \"bonusBalance\": 1.25, \"currency\": \"CNY\", \"fetchedAt\": 7},"
                + " \"extra\": [1, -2.5e3, null, {\"x\": false}]}";
            StatusSnapshot s = StatusSnapshot.FromJson((Dictionary<string, object>)JsonParser.Parse(json));

            Assert.Equal(1700000000123L, s.GeneratedAt);
            Assert.Equal("待审批…", s.StateLabel);
            Assert.True(s.Completion.Main);
            Assert.Equal(5, s.Completion.At);
            Assert.Equal("question", s.Attention.Kind);
            Assert.Equal(3, s.Attention.PendingCount);
            Assert.Equal("8.5", s.Account.Balance);
            // The numeric bonusBalance 1.25 comes back as the string "1.25".
            Assert.Equal("1.25", s.Account.BonusBalance);
            Assert.Null(s.Account.TopUpUrl);
            // The string balance 8.5 is shown with two decimals and the ¥ sign for CNY.
            Assert.Equal("充值余额：¥8.50", TrayApp.BuildBalanceMenuText(s.Account));
        }

        /// <summary>
        /// Each input breaks one rule: empty text, trailing comma, missing colon, single quotes,
        /// unclosed array, leading zero, bad literal, unknown escape, and content after the root.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\": 1,}")]
        [InlineData("{\"a\" 1}")]
        [InlineData("{'a': 1}")]
        [InlineData("[1, 2")]
        [InlineData("{\"a\": 01}")]
        [InlineData("{\"a\": tru}")]
        [InlineData("{\"a\": \"\\x\"}")]
        [InlineData("{} {}")]
        public void InvalidJsonThrows(string text)
        {
            Assert.Throws<FormatException>(() => JsonParser.Parse(text));
        }

        [Fact]
        public void NonObjectRootsParseAsTheirOwnType()
        {
            // Whitespace around the root is allowed, a number root equals the double -0.5, and
            // null parses to null.
            Assert.IsType<List<object>>(JsonParser.Parse(" [ ] "));
            Assert.Equal(-0.5, JsonParser.Parse("-0.5"));
            Assert.Equal("a\"b\n", JsonParser.Parse("\"a\\\"b\\n\""));
            Assert.Null(JsonParser.Parse("null"));
        }
    }
}
