namespace TalvaTor.Shared.Models;

/// <summary>
/// What a queue does when an item fails after its retries. StopQueue is the DB default; Continue
/// goes on with the next item; Pause waits for a resume.
/// </summary>
public enum QueueOnFailure
{
    StopQueue,
    Continue,
    Pause,
}
