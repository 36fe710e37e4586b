/*
 * Record for one approved library: import name, pip package, version range.
 */
namespace TalvaTor.Runner.Remote;

public record ApprovedLibrary(string ImportName, string PipPackage, string VersionRange);
