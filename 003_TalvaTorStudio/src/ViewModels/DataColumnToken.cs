namespace TalvaTor.Studio.ViewModels;

/// <summary>
/// Identifies a single captured table column and produces its runtime token.
/// Value-based so equality works for list selection matching.
/// </summary>
public record DataColumnToken(string TableName, string ColumnName)
{
    /// <summary>Statement token the runtime resolves to the column's value:
    /// <c>{DATA.&lt;Table&gt;.&lt;Column&gt;}</c>.</summary>
    public string Token => $"{{DATA.{TableName}.{ColumnName}}}";

    /// <summary>List display text: "Table.Column".</summary>
    public string Display => $"{TableName}.{ColumnName}";
}
