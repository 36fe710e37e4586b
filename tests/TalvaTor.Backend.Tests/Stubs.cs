using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TalvaTor.Backend.Tests;

/// <summary>
/// One of the scripts in stubs/ (LLM providers, cloud account service, SMTP sink), or another
/// program on PATH (s3rver), started on a free 127.0.0.1 port; Url/Port are what it printed when
/// ready. Stopped on dispose.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    public StubServer(string script, params string[] args) : this(Python(script), args) { }

    public StubServer(ProcessStartInfo psi, params string[] args)
    {
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        foreach (var a in args) psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        string line; // s3rver prints a blank line before its address
        do line = _process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).Result
                  ?? throw new InvalidOperationException($"{psi.FileName} {string.Join(' ', psi.ArgumentList)} did not start");
        while (line == "");
        Port = int.Parse(line[(line.LastIndexOf(':') + 1)..]);
    }

    private static ProcessStartInfo Python(string script)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", script))) dir = Path.GetDirectoryName(dir)!;
        // Debian's python3 holds python3-aiosmtpd; a python3 earlier in PATH may not.
        var python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
        return new ProcessStartInfo(python) { ArgumentList = { Path.Combine(dir, "stubs", script) } };
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit(5000);
        _process.Dispose();
    }
}

/// <summary>The SMTP sink of stubs/ with the folder it writes each received mail to.</summary>
public sealed class MailSink : IDisposable
{
    private readonly StubServer _server;
    public string Dir { get; } = Directory.CreateTempSubdirectory("talvator-mail-").FullName;
    public int Port => _server.Port;

    public MailSink() => _server = new StubServer("smtp_sink.py", "--dir", Dir);

    /// <summary>
    /// Waits (bounded) for a mail whose recipients, subject and text together contain all the
    /// given parts; returns those three.
    /// </summary>
    public async Task<string> WaitForAsync(params string[] parts)
    {
        for (var i = 0; i < 100; i++)
        {
            foreach (var f in Directory.GetFiles(Dir, "*.eml"))
            {
                var msg = await MimeKit.MimeMessage.LoadAsync(f);
                var text = $"{msg.To}\n{msg.Subject}\n{msg.TextBody}";
                if (parts.All(text.Contains)) return text;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"no mail with {string.Join(", ", parts)} in {Dir}");
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(Dir, recursive: true);
    }
}

/// <summary>
/// s3rver (npm, installed by .ci/run) with a folder of its own and one bucket; its default keys
/// are S3RVER / S3RVER.
/// </summary>
public sealed class S3Server : IDisposable
{
    private readonly StubServer _server;
    public const string Bucket = "talvator";
    public string Dir { get; } = Directory.CreateTempSubdirectory("talvator-s3-").FullName;
    public string Url => _server.Url;

    public S3Server() => _server = new StubServer(new ProcessStartInfo("s3rver"),
        "--silent", "--directory", Dir, "--address", "127.0.0.1", "--port", "0", "--configure-bucket", Bucket);

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(Dir, recursive: true);
    }
}

/// <summary>The backend with extra settings (stand-in addresses), otherwise as BackendFactory.</summary>
public class StubbedBackend(Dictionary<string, string> settings) : BackendFactory
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        foreach (var (key, value) in settings) builder.UseSetting(key, value);
    }

    /// <summary>
    /// Runs a second instance of a background worker, whose loop makes its first pass at once
    /// rather than after its poll interval, until the polled value is done (bounded).
    /// </summary>
    public async Task<JsonElement> RunWorkerUntilAsync<TWorker>(Func<Task<JsonElement>> get, Func<JsonElement, bool> done)
        where TWorker : BackgroundService
    {
        using var worker = ActivatorUtilities.CreateInstance<TWorker>(Services);
        await worker.StartAsync(CancellationToken.None);
        try { return await EventuallyAsync(get, done); }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    /// <summary>Polls until the condition holds (bounded).</summary>
    private static async Task<JsonElement> EventuallyAsync(Func<Task<JsonElement>> get, Func<JsonElement, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var value = await get();
            if (done(value) || i == 100) return value;
            await Task.Delay(100);
        }
    }
}
