using System.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Npgsql;

namespace TalvaTor.Backend.Tests;

/// <summary>
/// The real backend Program on PostgreSQL, in a database of its own created here and dropped on
/// dispose. The server is TALVATOR_TEST_POSTGRES (a connection string) or else the local cluster
/// that scripts/start-postgres.sh starts.
/// </summary>
public class PostgresBackendFactory : BackendFactory
{
    private static readonly Lazy<string> PgServer = new(FindServer);
    private readonly string _database = $"talvator_test_{Guid.NewGuid():N}";

    public PostgresBackendFactory() => Execute($"CREATE DATABASE \"{_database}\"");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("Database:Provider", "Postgres");
        builder.UseSetting("ConnectionStrings:Postgres",
            new NpgsqlConnectionStringBuilder(PgServer.Value) { Database = _database }.ConnectionString);
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        Execute($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)");
    }

    private static void Execute(string sql)
    {
        using var conn = new NpgsqlConnection(PgServer.Value);
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        cmd.ExecuteNonQuery();
    }

    private static string FindServer()
    {
        var fromEnv = Environment.GetEnvironmentVariable("TALVATOR_TEST_POSTGRES");
        if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv;

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "scripts", "start-postgres.sh"))) dir = dir.Parent;
        var script = dir == null ? "scripts/start-postgres.sh" : Path.Combine(dir.FullName, "scripts", "start-postgres.sh");
        using var p = Process.Start(new ProcessStartInfo("bash", script)
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var error = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException("PostgreSQL tests need TALVATOR_TEST_POSTGRES (a connection string of a " +
                $"role that may create databases) or Debian's postgresql and root to run {script}: {error.Result}");
        return output.Trim().Split('\n')[^1];
    }
}
