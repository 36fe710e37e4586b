namespace TalvaTor.Studio.Modules.Recorder.Models;

/// <summary>Destino de un dato extraído durante la grabación.</summary>
public enum ExtractOutputDestination
{
    /// <summary>
    /// Variable keeps the value in memory; the other options write it out.
    /// </summary>
    Variable,
    WriteBack,
    AppendCsv,
    AppendExcel,

    /// <summary>Not written anywhere; the default of a recorded step.</summary>
    None
}
