/*
 * Persists one preferences row per workspace in workspace_preferences. The SMTP password and the
 * S3 secret key pass through VaultEncryptor on write and on read. GetOrCreateAsync reads the row
 * and, when none exists, writes a new WorkspacePreferences through SaveAsync and returns it, so
 * callers always receive an object. SaveAsync is an upsert keyed on workspace_id that overwrites
 * every column. Map turns NULL text columns into empty strings.
 */
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Preferences;

public class PreferencesRepository : IPreferencesRepository
{
    private readonly IDbConnectionFactory _db;
    private readonly VaultEncryptor _vault;

    public PreferencesRepository(IDbConnectionFactory db, VaultEncryptor vault)
    {
        _db = db;
        _vault = vault;
    }

    public async Task<WorkspacePreferences> GetOrCreateAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM workspace_preferences WHERE workspace_id = @wid";
        cmd.AddParam("@wid", workspaceId);
        await using var r = await cmd.ExecuteReaderAsync();
        // Secrets are decrypted here, so callers such as the notification sender receive a usable
        // SMTP password.
        if (await r.ReadAsync()) return Map(r, decrypt: true);

        // The read is finished before SaveAsync runs its insert on its own connection.
        await r.CloseAsync();
        // Only WorkspaceId is set explicitly. Every other value is whatever the model's property
        // initializers give.
        var defaults = new WorkspacePreferences { WorkspaceId = workspaceId };
        return await SaveAsync(defaults);
    }

    /// <summary>
    /// Every column is replaced on conflict, so a partially filled object blanks the fields it
    /// leaves empty. Encryption goes only to the parameters, and the returned object is the
    /// caller's own, still holding plaintext secrets.
    /// </summary>
    public async Task<WorkspacePreferences> SaveAsync(WorkspacePreferences prefs)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO workspace_preferences (
    workspace_id, bot_output_folder, default_ai_provider, language, find_retries,
    default_webhook_url, email_smtp_host, email_smtp_port, email_smtp_user,
    email_smtp_password, email_use_tls, default_artifact_backend,
    filesystem_root, s3_endpoint, s3_bucket, s3_access_key, s3_secret_key)
VALUES (
    @wid, @out, @ai, @lang, @retries,
    @webhook, @smtp_host, @smtp_port, @smtp_user,
    @smtp_pass, @tls, @artifact,
    @fs_root, @s3_ep, @s3_bucket, @s3_key, @s3_secret)
ON CONFLICT(workspace_id) DO UPDATE SET
    bot_output_folder = excluded.bot_output_folder,
    default_ai_provider = excluded.default_ai_provider,
    language = excluded.language,
    find_retries = excluded.find_retries,
    default_webhook_url = excluded.default_webhook_url,
    email_smtp_host = excluded.email_smtp_host,
    email_smtp_port = excluded.email_smtp_port,
    email_smtp_user = excluded.email_smtp_user,
    email_smtp_password = excluded.email_smtp_password,
    email_use_tls = excluded.email_use_tls,
    default_artifact_backend = excluded.default_artifact_backend,
    filesystem_root = excluded.filesystem_root,
    s3_endpoint = excluded.s3_endpoint,
    s3_bucket = excluded.s3_bucket,
    s3_access_key = excluded.s3_access_key,
    s3_secret_key = excluded.s3_secret_key";

        cmd.AddParam("@wid", prefs.WorkspaceId);
        cmd.AddParam("@out", prefs.BotOutputFolder);
        cmd.AddParam("@ai", prefs.DefaultAiProvider);
        cmd.AddParam("@lang", prefs.Language);
        cmd.AddParam("@retries", prefs.FindRetries);
        cmd.AddParam("@webhook", prefs.DefaultWebhookUrl);
        cmd.AddParam("@smtp_host", prefs.EmailSmtpHost);
        cmd.AddParam("@smtp_port", prefs.EmailSmtpPort);
        cmd.AddParam("@smtp_user", prefs.EmailSmtpUser);
        // Enc leaves null or empty values untouched, so a blank password is stored blank rather
        // than encrypted.
        cmd.AddParam("@smtp_pass", Enc(prefs.EmailSmtpPassword));
        // TLS is stored as 1 or 0, and Map treats only 1 as true.
        cmd.AddParam("@tls", prefs.EmailUseTls ? 1 : 0);
        cmd.AddParam("@artifact", prefs.DefaultArtifactBackend);
        cmd.AddParam("@fs_root", prefs.FilesystemRoot);
        cmd.AddParam("@s3_ep", prefs.S3Endpoint);
        cmd.AddParam("@s3_bucket", prefs.S3Bucket);
        cmd.AddParam("@s3_key", prefs.S3AccessKey);
        cmd.AddParam("@s3_secret", Enc(prefs.S3SecretKey));

        await cmd.ExecuteNonQueryAsync();
        return prefs;
    }

    /// <summary>
    /// Expects find_retries, email_smtp_port and email_use_tls to hold integers, because they are
    /// read without the NULL-to-empty handling that S gives text columns.
    /// </summary>
    private WorkspacePreferences Map(System.Data.Common.DbDataReader r, bool decrypt)
    {
        string S(string col)
        {
            var ord = r.GetOrdinal(col);
            return r.IsDBNull(ord) ? "" : r.GetString(ord);
        }
        string Secret(string col)
        {
            var v = S(col);
            // Only non-empty values are passed to TryDecrypt. An empty stored secret stays empty.
            return decrypt && !string.IsNullOrEmpty(v) ? _vault.TryDecrypt(v) : v;
        }
        return new WorkspacePreferences
        {
            WorkspaceId = S("workspace_id"),
            BotOutputFolder = S("bot_output_folder"),
            DefaultAiProvider = S("default_ai_provider"),
            Language = S("language"),
            FindRetries = r.GetInt32(r.GetOrdinal("find_retries")),
            DefaultWebhookUrl = S("default_webhook_url"),
            EmailSmtpHost = S("email_smtp_host"),
            EmailSmtpPort = r.GetInt32(r.GetOrdinal("email_smtp_port")),
            EmailSmtpUser = S("email_smtp_user"),
            EmailSmtpPassword = Secret("email_smtp_password"),
            EmailUseTls = r.GetInt32(r.GetOrdinal("email_use_tls")) == 1,
            DefaultArtifactBackend = S("default_artifact_backend"),
            FilesystemRoot = S("filesystem_root"),
            S3Endpoint = S("s3_endpoint"),
            S3Bucket = S("s3_bucket"),
            S3AccessKey = S("s3_access_key"),
            S3SecretKey = Secret("s3_secret_key"),
        };
    }

    /// <summary>
    /// Null and empty strings pass through unchanged, and anything else is encrypted by the vault.
    /// </summary>
    private string? Enc(string? v) => string.IsNullOrEmpty(v) ? v : _vault.Encrypt(v);
}
