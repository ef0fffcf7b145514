using System;
using System.Windows.Forms;

namespace TalbeRa
{
    /// <summary>
    /// Global hotkey backend abstraction. Real implementation wraps Win32 RegisterHotKey.
    /// Backend for global hotkeys; registrations are keyed by window handle plus id.
    /// </summary>
    internal interface IHotkeyBackend
    {
        /// <summary>
        /// Returns false when the combination cannot be registered, e.g. already taken by another
        /// program.
        /// </summary>
        bool Register(IntPtr windowHandle, int id, uint modifiers, uint virtualKey);

        /// <summary>
        /// Pass the same handle and id used when registering.
        /// </summary>
        bool Unregister(IntPtr windowHandle, int id);
    }

    /// <summary>Default backend that forwards to NativeMethods.RegisterHotKey/UnregisterHotKey.</summary>
    internal sealed class Win32HotkeyBackend : IHotkeyBackend
    {
        public bool Register(IntPtr windowHandle, int id, uint modifiers, uint virtualKey)
        {
            return NativeMethods.RegisterHotKey(windowHandle, id, modifiers, virtualKey);
        }

        public bool Unregister(IntPtr windowHandle, int id)
        {
            return NativeMethods.UnregisterHotKey(windowHandle, id);
        }
    }

    /// <summary>
    /// Hidden NativeWindow that listens for WM_HOTKEY messages and forwards them as
    /// a programmatic event. Kept distinct from the context menu host so the hotkey
    /// listener can be created lazily independently of the tray icon lifecycle.
    /// </summary>
    internal sealed class HotkeyMessageWindow : NativeWindow
    {
        private const int WmHotkey = 0x0312;

        public event EventHandler HotkeyPressed;

        /// <summary>
        /// Created on the calling thread, so WM_HOTKEY arrives on that thread's message loop;
        /// construct on the UI thread.
        /// </summary>
        public HotkeyMessageWindow()
        {
            // Bare NativeWindow handle with default CreateParams and an empty caption (Mono throws
            // on a null one); destroyed on dispose.
            CreateHandle(new CreateParams { Caption = string.Empty });
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmHotkey)
            {
                EventHandler handler = HotkeyPressed;
                if (handler != null)
                {
                    // Exceptions from subscribers are logged and swallowed so a failing handler
                    // cannot escape the window procedure.
                    try
                    {
                        handler(this, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("处理全局快捷键消息失败", ex);
                    }
                }
            }
            // Always passed on to default processing, including WM_HOTKEY.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Never throws; Dispose relies on this.
        /// </summary>
        public void Destroy()
        {
            try
            {
                if (Handle != IntPtr.Zero)
                {
                    DestroyHandle();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Owns the single registered global hotkey.
    /// Encapsulates the message window so registration does not depend on the context
    /// menu or the tray icon lifecycle.
    /// </summary>
    internal sealed class HotkeyManager : IDisposable
    {
        /// <summary>Fixed hotkey id.</summary>
        internal const int HotkeyId = 0x4453; // "DS" in ASCII; arbitrary but stable

        private readonly IHotkeyBackend _backend;
        /// <summary>
        /// When supplied, this handle is used instead of creating the private message window;
        /// WM_HOTKEY then goes to that window and HotkeyPressed here does not fire.
        /// </summary>
        private readonly Func<IntPtr> _handleProvider;
        private HotkeyMessageWindow _window;
        private bool _registered;
        private HotkeyDefinition _current;
        private bool _disposed;

        /// <summary>Fires on the UI thread when the registered hotkey is pressed.</summary>
        public event EventHandler HotkeyPressed;

        public HotkeyManager()
            : this(new Win32HotkeyBackend(), null)
        {
        }

        public HotkeyManager(IHotkeyBackend backend, Func<IntPtr> handleProvider)
        {
            _backend = backend;
            _handleProvider = handleProvider;
        }

        public bool IsRegistered
        {
            get { return _registered; }
        }

        public HotkeyDefinition CurrentDefinition
        {
            get { return _current; }
        }

        public string CurrentCombo
        {
            get { return _current == null ? string.Empty : _current.ToComboString(); }
        }

        /// <summary>
        /// Register (replacing any prior registration). Passing a null definition
        /// is treated as a clear operation and returns true.
        /// </summary>
        public bool TryRegister(HotkeyDefinition definition, out string error)
        {
            error = null;
            if (_disposed)
            {
                error = "热键管理器已释放";
                return false;
            }

            // Drops the previous registration before anything else, so a failed new registration
            // leaves no hotkey active and CurrentDefinition null.
            Unregister();
            if (definition == null)
            {
                return true;
            }

            IntPtr hwnd = GetHandle();
            if (hwnd == IntPtr.Zero)
            {
                error = "无法创建热键消息窗口";
                return false;
            }

            bool ok;
            try
            {
                ok = _backend.Register(hwnd, HotkeyId, definition.Modifiers, definition.VirtualKey);
            }
            catch (Exception ex)
            {
                Log.Error("注册全局快捷键异常", ex);
                ok = false;
            }
            // _registered and _current change only on success, keeping them consistent with what
            // the OS actually holds.
            if (!ok)
            {
                error = "注册失败：快捷键可能被其他程序占用";
                return false;
            }

            _registered = true;
            _current = definition;
            return true;
        }

        /// <summary>Unregister the current global hotkey if any. Safe to call repeatedly.</summary>
        public void Unregister()
        {
            if (!_registered)
            {
                return;
            }
            // Uses the non-creating lookup so unregistering never creates a window just to tear it
            // down.
            IntPtr hwnd = GetHandleIfCreated();
            try
            {
                if (hwnd != IntPtr.Zero)
                {
                    _backend.Unregister(hwnd, HotkeyId);
                }
            }
            catch (Exception ex)
            {
                Log.Error("注销全局快捷键异常", ex);
            }
            // State is cleared even if the OS call failed or threw, so a later TryRegister always
            // starts from "not registered".
            _registered = false;
            _current = null;
        }

        public void Dispose()
        {
            // Idempotent; after disposal TryRegister refuses with an error.
            if (_disposed) return;
            _disposed = true;
            // Unregister must run before the window is destroyed because it needs the window
            // handle.
            Unregister();
            if (_window != null)
            {
                _window.HotkeyPressed -= OnWindowHotkeyPressed;
                _window.Destroy();
                _window = null;
            }
        }

        private IntPtr GetHandleIfCreated()
        {
            if (_handleProvider != null)
            {
                try
                {
                    return _handleProvider();
                }
                catch
                {
                    return IntPtr.Zero;
                }
            }
            return _window != null ? _window.Handle : IntPtr.Zero;
        }

        private IntPtr GetHandle()
        {
            if (_handleProvider != null)
            {
                try
                {
                    return _handleProvider();
                }
                catch
                {
                    return IntPtr.Zero;
                }
            }

            EnsureWindow();
            return _window == null ? IntPtr.Zero : _window.Handle;
        }

        private void EnsureWindow()
        {
            if (_window != null)
            {
                return;
            }
            _window = new HotkeyMessageWindow();
            _window.HotkeyPressed += OnWindowHotkeyPressed;
        }

        /// <summary>
        /// Re-raises with the manager as sender so subscribers never see the internal window.
        /// </summary>
        private void OnWindowHotkeyPressed(object sender, EventArgs e)
        {
            EventHandler handler = HotkeyPressed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
