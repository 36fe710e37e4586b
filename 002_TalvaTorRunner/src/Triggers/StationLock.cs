namespace TalvaTor.Runner.Triggers;

/// <summary>
/// Single-slot per-station lock. Rejects concurrent TryAcquire calls.
/// </summary>
public static class StationLock
{
    private static readonly SemaphoreSlim _sem = new(1, 1);
    private static volatile string? _owner;

    /// <summary>
    /// Count is 1 only while no one holds the slot.
    /// </summary>
    public static bool IsAvailable => _sem.CurrentCount == 1;
    public static string? CurrentOwner => _owner;

    public static bool TryAcquire(string owner)
    {
        // Wait(0) never blocks: a second caller gets false immediately instead of queueing.
        if (!_sem.Wait(0)) return false;
        _owner = owner;
        return true;
    }

    public static void Release()
    {
        // Owner is cleared before releasing so a new holder's name is not overwritten.
        _owner = null;
        try { _sem.Release(); }
        catch (SemaphoreFullException) { /* double-release guard */ }
    }
}
