using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Config.Services;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Services.Api;
using OfficeOpenXml;

namespace TalvaTor.Studio.ViewModels;

public partial class DataSourceViewModel : ViewModelBase
{
    private const int MaxPlaybookMruEntries = 10;

    private static readonly string[] EmailColumns = ["FROM", "SUBJECT", "BODY", "DATE", "ATTACHMENTS"];

    private readonly IPreferencesService _prefs = AppServices.Get<IPreferencesService>();

    /// <summary>
    /// Playbooks previously used with this dataset, most-recent first. Per-dataset: the
    /// list is keyed on the dataset's name, so renaming a dataset forgets its MRU.
    /// </summary>
    public ObservableCollection<string> PlaybookMru { get; } = new();

    /// <summary>
    /// Column values of the first DATA row of the loaded playbook, keyed by column name
    /// (uppercased). _[dataset].[column]_-style per-run override of the live DataSourceStore
    /// value — consulted by the token resolver.
    /// </summary>
    public Dictionary<string, string> PlaybookRow { get; } = new(StringComparer.OrdinalIgnoreCase);

    [RelayCommand]
    private void Save() => SaveStatus = "✓ Saved";

    /// <summary>
    /// Set by DataSourcePanelView code-behind — opens the Excel grid modal for this single dataset.
    /// </summary>
    public Func<DataSourceViewModel, Task>? EditRequested { get; set; }

    [RelayCommand]
    private async Task OpenEditor()
    {
        if (EditRequested is not null)
            await EditRequested(this);
    }

    /// <summary>
    /// The constructor raises a change for this on every MRU collection change, so the UI toggle
    /// stays in sync.
    /// </summary>
    public bool HasPlaybookMru => PlaybookMru.Count > 0;

    /// <summary>Picking an entry of the recent-playbooks list loads it, then clears the selection.</summary>
    [ObservableProperty]
    private string? _selectedRecentPlaybook;

    /// <summary>
    /// The load is fire-and-forget; it reports its own errors through PlaybookStatus. Resetting to
    /// null makes picking the same entry again raise a change.
    /// </summary>
    partial void OnSelectedRecentPlaybookChanged(string? value)
    {
        if (value is null) return;
        _ = LoadPlaybookAsync(value);
        // This assignment re-enters the handler with null, and that call returns straight away.
        SelectedRecentPlaybook = null;
    }

    [RelayCommand]
    private async Task BrowsePlaybookAsync()
    {
        var files = await PickFileAsync("Select test data playbook",
        [
            new FilePickerFileType("Excel / CSV")
            {
                Patterns = ["*.xlsx", "*.xls", "*.csv"],
            },
        ]);
        if (files is not null)
            await LoadPlaybookAsync(files);
    }

    [RelayCommand]
    private void ClearPlaybook()
    {
        PlaybookPath = "";
        PlaybookStatus = "";
        PlaybookRow.Clear();
    }

