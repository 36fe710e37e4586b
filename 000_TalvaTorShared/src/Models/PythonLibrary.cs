namespace TalvaTor.Shared.Models;

/// <summary>
/// A Python library on the workspace allow-list (one row of python_libraries). Status is the
/// stored text: "Approved", "Pending" or "Rejected". System rows have an empty WorkspaceId.
/// </summary>
public class PythonLibrary
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    /// <summary>Top-level import name, e.g. "yaml".</summary>
    public string ImportName { get; set; } = "";
    /// <summary>pip package name, e.g. "pyyaml".</summary>
    public string PipPackage { get; set; } = "";
    /// <summary>pip version specifier appended to the package, e.g. ">=2.31"; "" for any.</summary>
    public string VersionRange { get; set; } = "";
    public string Status { get; set; } = "Approved";
    public bool IsSystem { get; set; }
    public string AddedBy { get; set; } = "";
    public string ApprovedBy { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
