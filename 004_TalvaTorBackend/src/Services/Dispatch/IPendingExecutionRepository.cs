/*
 * Declares dequeuing the next pending execution, with a nullable result.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Dispatch
{
    public interface IPendingExecutionRepository
    {

        Task<PendingExecution?> DequeueNextAsync();
    }
}
