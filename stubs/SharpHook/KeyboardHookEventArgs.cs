// Stands in for the SharpHook package (not served here): arguments of KeyPressed / KeyReleased.
namespace SharpHook;

public sealed class KeyboardHookEventArgs : EventArgs
{
    public KeyboardHookEventArgs(KeyboardEventData data) => Data = data;

    public KeyboardEventData Data { get; }
}
