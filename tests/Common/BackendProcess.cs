using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace TalvaTor.Tests.Common;

/// <summary>
/// The real backend process (Development, dev seed) on a free port of 127.0.0.1 with a SQLite
/// file and data folder of its own, for clients that talk HTTP themselves (Studio, runner).
/// </summary>
public sealed class BackendProcess : IDisposable
{
    private readonly Process _process;
    public string Url { get; }
    public string DataDir { get; } = Directory.CreateTempSubdirectory("talvator-backend-").FullName;

    public BackendProcess()
    {
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}";
        var projectDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../004_TalvaTorBackend"));
        var dll = Path.Combine(projectDir, "bin", "Debug", "net10.0", "TalvaTor.Backend.dll");
        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = DataDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { dll, "--contentRoot", projectDir, $"--Server:Port={port}",
                                    $"--ConnectionStrings:Sqlite=Data Source={Path.Combine(DataDir, "talvator.db")}" })
            psi.ArgumentList.Add(arg);
        psi.Environment["ASPNETCORE_ENVIRONMENT"] = "Development";
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { if (http.GetAsync(Url + "/api/health").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            Thread.Sleep(200);
        }
        throw new InvalidOperationException("Backend did not start at " + Url);
    }

    /// <summary>An HttpClient on the backend with the dev user's workspace token.</summary>
    public async Task<HttpClient> SignInAsync()
    {
        var client = new HttpClient { BaseAddress = new Uri(Url) };
        var login = await client.PostAsJsonAsync("/api/auth/login", new { email = "dev@devseed.example", password = "dev123" });
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var select = await client.PostAsJsonAsync("/api/auth/select-workspace", new { workspaceId = "ws-dev" });
        token = (await select.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
