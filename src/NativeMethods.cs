/*
 * Declares user32 functions through P/Invoke for registering and removing global hotkeys, freeing
 * icon handles and reading the Win keys. SetLastError lets callers read the Win32 error code after
 * a failed call.
 */
using System;
using System.Runtime.InteropServices;

namespace TalbeRa
{
    /// <summary>user32 calls for global hotkeys, icon handles and the Win key state.</summary>
    internal static class NativeMethods
    {
        private const int VkLWin = 0x5B;
        private const int VkRWin = 0x5C;

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>True while either Win key is held down.</summary>
        public static bool IsWinKeyDown()
        {
            // GetAsyncKeyState sets the high bit 0x8000 while the key is down at the moment of the
            // call.
            return (GetAsyncKeyState(VkLWin) & 0x8000) != 0 || (GetAsyncKeyState(VkRWin) & 0x8000) != 0;
        }
    }
}
