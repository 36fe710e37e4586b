/*
 * Immutable record of one conversation turn: who spoke, the text, and when.
 */
namespace TalvaTor.Studio.Modules.Config.Models;

public record AiHistoryTurn(string Role, string Content, DateTime Timestamp);
