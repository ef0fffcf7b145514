using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace TalbeRa
{
    /// <summary>
    /// Hidden CLI debug modes (--render-icons, --open-console, --open-balance,
    /// --open-web, --open-status, --open-hotkey-settings).
    /// </summary>
    internal static class DebugModes
    {
        /// <summary>
        /// These names are both the keys passed to config.GetColor and the output file names, e.g.
        /// "idle" -&gt; idle.png.
        /// </summary>
        private static readonly string[] RenderStates = new[] { "working", "approval", "idle", "offline" };

        /// <summary>
        /// Render the four state icons and save them as PNG into <c>options.RenderIconsDir</c>.
        /// Returns 0 on success and 1 on IO/render failure.
        /// </summary>
        public static int RenderIcons(Options options)
        {
            try
            {
                // Relative paths resolve against the current working directory; the directory is
                // created if missing and existing files are overwritten.
                string dir = Path.GetFullPath(options.RenderIconsDir);
                Directory.CreateDirectory(dir);
                AppConfig config = AppConfig.Load(Paths.DataDir);
                for (int i = 0; i < RenderStates.Length; i++)
                {
                    string state = RenderStates[i];
                    using (Bitmap bmp = IconPainter.CreateBitmap(config.GetColor(state)))
                    {
                        string outPath = Path.Combine(dir, state + ".png");
                        bmp.Save(outPath, ImageFormat.Png);
                    }
                }
                Log.Info("--render-icons 已导出 " + RenderStates.Length + " 张状态图标到 " + dir);
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error("--render-icons 失败", ex);
                return 1;
            }
        }

        /// <summary>
        /// Launch the configured DeepSeek console URL via the user's browser. Returns 0
        /// if the launch succeeded, 1 otherwise.
        /// </summary>
        public static int OpenConsole()
        {
            try
            {
                AppConfig config = AppConfig.Load(Paths.DataDir);
                bool ok = ConsoleLauncher.Open(config.ConsoleUrl);
                Log.Info("--open-console " + (ok ? "成功" : "失败") + ": " + config.ConsoleUrl);
                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                Log.Error("--open-console 失败", ex);
                return 1;
            }
        }

        /// <summary>
        /// One-shot debug: open the recharge page, resolved from the config and the
        /// status file (data directory or <c>options.StatusPath</c>).
        /// </summary>
        public static int OpenBalance(Options options)
        {
            try
            {
                AppConfig config = AppConfig.Load(Paths.DataDir);
                string statusPath = Path.Combine(Paths.DataDir, "status.json");
                if (options != null && !string.IsNullOrEmpty(options.StatusPath))
                {
                    try
                    {
                        // An invalid path falls back to the raw text; TryLoadStatus then simply
                        // finds no file.
                        statusPath = Path.GetFullPath(options.StatusPath);
                    }
                    catch
                    {
                        statusPath = options.StatusPath;
                    }
                }
                // A missing or unreadable status file gives null, and TopUpLauncher then falls
                // back to the config URL or the default page.
                StatusSnapshot snapshot = TryLoadStatus(statusPath);
                bool ok = TopUpLauncher.Open(config, snapshot);
                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                Log.Error("--open-balance 失败", ex);
                return 1;
            }
        }

        /// <summary>
        /// Launch the configured DeepSeek web chat URL via the user's browser. Returns 0
        /// if the launch succeeded, 1 otherwise.
        /// </summary>
        public static int OpenWebChat()
        {
            try
            {
                AppConfig config = AppConfig.Load(Paths.DataDir);
                bool ok = ConsoleLauncher.Open(config.WebChatUrl, "打开网页版 DeepSeek");
                Log.Info("--open-web " + (ok ? "成功" : "失败") + ": " + config.WebChatUrl);
                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                Log.Error("--open-web 失败", ex);
                return 1;
            }
        }

        /// <summary>
        /// Launch the DeepSeek external status page via the user's browser. Returns 0
        /// if the launch succeeded, 1 otherwise.
        /// </summary>
        public static int OpenStatusPage()
        {
            try
            {
                AppConfig config = AppConfig.Load(Paths.DataDir);
                bool ok = ConsoleLauncher.Open(config.StatusUrl, "打开 DS 服务器状态页");
                Log.Info("--open-status " + (ok ? "成功" : "失败") + ": " + config.StatusUrl);
                return ok ? 0 : 1;
            }
            catch (Exception ex)
            {
                Log.Error("--open-status 失败", ex);
                return 1;
            }
        }

        /// <summary>
        /// Debug: show the hotkey settings dialog modally with its own HotkeyManager,
        /// using the same Win32 APIs as production.
        /// </summary>
        public static int OpenHotkeySettings()
        {
            try
            {
                // Unlike the other modes this creates the config if absent, because the dialog
                // saves into it.
                AppConfig config = AppConfig.LoadOrCreate(Paths.DataDir);
                // Disposal order matters: the form closes first (its OnFormClosed re-registers
                // through the manager), then the manager disposes and releases that registration
                // before exit.
                using (var manager = new HotkeyManager())
                {
                    using (var form = new HotkeySettingsForm(config, manager, Paths.DataDir))
                    {
                        form.ShowDialog();
                    }
                }
                Log.Info("--open-hotkey-settings 设置窗口已关闭");
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error("--open-hotkey-settings 失败", ex);
                return 1;
            }
        }

        /// <summary>
        /// Read the status file (UTF-8) once.
        /// Used only by the --open-balance debug entry, so failures are tolerated.
        /// </summary>
        private static StatusSnapshot TryLoadStatus(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }
                string text = File.ReadAllText(path, System.Text.Encoding.UTF8);
                if (text == null || text.Trim().Length == 0)
                {
                    return null;
                }
                // Only a top-level JSON object is accepted; arrays or scalars return null.
                object parsed = JsonParser.Parse(text);
                var dict = parsed as Dictionary<string, object>;
                if (dict == null)
                {
                    return null;
                }
                return StatusSnapshot.FromJson(dict);
            }
            catch
            {
                return null;
            }
        }
    }
}
