/*
 * Drives the hidden command-line modes through Program.Main and checks their exit codes and side
 * effects. These are icon files rendered from the config colours, a logged failure when the output
 * folder cannot be created, and URLs handed to the browser. The sandbox records those URLs one per
 * line in its browser log. WriteConfig wraps the given members in braces and writes them to
 * config.json before each run.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace TalbeRa.Tests
{
    /// <summary>Jobs 11 to 13: the hidden CLI modes, run through Program.Main.</summary>
    public class DebugModeTests : Sandbox
    {
        private void WriteConfig(string body)
        {
            File.WriteAllText(Path.Combine(DataDir, "config.json"), "{" + body + "}");
        }

        [Fact]
        public void RenderIconsWritesTheConfigColours()
        {
            // Only working is overridden; the other three states keep their defaults, and all four
            // icons are checked.
            WriteConfig("\"colors\": {\"working\": \"#FF0000\"}");
            string dir = Path.Combine(Root, "icons");

            Assert.Equal(0, Program.Main(new[] { "--render-icons", dir }));

            AppConfig config = AppConfig.Load(DataDir);
            foreach (string state in new[] { "working", "approval", "idle", "offline" })
            {
                using (Bitmap bmp = new Bitmap(Path.Combine(dir, state + ".png")))
                {
                    // The centre pixel is compared, so each icon must carry its state colour
                    // there.
                    Assert.Equal(config.GetColor(state).ToArgb(), bmp.GetPixel(bmp.Width / 2, bmp.Height / 2).ToArgb());
                }
            }
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), config.GetColor("working").ToArgb());
        }

        [Fact]
        public void RenderIconsIntoAnUncreatableFolderFails()
        {
            // A plain file sits where a folder is needed, so creating icons inside it fails and
            // Main returns 1.
            string file = Path.Combine(Root, "file");
            File.WriteAllText(file, "x");
            Assert.Equal(1, Program.Main(new[] { "--render-icons", Path.Combine(file, "icons") }));
            Assert.Contains("--render-icons 失败", LogText());
        }

        [Fact]
        public void OpenModesReachTheBrowserWithTheConfiguredUrls()
        {
            WriteConfig("\"consoleUrl\": \"http://127.0.0.1:4000/c\", \"webChatUrl\": \"https://web.test/\", \"statusUrl\": \"https://status.test/\"");
            Assert.Equal(0, Program.Main(new[] { "--open-console" }));
            // BrowserUrls waits until the given count is reached, so each step checks that the log
            // grows by exactly one.
            Assert.Single(BrowserUrls(1));
            Assert.Equal(0, Program.Main(new[] { "--open-web" }));
            Assert.Equal(2, BrowserUrls(2).Length);
            Assert.Equal(0, Program.Main(new[] { "--open-status" }));
            Assert.Equal(new[] { "http://127.0.0.1:4000/c", "https://web.test/", "https://status.test/" }, BrowserUrls(3));
        }

        [Fact]
        public void OpenBalanceResolvesTheTopUpPage()
        {
            string status = Path.Combine(Root, "status.json");
            // The account's topUpUrl in status.json is opened when config sets none.
            File.WriteAllText(status, "{\"account\": {\"status\": \"ready\", \"topUpUrl\": \"https://account.test/pay\"}}");
            Assert.Equal(0, Program.Main(new[] { "--open-balance", "--status", status }));
            Assert.Single(BrowserUrls(1));

            // A non-object root must not make the mode fail; the built-in default page is opened
            // instead.
            File.WriteAllText(status, "[\"not an object\"]");
            Assert.Equal(0, Program.Main(new[] { "--open-balance", "--status", status }));
            Assert.Equal(2, BrowserUrls(2).Length);

            // A config topUpUrl padded with spaces is trimmed before it is opened.
            WriteConfig("\"topUpUrl\": \" https://config.test/pay \"");
            Assert.Equal(0, Program.Main(new[] { "--open-balance" }));
            Assert.Equal(new[] { "https://account.test/pay", "https://platform.deepseek.com/top_up", "https://config.test/pay" }, BrowserUrls(3));
        }
    }
}
