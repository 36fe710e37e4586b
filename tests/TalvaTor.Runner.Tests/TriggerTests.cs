using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TalvaTor.Runner.Triggers;
using TalvaTor.Tests.Common;

namespace TalvaTor.Runner.Tests;

[Collection("runner")]
public class TriggerTests : IClassFixture<RunnerHarness>
{
    private readonly RunnerHarness _h;
    public TriggerTests(RunnerHarness harness) => _h = harness;

    private async Task<string> TriggerAsync(string type, object fields)
    {
        var bot = await _h.CreateBotAsync($"{type.ToLowerInvariant()}-bot", "print('fired')\n");
        var body = System.Text.Json.JsonSerializer.SerializeToNode(fields)!.AsObject();
        body["triggerType"] = type;
        body["isEnabled"] = true;
        body["items"] = System.Text.Json.JsonSerializer.SerializeToNode(new[] { new
        {
            itemType = "Bot", botId = bot, botName = type, botFilePath = "", queueId = "", queueName = "",
            runnerId = _h.RunnerId, runnerName = "test-runner", order = 0,
        } });
        RunnerHarness.Json(await _h.Api.PostAsJsonAsync("/api/triggers", body));
        return bot;
    }

    private static Process Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file);
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    [Fact]
    public async Task Runner_local_triggers_fire_their_bots()
    {
        // A display of our own for the input hook, driven by xdotool.
        var display = $":{BackendProcess.FreePort() % 500 + 100}";
        using var xvfb = Start("Xvfb", display, "-screen", "0", "800x600x24");
        Environment.SetEnvironmentVariable("DISPLAY", display);
        await Task.Delay(1000);

        var folder = Directory.CreateTempSubdirectory().FullName;
        var procDir = Directory.CreateTempSubdirectory().FullName;
        var procName = "talvaproc" + Random.Shared.Next(1000, 9999);
        File.Copy("/bin/sleep", Path.Combine(procDir, procName));
        File.SetUnixFileMode(Path.Combine(procDir, procName), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        File.Copy(Path.Combine(procDir, procName), Path.Combine(procDir, procName + "s"));

        var bots = new Dictionary<string, string>
        {
            ["FileWatch"] = await TriggerAsync("FileWatch", new { watchFolder = folder, fileFilter = "*.csv" }),
            ["Process"]   = await TriggerAsync("Process", new { processName = procName, processEvent = "Started" }),
            ["Stopped"]   = await TriggerAsync("Process", new { processName = procName + "s", processEvent = "Stopped", windowTitle = "*" }),
            ["Idle"]      = await TriggerAsync("Idle", new { idleMinutes = 0 }),
            ["Hotkey"]    = await TriggerAsync("Hotkey", new { hotkeyKey1 = "VcLeftControl", hotkeyKey2 = "VcLeftAlt", hotkeyKey3 = "VcH" }),
        };

        var manager = new TriggerWatcherManager(_h.Config, NullLogger.Instance);
        manager.Start();
        await Task.Delay(7000);   // first sync, then the 5 s reconcile of the watchers

        await File.WriteAllTextAsync(Path.Combine(folder, "ignored.txt"), "x");
        await File.WriteAllTextAsync(Path.Combine(folder, "new1.csv"), "a,b");
        using var proc = Start(Path.Combine(procDir, procName), "30");
        using var shortProc = Start(Path.Combine(procDir, procName + "s"), "8");
        foreach (var step in new[] { "keydown ctrl", "keydown alt", "keydown h" })
            Start("xdotool", step.Split(' ')).WaitForExit();
        await Task.Delay(400);
        Start("xdotool", "keyup", "h", "keyup", "alt", "keyup", "ctrl").WaitForExit();

        var fired = new HashSet<string>();
        for (var i = 0; i < 45 && fired.Count < bots.Count; i++)
        {
            await Task.Delay(1000);
            var jobs = RunnerHarness.Json(await _h.Api.GetAsync($"/api/runners/{_h.RunnerId}/jobs"));
            foreach (var (type, bot) in bots)
                if (jobs.EnumerateArray().Any(j => j.GetProperty("targetId").GetString() == bot && j.GetProperty("targetType").GetString() == "Bot"))
                    fired.Add(type);
        }
        proc.Kill();
        await manager.DisposeAsync();   // closes the hook's display before the X server goes
        await Task.Delay(200);
        xvfb.Kill();
        Assert.Equal(bots.Keys.Order(), fired.Order());
    }
}
