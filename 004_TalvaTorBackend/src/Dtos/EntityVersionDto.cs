namespace TalvaTor.Backend.Dtos;

/// <summary>Eine Zeile im Versionsverlauf einer Entität (Flow / Prozess / Job / Bot).</summary>
public record EntityVersionDto(
    int      Version,
    string   CreatedBy,
    DateTime CreatedAt);

/// <summary>Version mit vollständigem Content-JSON (für Rollback).</summary>
public record EntityVersionContentDto(
    int      Version,
    string   ContentJson,
    string   CreatedBy,
    DateTime CreatedAt);
