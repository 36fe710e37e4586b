namespace TalvaTor.Studio.Modules.Recorder.Models;

/// <summary>Fase estructural del flujo.</summary>
public enum StructurePhase
{
    /// <summary>
    /// Phases follow this order within a flow.
    /// </summary>
    Arrange,
    Act,
    Assert
}
