/*
 * Stores and reads user accounts in a users table keyed by email. Every method lowercases the
 * email before querying or writing, so lookups ignore case for rows written through this class.
 * CreateAsync leaves an existing account untouched, while CreateOrUpdateWithHashAsync overwrites
 * its name and hash. VerifyPasswordAsync checks a password against the stored hash using
 * PasswordHasher.
 */
using System.Data.Common;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Auth;

public class UserRepository : IUserRepository
{
    private readonly IDbConnectionFactory _db;

    public UserRepository(IDbConnectionFactory db) => _db = db;

    public async Task<User?> GetByEmailAsync(string email)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT email, display_name, created_at FROM users WHERE email = @email";
        cmd.AddParam("@email", email.ToLowerInvariant());

        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new User
        {
            Email       = r.GetString(0),
            DisplayName = r.GetString(1),
            CreatedAt   = DateTime.Parse(r.GetString(2)),
        };
    }

    public async Task<User> CreateAsync(string email, string displayName, string passwordHash)
    {
        var user = new User
        {
            Email       = email.ToLowerInvariant(),
            DisplayName = displayName,
            CreatedAt   = DateTime.UtcNow,
        };

        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        // If the email already exists, the insert does nothing, yet the method still returns the
        // User built from its arguments rather than the stored row.
        cmd.CommandText = """
            INSERT INTO users (email, display_name, password_hash, created_at)
            VALUES (@email, @name, @hash, @cat)
            ON CONFLICT(email) DO NOTHING
            """;
        cmd.AddParam("@email", user.Email);
        cmd.AddParam("@name",  displayName);
        cmd.AddParam("@hash",  passwordHash);
        cmd.AddParam("@cat",   user.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();

        return user;
    }

    public async Task<User> CreateOrUpdateWithHashAsync(string email, string displayName, string passwordHash)
    {
        var normalized = email.ToLowerInvariant();
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO users (email, display_name, password_hash, created_at)
            VALUES (@email, @name, @hash, @cat)
            ON CONFLICT(email) DO UPDATE SET
                display_name  = excluded.display_name,
                password_hash = excluded.password_hash
            """;
        cmd.AddParam("@email", normalized);
        cmd.AddParam("@name",  displayName);
        cmd.AddParam("@hash",  passwordHash);
        cmd.AddParam("@cat",   DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
        return new User { Email = normalized, DisplayName = displayName, CreatedAt = DateTime.UtcNow };
    }

    public async Task<bool> VerifyPasswordAsync(string email, string password)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT password_hash FROM users WHERE email = @email";
        cmd.AddParam("@email", email.ToLowerInvariant());

        // An unknown email, a NULL column or an empty hash all return false without calling the
        // hasher.
        if (await cmd.ExecuteScalarAsync() is not string hash || string.IsNullOrEmpty(hash)) return false;
        return PasswordHasher.Verify(password, hash);
    }
}
