/*
 * Starts the process: it logs the arguments, parses them into Options and then runs at most one
 * one-shot mode or else the tray. The modes are checked in a fixed order, so when several flags
 * are given the earliest in the chain wins, and any mode skips the tray. Otherwise the
 * configuration is loaded or created in the data folder and the tray application runs until it
 * exits.
 */
using System;
using System.Windows.Forms;

namespace TalbeRa
{
    /// <summary>
    /// Entry point: parses the command line, runs a hidden debug mode or the tray application,
    /// and returns the process exit code.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                Log.Info("启动参数: " + string.Join(" ", args));
                Options options = Options.Parse(args);
                // With both --render-icons and --open-web, only the icon rendering runs, because
                // this check comes first.
                if (!string.IsNullOrEmpty(options.RenderIconsDir))
                {
                    return DebugModes.RenderIcons(options);
                }
                if (options.OpenConsole)
                {
                    return DebugModes.OpenConsole();
                }
                if (options.OpenWeb)
                {
                    return DebugModes.OpenWebChat();
                }
                if (options.OpenStatus)
                {
                    return DebugModes.OpenStatusPage();
                }
                if (options.OpenBalance)
                {
                    return DebugModes.OpenBalance(options);
                }

                // Visual styles must be enabled before any window is created, so the mode that
                // opens a settings window comes after this point.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (options.OpenHotkeySettings)
                {
                    return DebugModes.OpenHotkeySettings();
                }

                string dataDir = Paths.DataDir;
                // Application.Run blocks until the message loop ends, and only then is 0 returned.
                Application.Run(new TrayApp(options, AppConfig.LoadOrCreate(dataDir), dataDir, options.TestNotifyKind));
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception not caught on the paths above is logged here and becomes exit code
                // 1.
                Log.Error("程序异常退出", ex);
                return 1;
            }
        }
    }

    /// <summary>
    /// Command-line options. Unknown arguments are logged and ignored.
    /// </summary>
    internal sealed class Options
    {
        public bool NoAgent;
        public string StatusPath;
        public string HotkeyOverride;
        public string RenderIconsDir;
        public string TestNotifyKind;
        public bool OpenConsole;
        public bool OpenWeb;
        public bool OpenStatus;
        public bool OpenBalance;
        public bool OpenHotkeySettings;

        /// <summary>
        /// Flags taking a value (--status, --hotkey, --render-icons, --test-notify) read the next
        /// argument; a missing value leaves the option unset.
        /// </summary>
        public static Options Parse(string[] args)
        {
            Options options = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string value = i + 1 < args.Length ? args[i + 1] : null;
                // Flag names match case-insensitively, and a repeated flag keeps its last value. A
                // value flag always consumes the next argument, even one that looks like a flag:
                // "--status --no-agent" sets StatusPath to "--no-agent" and leaves NoAgent false.
                // At the end of the list value is null, and i++ just ends the loop.
                switch (arg.ToLowerInvariant())
                {
                    case "--no-agent": options.NoAgent = true; break;
                    case "--status": options.StatusPath = value; i++; break;
                    case "--hotkey": options.HotkeyOverride = value; i++; break;
                    case "--render-icons": options.RenderIconsDir = value; i++; break;
                    case "--test-notify": options.TestNotifyKind = value; i++; break;
                    case "--open-console": options.OpenConsole = true; break;
                    case "--open-web": options.OpenWeb = true; break;
                    case "--open-status": options.OpenStatus = true; break;
                    case "--open-balance": options.OpenBalance = true; break;
                    case "--open-hotkey-settings": options.OpenHotkeySettings = true; break;
                    default: Log.Warn("忽略未知参数: " + arg); break;
                }
            }
            return options;
        }
    }
}
