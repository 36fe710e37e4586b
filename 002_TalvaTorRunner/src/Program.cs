/*
 * Entry point with two modes. With --setup it runs an interactive wizard that asks for a backend
 * URL and API key, pings the backend to learn the runner name, saves the config and exits.
 * Otherwise it loads the saved config, applies any --server/--api-key overrides and stops unless
 * the result passes IsConfigured. It then saves the merged config and builds a host that registers
 * the config, a LibraryApprovalClient, PythonDepsInstaller and the Worker hosted service.
 */
using TalvaTor.Runner;
using TalvaTor.Runner.Remote;

// ─── Setup wizard (first-time configuration) ────────────────────────────────

if (args.Contains("--setup"))
{
    // The wizard runs before any config is loaded, and the return means the host is never built in
    // setup mode.
    RunSetupWizard();
    return;
}

// ─── Config resolution ───────────────────────────────────────────────────────

var cfg = RemoteConfig.Load();

var serverArg = GetArg(args, "--server");
var keyArg    = GetArg(args, "--api-key");

// Flags override the stored values only when present, so a run that passes only --server keeps the
// saved key.
if (serverArg != null) cfg.ServerUrl = serverArg;
if (keyArg    != null) cfg.ApiKey    = keyArg;

// When the merged settings fail IsConfigured, the process exits here, before any host or service
// exists.
if (!cfg.IsConfigured)
{
    Console.ForegroundColor = ConsoleColor.Red;
    Console.WriteLine("Runner not configured. Run: dotnet run -- --setup");
    Console.ResetColor();
    return;
}

// Persists the merged settings, including command-line overrides, before the host starts.
cfg.Save();

// ─── Host ────────────────────────────────────────────────────────────────────

var builder = Host.CreateApplicationBuilder(args.Where(a => !a.StartsWith("--server") && !a.StartsWith("--api-key")).ToArray());
builder.Services.AddSingleton(cfg);
// The factory hands the client the same cfg instance registered above, so both see the overridden
// values.
builder.Services.AddSingleton(sp => new LibraryApprovalClient(cfg, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LibraryApprovalClient>>()));

// ─── Setup wizard ────────────────────────────────────────────────────────────

void RunSetupWizard()
{
    Console.WriteLine("=== TalvaTor Runner — Setup ===");
    Console.WriteLine();

    var existing = RemoteConfig.Load();

    // The current URL appears in brackets, and an empty answer keeps it; the API key below follows
    // the same rule but only shows "[keep current]".
    Console.Write($"Backend URL (e.g. http://localhost:8766){(existing.ServerUrl != null ? $" [{existing.ServerUrl}]" : "")}: ");
    var server = Console.ReadLine()?.Trim();
    if (string.IsNullOrWhiteSpace(server) && existing.ServerUrl != null) server = existing.ServerUrl;

    Console.Write($"API Key (klng_...){(existing.ApiKey != null ? " [keep current]" : "")}: ");
    var key = Console.ReadLine()?.Trim();
    if (string.IsNullOrWhiteSpace(key) && existing.ApiKey != null) key = existing.ApiKey;

    // Try to connect and get runner name
    Console.Write("Testing connection... ");
    string? runnerName = null;
    try
    {
        // Blocking waits are used because the wizard runs before any host or async context; the 5
        // s timeout keeps an unreachable backend from stalling setup.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Add("X-Api-Key", key);
        var resp = http.GetAsync($"{server}/api/ping").GetAwaiter().GetResult();
        if (resp.IsSuccessStatusCode)
        {
            var json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Case-insensitive matching lets camelCase JSON fields bind to the PascalCase
            // PingResponse record.
            var ping = System.Text.Json.JsonSerializer.Deserialize<PingResponse>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            runnerName = ping?.Name;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"OK — registered as \"{runnerName}\"");
            Console.ResetColor();
        }
        else
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine($"Warning: backend responded {(int)resp.StatusCode} — check the API key.");
            Console.ResetColor();
        }
    }
    catch (Exception ex)
    {
        // A connection failure only warns; setup still saves, with RunnerName left null.
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine($"Warning: could not connect ({ex.Message}).");
        Console.ResetColor();
    }

    // Saved whatever the ping outcome, so a wrong key is still written and only flagged by the
    // warning above.
    var cfg = new RemoteConfig { ServerUrl = server!, ApiKey = key!, RunnerName = runnerName };
    cfg.Save();

    Console.ForegroundColor = ConsoleColor.Green;
    Console.WriteLine("Configuration saved. Run the runner to start.");
    Console.ResetColor();
}

// ─── Services ────────────────────────────────────────────────────────────────

builder.Services.AddSingleton<TalvaTor.Runner.Services.PythonDepsInstaller>();
builder.Services.AddHostedService<Worker>();

var host = builder.Build();
host.Run();

static string? GetArg(string[] args, string flag)
{
    for (int i = 0; i < args.Length - 1; i++)
        if (args[i] == flag) return args[i + 1];
    return null;
}

record PingResponse(string RunnerId, string Name);
