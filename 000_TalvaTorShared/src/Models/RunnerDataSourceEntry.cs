namespace TalvaTor.Shared.Models;

/// <summary>
/// A data source the bot reads (from its session.json). Kind is the name ("Excel", …, "Sql");
/// PathOrConnection may hold {ASSET.group.name} tokens.
/// </summary>
public class RunnerDataSourceEntry
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string PathOrConnection { get; set; } = "";
}
