// Stands in for the SharpHook package (not served here): arguments of MouseMoved / MouseClicked.
namespace SharpHook;

public sealed class MouseHookEventArgs : EventArgs
{
    public MouseHookEventArgs(short x, short y, ushort button)
    {
        X      = x;
        Y      = y;
        Button = button;
    }

    public short  X      { get; }
    public short  Y      { get; }
    /// <summary>1 = left, 2 = middle, 3 = right; 0 for a move.</summary>
    public ushort Button { get; }
}
