using System.Net.Http.Json;
using TalvaTor.Runner.Triggers;

namespace TalvaTor.Runner.Tests;

[Collection("runner")]
public class JobTests : IClassFixture<RunnerHarness>
{
    private readonly RunnerHarness _h;
    public JobTests(RunnerHarness harness) => _h = harness;

    [Fact]
    public async Task Saved_script_runs_and_its_output_and_exit_code_reach_the_job()
    {
        var ok = await _h.CreateBotAsync("ok-bot", "print('hello from bot')\nprint('[NORDEREN:TALLY:{\"click\": 2, \"type\": 1}]')\n");
        var okJob = await _h.RunBotAsync(ok);
        await _h.NewPoller().TickAsync(CancellationToken.None);
        var done = await _h.JobAsync(ok, okJob);
        Assert.Equal("Completed", done.GetProperty("status").GetString());
        Assert.Contains("hello from bot", done.GetProperty("logTail").GetString());
        // The action tally becomes the job's time saved: two clicks (2 s) and one typing (4 s).
        var history = RunnerHarness.Json(await _h.Api.GetAsync("/api/history")).EnumerateArray().First(i => i.GetProperty("id").GetString() == okJob);
        Assert.Equal(8.0, history.GetProperty("timeSavedSeconds").GetDouble());

        var bad = await _h.CreateBotAsync("bad-bot", "import sys\nprint('about to fail')\nsys.exit(1)\n");
        var badJob = await _h.RunBotAsync(bad);
        await _h.NewPoller().TickAsync(CancellationToken.None);
        var failed = await _h.JobAsync(bad, badJob);
        Assert.Equal("Failed", failed.GetProperty("status").GetString());
        Assert.Equal(1, failed.GetProperty("exitCode").GetInt32());
        Assert.Contains("about to fail", failed.GetProperty("logTail").GetString());
    }

    [Fact]
    public async Task Imported_runner_local_script_runs_from_its_path()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "local_bot.py");
        await File.WriteAllTextAsync(path, "print('local script ran')\n");
        var bot = RunnerHarness.Json(await _h.Api.PostAsJsonAsync("/api/bots/import",
            new { name = "local-bot", botFilePath = path, runnerId = _h.RunnerId }));
        var id = bot.GetProperty("id").GetString()!;

        var poller = _h.NewPoller();
        await poller.TickAsync(CancellationToken.None);   // the hash check the import dispatches
        var job = await _h.RunBotAsync(id);
        await poller.TickAsync(CancellationToken.None);
        var done = await _h.JobAsync(id, job);
        Assert.Equal("Completed", done.GetProperty("status").GetString());
        Assert.Contains("local script ran", done.GetProperty("logTail").GetString());
    }

    [Fact]
    public async Task Running_job_is_cancelled_from_the_backend()
    {
        var bot = await _h.CreateBotAsync("long-bot", "import time\nprint('started', flush=True)\ntime.sleep(60)\n");
        var job = await _h.RunBotAsync(bot);
        var tick = _h.NewPoller().TickAsync(CancellationToken.None);
        for (var i = 0; i < 50 && (await _h.JobAsync(bot, job)).GetProperty("status").GetString() != "Running"; i++)
            await Task.Delay(200);

        RunnerHarness.Json(await _h.Api.PostAsync($"/api/bots/jobs/{job}/cancel", null));
        await tick.WaitAsync(TimeSpan.FromSeconds(30));
        var done = await _h.JobAsync(bot, job);
        Assert.Equal("Cancelled", done.GetProperty("status").GetString());
        Assert.Contains("CANCELLED BY USER", done.GetProperty("logTail").GetString());
    }

    [Fact]
    public async Task Script_importing_an_unapproved_library_is_refused_with_its_name()
    {
        var bot = await _h.CreateBotAsync("lib-bot", "import numpy\nprint('should not run')\n");
        var job = await _h.RunBotAsync(bot);
        await _h.NewPoller().TickAsync(CancellationToken.None);
        var done = await _h.JobAsync(bot, job);
        Assert.Equal("Failed", done.GetProperty("status").GetString());
        Assert.Contains("'numpy' is not in the approved list", done.GetProperty("logTail").GetString());
        Assert.DoesNotContain("should not run", done.GetProperty("logTail").GetString());
        Assert.True(StationLock.IsAvailable);
    }

    [Fact]
    public async Task Pip_failure_with_long_error_output_fails_the_job_with_its_message()
    {
        var lib = "talvalib" + Random.Shared.Next(1000, 9999);
        RunnerHarness.Json(await _h.Api.PostAsJsonAsync("/api/libraries", new { importName = lib, pipPackage = lib }));
        var binDir = Directory.CreateTempSubdirectory().FullName;
        var pip = Path.Combine(binDir, "pip3");
        await File.WriteAllTextAsync(pip, "#!/bin/sh\nyes 'WARNING: retrying' | head -c 200000 >&2\necho 'ERROR: no matching distribution' >&2\nexit 1\n");
        File.SetUnixFileMode(pip, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", binDir + ":" + path);
        try
        {
            var bot = await _h.CreateBotAsync("pip-bot", $"import {lib}\n");
            var job = await _h.RunBotAsync(bot);
            await _h.NewPoller().TickAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(60));
            var done = await _h.JobAsync(bot, job);
            Assert.Equal("Failed", done.GetProperty("status").GetString());
            Assert.Contains("ERROR: no matching distribution", done.GetProperty("logTail").GetString());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
