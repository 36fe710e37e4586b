/*
 * Answers health checks for the service and its database. Get replies without opening a connection
 * and only reports the configured provider label. CheckDatabase makes a real connection attempt
 * through DatabaseMigrator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using TalvaTor.Backend.Infrastructure.Database;

namespace TalvaTor.Backend.Controllers;

[ApiController]
[Route("api/health")]
public class HealthController : ControllerBase
{
    private IDbConnectionFactory _db;
    private IConfiguration _config;

    public HealthController(IDbConnectionFactory db, IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    [HttpGet]
    public IActionResult Get() => Ok(new { status = "ok", service = "TalvaTor.Backend", database = DatabaseSettings.GetProviderLabel(_config) });

    [HttpGet("db")]
    public async Task<IActionResult> CheckDatabase(CancellationToken ct)
    {
        var label = DatabaseSettings.GetProviderLabel(_config);
        var ok = await DatabaseMigrator.TestConnectionAsync(_db, ct);
        // A failed connection gives 503 instead of an error page, with the provider label repeated
        // in the message.
        return ok
            ? Ok(new { status = "ok", database = label })
            : StatusCode(503, new { status = "error", message = $"Failed to connect to the database ({label})" });
    }
}
