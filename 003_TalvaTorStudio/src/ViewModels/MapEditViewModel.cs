using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Config.Services;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Modules.Recorder.Services;
using TalvaTor.Studio.Services.Api;
using TalvaTor.Studio.Views;

namespace TalvaTor.Studio.ViewModels;

/// <summary>
/// The "Map Edit" tab: the workspace's bots and the one being edited. Opening a bot loads its
/// stored session (steps and data sources), its private assets, versions and the AI keys; Save
/// writes the session back (PUT /api/bots/{id}/session) and Republish regenerates the script from
/// it and publishes a new version.
/// </summary>
public partial class MapEditViewModel : ViewModelBase
{
    private const string AiSystemPrompt =
        "You write the body of one step of a Python Playwright bot (sync API). `page` is the open " +
        "page and `logging` is imported. Reply with Python code only, without explanations or " +
        "Markdown fences.";

    /// <summary>Reads both the recorder's PascalCase sessions and camelCase ones.</summary>
    private static readonly JsonSerializerOptions SessionReadOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly BotsApi _botsApi = AppServices.Get<BotsApi>();
    private readonly AssetsApi _assetsApi = AppServices.Get<AssetsApi>();
    private readonly AiActionApi _aiApi = AppServices.Get<AiActionApi>();
    private readonly RoiApi _roiApi = AppServices.Get<RoiApi>();
    private readonly IAiHistoryStore _aiHistory = AppServices.Get<IAiHistoryStore>();
    private readonly IGeneratorService _generator = AppServices.Get<IGeneratorService>();
    private readonly IRecorderService _recorder = AppServices.Get<IRecorderService>();
    private readonly IPreferencesService _prefs = AppServices.Get<IPreferencesService>();

    private RecordedSession? _session;

    public ObservableCollection<BotDto> Bots { get; } = new();

    /// <summary>Steps of the open bot, in run order.</summary>
    public ObservableCollection<MapActionViewModel> Actions { get; } = new();
    public ObservableCollection<DataSourceViewModel> DataSources { get; } = new();
    public ObservableCollection<BotAssetItemViewModel> BotAssets { get; } = new();
    public ObservableCollection<BotVersionDto> Versions { get; } = new();

    /// <summary>Workspace assets plus the bot's private ones, for the steps' and data sources' pickers.</summary>
    public ObservableCollection<AssetDto> AvailableAssets { get; } = new();
    /// <summary>One token per data-source column; refilled in place when a data source changes.</summary>
    public ObservableCollection<DataColumnToken> DataColumns { get; } = new();
    public ObservableCollection<LlmKeyOption> AiKeys { get; } = new();

    [ObservableProperty] private BotDto? _selectedBot;

    /// <summary>The bot whose session is in the editor; null until one is opened.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasBot), nameof(BotTitle))]
    private BotDto? _openBot;

    [ObservableProperty] private BotVersionDto? _selectedVersion;
    [ObservableProperty] private string _statusMessage = "Pick a bot to edit its map.";
    [ObservableProperty] private string _roiText = "";
    [ObservableProperty] private bool _isBusy;

    public bool HasBot => OpenBot is not null;
    public string BotTitle => OpenBot is null ? "" : $"{OpenBot.Name}  (v{OpenBot.ArtifactVersion})";

    /// <summary>
    /// Replaces <see cref="Bots"/> with the workspace's web bots from the backend (desktop bots are
    /// not web sessions, so they are left out) and keeps the selected bot selected.
    /// </summary>
    [RelayCommand]
    public async Task LoadBotsAsync()
    {
        try
        {
            var keepId = SelectedBot?.Id ?? OpenBot?.Id;
            var bots = await _botsApi.ListAsync();
            Bots.Clear();
            foreach (var bot in bots.Where(b => b.AutomationKind == "Web"))
                Bots.Add(bot);
            SelectedBot = Bots.FirstOrDefault(b => b.Id == keepId);
            if (!HasBot) StatusMessage = $"{Bots.Count} bot(s). Pick one to edit its map.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not list the bots: " + ex.Message;
        }
    }

