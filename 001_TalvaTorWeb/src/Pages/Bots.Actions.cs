/*
 * Runs the actions of the bots page, covering the bot list, run, stop, delete and import, the
 * script editor with version preview and restore, per-bot config with runner re-sync, bot-scoped
 * private assets and notification settings. Each dialog is driven by a field holding the bot it
 * acts on, and the open and close methods set or clear that field along with its form state. While
 * any bot shows a Running or Pending job, a single background loop started by CheckPolling
 * refreshes the list every two seconds and keeps live log tails in _liveLogs. The loop ends when
 * nothing is active or when DisposeAsync cancels it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;

namespace TalvaTor.Web.Pages;

public partial class Bots : ComponentBase, IAsyncDisposable
{
    // Converts the page-level int? field to the string the <input> element expects,
    // and parses the string back on change — avoids needing an int field just for the modal.
    private string _overrideVersionStr
    {
        // A null override shows as an empty box.
        get => _overrideVersion?.ToString() ?? "";
        // TryParse fails on empty or non-numeric text, so clearing the box or typing "abc" resets
        // the override to null, while "7" stores 7.
        set => _overrideVersion = int.TryParse(value, out var v) ? v : null;
    }

    private async Task OpenPrivateAssets(BotItem bot)
    {
        CloseMenu();
        _privateAssetsBot  = bot;
        // Hides any form left open for a previously shown bot before the new list loads.
        _paFormVisible     = false;
        await LoadPrivateAssetsAsync();
    }

    private void ClosePrivateAssets()
    {
        // Emptying the list means reopening for another bot never shows the old bot's rows while
        // the new ones load.
        _privateAssetsBot  = null;
        _privateAssets     = [];
        _paFormVisible     = false;
    }

    private async Task LoadPrivateAssetsAsync()
    {
        if (_privateAssetsBot is null) return;
        _paLoading = true;
        try
        {
            // GetFromJsonAsync throws on a non-success status or bad JSON, and the catch turns any
            // such failure into an empty list. A null body also becomes empty.
            var result = await Http.GetFromJsonAsync<List<PrivateAssetItem>>($"api/bots/{_privateAssetsBot.Id}/private-assets");
            _privateAssets = result ?? [];
        }
        catch { _privateAssets = []; }
        finally   { _paLoading = false; }
    }

    private void ShowAddPrivateAssetForm()
    {
        // A null editing id marks create mode, which SavePrivateAssetForm uses to choose POST and
        // to require a Prod value. The "GROUP" default matches the fallback used on save.
        _paEditingId           = null;
        _paFormTitle           = "New Bot Asset";
        _paFormName            = "";
        _paFormGroup           = "GROUP";
        _paFormIsCredential    = false;
        _paFormValueProd       = "";
        _paFormValueStaging    = "";
        _paFormValueDev        = "";
        _paFormDescription     = "";
        _paFormError           = null;
        _paEditHasProd = _paEditHasStaging = _paEditHasDev = false;
        _paFormVisible         = true;
    }

    private void EditPrivateAsset(PrivateAssetItem a)
    {
        _paEditingId        = a.Id;
        _paFormTitle        = "Edit Bot Asset";
        _paFormName         = a.Name;
        _paFormGroup        = a.Group;
        _paFormIsCredential = a.IsCredential;
        // Credential values are not copied into the form, so the three boxes start blank. The
        // Has*Value flags instead record whether each environment already holds a stored value.
        _paFormValueProd    = a.IsCredential ? "" : a.ValueProd;
        _paFormValueStaging = a.IsCredential ? "" : a.ValueStaging;
        _paFormValueDev     = a.IsCredential ? "" : a.ValueDev;
        _paFormDescription  = a.Description;
        _paFormError        = null;
        _paEditHasProd      = a.HasProdValue;
        _paEditHasStaging   = a.HasStagingValue;
        _paEditHasDev       = a.HasDevValue;
        _paFormVisible      = true;
    }

    private void CancelPrivateAssetForm() { _paFormVisible = false; _paFormError = null; }

    private async Task SavePrivateAssetForm()
    {
        if (_privateAssetsBot is null) return;
        if (string.IsNullOrWhiteSpace(_paFormName))
        {
            _paFormError = "Name is required.";
            return;
        }
        // A Prod value is required only when creating. On edit, blank boxes are sent as empty
        // strings like any other value.
        if (string.IsNullOrWhiteSpace(_paFormValueProd) && _paEditingId is null)
        {
            _paFormError = "Prod value is required for new assets.";
            return;
        }

        _paBusy = true;
        _paFormError = null;
        try
        {
            // Name and group are trimmed and upper-cased before sending, so " api key " becomes
            // "API KEY". A blank group falls back to "GROUP".
            var body = new
            {
                name         = _paFormName.Trim().ToUpperInvariant(),
                group        = string.IsNullOrWhiteSpace(_paFormGroup) ? "GROUP" : _paFormGroup.Trim().ToUpperInvariant(),
                isCredential = _paFormIsCredential,
                valueProd    = _paFormValueProd,
                valueStaging = _paFormValueStaging,
                valueDev     = _paFormValueDev,
                description  = _paFormDescription,
            };

            var botId = _privateAssetsBot.Id;
            // POST creates a new asset when no id is being edited; otherwise PUT targets that
            // asset's id.
            HttpResponseMessage resp = _paEditingId is null
                ? await Http.PostAsJsonAsync($"api/bots/{botId}/private-assets", body)
                : await Http.PutAsJsonAsync($"api/bots/{botId}/private-assets/{_paEditingId}", body);

            // On success the form closes and the whole list is fetched again rather than patched.
            // On failure the form stays open with, for example, "Failed (409)."
            if (resp.IsSuccessStatusCode)
            {
                _paFormVisible = false;
                await LoadPrivateAssetsAsync();
            }
            else
                _paFormError = $"Failed ({(int)resp.StatusCode}).";
        }
        catch (Exception ex) { _paFormError = ex.Message; }
        finally              { _paBusy = false; }
    }

    private async Task DeletePrivateAsset(string id, string name)
    {
        if (_privateAssetsBot is null) return;
        // Calls the browser's confirm dialog through JS interop, which returns false when the user
        // cancels.
        bool ok = await Js.InvokeAsync<bool>("confirm",
            $"Delete bot asset \"{name}\"?");
        if (!ok) return;
        _paBusy = true;
        try
        {
            // Network errors are swallowed, leaving the list unchanged.
            var resp = await Http.DeleteAsync($"api/bots/{_privateAssetsBot.Id}/private-assets/{id}");
            // The row is removed locally only when the server confirms the delete.
            if (resp.IsSuccessStatusCode) _privateAssets.RemoveAll(a => a.Id == id);
        }
        catch {}
        finally { _paBusy = false; }
    }

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private bool _disposed;

    /// <summary>
    /// _disposed is set first so that a later CheckPolling cannot start a new loop. Cancelling
    /// makes the pending Task.Delay in PollLoop throw, which ends the loop.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _disposed = true;
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task LoadAsync()
    {
        _loading = true;
        _error   = null;
        try
        {
            // The three requests run at once and are awaited together. If any of them fails,
            // WhenAll throws before any list is assigned, so the previous lists stay in place and
            // _error is set.
            var botsTask   = Http.GetFromJsonAsync<List<BotItem>>("api/bots");
            var runnerTask = Http.GetFromJsonAsync<List<RunnerItem>>("api/runners");
            var groupsTask = Http.GetFromJsonAsync<List<RunnerGroupRef>>("api/runner-groups");
            await Task.WhenAll(botsTask, runnerTask, groupsTask);
            _bots          = botsTask.Result  ?? [];
            _runners       = runnerTask.Result ?? [];
            _groups        = groupsTask.Result ?? [];
            // ToDictionary throws on a duplicate runner Id. That lands in the catch after the
            // three lists have already been replaced.
            _runnerNames   = _runners.ToDictionary(r => r.Id, r => r.Name);
            CheckPolling();
        }
        catch (Exception ex) { _error = ex.Message; }
        finally              { _loading = false; }
    }

    /// <summary>
    /// Case-insensitive match; a null status counts as inactive.
    /// </summary>
    private static bool IsActiveStatus(string? s) =>
        s?.Equals("Running",  StringComparison.OrdinalIgnoreCase) == true ||
        s?.Equals("Pending",  StringComparison.OrdinalIgnoreCase) == true;

    private void CheckPolling()
    {
        // Starts a loop only when some bot is active, no loop is running (_pollCts is null) and
        // the component is not disposed, so at most one loop exists at a time.
        if (_bots?.Any(b => IsActiveStatus(b.ActiveJobStatus)) == true
            && _pollCts is null && !_disposed)
        {
            _pollCts = new CancellationTokenSource();
            // Fire-and-forget: the loop runs on its own, and its finally clears _pollCts when it
            // ends.
            _ = PollLoop(_pollCts.Token);
        }
    }

    /// <summary>
    /// Each pass waits 2 s, refreshes the bot list, fetches the active job of every Running or
    /// Pending bot to store its log tail, prunes logs of bots no longer active and re-renders. The
    /// loop exits after a pass that finds no active bot.
    /// </summary>
    private async Task PollLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(2000, ct);

                // Refresh the bot list
                List<BotItem>? fresh;
                // The exception filter skips to the next tick on an ordinary fetch failure. Once
                // cancellation is requested, the exception propagates to the outer catch and ends
                // the loop.
                try { fresh = await Http.GetFromJsonAsync<List<BotItem>>("api/bots", ct); }
                catch (Exception) when (!ct.IsCancellationRequested) { continue; }
                // A null response keeps the previous list.
                if (fresh is not null) _bots = fresh;

                // Poll any bot that still shows an active job
                var activeBots = _bots?.Where(b => IsActiveStatus(b.ActiveJobStatus)).ToList() ?? [];
                foreach (var bot in activeBots)
                {
                    try
                    {
                        var job = await Http.GetFromJsonAsync<JobStatusItem>(
                            $"api/bots/{bot.Id}/active-job", ct);
                        // A job without a log tail leaves the last stored tail for that bot
                        // untouched.
                        if (job?.LogTail is not null)
                            _liveLogs[bot.Id] = job.LogTail;
                    }
                    catch { /* ignore per-bot failures */ }
                }

                // Clean up logs for bots that are no longer active
                foreach (var key in _liveLogs.Keys
                    .Where(k => activeBots.All(b => b.Id != k)).ToList())
                    _liveLogs.Remove(key);

                bool hasActive = activeBots.Count > 0;
                // StateHasChanged goes through InvokeAsync because the loop runs outside any UI
                // event handler, which would not otherwise trigger a render.
                await InvokeAsync(StateHasChanged);
                // The render comes before the break, so the final non-active statuses are shown.
                if (!hasActive) break;
            }
        }
        catch { /* cancelled or component disposed */ }
        finally  { _pollCts = null; }
    }

    private async Task RunBot(BotItem bot, bool dryRun)
    {
        CloseMenu();
        // Opens the runner selection with the bot's own runner preselected and "Dev" as the asset
        // environment. _runModalKey changes on every open. The version list is cleared first and
        // then filled from the server.
        _runnerSelectBot      = bot;
        _runnerSelectDryRun   = dryRun;
        _selectedRunnerId     = bot.RunnerId ?? "";
        _selectedEnv          = "Dev";
        _overrideVersion      = null;
        _runVersions          = [];
        _runModalKey++;

        var versions = await Http.GetFromJsonAsync<List<BotVersionItem>>($"api/bots/{bot.Id}/versions");
        _runVersions = versions ?? [];
    }

    private async Task ConfirmRunWithRunner()
    {
        // Nothing happens until both a bot and a runner are chosen.
        if (_runnerSelectBot is null || string.IsNullOrEmpty(_selectedRunnerId)) return;
        var botId        = _runnerSelectBot.Id;
        var runnerId     = _selectedRunnerId;
        var dryRun       = _runnerSelectDryRun;
        var env          = _selectedEnv;
        var version      = _overrideVersion;
        // The choices are copied into locals before _runnerSelectBot is cleared, since clearing it
        // closes the selection and DoRun must still receive them.
        _runnerSelectBot = null;
        await DoRun(botId, runnerId, dryRun, env, version);
    }

    private async Task DoRun(string botId, string runnerId, bool dryRun,
                              string assetEnvironment = "Dev", int? overrideVersion = null)
    {
        _busy = true;
        // Drops the previous run's log tail so stale output is not shown for the new job.
        _liveLogs.Remove(botId);
        try
        {
            await Http.PostAsJsonAsync($"api/bots/{botId}/run", new { runnerId, isDryRun = dryRun, assetEnvironment, overrideVersion });
            var fresh = await Http.GetFromJsonAsync<List<BotItem>>("api/bots");
            if (fresh is not null) _bots = fresh;
            // When the refreshed list shows the new job as Running or Pending, this starts the
            // polling loop if it is not already running.
            CheckPolling();
        }
        catch { }
        finally { _busy = false; }
    }

    private async Task StopBot(string id)
    {
        _busy = true;
        try
        {
            // No CheckPolling here; a loop that is already running picks up the stopped status on
            // its next tick.
            await Http.PostAsync($"api/bots/{id}/stop", null);
            var fresh = await Http.GetFromJsonAsync<List<BotItem>>("api/bots");
            if (fresh is not null) _bots = fresh;
        }
        catch { }
        finally { _busy = false; }
    }

    private async Task DeleteBot(string id)
    {
        CloseMenu();
        _busy = true;
        try
        {
            var resp = await Http.DeleteAsync($"api/bots/{id}");
            // Local state changes only after the server confirms. The cached dependency list and
            // expanded state for the bot go too.
            if (!resp.IsSuccessStatusCode) return;
            _bots?.RemoveAll(b => b.Id == id);
            _expandedDeps.Remove(id);
            _deps.Remove(id);
        }
        catch { }
        finally { _busy = false; }
    }

    private async Task ImportScript()
    {
        // A file path and a name are both required; the runner is optional and an empty choice is
        // sent as null.
        if (string.IsNullOrWhiteSpace(_importPath) || string.IsNullOrWhiteSpace(_importName))
        {
            _importError = "File path and name are required.";
            return;
        }
        _busy        = true;
        _importError = null;
        try
        {
            var resp = await Http.PostAsJsonAsync(
                "api/bots/import",
                new { name = _importName, botFilePath = _importPath, runnerId = string.IsNullOrEmpty(_importRunnerId) ? null : _importRunnerId });
            if (resp.IsSuccessStatusCode)
            {
                // On success the panel closes, the fields are cleared and the full page data is
                // reloaded so the new bot appears.
                _showImport = false;
                _importPath = _importName = _importRunnerId = "";
                await LoadAsync();
            }
            else
            {
                _importError = $"Import failed ({(int)resp.StatusCode}).";
            }
        }
        catch (Exception ex) { _importError = ex.Message; }
        finally              { _busy = false; }
    }

    private void CloseMenu() => _openMenu = null;

    /// <summary>
    /// Clicking the menu that is already open closes it; clicking another bot's menu switches to
    /// it.
    /// </summary>
    private void ToggleMenu(string id) => _openMenu = (_openMenu == id) ? null : id;

    private void ToggleImport()
    {
        _showImport = !_showImport;
        // The fields and error are reset only when the panel opens.
        if (_showImport) { _importPath = _importName = _importRunnerId = ""; _importError = null; }
    }

    private async Task ToggleDeps(string botId)
    {
        if (_expandedDeps.Contains(botId))
        {
            _expandedDeps.Remove(botId);
            return;
        }
        // Dependencies are fetched once per bot and kept in _deps, so collapsing and re-expanding
        // reuses the cache.
        _expandedDeps.Add(botId);

        if (_deps.ContainsKey(botId)) return; // already cached

        _depsLoading.Add(botId);
        try
        {
            var resp = await Http.GetFromJsonAsync<BotDepsResponse>($"api/bots/{botId}/dependencies");
            // A failed fetch caches an empty list, and the ContainsKey check then skips later
            // fetches for that bot.
            _deps[botId] = resp?.Packages ?? [];
        }
        catch { _deps[botId] = []; }
        finally { _depsLoading.Remove(botId); }
    }

    private async Task OpenScriptEditor(BotItem bot)
    {
        CloseMenu();
        // Resets all editor and preview state before loading, so nothing from a previously opened
        // bot carries over.
        _scriptBot      = bot;
        _scriptMsg      = null;
        _scriptContent  = "";
        _scriptReadOnly = false;
        _originalReadOnly = false;
        _previewVersion = null;
        _currentScriptContent = "";
        _versions       = [];

        try
        {
            // The script and its version list load in parallel. If either fails, the editor is
            // marked read-only.
            var scriptTask   = Http.GetFromJsonAsync<BotScriptResponse>($"api/bots/{bot.Id}/script");
            var versionsTask = Http.GetFromJsonAsync<List<BotVersionItem>>($"api/bots/{bot.Id}/versions");
            await Task.WhenAll(scriptTask, versionsTask);
            _scriptContent  = scriptTask.Result?.Content   ?? "";
            _scriptReadOnly = scriptTask.Result?.ReadOnly  ?? false;
            _versions       = versionsTask.Result          ?? [];
        }
        catch { _scriptReadOnly = true; }
    }

    private void CloseScriptEditor()
    {
        _scriptBot      = null;
        _scriptMsg      = null;
        _previewVersion = null;
        _currentScriptContent = "";
    }

    private async Task SaveScript()
    {
        // Saving is refused while the script is read-only.
        if (_scriptBot is null || _scriptReadOnly) return;
        _busy = true;
        try
        {
            var resp = await Http.PutAsJsonAsync(
                $"api/bots/{_scriptBot.Id}/script",
                new { content = _scriptContent });
            if (resp.IsSuccessStatusCode)
            {
                _scriptMsg = "Saved.";
                // The version list is reloaded after a successful save.
                var versions = await Http.GetFromJsonAsync<List<BotVersionItem>>($"api/bots/{_scriptBot.Id}/versions");
                _versions    = versions ?? [];
            }
            else
                _scriptMsg = "Save failed.";
        }
        catch { _scriptMsg = "Error saving."; }
        finally { _busy = false; }
    }

    private async Task PreviewVersion(int version)
    {
        if (_scriptBot is null) return;
        // Only the first preview stashes the working copy and read-only flag. Later previews skip
        // this step, so going edit, v3, v5 and then exit still restores the edited text rather
        // than v3.
        if (_previewVersion is null)
        {
            _currentScriptContent = _scriptContent;
            _originalReadOnly = _scriptReadOnly;
        }
        _busy = true;
        try
        {
            var resp = await Http.GetFromJsonAsync<BotScriptResponse>($"api/bots/{_scriptBot.Id}/versions/{version}");
            _scriptContent  = resp?.Content ?? "";
            _previewVersion = version;
        }
        catch { _scriptMsg = "Failed to load version."; }
        finally { _busy = false; }
    }

    private void ExitPreview()
    {
        // Puts back the text and read-only flag stashed by the first PreviewVersion.
        _scriptContent  = _currentScriptContent;
        _scriptReadOnly = _originalReadOnly;
        _previewVersion = null;
        _currentScriptContent = "";
    }

    private async Task RestoreVersion(int version)
    {
        if (_scriptBot is null) return;
        // The preview stash is discarded rather than restored, because the content is replaced by
        // the server's script after the restore.
        _previewVersion = null;
        _currentScriptContent = "";
        _busy = true;
        try
        {
            await Http.PostAsync($"api/bots/{_scriptBot.Id}/versions/{version}/restore", null);
            var fresh    = await Http.GetFromJsonAsync<BotScriptResponse>($"api/bots/{_scriptBot.Id}/script");
            _scriptContent = fresh?.Content ?? "";
            var versions = await Http.GetFromJsonAsync<List<BotVersionItem>>($"api/bots/{_scriptBot.Id}/versions");
            _versions    = versions ?? [];
            _scriptMsg   = $"v{version} is now active.";
        }
        catch { _scriptMsg = "Restore failed."; }
        finally { _busy = false; }
    }

    // ── Bot Config ────────────────────────────────────────────────────────────

    private void OpenBotConfig(BotItem bot)
    {
        CloseMenu();
        // Copies the bot's editable fields into separate form fields, so the bot object itself is
        // not changed until a save succeeds.
        _configBot        = bot;
        _configName       = bot.Name;
        _configFilePath   = bot.BotFilePath;
        _configRunnerId   = bot.RunnerId ?? "";
        _configStrictMode = bot.StrictModeEnabled;
        // A null or non-positive override leaves the minutes box empty; 300 seconds shows as 5.
        _configTimeSavedMinutes = bot.TimeSavedOverrideSeconds is > 0
            ? (decimal)(bot.TimeSavedOverrideSeconds.Value / 60)
            : null;
        _configAiErrorAnalysis  = bot.AiErrorAnalysisEnabled;
        _configMsg        = null;
        _resyncMsg        = null;
    }

    private void CloseBotConfig() { _configBot = null; _configMsg = null; _resyncMsg = null; }

    private async Task SaveBotConfig()
    {
        // The dialog closes only on success. On failure it stays open with _configMsg explaining
        // why.
        if (await PersistBotConfigAsync()) _configBot = null;
    }

    /// <summary>
    /// Validates and PUTs the editable fields of _configBot to the server.
    /// Returns true on success. Used by SaveBotConfig and internally by
    /// ResyncBot so the runner always picks up current config.
    /// </summary>
    private async Task<bool> PersistBotConfigAsync()
    {
        if (_configBot is null) return false;
        if (string.IsNullOrWhiteSpace(_configName))
        {
            _configMsg = "Name is required.";
            return false;
        }
        // Only bots whose Origin is "Imported" (case-insensitive) need and send a file path and
        // strict mode; for other bots both are sent as null.
        bool isImported = _configBot.Origin.Equals("Imported", StringComparison.OrdinalIgnoreCase);
        if (isImported && string.IsNullOrWhiteSpace(_configFilePath))
        {
            _configMsg = "Bot File Path is required.";
            return false;
        }
        _busy = true;
        try
        {
            // The time saved is sent back in seconds, so 5 minutes becomes 300. Zero, negative or
            // empty minutes send null.
            var resp = await Http.PutAsJsonAsync(
                $"api/bots/{_configBot.Id}",
                new
                {
                    name                    = _configName,
                    runnerId                = string.IsNullOrEmpty(_configRunnerId) ? null : _configRunnerId,
                    botFilePath             = isImported ? _configFilePath : null,
                    strictModeEnabled       = isImported ? _configStrictMode : (bool?)null,
                    timeSavedOverrideSeconds = _configTimeSavedMinutes is > 0 ? (double?)((double)_configTimeSavedMinutes.Value * 60) : null,
                    aiErrorAnalysisEnabled   = _configAiErrorAnalysis,
                });
            if (resp.IsSuccessStatusCode)
            {
                await LoadAsync();
                // After the reload, _configBot points to the fresh copy of the bot, so ResyncBot's
                // RunnerId comparison sees the saved runner. If the bot is missing from the list,
                // the old object is kept.
                _configBot = _bots?.FirstOrDefault(b => b.Id == _configBot.Id) ?? _configBot;
                return true;
            }
            _configMsg = $"Save failed ({(int)resp.StatusCode}).";
            return false;
        }
        catch (Exception ex) { _configMsg = ex.Message; return false; }
        finally { _busy = false; }
    }

    private async Task ResyncBot()
    {
        // Requires a selected runner. If a changed runner fails to save, the method returns with
        // _configMsg set and no re-sync is sent.
        if (_configBot is null || string.IsNullOrEmpty(_configRunnerId)) return;

        // The runner re-pulls the bot from the server and verifies/repairs
        // the venv against its CURRENT dependencies — so save a changed
        // runner selection before asking it to, otherwise it rebuilds from the
        // stored (stale) config.
        if (_configRunnerId != (_configBot.RunnerId ?? ""))
        {
            if (!await PersistBotConfigAsync()) return;
        }

        _busy = true;
        _resyncMsg = null;
        try
        {
            var botId = _configBot.Id;
            var resp  = await Http.PostAsync($"api/bots/{botId}/resync", null);
            // The body is read before the status check so the console log and the failure message
            // can both show it.
            var body  = await resp.Content.ReadAsStringAsync();

            // Diagnostic trace so silent no-ops can be traced in the browser
            // console: status + server response body.
            await Js.InvokeVoidAsync("console.log", $"[Resync] POST api/bots/{botId}/resync -> {(int)resp.StatusCode} {resp.StatusCode}: {body}");

            if (!resp.IsSuccessStatusCode)
            {
                _resyncMsg = $"Re-sync failed: {body}";
                return;
            }

            // Case-insensitive matching lets camelCase JSON bind to the response's property names.
            var result = System.Text.Json.JsonSerializer.Deserialize<ResyncResponse>(
                body, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            _resyncMsg = "Verification requested — waiting for runner…";

            // Poll the job directly so the final status always surfaces.
            _ = PollResyncJobAsync(botId, result?.JobId);
        }
        catch (Exception ex)
        {
            await Js.InvokeVoidAsync("console.error", $"[Resync] exception: {ex}");
            _resyncMsg = "Re-sync failed: " + ex.Message;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Polls up to 20 times, 2 s apart. With no job id it returns at once, leaving the waiting
    /// message in place.
    /// </summary>
    private async Task PollResyncJobAsync(string botId, string? jobId)
    {
        if (string.IsNullOrEmpty(jobId)) return;
        for (int i = 0; i < 20; i++) // ~40s cap
        {
            await Task.Delay(2000);
            JobStatusItem? job = null;
            try
            {
                // A failed fetch leaves job null and uses up that attempt.
                job = await Http.GetFromJsonAsync<JobStatusItem>($"api/bots/{botId}/jobs/{jobId}");
            }
            catch { }
            // The status check is case-sensitive. On a final status, all page data reloads before
            // the message is set.
            if (job is not null && job.Status is "Completed" or "Failed")
            {
                await LoadAsync();
                // The message is updated only if the config dialog is still open for the same bot,
                // so a late result cannot land on another bot's dialog.
                if (_configBot?.Id == botId)
                {
                    _configBot = _bots?.FirstOrDefault(b => b.Id == botId) ?? _configBot;
                    _resyncMsg = job.Status == "Completed" ? "Verified ✓" : $"Re-sync failed: {job.LogTail}";
                }
                await InvokeAsync(StateHasChanged);
                return;
            }
            await InvokeAsync(StateHasChanged);
        }
        // After about 40 s without a final status, a still-waiting note is shown if the dialog
        // still targets this bot.
        if (_configBot?.Id == botId)
        {
            _resyncMsg = "Still waiting for runner — check back in a moment.";
            await InvokeAsync(StateHasChanged);
        }
    }

    // ── Notifications ─────────────────────────────────────────────────────────

    private async Task OpenNotifications(BotItem bot)
    {
        CloseMenu();
        _notifBot = bot;
        // Each open starts on the first tab with no message.
        _notifTab = 0;
        _notifMsg = null;
        try
        {
            var dto = await Http.GetFromJsonAsync<BotNotifDto>($"api/bots/{bot.Id}/notifications");
            // Any failed fetch falls back to a default NotifForm, so the dialog still opens.
            _notif = NotifForm.From(dto);
        }
        catch { _notif = new NotifForm(); }
    }

    private void CloseNotifications() { _notifBot = null; _notif = null; _notifMsg = null; }

    private async Task SaveNotifications()
    {
        if (_notifBot is null || _notif is null) return;
        _busy = true;
        try
        {
            // The form is converted back to the DTO shape for the PUT. The dialog stays open
            // either way and shows the result.
            var resp = await Http.PutAsJsonAsync($"api/bots/{_notifBot.Id}/notifications", _notif.ToDto());
            _notifMsg = resp.IsSuccessStatusCode ? "Saved." : "Save failed.";
        }
        catch { _notifMsg = "Error saving."; }
        finally { _busy = false; }
    }
}
