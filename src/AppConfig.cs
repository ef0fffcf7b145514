/*
 * Holds the tray's settings with built-in defaults, reads them from a JSON file in a given data
 * folder and writes them back. Load starts from a fresh default instance and overwrites only keys
 * whose JSON type matches, so a partial or hand-edited file still yields a full configuration.
 * LoadOrCreate writes the defaults out when no file exists. Save builds the JSON text by hand with
 * its own escaping, and JsonParser reads it back. State colours live in a case-insensitive map
 * that GetColor turns into Color values, falling back to the offline colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace TalbeRa
{
    /// <summary>
    /// Settings kept in config.json in the data folder (camelCase keys). A missing or mistyped
    /// key keeps its default.
    /// </summary>
    internal sealed class AppConfig
    {
        public const string FileName = "config.json";

        /// <summary>
        /// Last-resort colour for GetColor. The file's "offline" value can replace the map entry
        /// but not this constant.
        /// </summary>
        private const string DefaultOfflineColor = "#9AA0A6";

        /// <summary>
        /// Maps a state name to HTML colour text. The map is case-insensitive, so a "Working" key
        /// from the file replaces the built-in "working" entry instead of adding a second one. It
        /// starts with four entries, and later code only adds or replaces them.
        /// </summary>
        private readonly Dictionary<string, string> _colors;
        private string _hotkey;

        public AppConfig()
        {
            _hotkey = string.Empty;
            ConsoleUrl = "http://127.0.0.1:3080";
            WebChatUrl = "https://chat.deepseek.com/";
            StatusUrl = "https://status.deepseek.com/";
            TopUpUrl = string.Empty;
            ShowBalance = true;
            PollMs = 1000;
            NotifyCompletion = true;
            NotifyApproval = true;
            PlaySound = true;
            SoundFile = "alert.wav";
            _colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "working", "#2F80ED" },
                { "approval", "#F2994A" },
                { "idle", "#27AE60" },
                { "offline", DefaultOfflineColor },
            };
        }

        /// <summary>Global hotkey combo such as "Ctrl+Alt+S"; empty when none. Never null.</summary>
        public string Hotkey
        {
            get { return _hotkey; }
        }

        public string ConsoleUrl { get; set; }
        public string WebChatUrl { get; set; }
        public string StatusUrl { get; set; }
        public string TopUpUrl { get; set; }
        public bool ShowBalance { get; set; }
        public int PollMs { get; set; }
        public bool NotifyCompletion { get; set; }
        public bool NotifyApproval { get; set; }
        public bool PlaySound { get; set; }
        public string SoundFile { get; set; }

        /// <summary>
        /// Null becomes empty and surrounding spaces are dropped, so " Ctrl+Alt+S " is stored as
        /// "Ctrl+Alt+S".
        /// </summary>
        public void SetHotkey(string combo)
        {
            _hotkey = combo == null ? string.Empty : combo.Trim();
        }

        /// <summary>
        /// Colour of a state from "colors"; an unknown or empty state, or a colour that does not
        /// parse, gets the offline colour.
        /// </summary>
        public Color GetColor(string state)
        {
            Color color;
            string text;
            // All three checks must pass. A null or empty state skips the lookup, and an entry
            // such as "not-a-colour" fails to parse and drops through to the offline colour.
            if (!string.IsNullOrEmpty(state) && _colors.TryGetValue(state, out text) && TryParseColor(text, out color))
            {
                return color;
            }
            // The offline entry may itself have been replaced from the file with text that does
            // not parse, hence the second fallback to the constant.
            if (TryParseColor(_colors["offline"], out color))
            {
                return color;
            }
            return ColorTranslator.FromHtml(DefaultOfflineColor);
        }

        /// <summary>Reads config.json; a missing or broken file gives the defaults (a broken one is logged).</summary>
        public static AppConfig Load(string dataDir)
        {
            AppConfig config = new AppConfig();
            string path = Path.Combine(dataDir, FileName);
            if (!File.Exists(path))
            {
                return config;
            }
            Dictionary<string, object> json;
            try
            {
                // The as-cast gives null when the top level is valid JSON but not an object, such
                // as an array or a number; that case is handled below. Parse errors and read
                // failures land in the catch.
                json = JsonParser.Parse(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                Log.Error("config.json 读取失败，使用默认设置: " + path, ex);
                return config;
            }
            if (json == null)
            {
                Log.Warn("config.json 不是 JSON 对象，使用默认设置: " + path);
                return config;
            }

            // Each key is read with the current default as fallback, so a key that is absent or of
            // the wrong JSON type, for example "showBalance": "yes", leaves the default in place.
            config.SetHotkey(ReadString(json, "hotkey", config.Hotkey));
            config.ConsoleUrl = ReadString(json, "consoleUrl", config.ConsoleUrl);
            config.WebChatUrl = ReadString(json, "webChatUrl", config.WebChatUrl);
            config.StatusUrl = ReadString(json, "statusUrl", config.StatusUrl);
            config.TopUpUrl = ReadString(json, "topUpUrl", config.TopUpUrl);
            config.ShowBalance = ReadBool(json, "showBalance", config.ShowBalance);
            config.NotifyCompletion = ReadBool(json, "notifyCompletion", config.NotifyCompletion);
            config.NotifyApproval = ReadBool(json, "notifyApproval", config.NotifyApproval);
            config.PlaySound = ReadBool(json, "playSound", config.PlaySound);
            config.SoundFile = ReadString(json, "soundFile", config.SoundFile);
            object pollMs;
            // JsonParser yields every number as a double. The range check keeps the cast from
            // overflowing, and the cast truncates toward zero: 1500.9 becomes 1500, while 3e9 is
            // out of range and keeps 1000.
            if (json.TryGetValue("pollMs", out pollMs) && pollMs is double
                && (double)pollMs >= int.MinValue && (double)pollMs <= int.MaxValue)
            {
                config.PollMs = (int)(double)pollMs;
            }
            object colors;
            if (json.TryGetValue("colors", out colors) && colors is Dictionary<string, object>)
            {
                // Entries are merged into the defaults. Only string values are taken, other states
                // keep their built-in colour, and unknown state names are added. Whether the text
                // parses is checked later, in GetColor.
                foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)colors)
                {
                    if (pair.Value is string)
                    {
                        config._colors[pair.Key] = (string)pair.Value;
                    }
                }
            }
            return config;
        }

        /// <summary>Load, writing the defaults to config.json first when it does not exist.</summary>
        public static AppConfig LoadOrCreate(string dataDir)
        {
            // An existing file, even a broken one, is only read. Defaults are written only when no
            // file is there, so a malformed config is not overwritten here.
            if (File.Exists(Path.Combine(dataDir, FileName)))
            {
                return Load(dataDir);
            }
            AppConfig config = new AppConfig();
            try
            {
                config.Save(dataDir);
                Log.Info("已创建默认配置: " + Path.Combine(dataDir, FileName));
            }
            catch (Exception ex)
            {
                // A failed write is logged and the defaults are still returned, so startup goes on
                // without a file.
                Log.Error("创建默认配置失败", ex);
            }
            return config;
        }

        /// <summary>Writes config.json (UTF-8); throws when it cannot be written.</summary>
        public void Save(string dataDir)
        {
            // Every scalar pair ends with a comma because the colors object always follows as the
            // last member, which keeps the output valid JSON. The colors object is written one
            // indented entry per line, and UTF8Encoding(false) writes no byte-order mark.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            AppendPair(sb, "hotkey", Quote(Hotkey));
            AppendPair(sb, "consoleUrl", Quote(ConsoleUrl));
            AppendPair(sb, "webChatUrl", Quote(WebChatUrl));
            AppendPair(sb, "statusUrl", Quote(StatusUrl));
            AppendPair(sb, "topUpUrl", Quote(TopUpUrl));
            AppendPair(sb, "showBalance", ShowBalance ? "true" : "false");
            AppendPair(sb, "pollMs", PollMs.ToString(CultureInfo.InvariantCulture));
            AppendPair(sb, "notifyCompletion", NotifyCompletion ? "true" : "false");
            AppendPair(sb, "notifyApproval", NotifyApproval ? "true" : "false");
            AppendPair(sb, "playSound", PlaySound ? "true" : "false");
            AppendPair(sb, "soundFile", Quote(SoundFile));
            sb.Append("  \"colors\": {");
            bool first = true;
            foreach (KeyValuePair<string, string> pair in _colors)
            {
                sb.Append(first ? "\n" : ",\n").Append("    ").Append(Quote(pair.Key)).Append(": ").Append(Quote(pair.Value));
                first = false;
            }
            sb.Append("\n  }\n}\n");
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, FileName), sb.ToString(), new UTF8Encoding(false));
        }

        private static bool TryParseColor(string text, out Color color)
        {
            color = Color.Empty;
            try
            {
                // Accepts what ColorTranslator.FromHtml accepts, such as "#2F80ED" or a known
                // colour name. Empty text gives Color.Empty, which counts as failure; malformed
                // text throws and is caught.
                color = ColorTranslator.FromHtml(text == null ? string.Empty : text.Trim());
                return !color.IsEmpty;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string ReadString(Dictionary<string, object> json, string key, string fallback)
        {
            object value;
            return json.TryGetValue(key, out value) && value is string ? (string)value : fallback;
        }

        private static bool ReadBool(Dictionary<string, object> json, string key, bool fallback)
        {
            object value;
            return json.TryGetValue(key, out value) && value is bool ? (bool)value : fallback;
        }

        private static void AppendPair(StringBuilder sb, string key, string jsonValue)
        {
            sb.Append("  ").Append(Quote(key)).Append(": ").Append(jsonValue).Append(",\n");
        }

        private static string Quote(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in value ?? string.Empty)
            {
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
