/*
 * Runs a modal dialog that records one global hotkey combination and persists it through AppConfig
 * and HotkeyManager. While it is open the live registration is suspended so captured keys reach
 * the form. ProcessCmdKey turns each key press into a pending HotkeyDefinition, a modifier preview
 * or a cleared state. Save and Clear write the config file and close, and however the dialog
 * closes, OnFormClosed re-registers from the saved config, so only persisted choices outlive it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalbeRa
{
    /// <summary>
    /// Modal settings dialog for the global hotkey. Captures a key combination
    /// like Ctrl+Alt+S, lets the user save/clear, and on close restores the currently
    /// persisted hotkey registration so users don't lose their saved setting if they
    /// cancel out.
    /// </summary>
    internal sealed class HotkeySettingsForm : Form
    {
        /// <summary>
        /// Config and manager are shared with the caller; the form saves config into _dataDir and
        /// unregisters or registers on the manager but never disposes it.
        /// </summary>
        private readonly AppConfig _config;
        private readonly HotkeyManager _manager;
        private readonly string _dataDir;

        private Label _instructionLabel;
        private TextBox _captureBox;
        private Label _statusLabel;
        private Button _saveButton;
        private Button _clearButton;
        private Button _cancelButton;

        /// <summary>
        /// _captured is the pending, unsaved combination. _displayText records what the capture box
        /// means rather than what it shows: it is empty after an explicit clear while the box shows
        /// a placeholder, which lets OnSaveClick tell a clear apart from no change.
        /// </summary>
        private HotkeyDefinition _captured;
        private string _displayText;

        public HotkeySettingsForm(AppConfig config, HotkeyManager manager, string dataDir)
        {
            _config = config;
            _manager = manager;
            _dataDir = dataDir;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "设置全局快捷键";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.ClientSize = new Size(420, 260);

            _instructionLabel = new Label();
            _instructionLabel.Text = "按下新的快捷键组合（至少包含 Ctrl / Alt / Shift / Win 之一 + 一个普通键）";
            _instructionLabel.SetBounds(20, 16, 380, 44);
            _instructionLabel.AutoSize = false;

            _captureBox = new TextBox();
            _captureBox.ReadOnly = true;
            _captureBox.TextAlign = HorizontalAlignment.Center;
            _captureBox.SetBounds(20, 66, 380, 28);
            _captureBox.Text = "按下快捷键…";
            _captureBox.AccessibleName = "快捷键捕获框";
            _displayText = string.Empty;

            _statusLabel = new Label();
            _statusLabel.SetBounds(20, 104, 380, 44);
            _statusLabel.AutoSize = false;
            _statusLabel.AccessibleName = "状态";

            _saveButton = new Button();
            _saveButton.Text = "保存并注册";
            _saveButton.SetBounds(48, 196, 104, 32);
            _saveButton.Click += OnSaveClick;

            _clearButton = new Button();
            _clearButton.Text = "清除";
            _clearButton.SetBounds(158, 196, 104, 32);
            _clearButton.Click += OnClearClick;

            _cancelButton = new Button();
            _cancelButton.Text = "取消";
            _cancelButton.SetBounds(268, 196, 104, 32);
            _cancelButton.Click += OnCancelClick;

            this.Controls.Add(_instructionLabel);
            this.Controls.Add(_captureBox);
            this.Controls.Add(_statusLabel);
            this.Controls.Add(_saveButton);
            this.Controls.Add(_clearButton);
            this.Controls.Add(_cancelButton);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Settings capture cannot coexist with WM_HOTKEY delivery for the same combo,
            // so suspend the global registration while this modal dialog is open.
            // OnFormClosed restores the configured registration.
            try
            {
                // From here on the manager reports IsRegistered false unless a successful save
                // registers again.
                _manager.Unregister();
            }
            catch (Exception ex)
            {
                Log.Error("打开设置窗口时注销热键失败", ex);
            }

            _captured = null;
            // Starting from the saved combo text means pressing Save without capturing anything
            // keeps the saved hotkey.
            SetCaptureDisplay(_config.Hotkey);
            _statusLabel.Text = BuildSavedStatusText();
            Log.Info("打开全局快捷键设置窗口，已暂停旧热键: " + (_config.Hotkey.Length == 0 ? "(未设置)" : _config.Hotkey));

            // Capture key events from the form itself; the textbox stays focused for screen readers.
            try
            {
                _captureBox.Focus();
            }
            catch
            {
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Runs after every close path: Save, Clear, Cancel and the window's own close box.
            RestoreRegistrationFromConfig();
        }

        private string BuildSavedStatusText()
        {
            string current = _config.Hotkey;
            if (string.IsNullOrEmpty(current))
            {
                return "当前：未设置";
            }
            return "当前：" + current + "（窗口关闭后恢复注册）";
        }

        private void SetCaptureDisplay(string text)
        {
            _displayText = text;
            if (string.IsNullOrEmpty(text))
            {
                _captureBox.Text = "按下快捷键…";
            }
            else
            {
                _captureBox.Text = text;
            }
        }

        /// <summary>
        /// Intercept key presses while the dialog is open. Modifier-only presses only
        /// preview the held modifiers. Esc cancels capture only.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Every branch, including the catch, returns true, so no key reaches the buttons or
            // the textbox; keys without a mapping, such as Enter or Tab, only produce the
            // unsupported-key message.
            try
            {
                Keys keyOnly = keyData & Keys.KeyCode;
                if (keyOnly == Keys.Escape)
                {
                    // Esc cancels the capture but does NOT close the window.
                    _captured = null;
                    SetCaptureDisplay(_config.Hotkey);
                    _statusLabel.Text = "已取消当前捕获";
                    return true;
                }

                // Only Shift, Control and Alt count here; the Win key is not checked, so Back or
                // Delete with only Win held also clears. With any of the three held, Delete goes
                // on to be captured as a key, e.g. Ctrl+Delete.
                bool noModifier = (keyData & (Keys.Shift | Keys.Control | Keys.Alt)) == 0;
                if (noModifier)
                {
                    // A bare Back/Delete press with NO modifiers means "clear the pending capture".
                    // Combined with modifiers they are treated as part of the hotkey.
                    if (keyOnly == Keys.Back || keyOnly == Keys.Delete)
                    {
                        _captured = null;
                        SetCaptureDisplay(string.Empty);
                        _statusLabel.Text = "已清除捕获（点「保存并注册」生效）";
                        return true;
                    }
                }

                // Modifier-only keydown: show the held modifiers and wait for a normal key.
                if (HotkeyDefinition.IsModifierKey(keyOnly))
                {
                    // The preview text such as "Ctrl+Alt+…" is also stored in _displayText, so
                    // pressing Save after holding only modifiers keeps the saved hotkey instead of
                    // clearing it.
                    uint visual = HotkeyDefinition.ModifiersFromKeyData(keyData, NativeMethods.IsWinKeyDown());
                    string visualText = HotkeyDefinition.FormatModifiers(visual);
                    if (visualText.Length > 0)
                    {
                        SetCaptureDisplay(visualText + "…");
                        _statusLabel.Text = "请再按一个普通键";
                    }
                    return true;
                }

                HotkeyDefinition captured = HotkeyDefinition.FromKeys(keyData, NativeMethods.IsWinKeyDown());
                if (captured == null)
                {
                    _statusLabel.Text = "不支持该键，请换一个（支持 A-Z / 0-9 / F1-F24 / Space / 方向键 / Home / End / PageUp / PageDown / Insert / Delete）";
                    return true;
                }
                // FromKeys returns a definition for a bare supported key such as Space or a
                // letter, so the missing-modifier case is rejected here.
                if (captured.Modifiers == 0)
                {
                    _statusLabel.Text = "请至少按住 Ctrl / Alt / Shift / Win 之一，再按普通键";
                    return true;
                }

                // Only a complete valid combination replaces _captured; rejected presses leave it
                // as it was even when the display changes.
                _captured = captured;
                SetCaptureDisplay(captured.ToComboString());
                _statusLabel.Text = "已捕获：" + captured.ToComboString() + "（点「保存并注册」生效）";
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("捕获快捷键失败", ex);
                return true;
            }
        }

        private void OnSaveClick(object sender, EventArgs e)
        {
            try
            {
                // Saving with nothing captured and the box not cleared keeps the saved hotkey; closing
                // re-registers it.
                if (_captured == null && _displayText.Length > 0)
                {
                    this.Close();
                    return;
                }
                // Saving after the capture was cleared clears the stored hotkey, same as the Clear button.
                if (_captured == null)
                {
                    // Reached when Back or Delete emptied _displayText; the empty hotkey is
                    // persisted before closing, so the restore step on close finds nothing to
                    // register.
                    _manager.Unregister();
                    _config.SetHotkey(string.Empty);
                    _config.Save(_dataDir);
                    _statusLabel.Text = "当前：未设置";
                    Log.Info("全局快捷键已清除（保存空组合）");
                    this.Close();
                    return;
                }

                // TryRegister drops any prior registration first. The combo is persisted even when
                // registration fails; the dialog then stays open with the error, and closing it
                // makes the restore step try this saved combo again.
                string combo = _captured.ToComboString();
                string registerError;
                bool ok = _manager.TryRegister(_captured, out registerError);
                _config.SetHotkey(combo);
                _config.Save(_dataDir);
                if (!ok)
                {
                    _statusLabel.Text = "注册失败：快捷键可能被其他程序占用";
                    Log.Warn("全局快捷键注册失败: " + combo + " - " + registerError);
                    return;
                }

                _statusLabel.Text = "当前：" + combo + "（已注册）";
                Log.Info("全局快捷键已保存并注册: " + combo);
                this.Close();
            }
            catch (Exception ex)
            {
                Log.Error("保存全局快捷键失败", ex);
                _statusLabel.Text = "保存失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Unlike clearing by key, this persists the empty hotkey immediately and closes without
        /// needing Save.
        /// </summary>
        private void OnClearClick(object sender, EventArgs e)
        {
            try
            {
                _manager.Unregister();
                _config.SetHotkey(string.Empty);
                _config.Save(_dataDir);
                _captured = null;
                SetCaptureDisplay(string.Empty);
                _statusLabel.Text = "当前：未设置";
                Log.Info("全局快捷键已清除");
                this.Close();
            }
            catch (Exception ex)
            {
                Log.Error("清除全局快捷键失败", ex);
                _statusLabel.Text = "清除失败：" + ex.Message;
            }
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// When the user closes the dialog, restore the registration of the persisted
        /// configuration (which may differ from the captured-but-unsaved combo).
        /// </summary>
        private void RestoreRegistrationFromConfig()
        {
            try
            {
                string combo = _config.Hotkey;
                if (string.IsNullOrEmpty(combo))
                {
                    _manager.Unregister();
                    Log.Info("全局快捷键设置窗口关闭：未设置");
                    return;
                }
                HotkeyDefinition definition;
                string parseError;
                // A saved combo that does not parse leaves no hotkey registered rather than
                // keeping an earlier one.
                if (!HotkeyDefinition.TryParse(combo, out definition, out parseError))
                {
                    _manager.Unregister();
                    Log.Warn("保存的全局快捷键非法，未注册: " + combo + " (" + parseError + ")");
                    return;
                }
                // Compares with the canonical ToComboString text; after a successful Save both
                // match and nothing is redone. A saved spelling differing only in case or order,
                // e.g. "alt+ctrl+s", does not match and just re-registers the same keys.
                bool alreadyRegistered = _manager.IsRegistered && string.Equals(_manager.CurrentCombo, combo, StringComparison.Ordinal);
                if (alreadyRegistered)
                {
                    return; // Nothing to do; saved combo is already registered.
                }
                string err;
                // After Cancel or a failed Save the manager is still unregistered from OnLoad, so
                // this is the step that brings the saved hotkey back.
                if (_manager.TryRegister(definition, out err))
                {
                    Log.Info("全局快捷键已重新注册: " + combo);
                }
                else
                {
                    Log.Warn("恢复全局快捷键注册失败: " + combo + " - " + err);
                }
            }
            catch (Exception ex)
            {
                Log.Error("恢复全局快捷键注册失败", ex);
            }
        }
    }
}
