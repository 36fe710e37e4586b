// Stands in for the SharpHook package (not served here): maps X keysyms (X11/keysymdef.h values)
// to the Vc* key codes.
using SharpHook.Native;

namespace SharpHook;

internal static class X11KeysymMap
{
    private static readonly Dictionary<ulong, KeyCode> Named = new()
    {
        [0xff1b] = KeyCode.VcEscape,
        [0x0060] = KeyCode.VcBackquote,
        [0x002d] = KeyCode.VcMinus,
        [0x003d] = KeyCode.VcEquals,
        [0xff08] = KeyCode.VcBackspace,
        [0xff09] = KeyCode.VcTab,
        [0xfe20] = KeyCode.VcTab,          // ISO_Left_Tab
        [0xffe5] = KeyCode.VcCapsLock,
        [0x005b] = KeyCode.VcOpenBracket,
        [0x005d] = KeyCode.VcCloseBracket,
        [0x005c] = KeyCode.VcBackslash,
        [0x003b] = KeyCode.VcSemicolon,
        [0x0027] = KeyCode.VcQuote,
        [0xff0d] = KeyCode.VcEnter,
        [0x002c] = KeyCode.VcComma,
        [0x002e] = KeyCode.VcPeriod,
        [0x002f] = KeyCode.VcSlash,
        [0x0020] = KeyCode.VcSpace,

        [0xff61] = KeyCode.VcPrintScreen,
        [0xff14] = KeyCode.VcScrollLock,
        [0xff13] = KeyCode.VcPause,
        [0xff63] = KeyCode.VcInsert,
        [0xffff] = KeyCode.VcDelete,
        [0xff50] = KeyCode.VcHome,
        [0xff57] = KeyCode.VcEnd,
        [0xff55] = KeyCode.VcPageUp,
        [0xff56] = KeyCode.VcPageDown,
        [0xff52] = KeyCode.VcUp,
        [0xff51] = KeyCode.VcLeft,
        [0xff53] = KeyCode.VcRight,
        [0xff54] = KeyCode.VcDown,

        [0xff7f] = KeyCode.VcNumLock,
        [0xffaf] = KeyCode.VcNumPadDivide,
        [0xffaa] = KeyCode.VcNumPadMultiply,
        [0xffad] = KeyCode.VcNumPadSubtract,
        [0xffab] = KeyCode.VcNumPadAdd,
        [0xff8d] = KeyCode.VcNumPadEnter,
        [0xffae] = KeyCode.VcNumPadDecimal,
        [0xff9f] = KeyCode.VcNumPadDecimal, // KP_Delete
        [0xff9e] = KeyCode.VcNumPad0,       // KP_Insert
        [0xff9c] = KeyCode.VcNumPad1,       // KP_End
        [0xff99] = KeyCode.VcNumPad2,       // KP_Down
        [0xff9b] = KeyCode.VcNumPad3,       // KP_Next
        [0xff96] = KeyCode.VcNumPad4,       // KP_Left
        [0xff9d] = KeyCode.VcNumPad5,       // KP_Begin
        [0xff98] = KeyCode.VcNumPad6,       // KP_Right
        [0xff95] = KeyCode.VcNumPad7,       // KP_Home
        [0xff97] = KeyCode.VcNumPad8,       // KP_Up
        [0xff9a] = KeyCode.VcNumPad9,       // KP_Prior

        [0xffe1] = KeyCode.VcLeftShift,
        [0xffe2] = KeyCode.VcRightShift,
        [0xffe3] = KeyCode.VcLeftControl,
        [0xffe4] = KeyCode.VcRightControl,
        [0xffe9] = KeyCode.VcLeftAlt,
        [0xffea] = KeyCode.VcRightAlt,
        [0xfe03] = KeyCode.VcRightAlt,      // ISO_Level3_Shift (AltGr)
        [0xffe7] = KeyCode.VcLeftMeta,      // Meta_L
        [0xffe8] = KeyCode.VcRightMeta,     // Meta_R
        [0xffeb] = KeyCode.VcLeftMeta,      // Super_L
        [0xffec] = KeyCode.VcRightMeta,     // Super_R
        [0xff67] = KeyCode.VcContextMenu,
    };

    public static KeyCode ToKeyCode(ulong keysym)
    {
        if (keysym >= 'a' && keysym <= 'z') return KeyCode.VcA + (ushort)(keysym - 'a');
        if (keysym >= 'A' && keysym <= 'Z') return KeyCode.VcA + (ushort)(keysym - 'A');
        if (keysym >= '0' && keysym <= '9') return KeyCode.Vc0 + (ushort)(keysym - '0');
        if (keysym >= 0xffbe && keysym <= 0xffd5) return KeyCode.VcF1 + (ushort)(keysym - 0xffbe);
        if (keysym >= 0xffb0 && keysym <= 0xffb9) return KeyCode.VcNumPad0 + (ushort)(keysym - 0xffb0);
        return Named.TryGetValue(keysym, out var code) ? code : KeyCode.VcUndefined;
    }
}
