namespace TalvaTor.Shared.Models;

/// <summary>Runner state, stored by name in runners.status (DB default "Offline").</summary>
public enum RunnerStatus
{
    Online,
    Offline,
    Busy,
}
