/*
 * Declares firing a trigger, passing a source string alongside it.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Triggers
{
    public interface ITriggerDispatchService
    {
        Task FireAsync(Trigger trigger, string source);
    }
}
