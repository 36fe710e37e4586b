// Stands in for the SharpHook package (not served here): the key codes the runner's hotkey
// triggers name, spelled the way the web trigger form tells users to type them (VcLeftControl, VcA, VcF12…).
namespace SharpHook.Native;

public enum KeyCode : ushort
{
    VcUndefined = 0,

    VcEscape,
    VcF1, VcF2, VcF3, VcF4, VcF5, VcF6, VcF7, VcF8, VcF9, VcF10, VcF11, VcF12,
    VcF13, VcF14, VcF15, VcF16, VcF17, VcF18, VcF19, VcF20, VcF21, VcF22, VcF23, VcF24,

    VcBackquote,
    Vc0, Vc1, Vc2, Vc3, Vc4, Vc5, Vc6, Vc7, Vc8, Vc9,
    VcMinus, VcEquals, VcBackspace,

    VcTab, VcCapsLock,
    VcA, VcB, VcC, VcD, VcE, VcF, VcG, VcH, VcI, VcJ, VcK, VcL, VcM,
    VcN, VcO, VcP, VcQ, VcR, VcS, VcT, VcU, VcV, VcW, VcX, VcY, VcZ,
    VcOpenBracket, VcCloseBracket, VcBackslash,
    VcSemicolon, VcQuote, VcEnter,
    VcComma, VcPeriod, VcSlash,
    VcSpace,

    VcPrintScreen, VcScrollLock, VcPause,
    VcInsert, VcDelete, VcHome, VcEnd, VcPageUp, VcPageDown,
    VcUp, VcLeft, VcRight, VcDown,

    VcNumLock,
    VcNumPadDivide, VcNumPadMultiply, VcNumPadSubtract, VcNumPadAdd, VcNumPadEnter, VcNumPadDecimal,
    VcNumPad0, VcNumPad1, VcNumPad2, VcNumPad3, VcNumPad4,
    VcNumPad5, VcNumPad6, VcNumPad7, VcNumPad8, VcNumPad9,

    VcLeftShift, VcRightShift,
    VcLeftControl, VcRightControl,
    VcLeftAlt, VcRightAlt,
    VcLeftMeta, VcRightMeta,
    VcContextMenu,
}
