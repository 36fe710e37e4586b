namespace TalvaTor.Studio.Modules.Recorder.Models;

/// <summary>Modo de grabación. DataMining pide lista/CSV; InteractionMap solo clics/texto + screenshots.</summary>
public enum RecordingMode
{
    /// <summary>
    /// DataMining expects a data list or CSV; InteractionMap records only clicks, text and
    /// screenshots.
    /// </summary>
    DataMining,
    InteractionMap
}
