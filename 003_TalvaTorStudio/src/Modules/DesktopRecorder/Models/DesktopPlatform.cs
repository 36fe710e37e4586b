/*
 * Operating systems the desktop recorder can target: Windows or Linux.
 */
namespace TalvaTor.Studio.Modules.DesktopRecorder.Models;

public enum DesktopPlatform
{
    Windows,
    Linux
}
