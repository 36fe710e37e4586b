// Stands in for the SharpHook package (not served here): the key data of a keyboard event.
using SharpHook.Native;

namespace SharpHook;

public struct KeyboardEventData
{
    public KeyCode KeyCode { get; set; }
}
