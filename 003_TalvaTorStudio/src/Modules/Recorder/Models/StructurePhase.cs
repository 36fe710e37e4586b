namespace TalvaTor.Studio.Modules.Recorder.Models;

/// <summary>Fase estructural del flujo (R8.1b, constraint structural_2_0).</summary>
public enum StructurePhase
{
    /// <summary>
    /// Phases follow this order within a flow.
    /// </summary>
    Arrange,
    Act,
    Assert
}
