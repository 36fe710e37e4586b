/*
 * Runs the web bot workflow as a step machine over RecordingStep. A browser recording is followed
 * first by auto-publishing: analyse, generate, save the config and map, create the bot, upload the
 * artifact and session, then open Map Edit. On failure a manual path follows: data source,
 * selector review, configuration, AI analysis, structure review, generation, optional pip install
 * and publish. _session is the document every phase edits. Review items write back through
 * ApplyBack, while structural edits change _session.Interactions and InteractionReviews in step
 * and then recompute indents.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using OfficeOpenXml;
using TalvaTor.Studio.Modules.Assets.Models;
using TalvaTor.Studio.Modules.Assets.Services;
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Config.Services;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Modules.Recorder.Services;
using TalvaTor.Studio.Views;

namespace TalvaTor.Studio.ViewModels;

public partial class RecorderViewModel : ViewModelBase
{
    /// <summary>
    /// Services are resolved in field initializers, so AppServices must already be populated when
    /// MainWindowViewModel constructs this view model.
    /// </summary>
    private readonly IRecorderService _recorder = AppServices.Get<IRecorderService>();
    private readonly IAnalyzerService _analyzer = AppServices.Get<IAnalyzerService>();
    private readonly IMapperService _mapper = AppServices.Get<IMapperService>();
    private readonly IGeneratorService _generator = AppServices.Get<IGeneratorService>();
    private readonly IBotConfigService _configs = AppServices.Get<IBotConfigService>();
    private readonly IPreferencesService _prefs = AppServices.Get<IPreferencesService>();
    private readonly IBotMapService _botMaps = AppServices.Get<IBotMapService>();

    public MapEditViewModel MapEdit { get; } = new();

    /// <summary>
    /// The shared document edited by every phase. Null means nothing has been recorded yet, or
    /// CancelReview or StartNew has reset the flow.
    /// </summary>
    private RecordedSession? _session;
    private SessionAnalysis? _analysis;
    /// <summary>
    /// Built by AnalyzeAsync or by the auto-publish path. GenerateBotAsync returns without doing
    /// anything while it is null.
    /// </summary>
    private BotConfig? _pendingConfig;
    /// <summary>
    /// Token for the main recording only; StopRecording cancels it. Redefine and insert recordings
    /// use _redefineCts instead.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Every Is* flag and PageTitle are computed from Step, so all of them are re-raised on each
    /// change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsIdle),
        nameof(IsInstallingBrowser),
        nameof(IsRecording),
        nameof(IsAutoPublishing),
        nameof(IsDataSourceSetup),
        nameof(IsSelectorReview),
        nameof(IsReviewing),
        nameof(IsAnalyzing),
        nameof(IsStructureReview),
        nameof(IsDone),
        nameof(PageTitle))]
    private RecordingStep _step = RecordingStep.Idle;

    /// <summary>
    /// PageTitle depends on the tab for any step it does not name explicitly, so it is re-raised
    /// here as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsWebBotTab),
        nameof(IsDataMiningTab),
        nameof(IsMapEditTab),
        nameof(PageTitle))]
    private StudioTab _selectedTab = StudioTab.WebBot;

    [ObservableProperty] private string _targetUrl = string.Empty;
    [ObservableProperty] private string _statusMessage = "Enter the site URL and click Record.";
    [ObservableProperty] private ObservableCollection<RecordedInteraction> _liveInteractions = [];
    /// <summary>
    /// Kept equal to LiveInteractions.Count by OnInteractionCaptured, so the view can bind a plain
    /// number.
    /// </summary>
    [ObservableProperty] private int _interactionCount;

    // ── Diagnostics (data mining) ────────────────────────────────────────────
    [ObservableProperty] private bool _showDiagnostics;
    /// <summary>
    /// Cleared at the start of each recording and filled by OnDiagnosticLogged, each line prefixed
    /// with the local time.
    /// </summary>
    public ObservableCollection<string> DiagnosticLogs { get; } = [];

    // ── Phase 2 ──────────────────────────────────────────────────────────────
    public ObservableCollection<InteractionReviewItemViewModel> InteractionReviews { get; } = [];

    // ── Redefine ──────────────────────────────────────────────────────────────
    private CancellationTokenSource? _redefineCts;

    /// <summary>
    /// While a redefine or insert recording runs, CanConfirmSelectors is false.
    /// RedefineInteractionAsync and InsertActionsAfterAsync also return early, so only one such
    /// browser session runs at a time.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmSelectors), nameof(ShowRedefineLog))]
    private bool _isRedefining;

    public ObservableCollection<string> RedefineLog { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRedefineLog))]
    private bool _redefineLogVisible;

    /// <summary>
    /// RedefineLog has no change hook into this property, so AddRedefLog and ClearRedefineLog raise
    /// ShowRedefineLog explicitly after they change the log.
    /// </summary>
    public bool ShowRedefineLog => RedefineLogVisible && RedefineLog.Count > 0;

    /// <summary>
    /// Serves both for local messages and as the recorder's DiagnosticLogged handler during
    /// redefine or insert, hence the UI-thread post. Each line is prefixed with the local time to
    /// the millisecond, and the first line makes the log visible.
    /// </summary>
    private void AddRedefLog(string msg)
    {
        Dispatcher.UIThread.Post(() =>
        {
            RedefineLog.Add($"{DateTime.Now:HH:mm:ss.fff}  {msg}");
            if (!RedefineLogVisible) RedefineLogVisible = true;
            OnPropertyChanged(nameof(ShowRedefineLog));
        });
    }

    [RelayCommand]
    private void ClearRedefineLog()
    {
        // Clearing the log and hiding it together keeps ShowRedefineLog false until AddRedefLog
        // writes again.
        RedefineLog.Clear();
        RedefineLogVisible = false;
        OnPropertyChanged(nameof(ShowRedefineLog));
    }

    public bool CanConfirmSelectors => !IsRedefining;

    [RelayCommand]
    private void CancelRedefine() => _redefineCts?.Cancel();

    // ── Insert If form ────────────────────────────────────────────────────────
    public bool InsertIfIsValue
    {
        // The inverse of InsertIfIsElement, for a radio-button pair. Setting it to false does
        // nothing, because the element option switching on already sets the state.
        get => !InsertIfIsElement;
        set { if (value) InsertIfIsElement = false; }
    }
    public bool InsertIfSelectorVisible => InsertIfIsElement;
    public bool InsertIfValueVisible    => !InsertIfIsElement;

    /// <summary>
    /// The if form's mode; true means an if_element_exists check on a selector, false an
    /// if_value_equals check on a variable. Dependent visibility flags are re-raised on each
    /// change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(InsertIfIsValue),
        nameof(InsertIfSelectorVisible),
        nameof(InsertIfValueVisible))]
    private bool _insertIfIsElement = true;

    [ObservableProperty] private bool _isInsertIfFormVisible;
    [ObservableProperty] private string _insertIfSelector = string.Empty;
    [ObservableProperty] private string _insertIfVariable = string.Empty;
    [ObservableProperty] private string _insertIfValue    = string.Empty;
    [ObservableProperty] private string _insertIfLabel    = string.Empty;

    [RelayCommand]
    private void ShowInsertIfForm()
    {
        // Every field is reset on each open, so a cancelled or confirmed form never carries values
        // into the next if.
        InsertIfIsElement   = true;
        InsertIfSelector    = string.Empty;
        InsertIfVariable    = string.Empty;
        InsertIfValue       = string.Empty;
        InsertIfLabel       = string.Empty;
        IsInsertIfFormVisible = true;
    }

    [RelayCommand]
    private void CancelInsertIf() => IsInsertIfFormVisible = false;

    [RelayCommand]
    private void ConfirmInsertIf()
    {
        // Without a recorded session there is nothing to append the block to, and the form stays
        // open.
        if (_session == null) return;

        string type  = InsertIfIsElement ? "if_element_exists" : "if_value_equals";
        // When no label is given: element mode uses the selector, or the type name if the selector
        // is blank; value mode builds a comparison. For example, variable total and value 5 give
        // the label: total == "5".
        string label = string.IsNullOrWhiteSpace(InsertIfLabel)
            ? (InsertIfIsElement
                ? (string.IsNullOrWhiteSpace(InsertIfSelector) ? type : InsertIfSelector)
                : $"{InsertIfVariable} == \"{InsertIfValue}\"")
            : InsertIfLabel;

        // Selectors is filled only in element mode with a non-blank selector. VariableName and
        // Value are set only in value mode and are null otherwise.
        var ifInteraction = new RecordedInteraction
        {
            Type           = type,
            ConditionLabel = label,
            Selectors      = (InsertIfIsElement && !string.IsNullOrWhiteSpace(InsertIfSelector))
                ? [InsertIfSelector]
                : [],
            VariableName   = InsertIfIsElement ? null : InsertIfVariable,
            Value          = InsertIfIsElement ? null : InsertIfValue,
            Phase          = StructurePhase.Act,
        };
        var endIfInteraction = new RecordedInteraction
        {
            Type  = "end_if",
            Phase = StructurePhase.Act,
        };

        // The if and its end_if are appended to the end of both the session list and
        // InteractionReviews, so the two lists stay index-aligned. Indentation is then recomputed
        // over the whole review list.
        _session.Interactions.Add(ifInteraction);
        _session.Interactions.Add(endIfInteraction);

        var ifVm    = MakeReviewVm(ifInteraction);
        InteractionReviews.Add(ifVm);
        var endIfVm = MakeReviewVm(endIfInteraction);
        InteractionReviews.Add(endIfVm);
        InteractionReviewItemViewModel.RecalculateIndents(InteractionReviews);

        IsInsertIfFormVisible = false;
    }

    // ── Tab navigation ────────────────────────────────────────────────────────
    [RelayCommand] private void SelectWebBotTab()    => SelectedTab = StudioTab.WebBot;
    [RelayCommand] private void SelectDataMiningTab() => SelectedTab = StudioTab.DataMining;
    [RelayCommand] private void SelectMapEditTab()   => SelectedTab = StudioTab.MapEdit;

    public bool IsWebBotTab    => SelectedTab == StudioTab.WebBot;
    public bool IsDataMiningTab => SelectedTab == StudioTab.DataMining;
    public bool IsMapEditTab   => SelectedTab == StudioTab.MapEdit;

    partial void OnSelectedTabChanged(StudioTab value)
    {
        // The start command's CanExecute reads SelectedTab, because Map Edit disables recording.
        // Bots are loaded fire-and-forget the first time Map Edit is opened while its list is
        // empty.
        StartRecordingCommand.NotifyCanExecuteChanged();
        if (value == StudioTab.MapEdit && MapEdit.Bots.Count == 0)
            _ = MapEdit.LoadBotsAsync();
    }

    /// <summary>
    /// CanStartRecording requires a non-blank URL, so each edit re-evaluates the Record button.
    /// </summary>
    partial void OnTargetUrlChanged(string value) =>
        StartRecordingCommand.NotifyCanExecuteChanged();

    public bool IsIdle              => Step == RecordingStep.Idle;
    public bool IsInstallingBrowser => Step == RecordingStep.InstallingBrowser;
    public bool IsRecording         => Step == RecordingStep.Recording;
    public bool IsAutoPublishing    => Step == RecordingStep.AutoPublishing;
    public bool IsDataSourceSetup   => Step == RecordingStep.DataSourceSetup;
    public bool IsSelectorReview    => Step == RecordingStep.SelectorReview;
    public bool IsReviewing         => Step == RecordingStep.Reviewing;
    public bool IsAnalyzing         => Step == RecordingStep.Analyzing;
    public bool IsStructureReview   => Step == RecordingStep.StructureReview;
    public bool IsDone              => Step == RecordingStep.Done;

    /// <summary>
    /// The review, configure, structure and done steps have fixed titles. Any other step falls back
    /// to the tab, so Idle on the Map Edit tab shows Map Edit and Recording on the Web Bot tab
    /// shows Record New Bot.
    /// </summary>
    public string PageTitle => Step switch
    {
        RecordingStep.SelectorReview => "Selector Review",
        RecordingStep.Reviewing      => "Configure Bot",
        RecordingStep.StructureReview => "Structure Review",
        RecordingStep.Done           => "Bot Generated",
        _ => SelectedTab == StudioTab.MapEdit ? "Map Edit" : "Record New Bot"
    };

    // ── Phase 2 form fields ───────────────────────────────────────────────────
    [ObservableProperty] private string _botName = string.Empty;
    [ObservableProperty] private DataSourceType _selectedSourceType = DataSourceType.None;
    [ObservableProperty] private string _dataFilePath = string.Empty;
    [ObservableProperty] private string _sheetName = string.Empty;

    /// <summary>
    /// Fire-and-forget refresh of the Excel sheet list, triggered by changes to the source type or
    /// the data file path.
    /// </summary>
    private void TriggerLoadSheets() => _ = LoadAvailableSheetsAsync();
    /// <summary>
    /// The default separator is a semicolon. It is passed as Separator into the configs used for
    /// headers and analysis.
    /// </summary>
    [ObservableProperty] private string _csvSeparator = ";";
    [ObservableProperty] private string _connectionString = string.Empty;
    [ObservableProperty] private string _tableName = string.Empty;
    [ObservableProperty] private OutputTargetType _selectedOutputTarget = OutputTargetType.None;

    /// <summary>Sheet names available in the selected Excel file.</summary>
    public ObservableCollection<string> AvailableSheets { get; } = [];
    [ObservableProperty] private string _outputFilePath = string.Empty;
    [ObservableProperty] private string _outputSheetName = string.Empty;

    // ── Phase 3 ───────────────────────────────────────────────────────────────
    public ObservableCollection<StructureReviewItemViewModel> StructureReviews { get; } = [];
    [ObservableProperty] private string _generatedBotPath = string.Empty;
    [ObservableProperty] private string _publishRunnerId = string.Empty;
    [ObservableProperty] private string _publishStatus = string.Empty;
    [ObservableProperty] private string _publishError = string.Empty;

    private IReadOnlyList<TemplateField> _baseFields = [];
    private IReadOnlyList<TemplateField> _assetFields = [];

    /// <summary>
    /// Every enum member is listed, including None, so the view's pickers can offer "no source" and
    /// "no output" choices.
    /// </summary>
    public static IReadOnlyList<DataSourceType> SourceTypes { get; } =
        Enum.GetValues<DataSourceType>().ToList();

    public static IReadOnlyList<OutputTargetType> OutputTargetTypes { get; } =
        Enum.GetValues<OutputTargetType>().ToList();

    public bool HasAvailableSheets => AvailableSheets.Count > 0;
    public bool IsExcelWithSheets => IsExcel && AvailableSheets.Count > 0;
    public bool IsExcelNoSheets => IsExcel && AvailableSheets.Count == 0;

    /// <summary>
    /// All source-type flags are derived from SelectedSourceType, so each is re-raised. The sheet
    /// list is reloaded because only Excel sources have sheets.
    /// </summary>
    partial void OnSelectedSourceTypeChanged(DataSourceType value)
    {
        OnPropertyChanged(nameof(NeedsFile));
        OnPropertyChanged(nameof(IsExcel));
        OnPropertyChanged(nameof(IsCsv));
        OnPropertyChanged(nameof(IsDbSource));
        OnPropertyChanged(nameof(IsAssets));
        OnPropertyChanged(nameof(IsText));
        TriggerLoadSheets();
    }

    public bool NeedsFile => SelectedSourceType is DataSourceType.Excel or DataSourceType.Csv
        or DataSourceType.Sqlite or DataSourceType.Text;
    public bool IsExcel   => SelectedSourceType == DataSourceType.Excel;
    public bool IsCsv     => SelectedSourceType == DataSourceType.Csv;
    public bool IsDbSource=> SelectedSourceType is DataSourceType.Sqlite or DataSourceType.PostgreSQL;
    public bool IsAssets  => SelectedSourceType == DataSourceType.Assets;
    public bool IsText    => SelectedSourceType == DataSourceType.Text;
    public bool HasOutputTarget  => SelectedOutputTarget != OutputTargetType.None;
    public bool OutputIsExcel    => SelectedOutputTarget == OutputTargetType.ExcelAppend;

    partial void OnDataFilePathChanged(string value) => TriggerLoadSheets();
    partial void OnSelectedOutputTargetChanged(OutputTargetType value)
    {
        OnPropertyChanged(nameof(HasOutputTarget));
        OnPropertyChanged(nameof(OutputIsExcel));
    }

    /// <summary>
    /// The list is cleared and notified first, so a non-Excel source, an empty path, an asset
    /// placeholder or a missing file all leave it empty. The view then falls back to manual sheet
    /// entry.
    /// </summary>
    private async Task LoadAvailableSheetsAsync()
    {
        AvailableSheets.Clear();
        NotifySheetProperties();
        if (SelectedSourceType != DataSourceType.Excel) return;

        var path = DataFilePath;
        // Paths starting with {ASSET. are placeholder tokens from the asset picker and are not
        // files on disk, so they are not opened.
        if (string.IsNullOrEmpty(path) || path.StartsWith("{ASSET.") || !File.Exists(path)) return;

        try
        {
            // The workbook is opened on the thread pool, and only the worksheet names are
            // returned. The package is disposed inside the lambda before the list is used.
            var sheets = await Task.Run(() =>
            {
                using var package = new ExcelPackage(new FileInfo(path));
                return package.Workbook.Worksheets.Select(ws => ws.Name).ToList();
            });

            foreach (var name in sheets)
                AvailableSheets.Add(name);

            NotifySheetProperties();

            // With sheets A and B: an empty SheetName becomes A, a name not in the list becomes A,
            // and B stays B. Any exception while reading leaves the list empty.
            if (string.IsNullOrEmpty(SheetName) && AvailableSheets.Count > 0)
                SheetName = AvailableSheets[0];
            else if (!string.IsNullOrEmpty(SheetName) && !AvailableSheets.Contains(SheetName) && AvailableSheets.Count > 0)
                SheetName = AvailableSheets[0];
        }
        catch { /* file invalid or locked — keep manual entry */ }
    }

    /// <summary>
    /// These three flags read AvailableSheets, which raises no property change of its own, so they
    /// are re-raised after every change to the list.
    /// </summary>
    private void NotifySheetProperties()
    {
        OnPropertyChanged(nameof(HasAvailableSheets));
        OnPropertyChanged(nameof(IsExcelWithSheets));
        OnPropertyChanged(nameof(IsExcelNoSheets));
    }

    // ── Recording ─────────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanStartRecording))]
    private async Task StartRecordingAsync()
    {
        // The Chromium check runs before any state change, so a failed install leaves only an Idle
        // step and an error message.
        if (!await IsBrowserInstalledAsync())
        {
            Step = RecordingStep.InstallingBrowser;
            StatusMessage = "Installing Chromium for the first time...";
            // The Playwright CLI entry point runs on the thread pool, and any exception is mapped
            // to exit code 1 so that it is handled like a failed install.
            var exitCode = await Task.Run(() =>
            {
                try   { return Microsoft.Playwright.Program.Main(["install", "chromium"]); }
                catch { return 1; }
            });
            if (exitCode != 0)
            {
                StatusMessage = "Failed to install Chromium. Check your internet connection.";
                Step = RecordingStep.Idle;
                return;
            }
        }

        Step = RecordingStep.Recording;
        StatusMessage = "Record your actions in the browser. Close the browser when done.";
        LiveInteractions.Clear();
        InteractionCount = 0;

        // A new token source is created for each recording; StopRecording cancels it.
        _cts = new CancellationTokenSource();
        DiagnosticLogs.Clear(); // reset for new session
        // The handlers are added per recording and removed in the finally block, so repeated
        // recordings never stack handlers on the shared service.
        _recorder.InteractionCaptured += OnInteractionCaptured;
        _recorder.DiagnosticLogged    += OnDiagnosticLogged;

        // The Data Mining tab records in DataMining mode and the Web Bot tab in InteractionMap
        // mode. Map Edit cannot reach this point because CanStartRecording excludes it.
        var mode = SelectedTab == StudioTab.DataMining
            ? RecordingMode.DataMining
            : RecordingMode.InteractionMap;
        try
        {
            _session = await _recorder.RecordAsync(TargetUrl, mode, _cts.Token);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            Step = RecordingStep.Idle;
            return;
        }
        finally
        {
            _recorder.InteractionCaptured -= OnInteractionCaptured;
            _recorder.DiagnosticLogged    -= OnDiagnosticLogged;
        }

        // A session with no interactions goes straight back to Idle without analysis or
        // publishing.
        if (_session.Interactions.Count == 0)
        {
            StatusMessage = "No interactions recorded.";
            Step = RecordingStep.Idle;
            return;
        }

        StatusMessage = $"{_session.Interactions.Count} interactions recorded.";
        // Not awaited, so the command finishes while auto-publishing continues with Step set to
        // AutoPublishing.
        _ = AutoPublishAndMapEditAsync(); // fire & forget
    }

    /// <summary>
    /// Recording needs a URL, the Idle step and a tab other than Map Edit. Changes to the URL and
    /// the tab re-evaluate this through their change hooks.
    /// </summary>
    private bool CanStartRecording() =>
        !string.IsNullOrWhiteSpace(TargetUrl) &&
        Step == RecordingStep.Idle &&
        SelectedTab != StudioTab.MapEdit;

    /// <summary>
    /// Captures may arrive off the UI thread, so the live list and its count are updated only
    /// inside the posted action.
    /// </summary>
    private void OnInteractionCaptured(RecordedInteraction interaction)
    {
        Dispatcher.UIThread.Post(() =>
        {
            LiveInteractions.Add(interaction);
            InteractionCount = LiveInteractions.Count;
        });
    }

    private void OnDiagnosticLogged(string msg)
    {
        Dispatcher.UIThread.Post(() =>
        {
            DiagnosticLogs.Add($"{DateTime.Now:HH:mm:ss.fff}  {msg}");
            // The diagnostics panel opens automatically on the first log line, but later lines do
            // not reopen it after the user hides it.
            if (!ShowDiagnostics) ShowDiagnostics = true; // auto-show on first log
        });
    }

    [RelayCommand]
    private void ToggleDiagnostics() => ShowDiagnostics = !ShowDiagnostics;

    /// <summary>
    /// Only cancels the token passed to RecordAsync; the flow then continues from wherever that
    /// call returns or throws.
    /// </summary>
    [RelayCommand]
    private void StopRecording() => _cts?.Cancel();

    // ── Auto-publish (both recording paths) ──────────────────────────────────

    /// <summary>
    /// After recording ends: analyse → generate code → save → publish → open Map Edit tab.
    /// Skips all manual form steps. Falls back to DataSourceSetup on error.
    /// </summary>
    private async Task AutoPublishAndMapEditAsync()
    {
        // Runs after StartRecordingAsync has stored a session with at least one interaction.
        if (_session == null) return;
        if (string.IsNullOrWhiteSpace(BotName) && string.IsNullOrWhiteSpace(BotName))
            BotName = $"bot_{DateTime.Now:yyyyMMdd_HHmm}";

        Step = RecordingStep.AutoPublishing;

        try
        {
            StatusMessage = "Analysing recording with AI...";
            _pendingConfig = new BotConfig { Name = BotName, Url = _session.Url };

            _analysis = await _analyzer.AnalyzeAsync(_session);
            // A name starting with bot_ is replaced by the task name with spaces turned into
            // underscores and lower-cased. For example, Fill Order Form becomes fill_order_form,
            // and the pending config is renamed to match.
            if (!string.IsNullOrEmpty(_analysis?.TaskName) && BotName.StartsWith("bot_"))
            {
                BotName = _analysis!.TaskName!.Replace(" ", "_").ToLower();
                _pendingConfig.Name = BotName;
            }

            StatusMessage = "Generating bot...";
            var outputFolder = _prefs.Current.BotOutputFolder;
            // The generator returns the bot file path. It is stored both for the Done screen and
            // in the config before the config is saved.
            var path = await _generator.GenerateAsync(_session, _analysis, _pendingConfig, outputFolder);
            GeneratedBotPath = path;
            _pendingConfig.BotFilePath = GeneratedBotPath;

            await _configs.SaveAsync(_pendingConfig);
            // The map bundles the session, the config and the analysis under the config's Id and
            // is saved together with the generated bot path.
            await _botMaps.SaveAsync(new BotMap
            {
                BotConfigId = _pendingConfig.Id,
                Session     = _session,
                Config      = _pendingConfig,
                Analysis    = _analysis
            }, GeneratedBotPath);

            // Publish directly to the backend.
            StatusMessage = "Publishing to backend...";
            var bots = AppServices.Get<Services.Api.BotsApi>();
            // A null result from CreateAsync or UploadArtifactAsync is turned into an exception,
            // so every failure ends in the single catch below.
            var created = await bots.CreateAsync(BotName.Trim());
            if (created == null) throw new InvalidOperationException("Failed to create bot in the backend.");

            var uploaded = await bots.UploadArtifactAsync(created.Id, GeneratedBotPath);
            if (uploaded == null) throw new InvalidOperationException("Failed to upload artifact.");

            // The serialized session is uploaded as recorded, and its result is not inspected.
            await bots.UploadSessionAsync(created.Id, JsonSerializer.Serialize(_session));

            IsPublished = true;
            PublishStatus = $"Published: {uploaded.Name} (v{uploaded.ArtifactVersion}, {uploaded.ArtifactBackend})";

            StatusMessage = "Opening Map Edit...";
            // The bots are reloaded so the new one is listed, and it is selected by Id when found.
            // Switching the tab afterwards runs OnSelectedTabChanged, which does not reload if
            // bots are present.
            await MapEdit.LoadBotsAsync();
            var match = MapEdit.Bots.FirstOrDefault(b => b.Id == created.Id);
            if (match != null) MapEdit.SelectedBot = match;

            Step = RecordingStep.Idle;
            SelectedTab = StudioTab.MapEdit;
        }
        catch (Exception ex)
        {
            // A failure at any stage, even after the bot was created in the backend, falls back to
            // the manual path. _session and any analysis already done are kept for it.
            StatusMessage = $"Could not auto-publish ({ex.Message}). Configure manually below.";
            Step = RecordingStep.DataSourceSetup;
        }
    }

    // ── Phase 2 flow ─────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task ProceedToSelectorReviewAsync()
    {
        // Behaves the same as SkipDataSourceSetupAsync: both read the available fields from
        // whatever source settings are currently on the form.
        var (baseFields, assetFields) = await LoadAvailableFieldsAsync();
        BuildInteractionReviews(baseFields, assetFields);
        StatusMessage = $"{_session!.Interactions.Count} interactions recorded. Review the selectors below.";
        Step = RecordingStep.SelectorReview;
    }

    [RelayCommand]
    private async Task SkipDataSourceSetupAsync()
    {
        // Any source settings already entered are still used for column fields; only the setup
        // screen is left.
        var (baseFields, assetFields) = await LoadAvailableFieldsAsync();
        BuildInteractionReviews(baseFields, assetFields);
        StatusMessage = $"{_session!.Interactions.Count} interactions recorded. Review the selectors below.";
        Step = RecordingStep.SelectorReview;
    }

    /// <summary>
    /// Builds two field lists for the review items. Base fields hold one {Column} token per
    /// non-blank source header, followed by three built-in date tokens; asset fields hold one
    /// {ASSET.FullRef} token per asset. For example, headers Name, blank and Email give {Name} and
    /// {Email}.
    /// </summary>
    private async Task<(IReadOnlyList<TemplateField> baseFields, IReadOnlyList<TemplateField> assetFields)>
        LoadAvailableFieldsAsync()
    {
        var baseFields = new List<TemplateField>();
        var assetFields = new List<TemplateField>();

        // Fields derived from the configured data source columns (what {Column} maps to at runtime)
        if (SelectedSourceType != DataSourceType.None)
        {
            try
            {
                // A temporary config used only to ask the mapper for headers. It is not stored or
                // saved.
                var cfg = new BotConfig
                {
                    SourceType = SelectedSourceType, FilePath = DataFilePath,
                    SheetName = SheetName, Separator = CsvSeparator,
                    ConnectionString = ConnectionString, TableName = TableName
                };
                var headers = await _mapper.GetSourceHeadersAsync(cfg) ?? [];
                baseFields.AddRange(headers
                    .Where(h => !string.IsNullOrWhiteSpace(h))
                    .Select(h => new TemplateField("{" + h + "}", h, "Coluna: " + h)));
            }
            catch { /* source not reachable yet */ }
        }

        // Individual named assets
        try
        {
            // Asset loading fails quietly on its own, so a source that cannot be reached still
            // leaves the asset and built-in fields available.
            var repo = AppServices.Get<IAssetRepository>();
            var all  = await repo.GetAllAsync();
            foreach (var a in all)
            {
                var token = "{ASSET." + a.FullRef + "}";
                assetFields.Add(new TemplateField(token, a.FullRef, "Asset: " + a.Description));
            }
        }
        catch { /* repo not ready */ }

        // The built-in date tokens go after the column fields in the base list.
        baseFields.AddRange(BuildBuiltInFields());
        return (baseFields, assetFields);
    }

    private static IReadOnlyList<TemplateField> BuildBuiltInFields()
    {
        return new List<TemplateField>
        {
            new("{hoje}",              "Today (dd/MM/yyyy)", "Today's date"),
            new("{hoje:yyyy-MM-dd}",   "Today (ISO)",        "Today's date in ISO format"),
            new("{hoje:dd/MM/yyyy HH:mm}", "Today + time",  "Today's date and time")
        };
    }

    // ── Asset pickers ─────────────────────────────────────────────────────────

    [RelayCommand]
    private Task PickAssetForFilePathAsync() =>
        OpenAssetPickerForFieldAsync(token => DataFilePath = token);

    [RelayCommand]
    private Task PickAssetForConnectionStringAsync() =>
        OpenAssetPickerForFieldAsync(token => ConnectionString = token);

    /// <summary>
    /// The picker finishes loading before it is shown. Choosing an asset writes the {ASSET.FullRef}
    /// token into the target field, and both selection and cancel set AssetPicker to null, which
    /// hides it.
    /// </summary>
    private async Task OpenAssetPickerForFieldAsync(Action<string> onSelected)
    {
        var picker = new AssetPickerViewModel();
        await picker.LoadAsync();
        picker.OnAssetSelected = fullRef =>
        {
            onSelected("{ASSET." + fullRef + "}");
            AssetPicker = null;
        };
        picker.OnCancelled = () => AssetPicker = null;
        AssetPicker = picker;
    }

    /// <summary>
    /// The picker overlay is shown exactly while AssetPicker is non-null.
    /// </summary>
    public bool IsAssetPickerVisible => AssetPicker != null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAssetPickerVisible))]
    private AssetPickerViewModel? _assetPicker;

    [RelayCommand]
    private async Task OpenAssetPickerAsync()
    {
        // In group-only mode the chosen group is linked to every review item at once.
        var picker = new AssetPickerViewModel();
        await picker.LoadAsync();
        picker.IsGroupOnlyMode = true;
        picker.OnGroupSelected = groupName =>
        {
            foreach (var item in InteractionReviews)
                item.LinkedAssetGroup = groupName;
            AssetPicker = null;
        };
        picker.OnCancelled = () => AssetPicker = null;
        AssetPicker = picker;
    }

    [RelayCommand]
    private async Task OpenAssetPickerForInteractionAsync(InteractionReviewItemViewModel? target)
    {
        // The target is stored in a field that the callback reads when a group is chosen, so a
        // later open replaces the target.
        _pickerTarget = target;
        var picker = new AssetPickerViewModel();
        await picker.LoadAsync();

        if (target != null)
        {
            picker.IsGroupOnlyMode = true;
            picker.OnGroupSelected = groupName =>
            {
                _pickerTarget!.LinkedAssetGroup = groupName;
                AssetPicker = null;
            };
        }
        else
        {
            // With no target there is nowhere to put a chosen asset, so selecting one only closes
            // the picker.
            picker.OnAssetSelected = _ => AssetPicker = null;
        }

        picker.OnCancelled = () => AssetPicker = null;
        AssetPicker = picker;
    }

    private InteractionReviewItemViewModel? _pickerTarget;

    // ── Redefine interaction element ──────────────────────────────────────────

    private async Task RedefineInteractionAsync(InteractionReviewItemViewModel target)
    {
        // Returns when nothing is recorded or another redefine or insert is already running.
        if (_session == null || IsRedefining) return;
        RedefineLog.Clear();
        AddRedefLog($"[redefine] Alvo: {target.ActionType} '{target.Source.DisplayLabel}'");

        // The actions before the target are offered for replay. With none, the prompt is skipped
        // and a fresh recording opens at the session URL.
        var actionsBefore = GetInteractionsBeforeTarget(target);
        bool replay = false;
        if (actionsBefore.Count > 0)
        {
            replay = await ConfirmDialog.ShowYesNoAsync(
                $"The app will replay {actionsBefore.Count} action(s) to restore the page state.\n\n" +
                "Choose 'No' to open the browser at the initial URL and navigate manually.",
                "Autoplay to here?");
        }

        IsRedefining = true;
        StatusMessage = replay
            ? "Replaying previous actions…"
            : "Browser open — navigate to the element and close.";
        // During the browser session the recorder's diagnostics go to the redefine log. The
        // finally block detaches them and clears IsRedefining on every exit path.
        _recorder.DiagnosticLogged += AddRedefLog;
        _redefineCts = new CancellationTokenSource();

        RecordedSession newSession;
        try
        {
            // Replay uses copies with asset placeholders resolved to their values. Without replay,
            // a plain DataMining recording starts at the session's start URL.
            newSession = replay
                ? await _recorder.ReplayAndRecordAsync(
                    _session.Url, await ResolveReplayActionsAsync(actionsBefore),
                    _redefineCts.Token)
                : await _recorder.RecordAsync(_session.Url, RecordingMode.DataMining, _redefineCts.Token);
        }
        catch (OperationCanceledException) { StatusMessage = "Redefine cancelled."; return; }
        catch (Exception ex) { StatusMessage = $"Error: {ex.Message}"; return; }
        finally { _recorder.DiagnosticLogged -= AddRedefLog; IsRedefining = false; }

        // Only the last non-navigate capture is used as the replacement, and any earlier captures
        // in that browser session are discarded.
        var newInteraction = newSession.Interactions.LastOrDefault(i => i.Type != "navigate");
        if (newInteraction is null) { StatusMessage = "No interaction captured."; return; }

        // The replacement keeps the target's phase and mapped column and takes the target's
        // position in both lists. If the target is no longer in the review list, the replacement
        // is appended to both.
        var idx = InteractionReviews.IndexOf(target);
        if (idx >= 0)
        {
            newInteraction.Phase        = target.Source.Phase;
            newInteraction.MappedColumn = target.Source.MappedColumn;
            var sessionIdx = _session.Interactions.IndexOf(target.Source);
            if (sessionIdx >= 0) _session.Interactions[sessionIdx] = newInteraction;
            else _session.Interactions.Add(newInteraction);
            var newVm = MakeReviewVm(newInteraction);
            InteractionReviews[idx] = newVm;
        }
        else
        {
            _session.Interactions.Add(newInteraction);
            InteractionReviews.Add(MakeReviewVm(newInteraction));
        }
        InteractionReviewItemViewModel.RecalculateIndents(InteractionReviews);
        StatusMessage = "Element redefined.";
    }

    /// <summary>
    /// Replay the actions up to and including <paramref name="anchor"/> then open the browser
    /// so the user can add more steps after it.
    /// </summary>
    private async Task InsertActionsAfterAsync(InteractionReviewItemViewModel anchor)
    {
        // The same guard as in redefine applies: one browser session at a time, and only with a
        // recorded session.
        if (_session == null || IsRedefining) return;
        RedefineLog.Clear();
        AddRedefLog($"[insert] Anchor: {anchor.ActionType} '{anchor.Source.DisplayLabel}'");

        // Unlike redefine, the replay includes the anchor itself, so recording resumes from the
        // state right after it.
        var actionsBefore = GetInteractionsBeforeAnchor(anchor);
        bool replay = false;
        if (actionsBefore.Count > 0)
        {
            replay = await ConfirmDialog.ShowYesNoAsync(
                $"The app will replay {actionsBefore.Count} action(s) to reach the correct page state.\n\n" +
                "Choose 'No' to open the browser at the initial URL and navigate manually.",
                "Autoplay to here?");
        }

        IsRedefining = true;
        StatusMessage = replay
            ? "Replaying previous actions… record the new steps and close."
            : "Browser open — record the new steps and close.";
        _recorder.DiagnosticLogged += AddRedefLog;
        _redefineCts = new CancellationTokenSource();

        RecordedSession newSession;
        try
        {
            newSession = replay
                ? await _recorder.ReplayAndRecordAsync(
                    _session.Url, await ResolveReplayActionsAsync(actionsBefore),
                    _redefineCts.Token)
                : await _recorder.RecordAsync(_session.Url, RecordingMode.DataMining, _redefineCts.Token);
        }
        catch (OperationCanceledException) { StatusMessage = "Insert cancelled."; return; }
        catch (Exception ex) { StatusMessage = $"Error: {ex.Message}"; return; }
        finally { _recorder.DiagnosticLogged -= AddRedefLog; IsRedefining = false; }

        // Every captured non-navigate interaction is inserted after the anchor, in capture order.
        var newInteractions = newSession.Interactions.Where(i => i.Type != "navigate").ToList();
        if (newInteractions.Count == 0) { StatusMessage = "No actions captured."; return; }

        // With the anchor at review index 3 and session index 5, two new actions land at review
        // indexes 4 and 5 and session indexes 6 and 7. A missing anchor appends to both lists, and
        // Math.Min keeps the review index in range.
        var anchorIdx = InteractionReviews.IndexOf(anchor);
        var insertAt  = anchorIdx >= 0 ? anchorIdx : InteractionReviews.Count - 1;
        var sessionIdx = _session.Interactions.IndexOf(anchor.Source);
        var sessionInsertAt = sessionIdx >= 0 ? sessionIdx + 1 : _session.Interactions.Count;

        foreach (var newInt in newInteractions)
        {
            insertAt++;
            _session.Interactions.Insert(sessionInsertAt++, newInt);
            InteractionReviews.Insert(Math.Min(insertAt, InteractionReviews.Count), MakeReviewVm(newInt));
        }

        InteractionReviewItemViewModel.RecalculateIndents(InteractionReviews);
        StatusMessage = newInteractions.Count == 1
            ? "1 action inserted."
            : $"{newInteractions.Count} actions inserted.";
    }

    /// <summary>Replayable interactions (no extract, file upload or alt click) that precede <paramref name="target"/> in the session.</summary>
    private List<RecordedInteraction> GetInteractionsBeforeTarget(InteractionReviewItemViewModel target)
    {
        // A target that is first or missing (index 0 or -1) has nothing before it to replay.
        if (_session is null) return [];
        int idx = _session.Interactions.IndexOf(target.Source);
        if (idx <= 0) return [];
        // Extract, file upload and alt-click steps are filtered out of the replay; all other
        // preceding steps are kept in order.
        return _session.Interactions.Take(idx)
            .Where(i => i.Type is not ("extract" or "file_upload" or "alt_click"))
            .ToList();
    }

    /// <summary>
    /// Replayable interactions up to and including <paramref name="anchor"/> in the session,
    /// replayed sequentially so the app reaches the same browser/page state.
    /// </summary>
    private List<RecordedInteraction> GetInteractionsBeforeAnchor(InteractionReviewItemViewModel anchor)
    {
        // With the anchor at session index 2, items 0 to 2 are taken before the same type filter
        // applies; a missing anchor gives an empty list.
        if (_session is null) return [];
        int anchorIdx = _session.Interactions.IndexOf(anchor.Source);
        if (anchorIdx < 0) return [];
        return _session.Interactions
            .Take(anchorIdx + 1)
            .Where(i => i.Type is not ("extract" or "file_upload" or "alt_click"))
            .ToList();
    }

    /// <summary>
    /// Record-time placeholders in <paramref name="actions"/> (e.g. {ASSET.marketplace_email})
    /// are still setup assets. Resolve them back to their configured value before replay,
    /// otherwise a parent action that typed e.g. an email would type the literal placeholder.
    /// </summary>
    private static async Task<List<RecordedInteraction>> ResolveReplayActionsAsync(
        IEnumerable<RecordedInteraction> actions)
    {
        // Placeholders map to each asset's Prod value. Keys compare case-insensitively, so
        // ToDictionary throws if two FullRef values differ only in case.
        var repo   = AppServices.Get<IAssetRepository>();
        var assets = await repo.GetAllAsync();
        var lookup = assets.ToDictionary(
            a => "{ASSET." + a.FullRef + "}",
            a => a.GetValue(AssetEnvironment.Prod),
            StringComparer.OrdinalIgnoreCase);

        string Resolve(string? s)
        {
            // Null becomes an empty string and an empty string is returned as is. Otherwise every
            // known placeholder is replaced case-insensitively, in dictionary order.
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            foreach (var (placeholder, value) in lookup)
                s = s.Replace(placeholder, value, StringComparison.OrdinalIgnoreCase);
            return s;
        }

        // New interaction objects are built, so the session's own interactions keep their
        // placeholders. Only Url and Value are resolved; every other copied field passes through
        // unchanged.
        return actions.Select(a => new RecordedInteraction
        {
            Type = a.Type, Tag = a.Tag, XPath = a.XPath, Label = a.Label,
            Selectors = a.Selectors, SelectedSelector = a.SelectedSelector,
            Timestamp = a.Timestamp, Url = Resolve(a.Url), Value = Resolve(a.Value),
            OptionValue = a.OptionValue, Checked = a.Checked, IsPassword = a.IsPassword,
            Key = a.Key, KeyCtrl = a.KeyCtrl, KeyShift = a.KeyShift,
            ScrollX = a.ScrollX, ScrollY = a.ScrollY, DelayMs = a.DelayMs, Phase = a.Phase,
            AllAttributes = a.AllAttributes, MatchCounts = a.MatchCounts,
            FrameLocator = a.FrameLocator, VariableName = a.VariableName,
            MappedColumn = a.MappedColumn, TriggerDownload = a.TriggerDownload
        }).ToList();
    }

    /// <summary>Creates a review VM for one interaction and wires its callbacks.</summary>
    private InteractionReviewItemViewModel MakeReviewVm(RecordedInteraction it)
    {
        // The review item gets the current field lists. Its delete handler removes it from both
        // InteractionReviews and the session and then recomputes indents; the closure captures
        // this item and its interaction.
        var vm = new InteractionReviewItemViewModel(it, _baseFields, _assetFields);
        vm.OnDeleteRequested += () =>
        {
            InteractionReviews.Remove(vm);
            _session?.Interactions.Remove(it);
            InteractionReviewItemViewModel.RecalculateIndents(InteractionReviews);
        };
        vm.OnOpenAssetPickerRequested += () => OpenAssetPickerForInteractionAsync(vm);
        // Navigate steps get no redefine, insert or wrap actions. Only the two if types can have
        // an else added.
        if (it.Type != "navigate")
        {
            vm.OnRedefineRequested    += () => RedefineInteractionAsync(vm);
            vm.OnInsertAfterRequested += () => InsertActionsAfterAsync(vm);
            vm.OnWrapInIfRequested     += () => WrapInteractionInIf(vm);
            vm.OnWrapInElseIfRequested += () => WrapInteractionInElseIf(vm);
        }
        if (it.Type is "if_element_exists" or "if_value_equals")
            vm.OnAddElseRequested += () => AddElseToIf(vm);
        return vm;
    }

    private void BuildInteractionReviews(
        IReadOnlyList<TemplateField>? baseFields = null,
        IReadOnlyList<TemplateField>? assetFields = null)
    {
        // The field lists are cached because later items built by MakeReviewVm during inserts,
        // wraps and redefines reuse them.
        _baseFields  = baseFields  ?? [];
        _assetFields = assetFields ?? [];
        InteractionReviews.Clear();
        foreach (var it in _session!.Interactions)
            InteractionReviews.Add(MakeReviewVm(it));
        InteractionReviewItemViewModel.RecalculateIndents(InteractionReviews);
    }

    private void WrapInteractionInIf(InteractionReviewItemViewModel target)
    {
        if (_session is null) return;
        int vmIdx = InteractionReviews.IndexOf(target);
        if (vmIdx < 0) return;

        // The condition uses the first selected attribute's selector. If none is selected, the if
        // has no selectors and is labelled with its type name.
        string selector = target.Attributes
            .Where(a => a.IsSelected)
            .Select(a => a.Selector)
            .FirstOrDefault() ?? string.Empty;

        var ifInteraction = new RecordedInteraction
        {
            Type           = "if_element_exists",
            ConditionLabel = string.IsNullOrEmpty(selector) ? "if_element_exists" : selector,
            Selectors      = string.IsNullOrEmpty(selector) ? [] : [selector],
            Phase          = StructurePhase.Act,
        };
        var endIfInteraction = new RecordedInteraction
        {
            Type  = "end_if",
            Phase = StructurePhase.Act,
        };

        // With the target at session index 4, the if goes to 4, the target moves to 5 and end_if
        // goes to 6. A target missing from the session gets the if at 0 and end_if at the end.
        int sessionIdx = _session.Interactions.IndexOf(target.Source);
        _session.Interactions.Insert(sessionIdx >= 0 ? sessionIdx : 0, ifInteraction);
        _session.Interactions.Insert(sessionIdx >= 0 ? sessionIdx + 2 : _session.Interactions.Count, endIfInteraction);

        // The review list gets the same layout around vmIdx: the if before the target and end_if
        // two positions later.
        InteractionReviews.Insert(vmIdx, MakeReviewVm(ifInteraction));
        InteractionReviews.Insert(vmIdx + 2, MakeReviewVm(endIfInteraction));
        InteractionReviewItemViewModel.RecalculateIndents(InteractionReviews);
    }

    private void WrapInteractionInElseIf(InteractionReviewItemViewModel target)
    {
        if (_session is null) return;
        int vmIdx = InteractionReviews.IndexOf(target);
        if (vmIdx < 0) return;

        string selector = target.Attributes
            .Where(a => a.IsSelected)
            .Select(a => a.Selector)
            .FirstOrDefault() ?? string.Empty;

        var elseBranch = new RecordedInteraction { Type = "else_branch", Phase = StructurePhase.Act };
        var ifInteraction = new RecordedInteraction
        {
            Type           = "if_element_exists",
            ConditionLabel = string.IsNullOrEmpty(selector) ? "if_element_exists" : selector,
            Selectors      = string.IsNullOrEmpty(selector) ? [] : [selector],
            Phase          = StructurePhase.Act,
        };
        var endIfInteraction = new RecordedInteraction { Type = "end_if", Phase = StructurePhase.Act };

        // With at = 4 the order becomes else_branch at 4, if at 5, target at 6 and end_if at 7.
        // The review list is shifted the same way from vmIdx.
        int sessionIdx = _session.Interactions.IndexOf(target.Source);
        int at = sessionIdx >= 0 ? sessionIdx : 0;
        _session.Interactions.Insert(at, elseBranch);
        _session.Interactions.Insert(at + 1, ifInteraction);
        _session.Interactions.Insert(at + 3, endIfInteraction);

        InteractionReviews.Insert(vmIdx, MakeReviewVm(elseBranch));
        InteractionReviews.Insert(vmIdx + 1, MakeReviewVm(ifInteraction));
        InteractionReviews.Insert(vmIdx + 3, MakeReviewVm(endIfInteraction));
        InteractionReviewItemViewModel.RecalculateIndents(InteractionReviews);
    }

    private void AddElseToIf(InteractionReviewItemViewModel ifVm)
    {
        if (_session is null) return;
        int ifIdx = InteractionReviews.IndexOf(ifVm);
        if (ifIdx < 0) return;

        // Scans forward from the if, counting if types up and end_if down, to find its matching
        // end_if. For if, x, if, end_if, end_if the depth runs 1, 1, 2, 1, 0, so the last index
        // matches.
        int depth = 0, endIfIdx = -1;
        for (int i = ifIdx; i < InteractionReviews.Count; i++)
        {
            var t = InteractionReviews[i].ActionType;
            if (t is "if_element_exists" or "if_value_equals") depth++;
            else if (t == "end_if")
            {
                depth--;
                if (depth == 0) { endIfIdx = i; break; }
            }
        }
        // Without a matching end_if no else is added.
        if (endIfIdx < 0) return;

        // An else_branch counts only at depth 0 relative to this if, so the else of a nested if
        // does not stop this one from getting its own.
        bool hasElse = InteractionReviews
            .Skip(ifIdx + 1).Take(endIfIdx - ifIdx - 1)
            .Any(vm =>
            {
                int d = 0;
                int vi = InteractionReviews.IndexOf(vm);
                for (int k = ifIdx + 1; k < vi; k++)
                {
                    var t = InteractionReviews[k].ActionType;
                    if (t is "if_element_exists" or "if_value_equals") d++;
                    else if (t == "end_if") d--;
                }
                return d == 0 && vm.ActionType == "else_branch";
            });
        if (hasElse) return;

        // The new else is placed just before the matching end_if in both lists. A missing session
        // entry appends the else at the end of the session.
        var elseInteraction = new RecordedInteraction { Type = "else_branch", Phase = StructurePhase.Act };
        var endIfVm = InteractionReviews[endIfIdx];
        int sessionIdx = _session.Interactions.IndexOf(endIfVm.Source);
        _session.Interactions.Insert(sessionIdx >= 0 ? sessionIdx : _session.Interactions.Count, elseInteraction);
        InteractionReviews.Insert(endIfIdx, MakeReviewVm(elseInteraction));
        InteractionReviewItemViewModel.RecalculateIndents(InteractionReviews);
    }

    [RelayCommand]
    private void ConfirmSelectors()
    {
        // Edits are written back before filtering, and the session keeps its own order.
        // Interactions whose review item was removed are dropped.
        foreach (var item in InteractionReviews)
            item.ApplyBack();

        var keptSources = InteractionReviews.Select(vm => vm.Source).ToHashSet();
        _session!.Interactions = _session.Interactions.Where(i => keptSources.Contains(i)).ToList();

        // An empty name gets the same bot_ default used elsewhere, which lets AnalyzeAsync replace
        // it with the analysed task name.
        if (string.IsNullOrWhiteSpace(BotName))
            BotName = $"bot_{DateTime.Now:yyyyMMdd_HHmm}";

        StatusMessage = "Configure the bot details below.";
        Step = RecordingStep.Reviewing;
    }

    [RelayCommand]
    private void SkipSelectorReview()
    {
        if (string.IsNullOrWhiteSpace(BotName))
            BotName = $"bot_{DateTime.Now:yyyyMMdd_HHmm}";

        StatusMessage = "Configure the bot details below.";
        Step = RecordingStep.Reviewing;
    }

    [RelayCommand]
    private void CancelReview()
    {
        // Only the session is dropped. The review lists and form fields remain until StartNew or
        // the next build replaces them.
        _session = null;
        Step = RecordingStep.Idle;
        StatusMessage = "Enter the site URL and click Record.";
    }

    [RelayCommand]
    private async Task BrowseDataFileAsync()
    {
        // Each source type gets its own filter, and types without files get no filter, which
        // PickFileAsync passes on as null.
        var filters = SelectedSourceType switch
        {
            DataSourceType.Excel  => new[] { new Avalonia.Platform.Storage.FilePickerFileType("Excel") { Patterns = ["*.xlsx", "*.xls"] } },
            DataSourceType.Csv    => new[] { new Avalonia.Platform.Storage.FilePickerFileType("CSV")   { Patterns = ["*.csv"] } },
            DataSourceType.Sqlite => new[] { new Avalonia.Platform.Storage.FilePickerFileType("SQLite"){ Patterns = ["*.db", "*.sqlite", "*.db3"] } },
            DataSourceType.Text   => new[] { new Avalonia.Platform.Storage.FilePickerFileType("Texto") { Patterns = ["*.txt"] } },
            _                     => Array.Empty<Avalonia.Platform.Storage.FilePickerFileType>()
        };

        var path = await PickFileAsync("Select data file", filters);
        if (path != null) DataFilePath = path;
    }

    [RelayCommand]
    private async Task BrowseOutputFileAsync()
    {
        var filters = SelectedOutputTarget switch
        {
            OutputTargetType.ExcelAppend => new[] { new Avalonia.Platform.Storage.FilePickerFileType("Excel") { Patterns = ["*.xlsx"] } },
            OutputTargetType.CsvAppend   => new[] { new Avalonia.Platform.Storage.FilePickerFileType("CSV")   { Patterns = ["*.csv"] } },
            _                            => Array.Empty<Avalonia.Platform.Storage.FilePickerFileType>()
        };

        var path = await SaveFileAsync("Select output file", filters);
        if (path != null) OutputFilePath = path;
    }

    private static async Task<string?> PickFileAsync(string title, Avalonia.Platform.Storage.FilePickerFileType[] filters)
    {
        // Returns null outside a classic desktop lifetime or without a main window, so the caller
        // leaves the path unchanged.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            || desktop.MainWindow is null)
            return null;

        var provider = desktop.MainWindow.StorageProvider;
        var results = await provider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = filters.Length > 0 ? filters : null
        });
        // A cancelled picker returns no results, and FirstOrDefault then yields null.
        return results.FirstOrDefault()?.Path.LocalPath;
    }

    private static async Task<string?> SaveFileAsync(string title, Avalonia.Platform.Storage.FilePickerFileType[] filters)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            || desktop.MainWindow is null)
            return null;

        var provider = desktop.MainWindow.StorageProvider;
        var result = await provider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = title,
            FileTypeChoices = filters.Length > 0 ? filters : null
        });
        return result?.Path.LocalPath;
    }

    [RelayCommand]
    private async Task AnalyzeAsync()
    {
        if (_session == null) return;

        // Every form field is copied into a new pending config here, so the later generation uses
        // the values present at analysis time.
        _pendingConfig = new BotConfig
        {
            Name = BotName,
            Url  = _session.Url,
            SourceType = SelectedSourceType,
            FilePath = DataFilePath,
            SheetName = SheetName,
            Separator = CsvSeparator,
            ConnectionString = ConnectionString,
            TableName = TableName,
            OutputTarget = SelectedOutputTarget,
            OutputFilePath = OutputFilePath,
            OutputSheetName = OutputSheetName
        };

        Step = RecordingStep.Analyzing;
        StatusMessage = "Analysing recording with AI...";

        try
        {
            _analysis = await _analyzer.AnalyzeAsync(_session);
            // Update bot name from AI if it looks like a default
            if (BotName.StartsWith("bot_") && !string.IsNullOrEmpty(_analysis.TaskName))
                _pendingConfig.Name = _analysis.TaskName.Replace(" ", "_").ToLower();

            GoToStructureReview();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            // A failed analysis returns to the configure step with the error shown.
            Step = RecordingStep.Reviewing;
        }
    }

    // ── Phase 3 ──────────────────────────────────────────────────────────────

    [RelayCommand]
    private void GoBackToSelectorReview() => Step = RecordingStep.SelectorReview;

    [RelayCommand]
    private void GoBackFromStructure() => Step = RecordingStep.Reviewing;

    private void GoToStructureReview()
    {
        // The items are rebuilt from the session on every visit, so returning here after a step
        // back shows the current interactions.
        BuildStructureReviews();
        StatusMessage = "Define the phase of each action: ARRANGE (1× start), ACT (per row), ASSERT (1× end).";
        Step = RecordingStep.StructureReview;
    }

    private void BuildStructureReviews()
    {
        StructureReviews.Clear();
        // Each item gets the shared StructureReviews collection along with its interaction.
        foreach (var it in _session!.Interactions)
            StructureReviews.Add(new StructureReviewItemViewModel(it, StructureReviews));
    }

    [RelayCommand]
    private async Task ConfirmStructureAsync()
    {
        // Phases are written back, and the session takes the order of StructureReviews.
        foreach (var item in StructureReviews)
            item.ApplyBack();

        _session!.Interactions = StructureReviews.Select(vm => vm.Source).ToList();

        await GenerateBotAsync();
    }

    [RelayCommand]
    private async Task SkipStructureReviewAsync()
    {
        // Keep phases as recorded
        await GenerateBotAsync();
    }

    private async Task GenerateBotAsync()
    {
        // Generation needs both the session and the pending config from AnalyzeAsync; without
        // either it does nothing.
        if (_session == null || _pendingConfig == null) return;

        StatusMessage = "Generating bot file...";

        try
        {
            var outputFolder = _prefs.Current.BotOutputFolder;
            var path = await _generator.GenerateAsync(_session, _analysis, _pendingConfig, outputFolder);
            GeneratedBotPath = path;
            _pendingConfig.BotFilePath = GeneratedBotPath;

            await _configs.SaveAsync(_pendingConfig);

            var map = new BotMap
            {
                BotConfigId = _pendingConfig.Id,
                Session     = _session,
                Config      = _pendingConfig,
                Analysis    = _analysis
            };
            // On any failure the step is left unchanged and only the error message is shown.
            await _botMaps.SaveAsync(map, GeneratedBotPath);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            return;
        }

        StatusMessage = "Bot generated successfully!";
        Step = RecordingStep.Done;

        // Check if bot requires extra pip packages
        _pendingDepsPackages = TalvaTor.Shared.Core.PythonDeps.GetRequiredPackages(GeneratedBotPath);
        DepsPackagesDisplay = TalvaTor.Shared.Core.PythonDeps.FormatBulletList(_pendingDepsPackages);
        DepsInstallStatus = string.Empty;
        IsDepsPromptVisible = _pendingDepsPackages.Count > 0;
    }

    [RelayCommand]
    private async Task InstallDepsAsync()
    {
        if (_pendingDepsPackages.Count == 0) return;
        IsInstallingDeps = true;
        DepsInstallStatus = "Preparing Python environment...";

        // The environment is created first; the packages are installed with a single
        // space-separated call.
        if (!await Core.PythonEnv.EnsureAsync(ReportDepsStatus))
        {
            DepsInstallStatus = "Failed to create Python environment. Check that python3-venv is installed.";
            IsInstallingDeps = false;
            return;
        }

        var exit = await Core.PythonEnv.InstallAsync(string.Join(" ", _pendingDepsPackages), ReportDepsStatus);

        // Playwright also needs browsers, which are fetched only after the pip install succeeds.
        if (_pendingDepsPackages.Contains("playwright") && exit == 0)
        {
            DepsInstallStatus = "Installing Chromium (this may take a few minutes)...";
            await Core.PythonEnv.InstallBrowsersAsync(ReportDepsStatus);
        }

        IsInstallingDeps = false;
        DepsInstallStatus = exit == 0 ? "✓ Dependencies installed successfully!" : "Installation error. Check the logs in My Bots.";
    }

    [RelayCommand]
    private void SkipDeps()
    {
        IsDepsPromptVisible = false;
    }

    [RelayCommand]
    private async Task PublishToBackendAsync()
    {
        PublishError = "";
        PublishStatus = "";
        // Publishing needs the generated file to exist on disk.
        if (string.IsNullOrWhiteSpace(GeneratedBotPath) || !File.Exists(GeneratedBotPath))
        {
            PublishError = "Generate the bot before publishing.";
            return;
        }

        // A blank name falls back to the file name, so /out/login_bot.py publishes as login_bot.
        var botName = string.IsNullOrWhiteSpace(BotName)
            ? Path.GetFileNameWithoutExtension(GeneratedBotPath)
            : BotName.Trim();

        IsPublishing = true;
        try
        {
            var bots = AppServices.Get<Services.Api.BotsApi>();

            // Create the bot (with optional runner_id preset)
            var created = await bots.CreateAsync(botName,
                string.IsNullOrWhiteSpace(PublishRunnerId) ? null : PublishRunnerId.Trim());

            if (created == null)
                throw new InvalidOperationException("Failed to create bot in the backend.");

            // Upload the generated artifact
            var uploaded = await bots.UploadArtifactAsync(created.Id, GeneratedBotPath);
            if (uploaded == null)
                throw new InvalidOperationException("Failed to upload artifact.");

            // Upload recorded session if available
            if (_session != null)
            {
                var sessionJson = JsonSerializer.Serialize(_session);
                await bots.UploadSessionAsync(created.Id, sessionJson);
            }

            IsPublished = true;
            PublishStatus = $"Publicado: {uploaded.Name} (v{uploaded.ArtifactVersion}, {uploaded.ArtifactBackend})";
        }
        catch (Exception ex)
        {
            PublishError = ex.Message;
        }
        finally
        {
            // The finally block clears IsPublishing for success and failure alike.
            IsPublishing = false;
        }
    }

    [RelayCommand]
    private void StartNew()
    {
        // Clears the recording, the analysis, the generation and publish state, and the dependency
        // state, and returns to the Web Bot tab. The data source fields are not reset.
        _session = null;
        _analysis = null;
        _pendingConfig = null;
        GeneratedBotPath = string.Empty;
        PublishRunnerId = string.Empty;
        PublishStatus = string.Empty;
        PublishError = string.Empty;
        IsPublished = false;
        IsDepsPromptVisible = false;
        DepsInstallStatus = string.Empty;
        IsInstallingDeps = false;
        _pendingDepsPackages.Clear();
        TargetUrl = string.Empty;
        BotName = string.Empty;
        SelectedTab = StudioTab.WebBot;
        SelectedOutputTarget = OutputTargetType.None;
        OutputFilePath = string.Empty;
        OutputSheetName = string.Empty;
        LiveInteractions.Clear();
        InteractionReviews.Clear();
        StructureReviews.Clear();
        Step = RecordingStep.Idle;
        StatusMessage = "Enter the site URL and click Record.";
    }

    [RelayCommand]
    private void OpenBotFolder()
    {
        // The folder is opened through the shell only when the generated path has an existing
        // directory.
        var folder = Path.GetDirectoryName(GeneratedBotPath);
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
    }

    private static async Task<bool> IsBrowserInstalledAsync()
    {
        try
        {
            // Creating the Playwright driver and checking the Chromium executable path detects the
            // first run. Any exception counts as not installed and leads to the install step.
            using var pw = await Microsoft.Playwright.Playwright.CreateAsync();
            return File.Exists(pw.Chromium.ExecutablePath);
        }
        catch { return false; }
    }

    // ── Python deps installation ────────────────────────────────────────────
    [ObservableProperty] private bool _isPublishing;
    [ObservableProperty] private bool _isPublished;

    [ObservableProperty]
    private bool _isDepsPromptVisible;

    [ObservableProperty]
    private string _depsPackagesDisplay = string.Empty;

    [ObservableProperty]
    private bool _isInstallingDeps;

    [ObservableProperty]
    private string _depsInstallStatus = string.Empty;

    /// <summary>
    /// Filled by GenerateBotAsync and cleared by StartNew; InstallDepsAsync returns without doing
    /// anything while it is empty.
    /// </summary>
    private List<string> _pendingDepsPackages = new();

    private void ReportDepsStatus(string line)
    {
        // Installer output may arrive off the UI thread. Each line replaces the shown status.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => DepsInstallStatus = line);
    }
}
