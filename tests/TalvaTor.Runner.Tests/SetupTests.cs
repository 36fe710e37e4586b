using System.Diagnostics;
using TalvaTor.Shared.Auth;
using TalvaTor.Shared.Crypto;

namespace TalvaTor.Runner.Tests;

[Collection("runner")]
public class SetupTests : IClassFixture<RunnerHarness>
{
    private readonly RunnerHarness _h;
    public SetupTests(RunnerHarness harness) => _h = harness;

    private static Process StartRunner(string configHome, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TalvaTor.Runner.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_CONFIG_HOME"] = configHome;
        return Process.Start(psi)!;
    }

    [Fact]
    public async Task Setup_wizard_and_flags_save_the_config_and_the_runner_comes_online()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        using (var setup = StartRunner(home, "--setup"))
        {
            await setup.StandardInput.WriteLineAsync(_h.Backend.Url);
            await setup.StandardInput.WriteLineAsync(_h.Config.ApiKey);
            var output = await setup.StandardOutput.ReadToEndAsync();
            await setup.WaitForExitAsync();
            Assert.Contains("registered as \"test-runner\"", output);
        }
        var saved = await File.ReadAllTextAsync(Path.Combine(home, "TalvaTor", "remote-runner.json"));
        Assert.Contains(_h.Config.ApiKey, saved);

        var flagsHome = Directory.CreateTempSubdirectory().FullName;
        using var runner = StartRunner(flagsHome, "--server", _h.Backend.Url, "--api-key", _h.Config.ApiKey);
        try
        {
            var online = false;
            for (var i = 0; i < 50 && !online; i++)
            {
                await Task.Delay(200);
                var r = RunnerHarness.Json(await _h.Api.GetAsync($"/api/runners/{_h.RunnerId}"));
                online = r.GetProperty("status").GetString() == "Online" && r.GetProperty("osFamily").GetString() == "Linux";
            }
            Assert.True(online);
            Assert.Contains(_h.Backend.Url, await File.ReadAllTextAsync(Path.Combine(flagsHome, "TalvaTor", "remote-runner.json")));
        }
        finally { runner.Kill(entireProcessTree: true); }
    }

    [Fact]
    public void Payload_encrypted_for_one_runner_key_opens_only_with_that_key()
    {
        var hash = RunnerApiKeyHelper.ComputeHash(RunnerApiKeyHelper.GenerateApiKey());
        var envelope = RunnerPayloadCrypto.Encrypt("{\"botId\":\"b1\"}", hash);
        Assert.DoesNotContain("b1", envelope);
        Assert.Equal("{\"botId\":\"b1\"}", RunnerPayloadCrypto.TryDecrypt(envelope, hash));
        var otherHash = RunnerApiKeyHelper.ComputeHash(RunnerApiKeyHelper.GenerateApiKey());
        Assert.NotEqual("{\"botId\":\"b1\"}", RunnerPayloadCrypto.TryDecrypt(envelope, otherHash));
    }
}
