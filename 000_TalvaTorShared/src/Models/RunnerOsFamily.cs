namespace TalvaTor.Shared.Models;

/// <summary>
/// Operating system of a runner, detected from the platform text it reports and stored by name in
/// runners.os_family. Unknown is the DB default (the runner has not reported yet); Any is a
/// reported platform that is neither Windows nor Linux.
/// </summary>
public enum RunnerOsFamily
{
    Unknown,
    Any,
    Windows,
    Linux,
}