    /// <summary>
    /// A null selection (the list being refilled) keeps the open bot; picking the open bot again
    /// does not reload it.
    /// </summary>
    partial void OnSelectedBotChanged(BotDto? value)
    {
        if (value is null || value.Id == OpenBot?.Id) return;
        _ = OpenBotAsync(value);
    }

    /// <summary>Loads the bot's session, private assets, versions and AI keys into the editor.</summary>
    public async Task OpenBotAsync(BotDto bot)
    {
        IsBusy = true;
        StatusMessage = $"Opening {bot.Name}…";
        try
        {
            var stored = await _botsApi.GetSessionAsync(bot.Id);
            var session = stored.Available && !string.IsNullOrWhiteSpace(stored.Json)
                ? JsonSerializer.Deserialize<RecordedSession>(stored.Json, SessionReadOpts) ?? new()
                : new RecordedSession();

            AiKeys.Clear();
            foreach (var key in await _aiApi.ListKeysAsync())
                AiKeys.Add(key);

            OpenBot = bot;
            await LoadAvailableAssetsAsync();
            BotAssets.Clear();
            foreach (var dto in await _assetsApi.ListForBotAsync(bot.Id) ?? [])
                BotAssets.Add(WireAsset(new BotAssetItemViewModel(_assetsApi, bot.Id, dto)));

            ShowSession(session);
            await LoadVersionsAsync();
            await UpdateRoiAsync();
            StatusMessage = stored.Available
                ? $"{Actions.Count} step(s), {DataSources.Count} data source(s)."
                : "This bot has no stored session yet.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open the bot: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Builds the step and data-source view models of <paramref name="session"/>.</summary>
    private void ShowSession(RecordedSession session)
    {
        _session = session;
        DataSources.Clear();
        foreach (var def in session.DataSources)
            DataSources.Add(WireDataSource(new DataSourceViewModel(def, AvailableAssets)));
        RebuildDataColumns();

        Actions.Clear();
        foreach (var interaction in session.Interactions)
            Actions.Add(MakeAction(interaction));
        MapActionViewModel.RecalculateIndents(Actions);
    }

    private async Task LoadAvailableAssetsAsync()
    {
        var workspace = await _assetsApi.ListAsync() ?? [];
        List<AssetDto> exclusive = OpenBot is null ? [] : await _assetsApi.ListForBotAsync(OpenBot.Id) ?? [];
        AvailableAssets.Clear();
        foreach (var asset in workspace.Concat(exclusive))
            AvailableAssets.Add(asset);
    }

    private async Task LoadVersionsAsync()
    {
        Versions.Clear();
        if (OpenBot is null) return;
        foreach (var v in await _botsApi.ListVersionsAsync(OpenBot.Id))
            Versions.Add(v);
    }

    private async Task UpdateRoiAsync()
    {
        var counts = Actions.GroupBy(a => a.Type).ToDictionary(g => g.Key, g => g.Count());
        var roi = await _roiApi.EstimateAsync(counts);
        RoiText = $"ROI ≈ {roi.SecondsSaved:0.#} s saved per run";
    }

    // ── Steps ─────────────────────────────────────────────────────────────

    private MapActionViewModel MakeAction(RecordedInteraction interaction)
    {
        var vm = new MapActionViewModel(interaction, AvailableAssets, DataColumns, DataSources, AiKeys)
        {
            RunUntilRequested = RunUntilAsync,
            InsertAfterRequested = InsertAfterAsync,
            DeleteRequested = a => { Actions.Remove(a); MapActionViewModel.RecalculateIndents(Actions); },
            InsertLoopBeforeRequested = InsertLoopBefore,
            InsertFlowControlBeforeRequested = (a, kind) =>
                InsertBefore(a, RecordedInteraction.CreateFlowControl(kind, a.Source.Phase, a.Source.Timestamp - 1)),
            MoveUpRequested = a => Move(a, -1),
            MoveDownRequested = a => Move(a, +1),
            GenerateAiRequested = GenerateAiAsync,
        };
        vm.RefreshLoopMenu();
        if (OpenBot is not null)
            _ = vm.LoadAiHistoryAsync(_aiHistory, OpenBot.Id);
        return vm;
    }

    private void InsertBefore(MapActionViewModel anchor, RecordedInteraction? interaction)
    {
        if (interaction is null) return;
        var idx = Actions.IndexOf(anchor);
        Actions.Insert(idx < 0 ? Actions.Count : idx, MakeAction(interaction));
        MapActionViewModel.RecalculateIndents(Actions);
    }

    /// <summary>"END_LOOP" closes a loop; any other name opens a loop over that data source.</summary>
    private void InsertLoopBefore(MapActionViewModel anchor, string dataSourceName) =>
        InsertBefore(anchor, dataSourceName == "END_LOOP"
            ? RecordedInteraction.CreateFlowControl("end_loop", anchor.Source.Phase, anchor.Source.Timestamp - 1)
            : new RecordedInteraction
            {
                Type = "loop_dataset", Value = dataSourceName, VariableName = "row", Key = "index",
                Phase = anchor.Source.Phase, Timestamp = anchor.Source.Timestamp - 1,
            });

    /// <summary>Appends a flow-control step of <paramref name="kind"/> after the last step.</summary>
    [RelayCommand]
    private void AppendStep(string kind)
    {
        var last = Actions.LastOrDefault()?.Source;
        var interaction = RecordedInteraction.CreateFlowControl(kind, last?.Phase ?? StructurePhase.Act, (last?.Timestamp ?? 0) + 1);
        if (interaction is null) return;
        Actions.Add(MakeAction(interaction));
        MapActionViewModel.RecalculateIndents(Actions);
    }

    private void Move(MapActionViewModel vm, int delta)
    {
        var idx = Actions.IndexOf(vm);
        var to = idx + delta;
        if (idx < 0 || to < 0 || to >= Actions.Count) return;
        Actions.Move(idx, to);
        MapActionViewModel.RecalculateIndents(Actions);
    }

    /// <summary>
    /// Asks the backend's LLM key chosen on the step for its code. The prompt and answer are kept
    /// in the step's AI history when the step is an AI action.
    /// </summary>
    private async Task GenerateAiAsync(MapActionViewModel vm)
    {
        if (vm.SelectedAiKeyId is null) { vm.AiError = "Pick an AI connection first."; return; }
        if (string.IsNullOrWhiteSpace(vm.AiPromptDraft)) { vm.AiError = "Describe what the code should do."; return; }
        vm.AiError = "";

        var prompt = vm.AiPromptDraft.Trim();
        var message = string.IsNullOrWhiteSpace(vm.Value) ? prompt : $"{prompt}\n\nCurrent code:\n{vm.Value}";
        var outcome = await _aiApi.CompleteAsync(vm.SelectedAiKeyId, AiSystemPrompt, message);
        if (!outcome.Success) { vm.AiError = outcome.Error ?? "AI request failed."; return; }

        vm.Value = StripFences(outcome.Content);
        vm.AiPromptDraft = "";
        var historyId = vm.Source.AiPromptHistoryId;
        if (OpenBot is null || string.IsNullOrEmpty(historyId)) return;
        foreach (var turn in new[] { new AiHistoryTurn("user", prompt, DateTime.UtcNow), new AiHistoryTurn("assistant", vm.Value, DateTime.UtcNow) })
        {
            try { await _aiHistory.AppendTurnAsync(OpenBot.Id, historyId, turn); }
            catch (Exception ex) { vm.AiError = $"AI history could not be saved: {ex.Message}"; return; }
            vm.AiHistory.Add(turn);
        }
    }

    /// <summary>Drops a Markdown code fence around the answer, e.g. "```python\nx = 1\n```" gives "x = 1".</summary>
    private static string StripFences(string content)
    {
        var text = content.Trim();
        if (!text.StartsWith("```")) return text;
        var lines = text.Split('\n').Skip(1).ToList();
        if (lines.Count > 0 && lines[^1].Trim() == "```") lines.RemoveAt(lines.Count - 1);
        return string.Join('\n', lines).Trim();
    }

    /// <summary>Replayable steps up to and including <paramref name="target"/>, with the editor's values.</summary>
    private List<RecordedInteraction> StepsThrough(MapActionViewModel target)
    {
        var steps = Actions.Take(Actions.IndexOf(target) + 1).ToList();
        steps.ForEach(ApplyBack);
        return steps.Select(a => a.Source)
            .Where(i => i.Type is not ("extract" or "file_upload" or "alt_click"))
            .ToList();
    }

    /// <summary>Replays the steps up to this one in the browser; the user closes it when done.</summary>
    private async Task RunUntilAsync(MapActionViewModel target)
    {
        if (_session is null) return;
        StatusMessage = "Replaying up to this step… close the browser when done.";
        try
        {
            await _recorder.ReplayAndRecordAsync(_session.Url, StepsThrough(target));
            StatusMessage = "Replay finished.";
        }
        catch (Exception ex) { StatusMessage = "Replay failed: " + ex.Message; }
    }

    /// <summary>Replays up to this step, then records new steps that go in right after it.</summary>
    private async Task InsertAfterAsync(MapActionViewModel anchor)
    {
        if (_session is null) return;
        StatusMessage = "Replaying up to this step… record the new steps and close the browser.";
        RecordedSession recorded;
        try { recorded = await _recorder.ReplayAndRecordAsync(_session.Url, StepsThrough(anchor)); }
        catch (Exception ex) { StatusMessage = "Insert failed: " + ex.Message; return; }

        var added = recorded.Interactions.Where(i => i.Type != "navigate").ToList();
        var at = Actions.IndexOf(anchor) + 1;
        foreach (var interaction in added)
            Actions.Insert(at++, MakeAction(interaction));
        MapActionViewModel.RecalculateIndents(Actions);
        StatusMessage = $"{added.Count} step(s) inserted.";
    }

    /// <summary>
    /// Writes the editor's values that the step view models keep to themselves back into the
    /// recorded step (the rest they write through as they change).
    /// </summary>
    private static void ApplyBack(MapActionViewModel vm)
    {
        var s = vm.Source;
        if (vm.Value != (s.Value ?? "")) s.Value = vm.Value;
        if (vm.Selector != (s.SelectedSelector ?? s.Selectors.FirstOrDefault() ?? "")) s.SelectedSelector = vm.Selector;
        if (vm.IsLoopDataset) { s.VariableName = vm.RowVarName; s.Key = vm.IndexVarName; }
        if (vm.IsLoopRange) s.VariableName = vm.LoopRangeVariableName;
    }

    // ── Data sources ──────────────────────────────────────────────────────

    private DataSourceViewModel WireDataSource(DataSourceViewModel ds)
    {
        ds.EditRequested = DataSourceEditorWindow.ShowAsync;
        ds.ValidateName = ValidateDataSourceName;
        ds.RemoveRequested = d => { DataSources.Remove(d); RebuildDataColumns(); };
        ds.ColumnsChanged = RebuildDataColumns;
        return ds;
    }

    /// <summary>Names are required and unique (case-insensitively) among the bot's data sources.</summary>
    private string? ValidateDataSourceName(string name, DataSourceViewModel self)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Name is required.";
        return DataSources.Any(d => d != self && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
            ? $"Another data source is already named {name}."
            : null;
    }

    private void RebuildDataColumns()
    {
        DataColumns.Clear();
        foreach (var ds in DataSources)
            foreach (var column in ds.Columns)
                DataColumns.Add(new DataColumnToken(ds.Name, column));
        foreach (var action in Actions)
            action.RefreshLoopMenu();
    }

    /// <summary>Adds an empty data source and opens it in the editor.</summary>
    [RelayCommand]
    private async Task AddDataSourceAsync()
    {
        if (!HasBot) return;
        var ds = WireDataSource(new DataSourceViewModel(AvailableAssets));
        DataSources.Add(ds);
        await ds.OpenEditorCommand.ExecuteAsync(null);
        RebuildDataColumns();
    }

    // ── Bot assets ────────────────────────────────────────────────────────

    private BotAssetItemViewModel WireAsset(BotAssetItemViewModel asset)
    {
        asset.RemoveRequested = a => { BotAssets.Remove(a); _ = LoadAvailableAssetsAsync(); };
        asset.SaveCompleted = () => _ = LoadAvailableAssetsAsync();
        return asset;
    }

    /// <summary>Adds a pending private asset and opens it in the editor; it is created on its Save.</summary>
    [RelayCommand]
    private async Task AddBotAssetAsync()
    {
        if (OpenBot is null) return;
        var asset = WireAsset(new BotAssetItemViewModel(_assetsApi, OpenBot.Id));
        BotAssets.Add(asset);
        await asset.ToggleExpandCommand.ExecuteAsync(null);
    }

    // ── Save, republish, versions ─────────────────────────────────────────

    /// <summary>
    /// The session as edited, or null (with the reason in StatusMessage) while a data source name
    /// is wrong.
    /// </summary>
    private string? BuildSessionJson()
    {
        if (_session is null) return null;
        foreach (var ds in DataSources)
            ds.NameError = ValidateDataSourceName(ds.Name, ds) ?? "";
        if (DataSources.Any(d => d.NameError.Length > 0))
        {
            StatusMessage = "Fix the data source names before saving.";
            return null;
        }
        foreach (var action in Actions)
            ApplyBack(action);
        _session.Interactions = Actions.Select(a => a.Source).ToList();
        _session.DataSources = DataSources.Select(d => d.ToDefinition()).ToList();
        return JsonSerializer.Serialize(_session);
    }

    /// <summary>Stores the edited session as the bot's current session.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (OpenBot is null) return;
        var json = BuildSessionJson();
        if (json is null) return;
        IsBusy = true;
        try
        {
            await _botsApi.SaveSessionAsync(OpenBot.Id, json);
            await UpdateRoiAsync();
            StatusMessage = $"Saved {Actions.Count} step(s) at {DateTime.Now:HH:mm:ss}.";
        }
        catch (Exception ex) { StatusMessage = "Save failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Regenerates the bot's script from the edited session and publishes both; the backend keeps
    /// the previous script and session as a version.
    /// </summary>
    [RelayCommand]
    private async Task RepublishAsync()
    {
        if (OpenBot is null || _session is null) return;
        var json = BuildSessionJson();
        if (json is null) return;
        IsBusy = true;
        StatusMessage = "Generating and publishing…";
        try
        {
            var bot = OpenBot;
            var config = new BotConfig { Name = bot.Name, Url = _session.Url };
            var path = await _generator.GenerateAsync(_session, new SessionAnalysis { TaskName = bot.Name }, config,
                _prefs.Current.BotOutputFolder);
            var published = await _botsApi.PublishAsync(bot.Id, await File.ReadAllTextAsync(path), json);
            OpenBot = published;
            var listed = Bots.FirstOrDefault(b => b.Id == published.Id);
            if (listed is not null) listed.ArtifactVersion = published.ArtifactVersion;
            await LoadVersionsAsync();
            await UpdateRoiAsync();
            StatusMessage = $"Published v{published.ArtifactVersion}.";
        }
        catch (Exception ex) { StatusMessage = "Republish failed: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Puts the selected version's session in the editor; Save makes it current.</summary>
    [RelayCommand]
    private async Task LoadVersionAsync()
    {
        if (OpenBot is null || SelectedVersion is null) return;
        try
        {
            var stored = await _botsApi.GetVersionSessionAsync(OpenBot.Id, SelectedVersion.Version);
            if (!stored.Available || string.IsNullOrWhiteSpace(stored.Json))
            {
                StatusMessage = $"Version {SelectedVersion.Version} has no session.";
                return;
            }
            ShowSession(JsonSerializer.Deserialize<RecordedSession>(stored.Json, SessionReadOpts) ?? new());
            StatusMessage = $"Loaded version {SelectedVersion.Version} — Save to keep it.";
        }
        catch (Exception ex) { StatusMessage = "Could not load the version: " + ex.Message; }
    }
}
