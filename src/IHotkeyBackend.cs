using System;
using System.Windows.Forms;

namespace TalbeRa;

/// <summary>
/// Backend for global hotkeys; registrations are keyed by window handle plus id.
/// </summary>
internal interface IHotkeyBackend
{
    bool Register(IntPtr windowHandle, int id, uint modifiers, uint virtualKey);

    /// <summary>
    /// Pass the same handle and id used when registering.
    /// </summary>
    bool Unregister(IntPtr windowHandle, int id);
}
