namespace TalvaTor.Backend.Infrastructure.Database;

public class SqliteConnectionFactory : IDbConnectionFactory {
    public SqliteConnectionFactory(Microsoft.Extensions.Configuration.IConfiguration config, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) {
        // Computed once in the constructor; configuration changes made after construction are not
        // picked up.
        ConnectionString = DatabaseSettings.ResolveConnectionString(config, env.ContentRootPath);
    }

    public string ConnectionString { get; }

    public System.Data.Common.DbConnection Open() {
        var conn = new Microsoft.Data.Sqlite.SqliteConnection(ConnectionString);
        conn.Open();
        ConfigureConnection(conn);
        return conn;
    }

    public async System.Threading.Tasks.Task<System.Data.Common.DbConnection> OpenAsync(System.Threading.CancellationToken ct = default) {
        var conn = new Microsoft.Data.Sqlite.SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        await ConfigureConnectionAsync(conn, ct);
        return conn;
    }

    private static void ConfigureConnection(Microsoft.Data.Sqlite.SqliteConnection conn) {
        using var cmd = conn.CreateCommand();
        // SQLite leaves foreign_keys off per connection, so it must run on every open; WAL mode is
        // stored in the database file and lets readers proceed alongside a writer.
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        cmd.ExecuteNonQuery();
    }

    private static async System.Threading.Tasks.Task ConfigureConnectionAsync(Microsoft.Data.Sqlite.SqliteConnection conn, System.Threading.CancellationToken ct) {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
