/*
 * How a window title is compared: exact equality or substring containment.
 */
namespace TalvaTor.Studio.Modules.DesktopRecorder.Models;

public enum WindowTitleMatchMode
{
    Exact,
    Contains
}
