/*
 * Plain data holders for an analysis of a recorded session: a summary with its steps, the data
 * fields involved and any warnings. Every string defaults to empty and every list to a new empty
 * list, so DataField.MappedColumn is the only member that can be null.
 */
namespace TalvaTor.Studio.Modules.Recorder.Models;

public class SessionAnalysis
{
    public string TaskName { get; set; } = string.Empty;

    public string TaskType { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public List<AnalysisStep> Steps { get; set; } = new();

    public List<DataField> DataFields { get; set; } = new();

    public List<string> Warnings { get; set; } = new();

    public string Complexity { get; set; } = string.Empty;

    public string AutomationNotes { get; set; } = string.Empty;
}

public class AnalysisStep
{
    /// <summary>
    /// The step number as stored; nothing here enforces its order or uniqueness.
    /// </summary>
    public int Step { get; set; }

    public string Description { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;
}

public class DataField
{
    public string FieldName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string XPath { get; set; } = string.Empty;

    public string ExampleValue { get; set; } = string.Empty;

    public string? MappedColumn { get; set; }
}
