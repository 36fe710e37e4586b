/*
 * Reads the Database:Provider setting and turns it into a provider choice, a label and a
 * connection string. A missing provider falls back to SQLite. Only a case-insensitive match of
 * "Postgres" selects PostgreSQL, so any other value, such as "postgresql", is treated as SQLite.
 * SqliteConnectionFactory calls ResolveConnectionString, while PostgresConnectionFactory reads the
 * Postgres connection string directly.
 */
namespace TalvaTor.Backend.Infrastructure.Database;

public static class DatabaseSettings {
    public const string SqliteProvider = "Sqlite";
    public const string PostgresProvider = "Postgres";

    public static string GetProvider(Microsoft.Extensions.Configuration.IConfiguration config) =>
        config["Database:Provider"] ?? SqliteProvider;

    public static bool IsPostgres(Microsoft.Extensions.Configuration.IConfiguration config) =>
        GetProvider(config).Equals(PostgresProvider, System.StringComparison.OrdinalIgnoreCase);

    public static string GetProviderLabel(Microsoft.Extensions.Configuration.IConfiguration config) =>
        IsPostgres(config) ? "postgres" : "sqlite";

    public static string ResolveConnectionString(Microsoft.Extensions.Configuration.IConfiguration config, string contentRootPath) {
        if (IsPostgres(config)) {
            // PostgreSQL has no default connection string, so a missing entry fails here instead
            // of falling back the way SQLite does.
            return config.GetConnectionString(PostgresProvider)
                ?? throw new System.InvalidOperationException("ConnectionStrings:Postgres is not configured.");
        }

        // A relative SQLite path is anchored to the content root, so the file location does not
        // depend on the working directory. For example, "talvator.db" with root /app becomes
        // /app/talvator.db.
        var cs = config.GetConnectionString(SqliteProvider) ?? "Data Source=talvator.db";
        // Parsing through the builder lets DataSource be read and replaced while the other
        // keywords in the string are kept.
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(cs);
        if (!System.IO.Path.IsPathRooted(builder.DataSource)) {
            builder.DataSource = System.IO.Path.Combine(contentRootPath, builder.DataSource);
        }
        return builder.ConnectionString;
    }
}
