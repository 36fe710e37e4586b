/*
 * Keeps two SQL tables for per-owner execution usage: an outbox of usage events awaiting
 * forwarding, and a cache of each owner's last synced limit, count and block flag.
 * EnqueueExecutionReportAsync appends one outbox row per call. ClaimPendingReportsAsync reads
 * every row, sums the counts per owner, deletes exactly the rows it read and returns the totals.
 * GetCachedAsync and SetCachedAsync read and upsert the cache row keyed by owner. Every method
 * lowercases the owner email, so differently cased addresses share one row and one total.
 */
using System.Data.Common;
using TalvaTor.Backend.Infrastructure.Database;

namespace TalvaTor.Backend.Services.Auth;

public record OwnerUsageCache(int ExecutionLimit, int ExecutionCount, bool BlockRun);
public record PendingUsageReport(string OwnerEmail, int Count);

public class OwnerUsageRepository : IOwnerUsageRepository
{
    private readonly IDbConnectionFactory _db;

    public OwnerUsageRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Adds an execution-usage report to the local outbox.
    /// The background sync service will pick it up and forward it to Cloud.
    /// </summary>
    public async Task EnqueueExecutionReportAsync(string ownerEmail, int count = 1)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO usage_report_outbox (id, owner_email, occurred_at, count)
            VALUES (@id, @owner, @now, @count)
            """;
        // A fresh GUID in 'N' form, 32 hex digits without hyphens, gives each report its own row,
        // so repeated reports for one owner never collide.
        cmd.AddParam("@id",    Guid.NewGuid().ToString("N"));
        cmd.AddParam("@owner", ownerEmail.ToLowerInvariant());
        // The round-trip 'O' format stores the timestamp as sortable ISO 8601 text.
        cmd.AddParam("@now",   DateTime.UtcNow.ToString("O"));
        cmd.AddParam("@count", count);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns all pending outbox entries, aggregated per owner, then deletes them.
    /// </summary>
    public async Task<List<PendingUsageReport>> ClaimPendingReportsAsync()
    {
        await using var conn = await _db.OpenAsync();

        // Fetch pending entries
        var ids     = new List<string>();
        var counts  = new Dictionary<string, int>();

        await using var selectCmd = conn.CreateCommand();
        // This read has no filter and runs outside the delete transaction; rows inserted after it
        // are not in ids and, since deletes go by id, they survive for the next claim.
        selectCmd.CommandText = "SELECT id, owner_email, count FROM usage_report_outbox";
        await using var r = await selectCmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            ids.Add(r.GetString(0));
            var owner = r.GetString(1);
            // Sums per owner: rows (a,1), (a,1), (b,3) yield totals a=2 and b=3.
            counts[owner] = counts.GetValueOrDefault(owner) + r.GetInt32(2);
        }
        // Closes the reader before the delete commands run on the same connection.
        await r.DisposeAsync();

        // An empty outbox returns an empty list without opening a transaction.
        if (ids.Count == 0) return [];

        // Delete claimed entries
        await using var tx = await conn.BeginTransactionAsync();
        foreach (var id in ids)
        {
            // All deletes run in one transaction; if one fails partway, none are kept and the rows
            // stay in the outbox for the next claim.
            await using var deleteCmd = conn.CreateCommand();
            deleteCmd.Transaction = tx;
            deleteCmd.CommandText = "DELETE FROM usage_report_outbox WHERE id = @id";
            deleteCmd.AddParam("@id", id);
            await deleteCmd.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();

        // The order of the reports follows dictionary enumeration, and callers should not rely on
        // it.
        return counts.Select(kv => new PendingUsageReport(kv.Key, kv.Value)).ToList();
    }

    public async Task<OwnerUsageCache?> GetCachedAsync(string ownerEmail)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT execution_limit, execution_count, block_run FROM owner_usage_cache WHERE owner_email = @owner";
        cmd.AddParam("@owner", ownerEmail.ToLowerInvariant());
        await using var r = await cmd.ExecuteReaderAsync();
        // A missing cache row yields null rather than a default record.
        if (!await r.ReadAsync()) return null;
        // block_run is written as 0 or 1, and any nonzero value reads as true.
        return new OwnerUsageCache(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2) != 0);
    }

    public async Task SetCachedAsync(string ownerEmail, int executionLimit, int executionCount, bool blockRun)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Upsert on owner_email: the first call inserts, and later calls overwrite the limit,
        // count, block flag and synced_at.
        cmd.CommandText = """
            INSERT INTO owner_usage_cache (owner_email, execution_limit, execution_count, block_run, synced_at)
            VALUES (@owner, @limit, @count, @block, @now)
            ON CONFLICT(owner_email) DO UPDATE SET
                execution_limit = excluded.execution_limit,
                execution_count = excluded.execution_count,
                block_run       = excluded.block_run,
                synced_at       = excluded.synced_at
            """;
        cmd.AddParam("@owner", ownerEmail.ToLowerInvariant());
        cmd.AddParam("@limit", executionLimit);
        cmd.AddParam("@count", executionCount);
        cmd.AddParam("@block", blockRun ? 1 : 0);
        cmd.AddParam("@now",   DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }
}