    /// <summary>
    /// Loads a playbook file (CSV or Excel) and captures the values of the FIRST data row —
    /// used as per-run token overrides at playback (legacy "playbook" semantics). Row 2
    /// is assumed to be data: a playbook without a data row below the header supplies nothing
    /// (tokens stay unresolved), which the status line makes visible.
    /// </summary>
    private async Task LoadPlaybookAsync(string path)
    {
        PlaybookPath = path;
        // Earlier values are cleared first, so a failed or missing file never leaves stale
        // overrides from the previous playbook.
        PlaybookRow.Clear();
        PlaybookStatus = "";

        if (!File.Exists(path))
        {
            PlaybookStatus = "File not found.";
            return;
        }

        try
        {
            var loaded = path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                ? LoadCsvPlaybookRow(path)
                : LoadExcelPlaybookRow(path);

            PlaybookStatus = loaded
                ? $"Loaded {PlaybookRow.Count} column value(s) from the first data row."
                : "Header found, but no data row below it — tokens will stay unresolved.";

            // Heads-up for the columns this dataset declares but the playbook doesn't
            // provide: a token for a column the loaded file lacks stays unresolved at playback.
            if (Columns.Count > 0)
            {
                // Matching is case-insensitive through the dictionary comparer, so a lowercase
                // column in the dataset still finds an uppercased header.
                var missing = Columns.Where(c => !PlaybookRow.ContainsKey(c)).ToList();
                if (missing.Count > 0)
                    PlaybookStatus += $" Missing column(s) in playbook: {string.Join(", ", missing)}.";
            }

            // The file is added to the MRU only after a successful read; the header-only case also
            // counts. A missing file or a read error is never remembered.
            await RememberPlaybookAsync(path);
        }
        catch (System.Exception ex)
        {
            PlaybookStatus = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns false when there is no header line or no data line. Only the first character of
    /// Separator is used for splitting, and an empty separator falls back to ';'.
    /// </summary>
    private bool LoadCsvPlaybookRow(string path)
    {
        var sep = string.IsNullOrEmpty(Separator) ? ";" : Separator;
        using var reader = new StreamReader(path);
        var headerLine = reader.ReadLine();
        if (headerLine is null)
            return false;
        var dataLine = reader.ReadLine();
        if (dataLine is null)
            return false;

        // Quoted fields are not parsed: a separator inside quotes still splits the field, and only
        // the surrounding quote marks are trimmed.
        var headers = headerLine.Split(sep[0])
            .Select(c => c.Trim().Trim('"').ToUpperInvariant()).ToList();
        var values = dataLine.Split(sep[0])
            .Select(v => v.Trim().Trim('"')).ToList();

        for (var i = 0; i < headers.Count; i++)
        {
            // A blank header cell is skipped, but its position still counts, so the values after
            // it stay aligned with their headers.
            if (headers[i].Length == 0)
                continue;
            // A short data line gives its missing trailing columns as empty strings, not as absent
            // keys. A later duplicate header overwrites the earlier one.
            PlaybookRow[headers[i]] = i < values.Count ? values[i] : "";
        }
        return true;
    }

    private bool LoadExcelPlaybookRow(string path)
    {
        using var pkg = new ExcelPackage(new FileInfo(path));
        // Unlike discovery, the playbook always reads the first worksheet and ignores
        // SheetOrQuery.
        var ws = pkg.Workbook.Worksheets.FirstOrDefault();
        if (ws?.Dimension is null)
            return false;
        for (var c = 1; c <= ws.Dimension.Columns; c++)
        {
            var header = ws.Cells[1, c].Text.Trim().ToUpperInvariant();
            // The header row ends at the first blank cell; columns to its right are never read,
            // even if they contain values.
            if (header.Length == 0)
                break;
            PlaybookRow[header] = ws.Dimension.Rows >= 2 ? ws.Cells[2, c].Text : "";
        }
        // Even when there is no data row, the header keys are already stored with empty values, so
        // PlaybookRow.Count is not zero in that case.
        return ws.Dimension.Rows >= 2;
    }

    /// <summary>
    /// Puts the playbook at the top of this dataset's MRU list (persisted, max 10,
    /// dedup case-insensitively) and refreshes the ⋯ submenu.
    /// </summary>
    private async Task RememberPlaybookAsync(string path)
    {
        // This key must match the one RefreshPlaybookMru builds; otherwise saved entries would
        // never be shown again. An empty name stores nothing.
        var key = Name.ToUpperInvariant().Trim();
        if (key.Length == 0)
            return;

        var prefs = _prefs.Current;
        if (!prefs.PlaybookMruPerDataset.TryGetValue(key, out var list))
            prefs.PlaybookMruPerDataset[key] = list = new List<string>();

        // Removing the path before inserting it keeps each path at most once, case-insensitively,
        // and moves a reused path to the top.
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        // Example: with 11 entries after the insert, RemoveRange(10, 1) drops only the oldest one.
        if (list.Count > MaxPlaybookMruEntries)
            list.RemoveRange(MaxPlaybookMruEntries, list.Count - MaxPlaybookMruEntries);

        // Refresh only after the save, so the list shown in the UI reflects what was written to
        // preferences.
        await _prefs.SaveAsync(prefs);
        RefreshPlaybookMru();
    }

    private void RefreshPlaybookMru()
    {
        PlaybookMru.Clear();
        var key = Name.ToUpperInvariant().Trim();
        if (key.Length > 0 && _prefs.Current.PlaybookMruPerDataset.TryGetValue(key, out var list))
            foreach (var path in list)
                PlaybookMru.Add(path);
    }

    /// <summary>
    /// Opens a single-file picker and returns the chosen local path, or null when cancelled.
    /// </summary>
    private static async Task<string?> PickFileAsync(string title, FilePickerFileType[] filters)
    {
        // With no classic desktop lifetime or main window, this returns null, the same as a
        // cancelled picker.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } main })
        {
            return null;
        }

        var files = await main.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = filters,
        });
        // Path.LocalPath assumes a file URI; the first and only selection is used.
        return files.FirstOrDefault()?.Path.LocalPath;
    }

