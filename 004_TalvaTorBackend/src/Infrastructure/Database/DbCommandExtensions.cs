/*
 * Extension that attaches a named parameter to a command for any ADO.NET provider.
 */
namespace TalvaTor.Backend.Infrastructure.Database;

public static class DbCommandExtensions {
    public static void AddParam(this System.Data.Common.DbCommand cmd, string name, object? value) {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        // ADO.NET represents SQL NULL as DBNull.Value, not null.
        p.Value = value ?? System.DBNull.Value;
        cmd.Parameters.Add(p);
    }
}
