// Stands in for the SharpHook package (not served here): arguments of MouseMoved / MouseClicked.
namespace SharpHook;

public sealed class MouseHookEventArgs : EventArgs { }