    public bool IsExcel => Kind == DataSourceKind.Excel;
    public bool IsCsv   => Kind == DataSourceKind.Csv;
    public bool IsSql   => Kind == DataSourceKind.Sql;
    public bool IsEmail => Kind == DataSourceKind.Email;

    public bool ShowSheetField      => Kind == DataSourceKind.Excel;
    public bool ShowQueryField      => Kind == DataSourceKind.Sql;
    public bool ShowSeparatorField  => Kind == DataSourceKind.Csv;
    public bool ShowHasHeaderToggle => Kind == DataSourceKind.Excel;
    public bool ShowNoHeaderHint    => Kind == DataSourceKind.Excel && !HasHeaderRow;

    // Note: there is deliberately no ShowAppendField anymore — the legacy
    // "Append data to existing" checkbox is not ported: in legacy it applied to the
    // Playbook dataset only, which the Studio models separately (PlaybookPath).

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KindLabel), nameof(KindBadgeColor), nameof(KindTextColor),
        nameof(IsExcel), nameof(IsCsv), nameof(IsSql), nameof(IsEmail),
        nameof(ShowSheetField), nameof(ShowQueryField), nameof(ShowSeparatorField),
        nameof(ShowHasHeaderToggle), nameof(ShowNoHeaderHint), nameof(ShowPathField),
        nameof(ShowManualColumnAdd), nameof(ShowPlaybookSection), nameof(PathLabel))]
    private DataSourceKind _kind;

    /// <summary>
    /// Fires when the column set or the name changes. Set after construction by the parent panel.
    /// </summary>
    public Action? ColumnsChanged { get; set; }

    // -----------------------------------------------------------------------
    // Email dataset — IMAP fetch settings (kind == Email only). The fetch
    // itself runs at save time in the main window, which then stores the
    // captured rows on this dataset definition as Columns + inline Excel
    // path (legacy pattern: read once at load, kept in-memory + always
    // persisted as inline Excel base64). PlaybookPath is deliberately not
    // ported — the dataset is self-contained (Host/User/Password).
    // -----------------------------------------------------------------------

    /// <summary>IMAP server host (e.g. imap.gmail.com).</summary>
    [ObservableProperty]
    private string _emailHost = "";

    [ObservableProperty]
    private int _emailPort = 993;

    /// <summary>true = implicit IMAPS (SslOnConnect), false = plain IMAP (StartIfAvailable).</summary>
    [ObservableProperty]
    private bool _emailUseSsl = true;

    [ObservableProperty]
    private string _emailUser = "";

    /// <summary>
    /// IMAP password — plaintext now, or a {SECRET.*}/{ASSET.*} token resolved from the
    /// Secret Registry / Assets at test time, e.g. {ASSET.MAIL_OUTLOOK.PASSWORD}.
    /// </summary>
    [ObservableProperty]
    private string _emailPassword = "";

    [ObservableProperty]
    private string _emailFolder = "INBOX";

    /// <summary>Manual FROM filter — empty = no FROM criterion.</summary>
    [ObservableProperty]
    private string _emailFilterFrom = "";

    /// <summary>Manual SUBJECT filter — empty = no SUBJECT criterion.</summary>
    [ObservableProperty]
    private string _emailFilterSubject = "";

    [ObservableProperty]
    private string _emailFilterBody = "";

    [ObservableProperty]
    private bool _emailHasAttachmentOnly;

    /// <summary>
    /// Attachment filter (Filter tab): include only messages that have at least one attachment
    /// with this extension. Empty, or any value without an extension dot (e.g. "none"), ⇒ no
    /// attachment filter — legacy semantics (EmailExcel): the radio list always yields a
    /// value, and that value is either an extension or "none". IMAP has no server API for attachment
    /// properties, so this is evaluated CLIENT-SIDE while rows are read (ImapPoller.MatchesFilters).
    /// </summary>
    [ObservableProperty]
    private string _emailAttachmentExt = "";

    /// <summary>
    /// Read tab — which messages are fetched. true (legacy "emailUnSeenOnly") = only UNSEEN
    /// messages + the FROM/SUBJECT/BODY filters. false = every message in the folder up to the size cap.
    /// </summary>
    [ObservableProperty]
    private bool _emailUnseenOnly;

    /// <summary>
    /// Read tab — whether a message is marked read. false = peek (legacy
    /// "emailSetAsRead" unchecked): reading never changes the message. true = the \Seen flag is set.
    /// </summary>
    [ObservableProperty]
    private bool _emailMarkAsRead;

    /// <summary>
    /// Read tab — stop after N matching messages (default 50). This is the maximum count per read,
    /// not exact row count.
    /// </summary>
    [ObservableProperty]
    private int _emailMaxResults = 50;

    /// <summary>
    /// Path is meaningless for an inline Email dataset, whose columns are fixed.
    /// </summary>
    public bool ShowPathField         => Kind != DataSourceKind.Email;
    public bool ShowManualColumnAdd   => Kind != DataSourceKind.Email;
    /// <summary>
    /// The test-data playbook does not apply to Email datasets, which hold their fetched rows inline.
    /// </summary>
    public bool ShowPlaybookSection   => Kind != DataSourceKind.Email;

    [RelayCommand]
    private void SetKindExcel() => Kind = DataSourceKind.Excel;
    [RelayCommand]
    private void SetKindCsv()   => Kind = DataSourceKind.Csv;
    [RelayCommand]
    private void SetKindSql()   => Kind = DataSourceKind.Sql;
    [RelayCommand]
    private void SetKindEmail() => Kind = DataSourceKind.Email;
    [RelayCommand]
    private void AddColumn()
    {
        // Column names are uppercased so they match the keys produced by discovery. A duplicate is
        // ignored silently, with the input left as it is.
        var col = NewColumnName.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(col) || Columns.Contains(col))
            return;
        Columns.Add(col);
        NewColumnName = "";
    }
    [RelayCommand]
    private void RemoveColumn(string column) => Columns.Remove(column);

    partial void OnKindChanged(DataSourceKind value)
    {
        // Switching any dataset TO Email replaces its column set with the fixed ones — the
        // UI offers no column editing for Email.
        if (value == DataSourceKind.Email)
        {
            // Any columns the user defined before are lost and are not restored when switching
            // back to another kind.
            Columns.Clear();
            foreach (var col in EmailColumns)
                Columns.Add(col);
        }
    }

    [ObservableProperty]
    private string _name = "";

    partial void OnNameChanged(string value)
    {
        // Names are stable, addressable identifiers — {DATA.NAME.column}, _[NAME]_ quote
        // syntax, tokens baked into recorded steps. Silent normalization (no hint, no
        // notification): uppercase everything, spaces → underscores, drop any other
        // non-[A-Z0-9_] character as typed. Force only when normalization actually
        // changed the input. Recursion converges in one hop since the normalized
        // value passes the check.
        var normalized = new string(value.ToUpperInvariant()
            .Select(c => c == ' ' ? '_' : c)
            .Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_')
            .ToArray());
        if (normalized != value)
        {
            // Setting Name again re-enters this handler with a value that already passes the
            // check, so validation, notification and the MRU refresh run once, for the normalized
            // name only.
            Name = normalized;
            return;
        }

        NameError = ValidateName?.Invoke(value, this) ?? "";
        ColumnsChanged?.Invoke();
        // The MRU is keyed by the current name, so after a rename the list shows whatever was
        // stored under the new key, or nothing.
        RefreshPlaybookMru(); // the per-dataset playbook MRU is keyed by the CURRENT name
    }

    [ObservableProperty]
    private string _pathOrConnection = "";
    /// <summary>
    /// Every change to the path tries a silent rediscovery, which can replace columns the user
    /// added by hand.
    /// </summary>
    partial void OnPathOrConnectionChanged(string value) => DoDiscover(silent: true);

    /// <summary>
    /// Appends a picked asset's reference token ({ASSET.&lt;NAME&gt;.&lt;FIELD&gt;}) to the
    /// target field and clears the temporary picker — legacy "pathTest" /
    /// "mailPassTest" redaction buttons. Firing on each pick makes repeated
    /// pick-append cycles naturally behave as append.
    /// </summary>
    [ObservableProperty] private AssetDto? _selectedAssetForPath;
    [ObservableProperty] private AssetDto? _selectedAssetForEmailPassword;

    /// <summary>
    /// The Available-assets picker is a data SOURCE the pick APPENDS into the target REDACTED:
    /// the field gains only the asset's {ASSET.&lt;NAME&gt;.&lt;FIELD&gt;} token (appended — never a
    /// replacement); the value resolves on top at save-time / test-run (ApiTestRunService) only.
    /// Never materialized into a field, and NO asset value ever enters the recording (legacy
    /// pathTest/mailPassTest pattern).
    /// </summary>
    partial void OnSelectedAssetForPathChanged(AssetDto? value)
    {
        if (value is null) return;
        // The token is appended, not substituted, so repeated picks build up several tokens. The
        // picker is reset to null so the same asset can be picked again.
        PathOrConnection = PathOrConnection + "{ASSET." + value.FullRef + "}";
        SelectedAssetForPath = null;
    }

    partial void OnSelectedAssetForEmailPasswordChanged(AssetDto? value)
    {
        if (value is null) return;
        // This works like the path picker: the token is appended and the selection is cleared, and
        // the value is only resolved later.
        EmailPassword = EmailPassword + "{ASSET." + value.FullRef + "}";
        SelectedAssetForEmailPassword = null;
    }

    [ObservableProperty]
    private bool _hasHeaderRow = true;
    /// <summary>
    /// ShowNoHeaderHint is raised by hand because the generated notification for HasHeaderRow does
    /// not list it.
    /// </summary>
    partial void OnHasHeaderRowChanged(bool value) { OnPropertyChanged(nameof(ShowNoHeaderHint)); DoDiscover(silent: true); }

    [ObservableProperty]
    private string _sheetOrQuery = "";
    partial void OnSheetOrQueryChanged(string value) => DoDiscover(silent: true);

    [ObservableProperty]
    private string _separator = ";";

    [ObservableProperty]
    private string _newColumnName = "";

    [ObservableProperty]
    private string _discoverStatus = "";

    [ObservableProperty]
    private string _saveStatus = "";

    /// <summary>
    /// Path to the test-data playbook for this dataset — the "create playbook"
    /// workflow: a CSV/Excel file with the same headers as this dataset, whose
    /// FIRST DATA ROW provides this dataset's values when the script tests run (it
    /// overrides the dataset's own path/connection — legacy AppendExcelToDB).
    /// Tokens like {DATA.NOMEEMPRESA} resolve against this annex before the live
    /// DataSourceStore. Empty = values come from the dataset itself.
    /// </summary>
    [ObservableProperty]
    private string _playbookPath = "";

    [ObservableProperty]
    private string _playbookStatus = "";

    public ObservableCollection<string> Columns { get; } = new();

    [ObservableProperty]
    private string _nameError = "";

    /// <summary>
    /// Set by DataSourcePanelView code-behind. Returns null when the name is OK,
    /// otherwise a one-line error string. Receives the candidate name and this view-model
    /// (so it can exempt self and compute case-insensitive duplicates).
    /// </summary>
    public Func<string, DataSourceViewModel, string?>? ValidateName { get; set; }

    public ObservableCollection<AssetDto> AvailableAssets { get; }

    public DataSourceViewModel(ObservableCollection<AssetDto> availableAssets,
        DataSourceKind kind = DataSourceKind.Excel)
    {
        AvailableAssets = availableAssets;
        // The backing field is assigned directly so OnKindChanged does not run during
        // construction; the Email columns are added explicitly instead.
        _kind = kind;
        if (kind == DataSourceKind.Email)
            foreach (var col in EmailColumns)
                Columns.Add(col);
        // These handlers are attached after the initial Email columns, so construction never
        // invokes ColumnsChanged.
        Columns.CollectionChanged += (_, _) => ColumnsChanged?.Invoke();
        PlaybookMru.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasPlaybookMru));
        RefreshPlaybookMru();
    }

    public DataSourceViewModel(DataSourceDefinition def, ObservableCollection<AssetDto> availableAssets)
        : this(availableAssets, def.Kind)
    {
        // Backing fields are assigned directly to skip name normalization, auto-discovery and
        // validation for a stored definition. A stored name that is not normalized stays as it is
        // until it is edited.
        _name = def.Name;
        _pathOrConnection = def.PathOrConnection;
        _sheetOrQuery = def.SheetOrQuery;
        _separator = def.Separator;
        _hasHeaderRow = def.HasHeaderRow;
        _emailHost = def.EmailHost;
        _emailPort = def.EmailPort;
        _emailUseSsl = def.EmailUseSsl;
        _emailUser = def.EmailUser;
        _emailPassword = def.EmailPassword;
        _emailFolder = def.EmailFolder;
        _emailFilterFrom = def.EmailFilterFrom;
        _emailFilterSubject = def.EmailFilterSubject;
        _emailFilterBody = def.EmailFilterBody;
        _emailUnseenOnly = def.EmailUnseenOnly;
        _emailHasAttachmentOnly = def.EmailHasAttachmentOnly;
        _emailAttachmentExt = def.EmailAttachmentExt;
        _emailMarkAsRead = def.EmailMarkAsRead;
        _emailMaxResults = def.EmailMaxResults;
        // This replaces the Email defaults added by the chained constructor with the stored
        // columns, and each change fires ColumnsChanged if it is already set.
        Columns.Clear();
        foreach (var c in def.Columns)
            Columns.Add(c);
        RefreshPlaybookMru();
    }

    public DataSourceDefinition ToDefinition() => new()
    {
        Name = Name.ToUpperInvariant().Trim(),
        Kind = Kind,
        PathOrConnection = PathOrConnection,
        SheetOrQuery = SheetOrQuery,
        Separator = Separator,
        Columns = [.. Columns],
        HasHeaderRow = HasHeaderRow,
        IsPrimary = false, // manual entries are always append-only — no replace mode
        EmailHost = EmailHost,
        EmailPort = EmailPort,
        EmailUseSsl = EmailUseSsl,
        EmailUser = EmailUser,
        EmailPassword = EmailPassword,
        EmailFolder = EmailFolder,
        EmailFilterFrom = EmailFilterFrom,
        EmailFilterSubject = EmailFilterSubject,
        EmailFilterBody = EmailFilterBody,
        EmailUnseenOnly = EmailUnseenOnly,
        EmailHasAttachmentOnly = EmailHasAttachmentOnly,
        EmailAttachmentExt = EmailAttachmentExt,
        EmailMarkAsRead = EmailMarkAsRead,
        EmailMaxResults = EmailMaxResults,
    };

    [RelayCommand]
    private void DiscoverColumns()
    {
        DiscoverStatus = "";
        DoDiscover(silent: false);
    }

    private void DoDiscover(bool silent)
    {
        // A silent discover triggered by a path or sheet edit never touches Email columns; only
        // the explicit command resets them.
        if (Kind == DataSourceKind.Email)
        {
            if (!silent)
            {
                Columns.Clear();
                foreach (var col in EmailColumns)
                    Columns.Add(col);
                DiscoverStatus = "Email columns are fixed: FROM, SUBJECT, BODY, DATE, ATTACHMENTS.";
            }
            return;
        }

        if (Kind == DataSourceKind.Sql)
        {
            if (!silent) DiscoverStatus = "SQL columns are read at runtime — add them manually.";
            return;
        }

        // Any '{' is treated as an asset or secret token. Because the file cannot exist literally,
        // the existing columns are kept without a disk lookup.
        if (string.IsNullOrWhiteSpace(PathOrConnection) || PathOrConnection.Contains('{'))
        {
            if (!silent) DiscoverStatus = "Path has asset references — resolve the actual path to discover columns.";
            return;
        }
        if (!File.Exists(PathOrConnection))
        {
            if (!silent) DiscoverStatus = "File not found.";
            return;
        }

        try
        {
            if (Kind == DataSourceKind.Csv)
            {
                var sep = string.IsNullOrEmpty(Separator) ? ";" : Separator;
                using var reader = new StreamReader(PathOrConnection);
                var header = reader.ReadLine();
                // This status is set even during silent discovery, as are the Excel statuses and
                // errors below, so typing a path can still show a message.
                if (header is null) { DiscoverStatus = "File is empty."; return; }

                // Blank CSV header cells are dropped here. Discovered columns can therefore shift
                // position compared with the file, unlike the playbook loader, which keeps
                // positions.
                var cols = header.Split(sep[0])
                    .Select(c => c.Trim().Trim('"').ToUpperInvariant())
                    .Where(c => c.Length > 0).ToList();
                Columns.Clear();
                foreach (var c in cols) Columns.Add(c);
                DiscoverStatus = $"Discovered {cols.Count} column(s).";
            }
            else if (Kind == DataSourceKind.Excel)
            {
                using var pkg = new ExcelPackage(new FileInfo(PathOrConnection));
                // A named sheet that does not exist falls back to the first worksheet instead of
                // failing; the name comparison is case-sensitive.
                var sheetName = string.IsNullOrWhiteSpace(SheetOrQuery) ? null : SheetOrQuery.Trim();
                var ws = (sheetName is not null
                    ? pkg.Workbook.Worksheets.FirstOrDefault(s => s.Name == sheetName)
                    : null) ?? pkg.Workbook.Worksheets.FirstOrDefault();
                if (ws is null) { DiscoverStatus = "No worksheet found."; return; }
                if (ws.Dimension is null) { DiscoverStatus = "Worksheet is empty."; return; }

                // Clearing fires ColumnsChanged for each removal and each re-add, and this happens
                // on every automatic rediscovery.
                Columns.Clear();
                if (HasHeaderRow)
                {
                    var cols = new List<string>();
                    for (int c = 1; c <= ws.Dimension.Columns; c++)
                    {
                        var h = ws.Cells[1, c].Text.Trim().ToUpperInvariant();
                        if (string.IsNullOrEmpty(h)) break;
                        cols.Add(h);
                    }
                    foreach (var c in cols) Columns.Add(c);
                    DiscoverStatus = $"Discovered {cols.Count} column(s) from header row.";
                }
                else
                {
                    // Dimension covers only the used range. If column A is empty, the letters
                    // still start at A, so they may not match the sheet's actual columns.
                    int n = ws.Dimension.Columns;
                    for (int i = 0; i < n; i++)
                        Columns.Add(ColLetter(i));
                    DiscoverStatus = $"Generated {n} letter column(s). Reference as {{DATA.{Name}.A}}, {{DATA.{Name}.B}}, etc.";
                }
            }
        }
        catch (System.Exception ex)
        {
            DiscoverStatus = "Error: " + ex.Message;
        }
    }

    /// <summary>Spreadsheet column letter for a 0-based index: 0→A, 25→Z, 26→AA, …</summary>
    private static string ColLetter(int index)
    {
        var letter = "";
        do
        {
            // Each step emits the digit of (index % 26) and then subtracts one after dividing,
            // because letter columns have no zero digit. Example: 27 gives 'B', then 27/26-1 = 0
            // gives 'A', so the result is "AB"; 701 gives "ZZ".
            letter = (char)('A' + index % 26) + letter;
            // Once index drops below zero there are no more digits; index 25 gives "Z" and stops,
            // and 26 continues to "AA".
            index = index / 26 - 1;
        }
        while (index >= 0);
        return letter;
    }

    [RelayCommand]
    private void Remove() => RemoveRequested?.Invoke(this);

    public Action<DataSourceViewModel>? RemoveRequested { get; set; }

    // --- Convenience derived properties for the XAML -------------------------
    public string KindLabel => Kind switch
    {
        DataSourceKind.Sql   => "SQL",
        DataSourceKind.Email => "Email",
        DataSourceKind.Csv   => "CSV",
        _                      => "Excel",
    };

    public string KindBadgeColor => Kind switch
    {
        DataSourceKind.Excel => "#14532D",
        DataSourceKind.Csv   => "#1E3A5F",
        DataSourceKind.Sql   => "#3B0764",
        DataSourceKind.Email => "#7C2D12",
        _                      => "#374151",
    };

    public string KindTextColor => Kind switch
    {
        DataSourceKind.Excel => "#22C55E",
        DataSourceKind.Csv   => "#60A5FA",
        DataSourceKind.Sql   => "#C084FC",
        DataSourceKind.Email => "#FB923C",
        _                      => "#9CA3AF",
    };

    public string PathLabel       => Kind == DataSourceKind.Sql ? "Connection String" : "File Path";
}
