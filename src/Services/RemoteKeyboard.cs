/*
 * Translates Avalonia physical keys into USB HID keyboard usage IDs, the values sent for key
 * events regardless of local layout.
 */
using Avalonia.Input;

namespace BelvaDor.Services;

// USB HID usage IDs, independent of OS scancodes.
public static class RemoteKeyboard
{
    /// <summary>
    /// Contiguous ranges are computed from their first member: C gives 4 + 2 = 6, Digit3 gives 30 +
    /// 2 = 32, F5 gives 58 + 4 = 62; Digit0 follows Digit9 at 39, and modifiers occupy 224 to 231.
    /// Any key not listed maps to 0.
    /// </summary>
    public static uint HidUsage(PhysicalKey key) => key switch
    {
        >= PhysicalKey.A and <= PhysicalKey.Z => 4u + (uint)(key - PhysicalKey.A),
        >= PhysicalKey.Digit1 and <= PhysicalKey.Digit9 => 30u + (uint)(key - PhysicalKey.Digit1),
        PhysicalKey.Digit0 => 39,
        PhysicalKey.Enter => 40,
        PhysicalKey.Escape => 41,
        PhysicalKey.Backspace => 42,
        PhysicalKey.Tab => 43,
        PhysicalKey.Space => 44,
        PhysicalKey.Minus => 45,
        PhysicalKey.Equal => 46,
        PhysicalKey.BracketLeft => 47,
        PhysicalKey.BracketRight => 48,
        PhysicalKey.Backslash => 49,
        PhysicalKey.Semicolon => 51,
        PhysicalKey.Quote => 52,
        PhysicalKey.Backquote => 53,
        PhysicalKey.Comma => 54,
        PhysicalKey.Period => 55,
        PhysicalKey.Slash => 56,
        PhysicalKey.CapsLock => 57,
        >= PhysicalKey.F1 and <= PhysicalKey.F12 => 58 + (uint)(key - PhysicalKey.F1),
        PhysicalKey.PrintScreen => 70,
        PhysicalKey.ScrollLock => 71,
        PhysicalKey.Insert => 73,
        PhysicalKey.Home => 74,
        PhysicalKey.PageUp => 75,
        PhysicalKey.Delete => 76,
        PhysicalKey.End => 77,
        PhysicalKey.PageDown => 78,
        PhysicalKey.ArrowRight => 79,
        PhysicalKey.ArrowLeft => 80,
        PhysicalKey.ArrowDown => 81,
        PhysicalKey.ArrowUp => 82,
        PhysicalKey.ControlLeft => 224,
        PhysicalKey.ShiftLeft => 225,
        PhysicalKey.AltLeft => 226,
        PhysicalKey.MetaLeft => 227,
        PhysicalKey.ControlRight => 228,
        PhysicalKey.ShiftRight => 229,
        PhysicalKey.AltRight => 230,
        PhysicalKey.MetaRight => 231,
        _ => 0u,
    };
}
