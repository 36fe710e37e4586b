/*
 * Contract for getting a connection that is already open; the caller owns and disposes it.
 */
namespace TalvaTor.Backend.Infrastructure.Database;

public interface IDbConnectionFactory {
    string ConnectionString { get; }
    System.Data.Common.DbConnection Open();
    System.Threading.Tasks.Task<System.Data.Common.DbConnection> OpenAsync(System.Threading.CancellationToken ct = default);
    /// <summary>
    /// Default member, so only the Postgres implementation needs to supply it.
    /// </summary>
    bool IsPostgres => false;
}
