using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace TalvaTor.Backend.Tests;

/// <summary>
/// The real backend Program in the Development environment (dev seed, local secrets), on a
/// SQLite file of its own.
/// </summary>
public class BackendFactory : WebApplicationFactory<Program>
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("talvator-test-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("ConnectionStrings:Sqlite", $"Data Source={Path.Combine(DataDir, "talvator.db")}");
    }
}
