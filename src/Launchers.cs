using System;
using System.Diagnostics;

namespace TalbeRa
{
    /// <summary>
    /// Opens a web page in the user's browser. An empty URL falls back to the
    /// local console at http://127.0.0.1:3080.
    /// </summary>
    internal static class ConsoleLauncher
    {
        /// <summary>
        /// Open <paramref name="url"/> with the default browser via ShellExecute.
        /// </summary>
        public static bool Open(string url)
        {
            return Open(url, "打开控制台");
        }

        /// <summary>
        /// The <paramref name="actionLabel"/> is used only for log messages
        /// so the same helper can be reused by other tray actions.
        /// </summary>
        public static bool Open(string url, string actionLabel)
        {
            try
            {
                // Empty or null falls back to the local console; a whitespace-only URL is trimmed
                // to empty and passed on as is (on Windows Process.Start then fails and is logged).
                string target = string.IsNullOrEmpty(url) ? "http://127.0.0.1:3080" : url.Trim();
                bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
                var psi = unix ? new ProcessStartInfo("xdg-open", "\"" + target + "\"") : new ProcessStartInfo(target);
                // Shell execute opens the URL in the default browser on Windows; Mono's shell
                // execute never reaches xdg-open for a URL, so on Unix xdg-open is started directly.
                psi.UseShellExecute = !unix;
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                // Logs the original untrimmed argument, not the resolved target.
                Log.Error((actionLabel == null ? "打开链接" : actionLabel) + "失败: " + url, ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Opens the DeepSeek recharge page. Resolution order:
    /// 1. config TopUpUrl if non-empty,
    /// 2. status snapshot account TopUpUrl if non-empty,
    /// 3. https://platform.deepseek.com/top_up as a final fallback.
    /// </summary>
    internal static class TopUpLauncher
    {
        public static string ResolveUrl(AppConfig config, StatusSnapshot snapshot)
        {
            // Whitespace-only values count as empty, so the next source is tried.
            if (config != null && !string.IsNullOrEmpty(config.TopUpUrl) && config.TopUpUrl.Trim().Length > 0)
            {
                return config.TopUpUrl.Trim();
            }
            if (snapshot != null && snapshot.Account != null && !string.IsNullOrEmpty(snapshot.Account.TopUpUrl) && snapshot.Account.TopUpUrl.Trim().Length > 0)
            {
                return snapshot.Account.TopUpUrl.Trim();
            }
            return "https://platform.deepseek.com/top_up";
        }

        public static bool Open(AppConfig config, StatusSnapshot snapshot)
        {
            string target = ResolveUrl(config, snapshot);
            bool ok = ConsoleLauncher.Open(target, "打开充值页");
            if (ok)
            {
                Log.Info("打开充值页: " + target);
            }
            return ok;
        }
    }
}
