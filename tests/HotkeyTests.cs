/*
 * Tests hotkey registration and the settings dialog against a fake backend that records
 * registrations instead of calling the operating system. HotkeyManager is checked for replacing,
 * refusing, clearing and disposing registrations. The tray test sends a real key combination to
 * the desktop and pumps messages until the log shows it fired. The Dialog helper saves a combo to
 * config.json, registers it and opens HotkeySettingsForm. It then feeds key presses through the
 * private ProcessCmdKey, clicks buttons by their private field names, and reads back the capture
 * box and status label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TalbeRa.Tests
{
    /// <summary>Jobs 7 and 8: the global hotkey and its settings dialog.</summary>
    public class HotkeyTests : Sandbox
    {
        /// <summary>Records registrations; refuses the combos listed in Taken.</summary>
        private sealed class RecordingBackend : IHotkeyBackend
        {
            /// <summary>
            /// Each successful registration is recorded as modifier text followed by the numeric
            /// virtual key, so Shift+F5 is stored as "Shift+116".
            /// </summary>
            public readonly List<string> Active = new List<string>();
            /// <summary>
            /// Virtual keys to refuse; modifiers are ignored, so any combo on a taken key fails.
            /// </summary>
            public readonly HashSet<uint> Taken = new HashSet<uint>();
            /// <summary>
            /// When set, Register throws, so tests can check how the manager handles a failing
            /// backend.
            /// </summary>
            public bool Throw;

            public bool Register(IntPtr windowHandle, int id, uint modifiers, uint virtualKey)
            {
                if (Throw) throw new InvalidOperationException("backend down");
                if (Taken.Contains(virtualKey)) return false;
                Active.Add(HotkeyDefinition.FormatModifiers(modifiers) + virtualKey);
                return true;
            }

            public bool Unregister(IntPtr windowHandle, int id)
            {
                // Clears every entry regardless of the id passed.
                Active.Clear();
                return true;
            }
        }

        /// <summary>
        /// Fails the test on unparsable text, so callers always receive a definition.
        /// </summary>
        private static HotkeyDefinition Parse(string text)
        {
            HotkeyDefinition def;
            string error;
            Assert.True(HotkeyDefinition.TryParse(text, out def, out error));
            return def;
        }

        [Fact]
        public void ManagerReplacesRefusesAndReleasesRegistrations()
        {
            RecordingBackend backend = new RecordingBackend();
            HotkeyManager manager = new HotkeyManager(backend, () => new IntPtr(42));
            string error;
            Assert.True(manager.TryRegister(Parse("Ctrl+Alt+S"), out error));
            // Registering a second combo replaces the first, so only Shift+F5 remains.
            Assert.True(manager.TryRegister(Parse("Shift+F5"), out error));
            Assert.Equal(new[] { "Shift+116" }, backend.Active);
            Assert.Equal("Shift+F5", manager.CurrentCombo);

            // Refusing 'K' (virtual key 75) makes Ctrl+K fail, and the earlier combo is released
            // too, leaving nothing registered.
            backend.Taken.Add('K');
            Assert.False(manager.TryRegister(Parse("Ctrl+K"), out error));
            Assert.Equal("注册失败：快捷键可能被其他程序占用", error);
            Assert.False(manager.IsRegistered);
            Assert.Empty(backend.Active);
            Assert.Equal(string.Empty, manager.CurrentCombo);

            // A throwing backend shows up as a false result, not an exception.
            backend.Throw = true;
            Assert.False(manager.TryRegister(Parse("Ctrl+J"), out error));
            Assert.False(manager.IsRegistered);
            backend.Throw = false;

            Assert.True(manager.TryRegister(Parse("Ctrl+J"), out error));
            manager.Unregister();
            Assert.Empty(backend.Active);
            Assert.True(manager.TryRegister(Parse("Ctrl+J"), out error));
            // Registering null clears the hotkey and counts as success.
            Assert.True(manager.TryRegister(null, out error));
            Assert.Empty(backend.Active);

            Assert.True(manager.TryRegister(Parse("Ctrl+J"), out error));
            // After Dispose every registration attempt fails with the released message.
            manager.Dispose();
            Assert.Empty(backend.Active);
            Assert.False(manager.TryRegister(Parse("Ctrl+J"), out error));
            Assert.Equal("热键管理器已释放", error);
        }

        [Fact]
        public void PressingTheConfiguredHotkeyOpensTheConsole()
        {
            // --no-agent keeps the engine from starting, and the hotkey comes from the command
            // line rather than config.
            string status = WriteStatus("\"state\": \"idle\"");
            TrayApp app = new TrayApp(Options.Parse(new[] { "--no-agent", "--status", status, "--hotkey", "Ctrl+Shift+F5" }),
                AppConfig.LoadOrCreate(DataDir), DataDir);
            try
            {
                Assert.Contains("全局快捷键已注册: Ctrl+Shift+F5", LogText());
                // Sends the combo through an external key tool, then pumps messages up to 40 times
                // for 50 ms each so the hotkey message can reach the tray.
                Process.Start(new ProcessStartInfo("xdotool", "key ctrl+shift+F5") { UseShellExecute = false }).WaitForExit();
                for (int i = 0; i < 40 && !LogText().Contains("全局快捷键触发"); i++)
                {
                    Pump(50);
                }
                Assert.Contains("全局快捷键触发: Ctrl+Shift+F5 -> http://127.0.0.1:3080", LogText());
                Assert.Equal(new[] { "http://127.0.0.1:3080" }, BrowserUrls(1));
            }
            finally
            {
                app.Shutdown();
            }
            // A hotkey given on the command line is not written to config.json.
            Assert.Equal(string.Empty, AppConfig.Load(DataDir).Hotkey);
        }

        private sealed class Dialog : IDisposable
        {
            public readonly AppConfig Config;
            public readonly RecordingBackend Backend = new RecordingBackend();
            public readonly HotkeySettingsForm Form;
            /// <summary>
            /// Kept so Dispose can release it after the form.
            /// </summary>
            private readonly HotkeyManager _manager;

            public Dialog(string dataDir, string saved)
            {
                Config = AppConfig.LoadOrCreate(dataDir);
                Config.SetHotkey(saved);
                Config.Save(dataDir);
                _manager = new HotkeyManager(Backend, () => new IntPtr(7));
                string error;
                _manager.TryRegister(Parse(saved), out error);
                Form = new HotkeySettingsForm(Config, _manager, dataDir);
                Form.Show();
            }

            public string Press(Keys keys)
            {
                // ProcessCmdKey must report each key as handled; the return value joins the
                // capture box and status label so one assertion covers both.
                Assert.True((bool)Call(Form, "ProcessCmdKey", new Message(), keys));
                return Field<TextBox>(Form, "_captureBox").Text + " | " + Field<Label>(Form, "_statusLabel").Text;
            }

            public void Click(string button)
            {
                Field<Button>(Form, button).PerformClick();
            }

            public void Dispose()
            {
                Form.Dispose();
                _manager.Dispose();
            }
        }

        [Fact]
        public void SettingsDialogCapturesAndSavesACombo()
        {
            using (Dialog dialog = new Dialog(DataDir, "Ctrl+Alt+S"))
            {
                // Opening the form leaves nothing registered.
                Assert.Empty(dialog.Backend.Active);
                // Modifiers alone show a partial combo ending in an ellipsis and ask for a normal
                // key.
                Assert.Equal("Ctrl+Alt+… | 请再按一个普通键", dialog.Press(Keys.Menu | Keys.Control | Keys.Alt));
                Assert.Equal("Ctrl+Alt+K | 已捕获：Ctrl+Alt+K（点「保存并注册」生效）", dialog.Press(Keys.K | Keys.Control | Keys.Alt));
                // Escape cancels the capture and shows the saved combo again; Backspace then
                // clears the capture entirely.
                Assert.Equal("Ctrl+Alt+S | 已取消当前捕获", dialog.Press(Keys.Escape));
                Assert.Equal("按下快捷键… | 已清除捕获（点「保存并注册」生效）", dialog.Press(Keys.Back));
                // Ctrl+comma is rejected, and a key with no modifier asks for one.
                Assert.StartsWith("按下快捷键… | 不支持该键", dialog.Press(Keys.Oemcomma | Keys.Control));
                Assert.Equal("按下快捷键… | 请至少按住 Ctrl / Alt / Shift / Win 之一，再按普通键", dialog.Press(Keys.K));
                dialog.Press(Keys.K | Keys.Control | Keys.Alt);
                dialog.Click("_saveButton");

                Assert.False(dialog.Form.Visible);
                // Saving hides the form, registers Ctrl+Alt+K ('K' is virtual key 75) and persists
                // the combo text.
                Assert.Equal(new[] { "Ctrl+Alt+75" }, dialog.Backend.Active);
                Assert.Equal("Ctrl+Alt+K", AppConfig.Load(DataDir).Hotkey);
            }
        }

        [Fact]
        public void SettingsDialogCancelOrUnchangedSaveRestoresAndClearEmpties()
        {
            using (Dialog dialog = new Dialog(DataDir, "Ctrl+Alt+S"))
            {
                // Cancelling after a capture re-registers the saved Ctrl+Alt+S ('S' is 83) and
                // leaves config unchanged.
                dialog.Press(Keys.K | Keys.Control);
                dialog.Click("_cancelButton");
                Assert.Equal(new[] { "Ctrl+Alt+83" }, dialog.Backend.Active);
                Assert.Equal("Ctrl+Alt+S", AppConfig.Load(DataDir).Hotkey);
            }
            using (Dialog dialog = new Dialog(DataDir, "Ctrl+Alt+S"))
            {
                dialog.Press(Keys.K | Keys.Control);
                // Escaping back to the saved combo and then saving gives the same registration and
                // config.
                dialog.Press(Keys.Escape);
                dialog.Click("_saveButton");
                Assert.Equal(new[] { "Ctrl+Alt+83" }, dialog.Backend.Active);
                Assert.Equal("Ctrl+Alt+S", AppConfig.Load(DataDir).Hotkey);
            }
            using (Dialog dialog = new Dialog(DataDir, "Ctrl+Alt+S"))
            {
                // Clear removes the registration and saves an empty hotkey string rather than
                // dropping the key.
                dialog.Click("_clearButton");
                Assert.Empty(dialog.Backend.Active);
                Assert.Equal(string.Empty, AppConfig.Load(DataDir).Hotkey);
                Assert.Contains("\"hotkey\": \"\"", File.ReadAllText(Path.Combine(DataDir, "config.json")));
            }
        }
    }
}
