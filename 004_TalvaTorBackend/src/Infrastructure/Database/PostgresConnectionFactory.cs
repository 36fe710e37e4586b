/*
 * Opens Npgsql connections from ConnectionStrings:Postgres and returns them already open. A
 * missing entry surfaces as InvalidOperationException when a connection is opened, not when the
 * factory is built.
 */
namespace TalvaTor.Backend.Infrastructure.Database;

public class PostgresConnectionFactory : IDbConnectionFactory {
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    public PostgresConnectionFactory(Microsoft.Extensions.Configuration.IConfiguration config) {
        _config = config;
    }

    /// <summary>
    /// Re-read from configuration on every access rather than cached at construction.
    /// </summary>
    public string ConnectionString =>
        _config.GetConnectionString(DatabaseSettings.PostgresProvider)
            ?? throw new System.InvalidOperationException("ConnectionStrings:Postgres is not configured.");

    /// <summary>
    /// Implements the interface default, so callers holding IDbConnectionFactory see true.
    /// </summary>
    public bool IsPostgres => true;

    public System.Data.Common.DbConnection Open() {
        var conn = new Npgsql.NpgsqlConnection(ConnectionString);
        conn.Open();
        return conn;
    }

    public async System.Threading.Tasks.Task<System.Data.Common.DbConnection> OpenAsync(System.Threading.CancellationToken ct = default) {
        var conn = new Npgsql.NpgsqlConnection(ConnectionString);
        await conn.OpenAsync(ct);
        return conn;
    }
}
