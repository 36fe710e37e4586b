/*
 * Immutable records with value equality that carry bot run, publish, job status, script, resync
 * and dependency data.
 */
namespace TalvaTor.Backend.Dtos;

/// <summary>
/// Callers that omit the optional arguments get a non-dry run in "Dev" with no override version.
/// </summary>
public record RunBotRequest(string RunnerId, bool IsDryRun = false, string AssetEnvironment = "Dev", int? OverrideVersion = null);
public record PublishBotRequest(string ScriptContent, string SessionJson);
public record RunBotResponse(string JobId, string RunnerId, string RunnerName);
/// <summary>
/// Exit code and both timestamps may be null.
/// </summary>
public record BotJobStatusResponse(string Id, string Status, string RunnerId, string RunnerName, string LogTail, int? ExitCode, DateTime? StartedAt, DateTime? FinishedAt);

public record BotScriptResponse(string Content, bool ReadOnly);
public record ResyncResponse(string JobId);
public record SaveBotScriptRequest(string Content);

public record BotDependenciesResponse(List<string> Packages);
