/*
 * Turns a recorded browser session into a standalone Python Playwright script and writes it to
 * disk. GenerateAsync names the file from the task, copies any previous script into a .versions
 * folder, and asks BuildScript for the text. BuildScript splits the interactions by phase into
 * setup, run_row and teardown bodies through BuildActionLines, picks a data loader, an optional
 * output saver and one of four main() builders, then pastes them into one template. The builders
 * share only static helpers: BuildSelectorPyExpr turns {token} placeholders into Python f-strings,
 * PyEsc escapes literals and PySanitizeId makes variable names. The generated script reports
 * screenshots, errors and an action tally through printed marker lines.
 */
using System.Text.RegularExpressions;
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Config.Services;
using TalvaTor.Studio.Modules.Recorder.Models;

namespace TalvaTor.Studio.Modules.Recorder.Services;

/// <summary>
/// Holds no state besides the injected preferences. Every builder below is static, so the generated
/// text depends only on the arguments plus the find-retry preference read in GenerateAsync.
/// </summary>
public class GeneratorService : IGeneratorService
{
    /// <summary>
    /// Read once per generation for FindRetries, which becomes the script's FIND_RETRIES constant.
    /// </summary>
    private readonly IPreferencesService _preferences;

    public GeneratorService(IPreferencesService preferences)
    {
        _preferences = preferences;
    }

    /// <summary>
    /// Returns the full path of the written script. The same task name, or the same session id when
    /// the name is empty, always maps to the same file name, so regenerating replaces the previous
    /// script after versioning it.
    /// </summary>
    public async Task<string> GenerateAsync(
        RecordedSession session,
        SessionAnalysis analysis,
        BotConfig config,
        string outputFolder,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(outputFolder);

        // The slug falls back to the session id when the task name is empty. For example, task
        // "Emitir Nota 2" gives "emitir_nota_2" and the file bot_emitir_nota_2.py.
        var taskSlug = SanitizeName(analysis.TaskName.Length > 0 ? analysis.TaskName : session.Id);
        var fileName = $"bot_{taskSlug}.py";

        var filePath = Path.Combine(outputFolder, fileName);
        // Read at generation time, so changing the preference later does not affect scripts
        // already written.
        var findRetries = _preferences.Current.FindRetries;
        // The script text is built before any file is touched. If BuildActionLines throws on an
        // invalid control structure, the existing script and its versions stay as they were.
        var scriptContent = BuildScript(session, analysis, config, findRetries);

        // Antes de regravar, versiona o script anterior.
        if (File.Exists(filePath))
        {
            // Versions sit in a .versions subfolder of the same output folder, next to the script.
            var versionsFolder = Path.Combine(outputFolder, ".versions");
            Directory.CreateDirectory(versionsFolder);
            // Uses local time with seconds. The fixed-width yyyyMMdd_HHmmss form makes the names
            // sort chronologically, which the pruning below relies on. Two regenerations within
            // the same second reuse the name, and overwrite: true replaces the earlier copy.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var versionedName = Path.GetFileNameWithoutExtension(fileName)
                              + $"_{timestamp}.py";
            File.Copy(filePath, Path.Combine(versionsFolder, versionedName), overwrite: true);

            // Mantém só as 5 versões mais recentes.
            var olderVersions = Directory.GetFiles(versionsFolder,
                    Path.GetFileNameWithoutExtension(fileName) + "_*.py")
                .OrderByDescending(f => f)
                .Skip(5);
            // The names differ only in the timestamp, so ordinal descending order is newest first,
            // and Skip(5) keeps the five newest. For example, with seven copies the two oldest are
            // deleted, and the copy just made is always among those kept.
            foreach (var old in olderVersions)
                File.Delete(old);
        }

        // Only this write observes the cancellation token; if cancellation is requested, the
        // versioning and pruning above have already happened.
        await File.WriteAllTextAsync(filePath, scriptContent, cancellationToken);

        return filePath;
    }

    // Error capture for the bot's outer try block (screenshot, page source, error marker), then exit with status 1.
    private static readonly string[] _screenshotExceptLines =
    [
        .. BuildErrorCaptureLines("            "),
        "            sys.exit(1)",
    ];

    /// <summary>
    /// This Python helper is emitted only when some wait_for interaction waits for the hidden
    /// state. Each selector gets the full timeout in turn, so two selectors can wait up to 60 s.
    /// The first selector that reaches hidden ends the wait, and if none does the loop ends without
    /// raising.
    /// </summary>
    private const string WaitHiddenHelper = """
def _wait_hidden(page, selectors, timeout=30000):
    for sel in selectors:
        try:
            page.locator(sel).first.wait_for(state="hidden", timeout=timeout)
            return
        except Exception:
            continue
""";

    /// <summary>
    /// Action types that get a screenshot after the action when screenshots are enabled. Download
    /// clicks and extract_table are excluded separately through useInlineScreenshot.
    /// </summary>
    private static readonly HashSet<string> _ssActionTypes = new()
    {
        "click","double_click","right_click","hover","type","select","checkbox","key","file_upload","extract","extract_table"
    };

    // Control-flow marker types.
    private static readonly HashSet<string> _conditionalTypes = new()
    {
        "if_element_exists", "if_value_equals", "else_branch", "end_if",
    };

    // Action types that get a tally increment per emitted action.
    private static readonly HashSet<string> _weightedActionTypes = new()
    {
        "click","hover","right_click","double_click","extract","extract_table",
        "alt_click","key","file_upload","type","select","checkbox","navigate","scroll","wait_for",
    };

    // Dict key used to count loop iterations in _norderen_tally.
    private const string IterationCountKey = "__iterations__";

    /// <summary>
    /// Builds the whole script text. Three decisions drive it: whether session data sources exist,
    /// whether the recording loops over a dataset inline, and whether extracts write back into an
    /// Excel or CSV source column. Together these choose the loader, the run_row signature and the
    /// main() builder.
    /// </summary>
    private static string BuildScript(RecordedSession session, SessionAnalysis analysis,
        BotConfig config, int findRetries = 2)
    {
        // An empty list is treated like no list, so later checks only need a null test.
        var dataSources = session.DataSources?.Count > 0 ? session.DataSources : null;

        // Detecta se o recorder usou loop_dataset (loop inline como condição)
        bool hasInlineLoop = session.Interactions.Any(i => i.Type == "loop_dataset");

        // Se há dataSources sem loop explícito: main() percorre a dataset primária
        bool useWriteBack      = dataSources != null && !hasInlineLoop;
        // In the else branch below useWriteBack is always false, so there this flag reduces to
        // whether the single configured source type is set.
        bool useWritBackOrLoop = useWriteBack || config.SourceType != DataSourceType.None;

        // With data sources, emits one load_<NAME>() per source; otherwise emits one load_data()
        // for the config's source.
        var dataLoader = dataSources != null
            ? BuildDataSourceLoaders(dataSources)
            : BuildDataLoader(config);

        // run_row signature: (page), (page, row) or (page, ds_PRIMARY[, ds_X=None...])
        string rowParam, forLine, effectiveTaskName;
        // Example: sources Clientes (primary) and Produtos give rowParam ", ds_CLIENTES,
        // ds_PRODUTOS=None". run_row then takes the primary row positionally and each secondary
        // row as an optional keyword that defaults to None.
        if (dataSources != null && !hasInlineLoop)
        {
            // The primary is the first source flagged IsPrimary, or the first source when none is
            // flagged. The same rule is repeated in the two blocks below.
            var primary        = dataSources.FirstOrDefault(d => d.IsPrimary) ?? dataSources[0];
            var secondaries    = dataSources.Where(d => d != primary).ToList();
            // Names are upper-cased here and in every loader, so ds_<NAME>, load_<NAME>() and
            // _all_<NAME> line up however the name was typed.
            var primaryName    = primary.Name.ToUpperInvariant();
            var secondaryParams = secondaries.Count > 0
                ? ", " + string.Join(", ", secondaries.Select(s => "ds_" + s.Name.ToUpperInvariant() + "=None"))
                : "";
            rowParam  = $", ds_{primaryName}{secondaryParams}";
            forLine   = $"for _idx, ds_{primaryName} in enumerate(_all_{primaryName}):";
        }
        else
        {
            // Without a source, run_row takes only page, and the one-element list [{}] makes
            // main() run it exactly once.
            rowParam = useWritBackOrLoop ? ", row" : "";
            forLine  = useWritBackOrLoop ? "for row in data:" : "for _ in [{}]:";
        }
        effectiveTaskName  = analysis.TaskName;

        // Local time, written only into the script header comment.
        var generatedAt    = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The datetime import is added only when a recorded selector, value or URL contains a "{hoje" token.
        bool hasDateSelectors = session.Interactions.SelectMany(i => i.Selectors
                                        .Append(i.Value ?? "").Append(i.Url ?? "").Append(i.UrlTemplate ?? ""))
                                    .Any(s => s.Contains("{hoje"));

        // Check if hidden wait is needed
        bool needsHiddenWait = session.Interactions
            .Any(i => i.Type == "wait_for" && i.WaitState == "hidden");

        // Screenshot setting
        bool enableScreenshots = config.EnableScreenshots;

        // Pasta de downloads selecionada na tela de configurações
        var downloadFolder = string.IsNullOrWhiteSpace(config.DownloadFolder) ? null : config.DownloadFolder;

        // Each phase is converted and validated on its own: Arrange becomes setup(), Act becomes
        // run_row's body and Assert becomes teardown(). An empty phase yields a lone pass, so the
        // def stays valid.
        var arrangeLines       = BuildActionLines(session.Interactions.Where(i => i.Phase == StructurePhase.Arrange).ToList(), enableScreenshots, downloadFolder, dataSources);
        var actLines           = BuildActionLines(session.Interactions.Where(i => i.Phase == StructurePhase.Act).ToList(),     enableScreenshots, downloadFolder, dataSources);
        var assertLines        = BuildActionLines(session.Interactions.Where(i => i.Phase == StructurePhase.Assert).ToList(),  enableScreenshots, downloadFolder, dataSources);
        // Both extract kinds count, so the main builders capture run_row's return value whenever
        // either kind is recorded.
        var extracts           = session.Interactions.Where(i => i.Type == "extract" || i.Type == "extract_table").ToList();
        var hasExtracts        = extracts.Count > 0;
        var hasOutput          = config.OutputTarget != OutputTargetType.None;
        // Extracts that name both an output column and a variable. These drive column write-back
        // and the mapped save_output layouts.
        var outputMappedExtracts = extracts.Where(e => !string.IsNullOrEmpty(e.OutputColumn) && !string.IsNullOrEmpty(e.VariableName)).ToList();
        // Column write-back applies only to Excel or CSV sources, and only when some extract
        // names both an output column and a variable.
        var hasColumnWriteBack = outputMappedExtracts.Count > 0
            && config.SourceType is DataSourceType.Excel or DataSourceType.Csv;
        // With column write-back the results go back into the source file itself, so no
        // save_output function is emitted.
        var outputSaver        = hasColumnWriteBack ? "" : BuildOutputSaver(config, extracts);

        // The primary alias and secondary names feed run_row's row = ds_<PRIMARY> prologue. Both
        // stay null when there are no sources or the loop is inline.
        string? primaryAlias   = null;
        List<string>? secondaryNamesList = null;
        if (dataSources != null && !hasInlineLoop)
        {
            var primary     = dataSources.FirstOrDefault(d => d.IsPrimary) ?? dataSources[0];
            var secondaries = dataSources.Where(d => d != primary).ToList();
            primaryAlias      = primary.Name.ToUpperInvariant();
            secondaryNamesList = secondaries.Select(d => d.Name.ToUpperInvariant()).ToList();
        }
        // run_row is always emitted, even with no Act interactions, because every main() builder
        // calls it.
        var runRowFunction  = BuildRunRowFunction(actLines, extracts, rowParam, primaryAlias, secondaryNamesList);

        string mainFunction;
        if (dataSources != null && !hasInlineLoop)
        {
            var primary     = dataSources.FirstOrDefault(d => d.IsPrimary) ?? dataSources[0];
            var secondaries = dataSources.Where(d => !d.IsPrimary && d != primary).ToList();
            // Only this path pairs primary rows with secondary rows by index. It ignores
            // OnErrorBehavior and output-column write-back.
            mainFunction = BuildMainFunctionWithDataSources(
                primary, secondaries, hasExtracts, hasOutput);
        }
        else
        {
            // Only BuildMainFunction applies the configured OnErrorBehavior. The inline-loop and
            // write-back mains stop the bot on the first exception.
            mainFunction = hasInlineLoop
                ? BuildInlineLoopMain(hasExtracts, hasOutput)
                : (hasColumnWriteBack
                    ? BuildWriteBackMain(rowParam, config, outputMappedExtracts)
                    : BuildMainFunction(forLine, useWritBackOrLoop, hasExtracts, hasOutput,
                        config.OnErrorBehavior, config.OnErrorRetryCount));
        }

        // Module-level action tally and its reporter, printed when the bot finishes.
        var norderenTallyPreamble = """
# ROI / time-saved: action-type tally, reported back to the backend at the end of the
# run (see RunnerApiController.SubmitResult). Module-level so setup()/run_row()/teardown()
# can all mutate it without a `global` statement (only rebinding the name would need one).
_norderen_tally = dict()

def _norderen_print_tally():
    print('[NORDEREN:TALLY:' + json.dumps(_norderen_tally) + ']', flush=True)
""";

        // FIND_RETRIES must come before _find, because Python evaluates the retries default when
        // the def runs. _find tries every selector for up to 5 s each, and between rounds waits
        // 1000, 2000 and then 4000 ms, capped at 4000. With FIND_RETRIES = 2 that means three
        // rounds with waits of 1000 and 2000 ms before RuntimeError. The screenshot folder block
        // and _SS_DIR appear only when screenshots are enabled, and the per-action screenshot
        // lines rely on them. The log goes to bot_run.log in the working directory and to stdout.
        return $"""
#!/usr/bin/env python3
# Bot generated by TalvaTor Agent
# Task: {effectiveTaskName}
# Generated on: {generatedAt}

import json
import logging
import os
import sys
import time
from playwright.sync_api import sync_playwright{(hasDateSelectors ? "\nfrom datetime import datetime" : "")}

logging.basicConfig(
    level=logging.INFO,
    format="%(asctime)s [%(levelname)s] %(message)s",
    handlers=[logging.FileHandler("bot_run.log"), logging.StreamHandler(sys.stdout)]
)
{(enableScreenshots ? "\nimport platform as _ss_plat, datetime as _ss_dt\n_SS_DIR = os.path.join(os.environ.get('APPDATA', os.path.expanduser('~')), 'TalvaTor', 'screenshots') if _ss_plat.system() == 'Windows' else os.path.join(os.path.expanduser('~'), '.config', 'TalvaTor', 'screenshots')\nos.makedirs(_SS_DIR, exist_ok=True)" : "")}
FIND_RETRIES = {findRetries}

{norderenTallyPreamble}

def _find(page, selectors, timeout=5000, retries=FIND_RETRIES):
    delays = [0, 1000, 2000, 4000]
    for attempt in range(retries + 1):
        for sel in selectors:
            try:
                el = page.locator(sel).first
                el.wait_for(state="visible", timeout=timeout)
                return el
            except Exception:
                continue
        if attempt < retries:
            page.wait_for_timeout(delays[min(attempt + 1, len(delays) - 1)])
    raise RuntimeError("Element not found. Selectors tried: " + str(selectors))

{(needsHiddenWait ? WaitHiddenHelper : "")}

{dataLoader}

{outputSaver}

def setup(page):
{arrangeLines}

{runRowFunction}

def teardown(page):
{assertLines}

{mainFunction}

if __name__ == "__main__":
    main()
""";
    }

    // Lines that save a screenshot and the page source after an error, then print the error marker.
    private static IEnumerable<string> BuildErrorCaptureLines(string indent) =>
        new[]
        {
            $"{indent}import platform as _plat, datetime as _dt",
            $"{indent}_ss_base = os.path.join(os.environ.get('APPDATA', os.path.expanduser('~')), 'TalvaTor', 'screenshots') if _plat.system() == 'Windows' else os.path.join(os.path.expanduser('~'), '.config', 'TalvaTor', 'screenshots')",
            $"{indent}os.makedirs(_ss_base, exist_ok=True)",
            $"{indent}_ss_file = os.path.splitext(os.path.basename(__file__))[0] + '_' + _dt.datetime.now().strftime('%Y%m%d_%H%M%S') + '.png'",
            $"{indent}_ss_path = os.path.join(_ss_base, _ss_file)",
            $"{indent}try:",
            $"{indent}    page.screenshot(path=_ss_path)",
            $"{indent}    print('[NORDEREN:SCREENSHOT:' + _ss_path + ']', flush=True)",
            $"{indent}except Exception:",
            $"{indent}    pass",
            $"{indent}_ps_file = os.path.splitext(os.path.basename(__file__))[0] + '_' + _dt.datetime.now().strftime('%Y%m%d_%H%M%S') + '_source.html'",
            $"{indent}_ps_path = os.path.join(_ss_base, _ps_file)",
            $"{indent}try:",
            $"{indent}    with open(_ps_path, 'w', encoding='utf-8') as _f: _f.write(page.content()[:100000])",
            $"{indent}    print('[NORDEREN:PAGESOURCE:' + _ps_path + ']', flush=True)",
            $"{indent}except Exception:",
            $"{indent}    pass",
            $"{indent}print('[NORDEREN:ERROR:' + str(e) + ']', flush=True)",
        };

    /// <summary>
    /// Builds run_row. When a primary dataset exists, its row is also bound to row, so mapped
    /// columns and plain {token} placeholders read the primary dataset. Secondaries passed as None
    /// become empty dicts, so .get() calls on them still work. actLines already carry the
    /// four-space body indent.
    /// </summary>
    private static string BuildRunRowFunction(string actLines, List<RecordedInteraction> extracts,
        string rowParam, string? primaryDsAlias = null, List<string>? secondaryDsNames = null)
    {
        var lines = new List<string> { $"def run_row(page{rowParam}):" };

        if (primaryDsAlias is not null)
        {
            lines.Add($"    row = ds_{primaryDsAlias}");
            foreach (var sAlias in secondaryDsNames ?? [])
                lines.Add($"    ds_{sAlias} = ds_{sAlias} or {{}}");
        }

        lines.Add(actLines);

        if (extracts.Count > 0)
        {
            // Each named extract is read with locals().get(name, ""), so an extract inside a
            // branch that did not run returns "" instead of raising NameError. Two extracts into
            // the same variable give one entry after Distinct. If no extract has a name, no return
            // line is emitted and run_row returns None.
            var returnEntries = extracts
                .Where(e => !string.IsNullOrWhiteSpace(e.VariableName))
                .Select(e => "\"" + PySanitizeId(e.VariableName) + "\": locals().get(\"" + PySanitizeId(e.VariableName) + "\", \"\")")
                .Distinct()
                .ToList();
            if (returnEntries.Count > 0)
                lines.Add("    return {" + string.Join(", ", returnEntries) + "}");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Main for Excel or CSV sources whose extracts name output columns; each row's results are
    /// written into those columns of the source file itself. The file is saved only after the
    /// browser block ends normally. An exception exits with status 1 before the save, so the file
    /// keeps its previous content.
    /// </summary>
    private static string BuildWriteBackMain(string rowParam, BotConfig config, List<RecordedInteraction> mappedExtracts)
    {
        // Values are escaped for embedding in double-quoted Python strings, and the separator
        // defaults to ";" as in the CSV loader.
        var filePath = PyEsc(config.FilePath);
        var sheet = PyEsc(config.SheetName);
        var sep   = PyEsc(string.IsNullOrEmpty(config.Separator) ? ";" : config.Separator);

        if (config.SourceType == DataSourceType.Excel)
        {
            // Joined with a newline plus 16 spaces, because the template places the first
            // assignment at the loop body's indentation and each following line needs the same
            // prefix. col_map.get(..., 0) never falls back to 0, since every output column is
            // added to col_map before the loop.
            var assignLines = string.Join("\n                ",
                mappedExtracts.Select(e => $"ws_out.cell(row=i, column=col_map.get(\"{PyEsc(e.OutputColumn)}\", 0)).value = result.get(\"{PySanitizeId(e.VariableName)}\", \"\")"));
            // Distinct keeps a column named by two extracts from being added twice. Missing
            // columns are created after the last used column, with their header in row 1. Data row
            // i starts at 2 because loaded rows map one-to-one to the sheet rows below the header.
            var outCols = string.Join(", ", mappedExtracts.Select(e => $"\"{PyEsc(e.OutputColumn)}\"").Distinct());
            return $$"""
def main():
    data = load_data()
    if os.environ.get('NORDEREN_DRY_RUN') == '1':
        data = data[:1]
        print('[INFO] Dry-run: processing only the first row.', flush=True)
    import openpyxl
    wb_out = openpyxl.load_workbook("{{filePath}}")
    sheet_name = "{{sheet}}"
    ws_out = wb_out[sheet_name] if sheet_name and sheet_name in wb_out.sheetnames else wb_out.active
    headers_out = [c.value for c in next(ws_out.iter_rows(max_row=1))]
    col_map = {h: idx + 1 for idx, h in enumerate(headers_out) if h}
    for _h in [{{outCols}}]:
        if _h not in col_map:
            col_map[_h] = ws_out.max_column + 1
            ws_out.cell(row=1, column=col_map[_h]).value = _h
    with sync_playwright() as p:
        browser = p.chromium.launch(headless=False)
        page = browser.new_page()
        try:
            setup(page)
            for i, row in enumerate(data, start=2):
                result = run_row(page{{rowParam}})
                {{assignLines}}
                logging.info("Row processed successfully.")
            teardown(page)
        except Exception as e:
            logging.error("Error: " + str(e))
            import platform as _plat, datetime as _dt
            _ss_base = os.path.join(os.environ.get("APPDATA", os.path.expanduser("~")), "TalvaTor", "screenshots") if _plat.system() == "Windows" else os.path.join(os.path.expanduser("~"), ".config", "TalvaTor", "screenshots")
            os.makedirs(_ss_base, exist_ok=True)
            _ss_file = os.path.splitext(os.path.basename(__file__))[0] + "_" + _dt.datetime.now().strftime("%Y%m%d_%H%M%S") + ".png"
            _ss_path = os.path.join(_ss_base, _ss_file)
            try:
                page.screenshot(path=_ss_path)
                print("[NORDEREN:SCREENSHOT:" + _ss_path + "]", flush=True)
            except Exception:
                pass
            _ps_file = os.path.splitext(os.path.basename(__file__))[0] + "_" + _dt.datetime.now().strftime("%Y%m%d_%H%M%S") + "_source.html"
            _ps_path = os.path.join(_ss_base, _ps_file)
            try:
                with open(_ps_path, "w", encoding="utf-8") as _f: _f.write(page.content()[:100000])
                print("[NORDEREN:PAGESOURCE:" + _ps_path + "]", flush=True)
            except Exception:
                pass
            print("[NORDEREN:ERROR:" + str(e) + "]", flush=True)
            sys.exit(1)
        finally:
            browser.close()
            _norderen_print_tally()
    wb_out.save("{{filePath}}")
    logging.info("Bot finished.")
""";
        }

        // CSV path: run_row results are stored into the row dicts themselves, and _all_data keeps
        // the full list, so a dry run still rewrites every loaded row. After the run, rows from
        // the first blank one on are re-read by position and appended unchanged. The whole file is
        // then rewritten with the first row's keys as its header.
        if (config.SourceType is DataSourceType.Csv or DataSourceType.Text)
        {
            // Uses the same 16-space join as the Excel branch. Here each result becomes a new key
            // on the row dict, which the rewrite then emits as a column.
            var assignLines = string.Join("\n                ",
                mappedExtracts.Select(e => $"row[\"{PyEsc(e.OutputColumn)}\"] = result.get(\"{PySanitizeId(e.VariableName)}\", \"\")"));
            return $"""
def main():
    data = load_data()
    _all_data = data
    if os.environ.get('NORDEREN_DRY_RUN') == '1':
        data = data[:1]
        print('[INFO] Dry-run: processing only the first row.', flush=True)
    with sync_playwright() as p:
        browser = p.chromium.launch(headless=False)
        page = browser.new_page()
        try:
            setup(page)
            for row in data:
                result = run_row(page{rowParam})
                {assignLines}
                logging.info("Row processed successfully.")
            teardown(page)
        except Exception as e:
            logging.error("Error: " + str(e))
            import platform as _plat, datetime as _dt
            _ss_base = os.path.join(os.environ.get("APPDATA", os.path.expanduser("~")), "TalvaTor", "screenshots") if _plat.system() == "Windows" else os.path.join(os.path.expanduser("~"), ".config", "TalvaTor", "screenshots")
            os.makedirs(_ss_base, exist_ok=True)
            _ss_file = os.path.splitext(os.path.basename(__file__))[0] + "_" + _dt.datetime.now().strftime("%Y%m%d_%H%M%S") + ".png"
            _ss_path = os.path.join(_ss_base, _ss_file)
            try:
                page.screenshot(path=_ss_path)
                print("[NORDEREN:SCREENSHOT:" + _ss_path + "]", flush=True)
            except Exception:
                pass
            _ps_file = os.path.splitext(os.path.basename(__file__))[0] + "_" + _dt.datetime.now().strftime("%Y%m%d_%H%M%S") + "_source.html"
            _ps_path = os.path.join(_ss_base, _ps_file)
            try:
                with open(_ps_path, "w", encoding="utf-8") as _f: _f.write(page.content()[:100000])
                print("[NORDEREN:PAGESOURCE:" + _ps_path + "]", flush=True)
            except Exception:
                pass
            print("[NORDEREN:ERROR:" + str(e) + "]", flush=True)
            sys.exit(1)
        finally:
            browser.close()
            _norderen_print_tally()
    import csv
    # Rows from the first blank one on were not loaded; they are written back as they are.
    with open("{filePath}", encoding="utf-8") as f:
        _all_data = _all_data + list(csv.DictReader(f, delimiter="{sep}"))[len(_all_data):]
    with open("{filePath}", "w", newline="", encoding="utf-8") as f:
        writer = csv.DictWriter(f, fieldnames=_all_data[0].keys() if _all_data else [], delimiter="{sep}")
        writer.writeheader()
        writer.writerows(_all_data)
    logging.info(str(len(data)) + " record(s) updated in {filePath}")
    logging.info("Bot finished.")
""";
        }

        // Fallback for other source types: plain data-driven loop, no write-back.
        return BuildMainFunction("for row in data:", hasData: true, hasExtracts: true, hasOutput: false);
    }

    /// <summary>
    /// Main for a single configured source, or for none. callRow captures run_row's return only
    /// when extracts exist, and forLine chooses between iterating data and the one-pass [{}].
    /// onError decides how a failing row is wrapped. StopBot adds no per-row handler, so the outer
    /// except captures the error and exits.
    /// </summary>
    private static string BuildMainFunction(string forLine, bool hasData, bool hasExtracts, bool hasOutput,
        OnErrorBehavior onError = OnErrorBehavior.StopBot, int retryCount = 3)
    {
        var callRow = hasExtracts
            ? (hasData ? "result = run_row(page, row)" : "result = run_row(page)")
            : (hasData ? "run_row(page, row)" : "run_row(page)");

        // A dry run, signalled by an environment flag equal to "1", keeps only the first loaded
        // row.
        var lines = new List<string>
        {
            "def main():",
            "    data = load_data()",
            "    if os.environ.get('NORDEREN_DRY_RUN') == '1':",
            "        data = data[:1]",
            "        print('[INFO] Dry-run: processing only the first row.', flush=True)",
        };

        if (hasExtracts)
            lines.Add("    all_results = []");

        // _row_errors exists only for the handlers that keep going after a row fails. It is
        // checked after the browser closes.
        bool needsErrorCount = onError != OnErrorBehavior.StopBot;
        if (needsErrorCount)
            lines.Add("    _row_errors = 0");

        lines.AddRange(new[]
        {
            "    with sync_playwright() as p:",
            "        browser = p.chromium.launch(headless=False)",
            "        page = browser.new_page()",
            "        try:",
            "            setup(page)",
            $"            {forLine}",
        });

        if (onError == OnErrorBehavior.StopBot)
        {
            lines.Add($"                {callRow}");
            if (hasExtracts)
                lines.Add(hasOutput
                    ? "                all_results.append(result)"
                    : "                logging.info(\"Extracted: \" + str(result))");
            lines.Add("                logging.info(\"Row processed successfully.\")");
        }
        else if (onError == OnErrorBehavior.GoNextRow)
        {
            // GoNextRow: a failing row is counted, its screenshot, page source and error marker
            // are captured, and the loop moves on with the same page.
            lines.Add("                try:");
            lines.Add($"                    {callRow}");
            if (hasExtracts)
                lines.Add(hasOutput
                    ? "                    all_results.append(result)"
                    : "                    logging.info(\"Extracted: \" + str(result))");
            lines.Add("                    logging.info(\"Row processed successfully.\")");
            lines.Add("                except Exception as e:");
            lines.Add("                    _row_errors += 1");
            lines.Add("                    logging.error('Error in row: ' + str(e))");
            lines.AddRange(BuildErrorCaptureLines("                    "));
        }
        else if (onError == OnErrorBehavior.RetryRow)
        {
            // RetryRow: with retryCount 3, failures wait 2000, 4000 and 6000 ms (2000 × attempt)
            // before retrying. The fourth failure makes _attempt 4 > 3, so the row is counted,
            // captured and abandoned. A row therefore runs at most retryCount + 1 times, and a
            // success at any attempt breaks out.
            lines.Add("                _attempt = 0");
            lines.Add("                while True:");
            lines.Add("                    try:");
            lines.Add($"                        {callRow}");
            if (hasExtracts)
                lines.Add(hasOutput
                    ? "                        all_results.append(result)"
                    : "                        logging.info(\"Extracted: \" + str(result))");
            lines.Add("                        logging.info(\"Row processed successfully.\")");
            lines.Add("                        break");
            lines.Add("                    except Exception as e:");
            lines.Add("                        _attempt += 1");
            lines.Add($"                        if _attempt > {retryCount}:");
            lines.Add("                            _row_errors += 1");
            lines.Add($"                            logging.error('Error after {retryCount} attempts: ' + str(e))");
            lines.AddRange(BuildErrorCaptureLines("                            "));
            lines.Add("                            break");
            lines.Add("                        else:");
            lines.Add("                            logging.warning('Attempt ' + str(_attempt) + ' failed. Waiting...')");
            lines.Add("                            page.wait_for_timeout(2000 * _attempt)");
        }
        else if (onError == OnErrorBehavior.PauseAndNotify)
        {
            // PauseAndNotify: after capturing the error, the script prints a pause marker and
            // polls every 0.5 s for a resume or stop file in its own folder. The stop file wins if
            // both exist: it is removed, and sys.exit(1) raises SystemExit, which except Exception
            // does not catch, so only finally runs. The resume file is removed so the next pause
            // waits again.
            lines.Add("                try:");
            lines.Add($"                    {callRow}");
            if (hasExtracts)
                lines.Add(hasOutput
                    ? "                    all_results.append(result)"
                    : "                    logging.info(\"Extracted: \" + str(result))");
            lines.Add("                    logging.info(\"Row processed successfully.\")");
            lines.Add("                except Exception as e:");
            lines.Add("                    _row_errors += 1");
            lines.Add("                    logging.error('Error in row: ' + str(e))");
            lines.AddRange(BuildErrorCaptureLines("                    "));
            lines.Add("                    print('[NORDEREN:PAUSE_REQUESTED]', flush=True)");
            lines.Add("                    _resume_file = os.path.join(os.path.dirname(os.path.abspath(__file__)), '.norderen_resume')");
            lines.Add("                    _stop_file   = os.path.join(os.path.dirname(os.path.abspath(__file__)), '.norderen_stop')");
            lines.Add("                    logging.info('Bot paused. Waiting for user decision...')");
            lines.Add("                    while not os.path.exists(_resume_file) and not os.path.exists(_stop_file):");
            lines.Add("                        time.sleep(0.5)");
            lines.Add("                    if os.path.exists(_stop_file):");
            lines.Add("                        try: os.remove(_stop_file)");
            lines.Add("                        except: pass");
            lines.Add("                        logging.info('Bot stopped by user.')");
            lines.Add("                        sys.exit(1)");
            lines.Add("                    try: os.remove(_resume_file)");
            lines.Add("                    except: pass");
            lines.Add("                    logging.info('Resuming next row...')");
        }

        // Outer handler for anything not caught per row, including every exception under StopBot.
        // It captures the error and exits with status 1, so save_output and the row-error summary
        // below are skipped.
        lines.AddRange(new[]
        {
            "            teardown(page)",
            "        except Exception as e:",
            "            logging.error('Error: ' + str(e))",
        });
        lines.AddRange(_screenshotExceptLines);
        // finally runs on success, on the outer handler's exit and on the pause-stop exit, so the
        // browser is closed and the tally marker printed in each case.
        lines.AddRange(new[]
        {
            "        finally:",
            "            browser.close()",
            "            _norderen_print_tally()",
        });

        // save_output runs after the browser closes and before the row-error exit, so successful
        // rows are saved even when other rows failed.
        if (hasExtracts && hasOutput)
            lines.Add("    save_output(all_results)");

        // Any failed row makes the process exit with status 1 after the warning, even though the
        // remaining rows were processed.
        if (needsErrorCount)
        {
            lines.Add("    if _row_errors > 0:");
            lines.Add("        logging.warning(str(_row_errors) + ' row(s) with errors.')");
            lines.Add("        sys.exit(1)");
        }

        lines.Add("    logging.info(\"Bot finished.\")");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Main for recordings that use loop_dataset. run_row is called once with page only, and the
    /// loops inside its body load their datasets themselves. The dry-run flag only prints a notice
    /// here, since there is no row list to cut.
    /// </summary>
    private static string BuildInlineLoopMain(bool hasExtracts, bool hasOutput)
    {
        var callRun = hasExtracts ? "result = run_row(page)" : "run_row(page)";
        var lines = new List<string>
        {
            "def main():",
            "    if os.environ.get('NORDEREN_DRY_RUN') == '1':",
            "        print('[INFO] Dry-run active.', flush=True)",
            "    with sync_playwright() as p:",
            "        browser = p.chromium.launch(headless=False)",
            "        page = browser.new_page()",
            "        try:",
            "            setup(page)",
            $"            {callRun}",
            "            teardown(page)",
            "        except Exception as e:",
            "            logging.error('Error: ' + str(e))",
        };
        lines.AddRange(_screenshotExceptLines);
        lines.AddRange(new[]
        {
            "        finally:",
            "            browser.close()",
            "            _norderen_print_tally()",
        });
        // result is always bound when this line is reached, because a failing run_row exits in the
        // except block. An empty or None result saves an empty list.
        if (hasExtracts && hasOutput)
            lines.Add("    save_output([result] if result else [])");
        lines.Add("    logging.info(\"Bot finished.\")");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Loaders are separated by a blank line, and each defines load_&lt;NAME&gt;() for one source.
    /// </summary>
    private static string BuildDataSourceLoaders(List<DataSourceDefinition> sources) =>
        string.Join("\n\n", sources.Select(BuildDataSourceLoader));

    /// <summary>
    /// Builds load_&lt;NAME&gt;() for one data source, which returns a list of row dicts. The path
    /// or connection string goes through BuildSelectorPyExpr, so it may hold {tokens}. An empty
    /// SheetOrQuery means the active sheet for Excel, or SELECT * FROM &lt;NAME&gt; for SQL.
    /// </summary>
    private static string BuildDataSourceLoader(DataSourceDefinition ds)
    {
        var nameUpper     = ds.Name.ToUpperInvariant();
        var pathExpr      = BuildSelectorPyExpr(ds.PathOrConnection);
        var sep           = PyEsc(string.IsNullOrEmpty(ds.Separator) ? ";" : ds.Separator);
        var sheet         = PyEsc(ds.SheetOrQuery);
        var sqlQuery      = string.IsNullOrEmpty(ds.SheetOrQuery) ? $"SELECT * FROM {nameUpper}" : PyEsc(ds.SheetOrQuery);

        // Row keys differ by kind. Excel with headers and CSV strip and upper-case the header
        // text, so DATA and write-back references need upper-case columns. Headerless Excel uses
        // column letters, and SQL keeps the driver's names. Excel and CSV stop at the first fully
        // blank row. Unknown kinds yield one empty row. _col_letter maps 25 to Z and 26 to AA: 26
        // % 26 = 0 gives A, then 26 // 26 − 1 = 0 gives another A, then −1 stops.
        return ds.Kind switch
        {
            DataSourceKind.Excel when ds.HasHeaderRow => $"""
def load_{nameUpper}():
    import openpyxl
    wb = openpyxl.load_workbook({pathExpr}, read_only=True)
    ws = wb["{sheet}"] if "{sheet}" and "{sheet}" in wb.sheetnames else wb.active
    headers = [str(c.value).strip().upper() if c.value is not None else "" for c in next(ws.iter_rows(max_row=1))]
    rows = []
    for row in ws.iter_rows(min_row=2):
        values = [c.value for c in row]
        if all(v is None or str(v).strip() == "" for v in values):
            break
        rows.append(dict(zip(headers, values)))
    return rows
""".TrimEnd(),

            DataSourceKind.Excel => $$"""
def load_{{nameUpper}}():
    import openpyxl, string as _str
    def _col_letter(n):
        result = ""
        while True:
            result = _str.ascii_uppercase[n % 26] + result
            n = n // 26 - 1
            if n < 0:
                break
        return result
    wb = openpyxl.load_workbook({{pathExpr}}, read_only=True)
    ws = wb["{{sheet}}"] if "{{sheet}}" and "{{sheet}}" in wb.sheetnames else wb.active
    rows = []
    for row in ws.iter_rows(min_row=1):
        values = [c.value for c in row]
        if all(v is None or str(v).strip() == "" for v in values):
            break
        rows.append({_col_letter(i): v for i, v in enumerate(values)})
    return rows
""".TrimEnd(),

            DataSourceKind.Csv => $$"""
def load_{{nameUpper}}():
    import csv
    rows = []
    with open({{pathExpr}}, encoding="utf-8") as f:
        for row in csv.DictReader(f, delimiter="{{sep}}"):
            if all(not v or not str(v).strip() for v in row.values()):
                break
            rows.append({k.strip().upper(): v for k, v in row.items()})
    return rows
""".TrimEnd(),

            DataSourceKind.Sql => $"""
def load_{nameUpper}():
    import pyodbc
    conn = pyodbc.connect({pathExpr})
    cursor = conn.cursor()
    cursor.execute("{sqlQuery}")
    columns = [d[0] for d in cursor.description]
    rows = [dict(zip(columns, row)) for row in cursor.fetchall()]
    conn.close()
    return rows
""".TrimEnd(),

            DataSourceKind.Email => BuildEmailLoader(ds, nameUpper),
            _ => $$"""
def load_{{nameUpper}}():
    return [{}]
""".TrimEnd()
        };
    }

    /// <summary>
    /// Builds an IMAP load_&lt;NAME&gt;() in which each matching message becomes a row with FROM,
    /// SUBJECT, BODY, DATE and ATTACHMENTS, the last being the paths of saved files. The port
    /// defaults to 993 when zero or negative, and at least one message is kept.
    /// </summary>
    private static string BuildEmailLoader(DataSourceDefinition ds, string name)
    {
        var hostExpr          = BuildSelectorPyExpr(ds.EmailHost);
        var userExpr          = BuildSelectorPyExpr(ds.EmailUser);
        var passwordExpr      = BuildSelectorPyExpr(ds.EmailPassword);
        var folderExpr        = BuildSelectorPyExpr(string.IsNullOrWhiteSpace(ds.EmailFolder) ? "INBOX" : ds.EmailFolder);
        // Empty filters become empty strings, which both the server-side criteria and
        // _matches_filter treat as match-all.
        var fromFilterExpr    = BuildSelectorPyExpr(ds.EmailFilterFrom ?? "");
        var subjectFilterExpr = BuildSelectorPyExpr(ds.EmailFilterSubject ?? "");
        var bodyFilterExpr    = BuildSelectorPyExpr(ds.EmailFilterBody ?? "");
        var attachmentExtExpr = BuildSelectorPyExpr(ds.EmailAttachmentExt ?? "");
        var port              = ds.EmailPort > 0 ? ds.EmailPort : 993;
        // ids[-N:] keeps the last N ids the search returned; for example, N = 10 of 25 hits keeps
        // the final ten.
        var maxResults        = Math.Max(1, ds.EmailMaxResults);
        var useSsl            = ds.EmailUseSsl ? "True" : "False";
        var unseenOnly        = ds.EmailUnseenOnly ? "True" : "False";
        var hasAttachmentOnly = ds.EmailHasAttachmentOnly ? "True" : "False";
        var markAsRead        = ds.EmailMarkAsRead ? "True" : "False";

        // Filtering happens in two stages: SEARCH with "*" removed narrows the set on the server,
        // then _matches_filter checks From, Subject and body. For example, "invoice*paid" matches
        // "Invoice was paid" but not "paid invoice". Attachments are saved by base name into a
        // fresh temp folder, skipping "." and "..", and subject to the extension filter. The body
        // is the first text/plain part. Messages are flagged \Seen only if markAsRead is set and
        // every filter passed.
        return $$"""
def load_{{name}}():
    import imaplib, email, os, tempfile
    from email.header import decode_header

    def _decode(value):
        if not value:
            return ""
        parts = decode_header(value)
        out = []
        for text, enc in parts:
            if isinstance(text, bytes):
                out.append(text.decode(enc or "utf-8", errors="replace"))
            else:
                out.append(text)
        return "".join(out)

    # "*" wildcard match — same semantics as the Email Trigger's filters: split the
    # pattern on "*" and require each literal part to appear in order (case-insensitive).
    # No pattern means "match everything".
    def _matches_filter(text, pattern):
        if not pattern:
            return True
        parts = [p for p in pattern.split("*") if p]
        if not parts:
            return True
        text_lower = (text or "").lower()
        pos = 0
        for part in parts:
            idx = text_lower.find(part.lower(), pos)
            if idx < 0:
                return False
            pos = idx + len(part)
        return True

    _host = {{hostExpr}}
    _user = {{userExpr}}
    _password = {{passwordExpr}}
    _folder = {{folderExpr}}
    _from_filter = {{fromFilterExpr}}
    _subject_filter = {{subjectFilterExpr}}
    _body_filter = {{bodyFilterExpr}}
    # Leading "*" on an extension (e.g. "*.xlsx") is accepted but redundant — extension
    # matching is already a suffix check, so it's stripped here for a single code path.
    _attachment_exts = [e.strip().lower().lstrip("*") for e in {{attachmentExtExpr}}.split(",") if e.strip()]

    imap = imaplib.IMAP4_SSL(_host, {{port}}) if {{useSsl}} else imaplib.IMAP4(_host, {{port}})
    imap.login(_user, _password)
    imap.select(_folder or "INBOX")

    # IMAP SEARCH has no wildcard syntax — "*" is stripped here for a coarse,
    # server-side substring prefilter; the precise "*"-aware check happens below via
    # _matches_filter() once each message is actually fetched.
    criteria = ["UNSEEN" if {{unseenOnly}} else "ALL"]
    if _from_filter:
        criteria += ["FROM", _from_filter.replace("*", "")]
    if _subject_filter:
        criteria += ["SUBJECT", _subject_filter.replace("*", "")]
    if _body_filter:
        criteria += ["BODY", _body_filter.replace("*", "")]

    status, data = imap.search(None, *criteria)
    ids = data[0].split() if data and data[0] else []
    ids = ids[-{{maxResults}}:]

    download_dir = tempfile.mkdtemp(prefix="norderen_email_{{name}}_")
    rows = []
    for mid in ids:
        status, msg_data = imap.fetch(mid, "(RFC822)")
        if status != "OK" or not msg_data or not msg_data[0]:
            continue
        msg = email.message_from_bytes(msg_data[0][1])

        from_val = _decode(msg.get("From", ""))
        subject_val = _decode(msg.get("Subject", ""))
        if not _matches_filter(from_val, _from_filter):
            continue
        if not _matches_filter(subject_val, _subject_filter):
            continue

        body = ""
        attachments = []
        for part in msg.walk():
            if part.get_content_maintype() == "multipart":
                continue
            cd = part.get("Content-Disposition", "") or ""
            filename = part.get_filename()
            if filename or "attachment" in cd:
                fname = os.path.basename(_decode(filename or "").replace("\\", "/"))
                if fname and fname not in (".", ".."):
                    ext = os.path.splitext(fname)[1].lower()
                    if _attachment_exts and ext not in _attachment_exts:
                        continue
                    fpath = os.path.join(download_dir, fname)
                    with open(fpath, "wb") as fh:
                        fh.write(part.get_payload(decode=True) or b"")
                    attachments.append(fpath)
            elif part.get_content_type() == "text/plain" and not body:
                payload = part.get_payload(decode=True)
                if payload:
                    body = payload.decode(part.get_content_charset() or "utf-8", errors="replace")

        if not _matches_filter(body, _body_filter):
            continue
        if {{hasAttachmentOnly}} and not attachments:
            continue

        rows.append({
            "FROM": from_val,
            "SUBJECT": subject_val,
            "BODY": body,
            "DATE": msg.get("Date", ""),
            "ATTACHMENTS": attachments,
        })

        if {{markAsRead}}:
            imap.store(mid, "+FLAGS", "\\Seen")

    imap.close()
    imap.logout()
    return rows
""";
    }

    /// <summary>
    /// Main for session data sources without an inline loop. All datasets load before the browser
    /// starts, and a dry run cuts only the primary. Secondary rows pair with primary rows by index,
    /// and a shorter secondary yields {}: with a primary of 3 rows and a secondary of 2, the third
    /// pass gets {}. There is no per-row error handling, so the first exception ends the run with
    /// status 1.
    /// </summary>
    private static string BuildMainFunctionWithDataSources(
        DataSourceDefinition primary,
        List<DataSourceDefinition> secondaries,
        bool hasExtracts,
        bool hasOutput)
    {
        var primaryAlias    = primary.Name.ToUpperInvariant();
        var secondaryNames  = secondaries.Select(s => s.Name.ToUpperInvariant()).ToList();
        // Arguments are positional: page, the primary row, then each secondary row in source
        // order.
        var runArgs         = string.Join(", ", new[] { "page", "ds_" + primaryAlias }.Concat(secondaryNames.Select(s => "ds_" + s)));
        var callRun         = hasExtracts ? $"result = run_row({runArgs})" : $"run_row({runArgs})";

        var lines = new List<string>
        {
            "def main():",
            "    _all_" + primaryAlias + " = load_" + primaryAlias + "()",
        };
        foreach (var s in secondaryNames)
            lines.Add($"    _all_{s} = load_{s}()");

        lines.AddRange(new[]
        {
            "    if os.environ.get('NORDEREN_DRY_RUN') == '1':",
            $"        _all_{primaryAlias} = _all_{primaryAlias}[:1]",
            "        print('[INFO] Dry-run: processing only the first row.', flush=True)",
        });

        if (hasExtracts)
            lines.Add("    all_results = []");

        lines.AddRange(new[]
        {
            "    with sync_playwright() as p:",
            "        browser = p.chromium.launch(headless=False)",
            "        page = browser.new_page()",
            "        try:",
            "            setup(page)",
            $"            for _idx, ds_{primaryAlias} in enumerate(_all_{primaryAlias}):",
        });

        // Bound before run_row, so a secondary shorter than the primary passes {} instead of
        // raising IndexError.
        foreach (var s in secondaryNames)
            lines.Add($"                ds_{s} = _all_{s}[_idx] if _idx < len(_all_{s}) else {{}}");

        lines.Add($"                {callRun}");

        if (hasExtracts)
            lines.Add(hasOutput
                ? "                all_results.append(result)"
                : "                logging.info(\"Extracted: \" + str(result))");

        lines.Add("                logging.info(\"Row processed successfully.\")");
        lines.AddRange(new[]
        {
            "            teardown(page)",
            "        except Exception as e:",
            "            logging.error('Error: ' + str(e))",
        });
        lines.AddRange(_screenshotExceptLines);
        lines.AddRange(new[]
        {
            "        finally:",
            "            browser.close()",
            "            _norderen_print_tally()",
        });

        if (hasExtracts && hasOutput)
            lines.Add("    save_output(all_results)");

        lines.Add("    logging.info(\"Bot finished.\")");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Builds load_data() for the single configured source. Excel and CSV stop at the first blank
    /// row. Assets come from NORDEREN_ASSET_* variables as one row, and text files give one LINHA
    /// per non-blank line.
    /// </summary>
    private static string BuildDataLoader(BotConfig config) => config.SourceType switch
    {
        DataSourceType.Excel  => $"""
def load_data():
    import openpyxl
    wb = openpyxl.load_workbook("{PyEsc(config.FilePath)}", read_only=True)
    ws = wb["{PyEsc(config.SheetName)}"] if "{PyEsc(config.SheetName)}" else wb.active
    headers = [cell.value for cell in next(ws.iter_rows(max_row=1))]
    rows = []
    for row in ws.iter_rows(min_row=2):
        values = [c.value for c in row]
        # Stop at the first completely empty record
        if all(v is None or str(v).strip() == "" for v in values):
            break
        rows.append(dict(zip(headers, values)))
    return rows
""".TrimEnd(),
        DataSourceType.Csv    => $"""
def load_data():
    import csv
    rows = []
    with open("{PyEsc(config.FilePath)}", encoding="utf-8") as f:
        for row in csv.DictReader(f, delimiter="{PyEsc(string.IsNullOrEmpty(config.Separator) ? ";" : config.Separator)}"):
            # Stop at the first row where all values are empty
            if all(not v or not str(v).strip() for v in row.values()):
                break
            rows.append(row)
    return rows
""".TrimEnd(),
        DataSourceType.Sqlite => $"""
def load_data():
    import sqlite3
    conn = sqlite3.connect("{PyEsc(config.FilePath)}")
    conn.row_factory = sqlite3.Row
    rows = conn.execute("SELECT * FROM {PyEsc(config.TableName)}").fetchall()
    conn.close()
    return [dict(r) for r in rows]
""".TrimEnd(),
        DataSourceType.PostgreSQL => $"""
def load_data():
    import psycopg2, psycopg2.extras
    conn = psycopg2.connect("{PyEsc(config.ConnectionString)}")
    cur = conn.cursor(cursor_factory=psycopg2.extras.RealDictCursor)
    cur.execute("SELECT * FROM {PyEsc(config.TableName)}")
    rows = cur.fetchall()
    conn.close()
    return [dict(r) for r in rows]
""".TrimEnd(),
        DataSourceType.Assets => """
def load_data():
    import os
    prefix = 'NORDEREN_ASSET_'
    assets = {k[len(prefix):]: v for k, v in os.environ.items() if k.startswith(prefix)}
    if not assets:
        raise RuntimeError('Nenhum asset injetado. Execute o bot pelo TalvaTor Agent.')
    return [assets]
""".TrimEnd(),
        DataSourceType.Text => $$"""
def load_data():
    with open("{{PyEsc(config.FilePath)}}", encoding="utf-8") as f:
        return [{"LINHA": line.rstrip()} for line in f if line.strip()]
""".TrimEnd(),
        _ => """
def load_data():
    return [{}]
""".TrimEnd()
    };

    /// <summary>
    /// Builds save_output(results) for the configured target; an empty string means no function is
    /// emitted. Mapped extracts fix both the column order and the headers. Without them, each
    /// result dict is written in its own key order.
    /// </summary>
    private static string BuildOutputSaver(BotConfig config, List<RecordedInteraction> extracts)
    {
        if (config.OutputTarget == OutputTargetType.None) return "";

        var path  = PyEsc(config.OutputFilePath);
        var sheet = PyEsc(config.OutputSheetName);

        var mapped = extracts
            .Where(e => !string.IsNullOrEmpty(e.OutputColumn) && !string.IsNullOrEmpty(e.VariableName))
            .ToList();

        // Excel append: the workbook is created if missing, and the sheet falls back to the active
        // one. The header row is written only when the sheet is empty (max_row 1 with A1 None, as
        // in a new workbook), so appending to an existing sheet never repeats headers.
        if (config.OutputTarget == OutputTargetType.ExcelAppend)
        {
            if (mapped.Count > 0)
            {
                var headerList = string.Join(", ", mapped.Select(e => $"\"{PyEsc(e.OutputColumn)}\""));
                var valueList  = string.Join(", ", mapped.Select(e => $"r.get(\"{PySanitizeId(e.VariableName)}\", \"\")"));
                return $"""
def save_output(results):
    import openpyxl, os
    path = "{path}"
    wb = openpyxl.load_workbook(path) if os.path.exists(path) else openpyxl.Workbook()
    sheet_name = "{sheet}"
    ws = wb[sheet_name] if sheet_name and sheet_name in wb.sheetnames else wb.active
    if ws.max_row == 1 and ws.cell(1, 1).value is None:
        ws.append([{headerList}])
    for r in results:
        ws.append([{valueList}])
    wb.save(path)
    logging.info(str(len(results)) + " record(s) saved to " + path)
""";
            }
            // Unmapped Excel append writes each result dict's values in insertion order and never
            // writes a header row.
            return $"""
def save_output(results):
    import openpyxl, os
    path = "{path}"
    wb = openpyxl.load_workbook(path) if os.path.exists(path) else openpyxl.Workbook()
    sheet_name = "{sheet}"
    ws = wb[sheet_name] if sheet_name and sheet_name in wb.sheetnames else wb.active
    for r in results:
        ws.append(list(r.values()))
    wb.save(path)
    logging.info(str(len(results)) + " record(s) saved to " + path)
""";
        }

        // CSV append: the file is opened in append mode, so the header is written only when the
        // file did not exist before the call.
        if (config.OutputTarget == OutputTargetType.CsvAppend)
        {
            if (mapped.Count > 0)
            {
                var headerList  = string.Join(", ", mapped.Select(e => $"\"{PyEsc(e.OutputColumn)}\""));
                var writerArgs  = string.Join(", ", mapped.Select(e => $"\"{PyEsc(e.OutputColumn)}\": r.get(\"{PySanitizeId(e.VariableName)}\", \"\")"));
                // Triple braces emit a literal Python dict around the pairs, e.g.
                // writer.writerow({"Status": r.get("status", "")}).
                var writerCall  = $"writer.writerow({{{writerArgs}}})";
                return $"""
def save_output(results):
    import csv, os
    path = "{path}"
    file_exists = os.path.exists(path)
    with open(path, "a", newline="", encoding="utf-8") as f:
        writer = csv.DictWriter(f, fieldnames=[{headerList}])
        if not file_exists:
            writer.writeheader()
        for r in results:
            {writerCall}
    logging.info(str(len(results)) + " record(s) saved to " + path)
""";
            }
            // Unmapped CSV takes its columns from the first result's keys. With no results nothing
            // is written, though opening in append mode still creates the file.
            return $"""
def save_output(results):
    import csv, os
    path = "{path}"
    file_exists = os.path.exists(path)
    with open(path, "a", newline="", encoding="utf-8") as f:
        if results:
            writer = csv.DictWriter(f, fieldnames=results[0].keys())
            if not file_exists:
                writer.writeheader()
            writer.writerows(results)
    logging.info(str(len(results)) + " record(s) saved to " + path)
""";
        }

        return "";
    }

    // Increments the per-action-type counter in _norderen_tally.
    private static string TallyLine(string indent, string actionType) =>
        $"{indent}_norderen_tally['{actionType}'] = _norderen_tally.get('{actionType}', 0) + 1";

    /// <summary>
    /// Turns one phase's interactions into indented Python lines. Control markers (if, elif, else,
    /// end_if, loops, end_loop) only emit their header lines and move the indent. Every other type
    /// emits a log line, the action, any output or write-back lines, a tally increment, an optional
    /// screenshot and an optional delay.
    /// </summary>
    private static string BuildActionLines(
        List<RecordedInteraction> interactions,
        bool enableScreenshots = false,
        string? downloadFolder = null,
        List<DataSourceDefinition>? dataSources = null)
    {
        if (interactions.Count == 0) return "    pass";

        // A structurally broken sequence is rejected before any Python is produced.
        var errors = StructureValidator.Validate(interactions);
        // The exception propagates out of BuildScript and GenerateAsync, so no script is written
        // for a structure that fails validation. Each message goes on its own bullet line.
        if (errors.Count > 0)
            throw new InvalidOperationException(
                "Invalid control structure:\n" +
                string.Join("\n", errors.Select(e => "  • " + e.Message)));

        var lines  = new List<string>();
        // The indent starts at the function-body level and grows by four spaces for each open
        // block.
        var indent = "    ";

        // A block that closes with nothing inside gets a `pass`, so no empty indented block is emitted.
        void EnsureBlockNotEmpty()
        {
            // Example: an if followed directly by end_if leaves "if ...:" as the last line, so
            // pass is added before the dedent.
            if (lines.Count > 0 && lines[^1].TrimEnd().EndsWith(':'))
                lines.Add(indent + "pass");
        }

        // Nome das datasets USADAS como destino de Write-back (DS_X.campo) em alguma extracção.
        // Só estas ganham o save-back no fim do loop — as que o bot apenas lê não são regravadas.
        var writeBackDatasets = ComputeWriteBackDatasets(interactions);

        // Open loops: type, dataset name and whether the dataset gets a save-back when the loop ends.
        var loopStack = new Stack<(string Type, string Dataset, bool Guarded)>();
        foreach (var interaction in interactions)
        {
            var actionType = interaction.Type;

            // if_custom uses Value verbatim as the Python condition. if_element_exists counts
            // matches of the first selector on page at that moment without waiting, so an element
            // that appears later still takes the false branch; with no selectors the condition is
            // True. if_value_equals compares a sanitized variable with a string literal, e.g.
            // variable "Status" and value "OK" give status == "OK".
            if (actionType == "if_element_exists"
             || actionType == "if_value_equals"
             || actionType == "if_custom")
            {
                // Converte seletores para expressões Python condicionais
                var conditionSelectorsPy = string.Join(", ",
                    interaction.Selectors.Select(BuildSelectorPyExpr));

                // Condição: if_element_exists → verifica se elemento aparece
                var condition = actionType switch
                {
                    "if_custom"   => string.IsNullOrWhiteSpace(interaction.Value)
                                         ? "True  # TODO: define the condition"
                                         : interaction.Value,
                    "if_element_exists" when conditionSelectorsPy.Length > 0 =>
                        $"page.locator({BuildSelectorPyExpr(interaction.Selectors.First())}).count() > 0",
                    "if_element_exists" =>
                        "True  # TODO: define the condition's selector",
                    _ =>
                        $"{PySanitizeId(interaction.VariableName)} == \"{PyEsc(interaction.Value)}\""
                };

                // Emits a readable log line with the condition label, then the `if <expr>:` itself.
                var conditionLabel = interaction.ConditionLabel
                    ?? (interaction.Type == "if_custom" ? interaction.Value : null)
                    ?? interaction.Type;
                lines.Add(indent + "logging.info(\"→ condition: " + PyEsc(conditionLabel) + "\")");
                lines.Add(indent + "if " + condition + ":");
                indent += "    ";
                continue;
            }

            if (actionType == "elseif_custom")
            {
                // Closes the previous branch and opens an `elif` with the given condition.
                EnsureBlockNotEmpty();
                // Dedenting only when at least eight spaces are present keeps the indent from
                // dropping below the function body.
                if (indent.Length >= 8) indent = indent[..^4];
                var condition = string.IsNullOrWhiteSpace(interaction.Value)
                    ? "True  # TODO: define the condition"
                    : interaction.Value;
                // The elif is written at the if's own level, hence the dedent before it and the
                // indent after it.
                lines.Add(indent + "elif " + condition + ":");
                indent += "    ";
                continue;
            }

            if (actionType == "else_branch")
            {
                EnsureBlockNotEmpty();
                if (indent.Length >= 8) indent = indent[..^4];
                lines.Add(indent + "else:");
                indent += "    ";
                continue;
            }

            if (actionType == "end_if")
            {
                EnsureBlockNotEmpty();
                if (indent.Length >= 8) indent = indent[..^4];
                continue;
            }

            // Each user line keeps its own leading spaces after the current indent, so nested
            // blocks inside the snippet keep their relative structure. Blank lines are emitted
            // empty.
            if (actionType == "custom_code")
            {
                // The user's raw Python block, verbatim, each line prefixed with the current indentation.
                var codeLines = (interaction.Value ?? "").Replace("\r\n", "\n").Split('\n');
                if (codeLines.All(string.IsNullOrWhiteSpace))
                {
                    lines.Add(indent + "pass  # empty custom code block");
                    continue;
                }
                foreach (var codeLine in codeLines)
                    lines.Add(string.IsNullOrWhiteSpace(codeLine) ? "" : indent + codeLine);
                continue;
            }

            // Value names the dataset, upper-cased to match load_<NAME>(), and Key names the index
            // variable, defaulting to _loop_idx. Each row is bound to ds_<NAME>, which
            // {DATA.<NAME>.col} placeholders and write-back assignments read and write.
            if (actionType == "loop_dataset")
            {
                // O valor guarda o nome da dataset a iterar
                var loopDataset = (interaction.Value ?? "").ToUpperInvariant();
                var loopCounter = PySanitizeId(string.IsNullOrEmpty(interaction.Key) ? "_loop_idx" : interaction.Key);
                var needsWriteBack = writeBackDatasets.Contains(loopDataset);
                lines.Add(indent + $"logging.info(\"→ loop: {PyEsc(interaction.Value ?? loopDataset)}\")");
                // A write-back target keeps its rows in _data_<NAME>, and the extract's assignment
                // mutates those same dicts, so the save-back after end_loop writes the updated
                // values. Other datasets are iterated straight from the loader.
                if (needsWriteBack)
                {
                    // O save-back grava TODAS as linhas da dataset, por isso ela fica numa lista.
                    lines.Add($"{indent}_data_{loopDataset} = list(load_{loopDataset}())");
                    lines.Add($"{indent}for {loopCounter}, ds_{loopDataset} in enumerate(_data_{loopDataset}):");
                }
                else
                {
                    lines.Add($"{indent}for {loopCounter}, ds_{loopDataset} in enumerate(load_{loopDataset}()):");
                }
                // The write-back flag travels with the loop so that end_loop knows whether to emit
                // a save-back.
                loopStack.Push(("dataset", loopDataset, needsWriteBack));
                indent += "    ";
                // This is emitted as the first line of the loop body, so
                // _norderen_tally["__iterations__"] grows by one per pass of every dataset or
                // range loop, nested loops included.
                lines.Add(TallyLine(indent, IterationCountKey));
                continue;
            }

            if (actionType == "loop_range")
            {
                // Value is emitted as the range() argument as written, so it may be a number or a
                // Python expression; empty means 1, and the counter defaults to i.
                var loopCounter = PySanitizeId(string.IsNullOrEmpty(interaction.VariableName) ? "i" : interaction.VariableName);
                var loopCount = string.IsNullOrWhiteSpace(interaction.Value) ? "1" : interaction.Value;
                lines.Add(indent + $"logging.info(\"→ loop: range({PyEsc(loopCount)})\")");
                lines.Add($"{indent}for {loopCounter} in range({loopCount}):");
                loopStack.Push(("range", "", false));
                indent += "    ";
                lines.Add(TallyLine(indent, IterationCountKey));
                continue;
            }

            if (actionType == "end_loop")
            {
                EnsureBlockNotEmpty();
                // Save-back lines go out after the dedent, so they run once when the loop
                // finishes, not on every pass. An end_loop with an empty stack only dedents, and a
                // dataset missing from dataSources gets no save-back.
                if (indent.Length >= 8) indent = indent[..^4];

                if (loopStack.Count > 0)
                {
                    var (poppedType, loopDs, guarded) = loopStack.Pop();
                    if (poppedType == "dataset" && guarded && dataSources is not null)
                    {
                        // Names are compared upper-cased, so a source named Clientes matches a
                        // loop over clientes.
                        var loopDataSource = dataSources.FirstOrDefault(d => d.Name.ToUpperInvariant() == loopDs);
                        if (loopDataSource is not null)
                            lines.AddRange(BuildDataSourceSaveBackLines(indent, loopDs, loopDataSource));
                    }
                }

                continue;
            }

            // navigate e scroll não têm seletor → código directo
            if (actionType == "navigate")
            {
                // URL precedence: a recorded template first, then a Url containing "{" turned into
                // an f-string, otherwise a plain literal. For example, ".../pedido/{ID}" becomes
                // an f-string that reads row.get("ID", "").
                var urlExpr = !string.IsNullOrEmpty(interaction.UrlTemplate)
                    ? BuildSelectorPyExpr(interaction.UrlTemplate)
                    : (interaction.Url?.Contains('{') == true)
                        ? BuildSelectorPyExpr(interaction.Url)
                        : $"\"{PyEsc(interaction.Url)}\"";
                var navLogMsg = !string.IsNullOrEmpty(interaction.ActionLabel)
                    ? $"\"{PyEsc(interaction.ActionLabel)}: \" + {urlExpr}"
                    : $"\"→ navigate: \" + {urlExpr}";
                lines.Add(indent + "logging.info(" + navLogMsg + ")");
                // domcontentloaded does not wait for images and other subresources. Later element
                // actions still wait for visibility through _find.
                lines.Add(indent + "page.goto(" + urlExpr + ", wait_until=\"domcontentloaded\")");
                lines.Add(indent + "logging.info(\"  ✓ navigate\")");
                lines.Add(TallyLine(indent, "navigate"));
                if (interaction.DelayMs > 0)
                    lines.Add($"{indent}page.wait_for_timeout({interaction.DelayMs})");
                continue;
            }

            if (actionType == "scroll")
            {
                // When a URL template is recorded, the scroll first waits up to 10 s for the page
                // URL to match it.
                if (!string.IsNullOrEmpty(interaction.UrlTemplate))
                    lines.Add(indent + "page.wait_for_url(" + BuildSelectorPyExpr(interaction.UrlTemplate) + ", timeout=10000)");
                lines.Add(indent + $"logging.info(\"→ scroll: Y={interaction.ScrollY}\")");
                // The coordinates are absolute window positions, not offsets from the current
                // scroll.
                lines.Add(indent + $"page.evaluate(\"window.scrollTo({interaction.ScrollX}, {interaction.ScrollY})\")");
                lines.Add(indent + "logging.info(\"  ✓ scroll\")");
                lines.Add(TallyLine(indent, "scroll"));
                if (interaction.DelayMs > 0)
                    lines.Add($"{indent}page.wait_for_timeout({interaction.DelayMs})");
                continue;
            }

            // Element actions likewise wait up to 10 s for a recorded URL template before the log
            // line and the action.
            if (!string.IsNullOrEmpty(interaction.UrlTemplate))
                lines.Add(indent + "page.wait_for_url(" + BuildSelectorPyExpr(interaction.UrlTemplate) + ", timeout=10000)");

            // Sem seletores, o XPath gravado é usado como seletor xpath=.
            var effectiveSelectors = interaction.Selectors.Count > 0
                ? interaction.Selectors
                : interaction.XPath is not null
                    ? new List<string> { $"xpath={interaction.XPath}" }
                    : interaction.Selectors;

            // With neither selectors nor XPath the list is empty. key then falls back to
            // page.keyboard, while other actions call _find with no selectors, which raises
            // RuntimeError after its retries.
            var selectorsPy = string.Join(", ", effectiveSelectors.Select(BuildSelectorPyExpr));
            var mappedColumn = interaction.MappedColumn;
            var assetRef    = interaction.AssetRef;
            // For type and select, the value source is chosen in this order: the PARAM environment
            // variable, the ASSET environment variable (dots become underscores), the mapped row
            // column, a templated Value, then the literal Value. A mapped column reads row, which
            // run_row has but setup() and teardown() do not.
            var paramName   = interaction.ParamName;
            var variableId  = PySanitizeId(interaction.VariableName);
            // A type action recorded on a select element fills it with select_option instead of
            // fill.
            var fillMethod  = interaction.Tag == "select" ? "select_option" : "fill";
            // A recorded frame selector makes _find search inside that frame through
            // frame_locator; otherwise it searches the whole page.
            var scope       = string.IsNullOrEmpty(interaction.FrameLocator)
                ? "page"
                : $"page.frame_locator(\"{PyEsc(interaction.FrameLocator)}\")";
            // Action label preferred; for keys the key name, otherwise the display label.
            var log = !string.IsNullOrEmpty(interaction.ActionLabel)
                ? PyEsc(interaction.ActionLabel)
                : interaction.Type == "key"
                    ? PyEsc(interaction.Key ?? "")
                    : PyEsc(interaction.DisplayLabel);

            lines.Add(indent + $"logging.info(\"→ {interaction.Type}: {log}\")");

            // Interactions flagged TriggerDownload, and extract_table, skip the generic success
            // log and the per-action screenshot. Download clicks and extract_table log their own
            // result instead.
            var useInlineScreenshot = interaction.TriggerDownload || interaction.Type == "extract_table";
            if (interaction.Type == "click" && interaction.TriggerDownload)
            {
                // The download folder is the configured one, else ~/Downloads, and it is created
                // with parents before saving. The file name is the recorded one or the browser's
                // suggested name.
                var dlFolderExpr = !string.IsNullOrWhiteSpace(downloadFolder)
                    ? $"\"{PyEsc(downloadFolder)}\""
                    : "os.path.join(os.path.expanduser('~'), 'Downloads')";
                var dlFilenameExpr = !string.IsNullOrWhiteSpace(interaction.DownloadFilename)
                    ? $"\"{PyEsc(interaction.DownloadFilename!)}\""
                    : "_dl.suggested_filename";

                // The click sits inside expect_download so that the download it triggers is
                // caught; _dl_info.value is read after the block.
                lines.Add(indent + "with page.expect_download() as _dl_info:");
                lines.Add(indent + $"    _find({scope}, [{selectorsPy}]).click()");
                lines.Add(indent + "_dl = _dl_info.value");
                lines.Add(indent + "_dl_folder = " + dlFolderExpr);
                lines.Add(indent + "import pathlib; pathlib.Path(_dl_folder).mkdir(parents=True, exist_ok=True)");
                lines.Add(indent + "_dl.save_as(os.path.join(_dl_folder, " + dlFilenameExpr + "))");
                lines.Add(indent + "logging.info(\"  ✓ download: \" + str(_dl.suggested_filename))");
            }
            else if (interaction.Type == "extract_table")
            {
                // Captura todas as linhas de {tbody tr} e mapeia colunas pelos headers de {thead th}.
                // Se não houver tbody separado nem headers, cada <tr> direto em {scope} é tratado como linha.
                lines.Add(indent + $"_tbl = _find({scope}, [{selectorsPy}])");
                // Headers come from thead cells, else from the first row's cells. Rows with as
                // many cells as there are headers become header-keyed dicts. Other non-empty rows
                // are kept as plain lists, so the variable can hold a mix of both.
                lines.Add(indent + $"_ths = _tbl.locator(\"thead th,thead td\").all()");
                lines.Add(indent + $"if not _ths: _ths = _tbl.locator(\"tr:first-child th,tr:first-child td\").all()");
                lines.Add(indent + $"_heads = [h.inner_text().strip() for h in _ths]");
                lines.Add(indent + $"_tbody = \"tbody tr\" if _tbl.locator(\"tbody\").count() > 0 else \"tr\"");
                lines.Add(indent + $"{variableId} = []");
                lines.Add(indent + $"for _tr in _tbl.locator(_tbody).all():");
                lines.Add(indent + $"    _cols = [c.inner_text().strip() for c in _tr.locator(\"td,th\").all()]");
                lines.Add(indent + $"    if _heads and len(_cols) == len(_heads): {variableId}.append(dict(zip(_heads, _cols)))");
                lines.Add(indent + $"    elif _cols: {variableId}.append(_cols)");
                lines.Add(indent + $"logging.info(\"  ✓ extract_table: \" + str(len({variableId})) + \" linha(s)\")");

                // extract_table output goes only to CSV or Excel append. Other destinations leave
                // the list in the variable for run_row's return.
                if (interaction.OutputDest == ExtractOutputDestination.AppendCsv
                    && !string.IsNullOrEmpty(interaction.OutputFilePath))
                {
                    lines.AddRange(BuildExtractTableCsvLines(indent, variableId, interaction.OutputFilePath));
                }
                else if (interaction.OutputDest == ExtractOutputDestination.AppendExcel
                    && !string.IsNullOrEmpty(interaction.OutputFilePath))
                {
                    lines.AddRange(BuildExtractTableExcelLines(indent, variableId, interaction.OutputFilePath, interaction.OutputSheetName));
                }
            }
            else
            {
                // alt_click emits a plain click. file_upload uses VariableName as the file path
                // when set, otherwise Value. checkbox checks only when Value is exactly "true". An
                // unknown type becomes a comment line, so the script still parses.
                var actionCode = interaction.Type switch
                {
                    "click"        => $"{indent}_find({scope}, [{selectorsPy}]).click()",
                    "hover"        => $"{indent}_find({scope}, [{selectorsPy}]).hover()",
                    "right_click"  => $"{indent}_find({scope}, [{selectorsPy}]).click(button='right')",
                    "double_click" => $"{indent}_find({scope}, [{selectorsPy}]).dblclick()",
                    "extract"      => $"{indent}{variableId} = _find({scope}, [{selectorsPy}]).inner_text().strip()",
                    "wait_for"     => interaction.WaitState == "hidden"
                                        ? $"{indent}_wait_hidden({scope}, [{selectorsPy}])"
                                        : $"{indent}_find({scope}, [{selectorsPy}], timeout=30000)",
                    "alt_click"    => $"{indent}_find({scope}, [{selectorsPy}]).click()",
                    "key"          => effectiveSelectors.Count > 0
                                        ? $"{indent}_find({scope}, [{selectorsPy}]).press(\"{PyEsc(interaction.Key)}\")"
                                        : $"{indent}page.keyboard.press(\"{PyEsc(interaction.Key)}\")",
                    "file_upload"  => !string.IsNullOrWhiteSpace(interaction.VariableName)
                                        ? $"{indent}_find({scope}, [{selectorsPy}]).set_input_files(\"{PyEsc(interaction.VariableName)}\")"
                                        : $"{indent}_find({scope}, [{selectorsPy}]).set_input_files(\"{PyEsc(interaction.Value)}\")  # TODO: ajuste o caminho completo",
                    "type"         => paramName is not null
                                        // parâmetro lido do ambiente (NORDEREN_PARAM_<nome>)
                                        ? $"{indent}_find({scope}, [{selectorsPy}]).{fillMethod}(str(os.environ.get(\"NORDEREN_PARAM_{paramName!.ToUpper()}\", \"\")))"
                                        : assetRef is not null
                                            // asset injectado no ambiente do bot (NORDEREN_ASSET_<ref>)
                                            ? $"{indent}_find({scope}, [{selectorsPy}]).{fillMethod}(str(os.environ.get(\"NORDEREN_ASSET_{PyEsc(assetRef!.Replace('.', '_').ToUpper())}\", \"\")))"
                                            : mappedColumn is not null
                                                ? $"{indent}_find({scope}, [{selectorsPy}]).{fillMethod}(str(row.get(\"{PyEsc(mappedColumn)}\", \"\")))"
                                                : (interaction.Value?.Contains('{') == true
                                                    ? $"{indent}_find({scope}, [{selectorsPy}]).{fillMethod}({BuildSelectorPyExpr(interaction.Value)})"
                                                    : $"{indent}_find({scope}, [{selectorsPy}]).{fillMethod}(\"{PyEsc(interaction.Value)}\")"),
                    "select"       => paramName is not null
                                        ? $"{indent}_find({scope}, [{selectorsPy}]).select_option(str(os.environ.get(\"NORDEREN_PARAM_{paramName!.ToUpper()}\", \"\")))"
                                        : assetRef is not null
                                            ? $"{indent}_find({scope}, [{selectorsPy}]).select_option(str(os.environ.get(\"NORDEREN_ASSET_{PyEsc(assetRef!.Replace('.', '_').ToUpper())}\", \"\")))"
                                            : mappedColumn is not null
                                                ? $"{indent}_find({scope}, [{selectorsPy}]).select_option(str(row.get(\"{PyEsc(mappedColumn)}\", \"\")))"
                                                : $"{indent}_find({scope}, [{selectorsPy}]).select_option(\"{PyEsc(interaction.Value)}\")",
                    "checkbox"     => $"{indent}_find({scope}, [{selectorsPy}]).set_checked({(interaction.Value == "true" ? "True" : "False")})",
                    _              => $"{indent}# unknown action: {interaction.Type}"
                };

                lines.Add(actionCode);
            }

            if (interaction.Type == "extract")
            {
                // WriteBack stores the extracted text into the named dataset's current row dict.
                // For example, OutputColumn "clientes.status" emits ds_CLIENTES["status"] = <var>:
                // the part before the first dot is upper-cased and the column part is kept as
                // written. A value that starts with a dot emits nothing.
                if (interaction.OutputDest == ExtractOutputDestination.WriteBack
                    && !string.IsNullOrEmpty(interaction.OutputColumn))
                {
                    // OutputColumn is a "<DATASET>.<col>" pair.
                    var dotIdx  = interaction.OutputColumn.IndexOf('.');
                    if (dotIdx > 0)
                    {
                        var dsName  = interaction.OutputColumn[..dotIdx].ToUpperInvariant();
                        var colName = interaction.OutputColumn[(dotIdx + 1)..];
                        lines.Add($"{indent}ds_{dsName}[\"{PyEsc(colName)}\"] = {variableId}");
                    }
                }
                else if (!string.IsNullOrEmpty(interaction.OutputFilePath))
                {
                    // Append destinations write each extracted value as a one-cell row at once,
                    // every time this line runs.
                    if (interaction.OutputDest == ExtractOutputDestination.AppendCsv)
                        lines.AddRange(BuildExtractCsvLines(indent, variableId, interaction.OutputFilePath));
                    else if (interaction.OutputDest == ExtractOutputDestination.AppendExcel)
                        lines.AddRange(BuildExtractExcelLines(indent, variableId,
                            interaction.OutputFilePath, interaction.OutputSheetName));
                }
            }

            // The success log follows the action and any output lines, so it prints only if those
            // did not raise.
            if (!useInlineScreenshot)
                lines.Add(indent + "logging.info(\"  ✓ " + interaction.Type + "\")");

            // Each weighted type adds one to its own counter in the module-level tally every time
            // it runs, so actions inside loops count every pass.
            if (_weightedActionTypes.Contains(interaction.Type))
                lines.Add(TallyLine(indent, interaction.Type));

            // Screenshot names include microseconds (%f), so several shots in one second get
            // distinct names. _SS_DIR and _ss_dt exist only when screenshots are enabled, which
            // this same flag requires. A failed screenshot is ignored and never stops the bot.
            if (!useInlineScreenshot && enableScreenshots && _ssActionTypes.Contains(interaction.Type))
            {
                lines.Add(indent + "try:");
                lines.Add(indent + "    _ss_name = os.path.splitext(os.path.basename(__file__))[0] + '_' + _ss_dt.datetime.now().strftime('%Y%m%d_%H%M%S_%f') + '.png'");
                lines.Add(indent + "    _ss_path = os.path.join(_SS_DIR, _ss_name)");
                lines.Add(indent + "    page.screenshot(path=_ss_path)");
                lines.Add(indent + "    print('[NORDEREN:SCREENSHOT:' + _ss_path + ']', flush=True)");
                lines.Add(indent + "except Exception: pass");
            }

            // DelayMs adds a fixed wait after everything else this action emitted.
            if (interaction.DelayMs > 0)
                lines.Add($"{indent}page.wait_for_timeout({interaction.DelayMs})");
        }

        // The list can still be empty when every interaction emitted nothing; pass then keeps the
        // def valid.
        return lines.Count > 0 ? string.Join("\n", lines) : "    pass";
    }

    /// <summary>
    /// Appends one row holding only the extracted value. The file is opened in append mode on each
    /// extract, so it is created on first use and never gets a header.
    /// </summary>
    private static IEnumerable<string> BuildExtractCsvLines(string indent, string varId, string path) =>
        new[]
        {
            indent + "import csv as _csv_mod",
            indent + "with open(\"" + PyEsc(path) + "\", \"a\", newline=\"\", encoding=\"utf-8\") as _f:",
            indent + "    _csv_mod.writer(_f).writerow([" + varId + "])",
            indent + "logging.info(\"  ✓ extract saved to " + PyEsc(path) + "\")",
        };

    private static IEnumerable<string> BuildExtractExcelLines(string indent, string varId, string path, string sheet)
    {
        // The sheet defaults to Sheet1 when null and falls back to the active sheet when that name
        // is absent. The workbook is loaded, appended to and saved on every execution, and created
        // when the file is missing.
        var sheetEsc = PyEsc(sheet ?? "Sheet1");
        return new[]
        {
            indent + "import openpyxl as _xl_mod",
            $"{indent}_xl_wb = _xl_mod.load_workbook(\"{PyEsc(path)}\") if os.path.exists(\"{PyEsc(path)}\") else _xl_mod.Workbook()",
            $"{indent}_xl_ws = _xl_wb[\"{sheetEsc}\"] if \"{sheetEsc}\" in _xl_wb.sheetnames else _xl_wb.active",
            indent + "_xl_ws.append([" + varId + "])",
            indent + "_xl_wb.save(\"" + PyEsc(path) + "\")",
            indent + "logging.info(\"  ✓ extract saved to " + PyEsc(path) + "\")",
        };
    }

    // Appends the rows of an extracted table; each row is either a dict keyed by header
    // or a plain list of cell values.
    private static IEnumerable<string> BuildExtractTableCsvLines(string indent, string varId, string path) =>
        new[]
        {
            indent + "if " + varId + ":",
            indent + "    import csv as _csv_tbl",
            indent + "    _tbl_is_dicts = isinstance(" + varId + "[0], dict)",
            indent + "    with open(\"" + PyEsc(path) + "\", \"a\", newline=\"\", encoding=\"utf-8\") as _f:",
            indent + "        if _tbl_is_dicts:",
            indent + "            _w = _csv_tbl.DictWriter(_f, fieldnames=list(" + varId + "[0].keys()))",
            indent + "            _w.writerows(" + varId + ")",
            indent + "        else:",
            indent + "            _csv_tbl.writer(_f).writerows(" + varId + ")",
            indent + $"    logging.info(\"  ✓ extract_table: \" + str(len({varId})) + \" rows saved to {PyEsc(path)}\")",
        };

    /// <summary>
    /// Works like the CSV table writer, which also writes no header row, but into a workbook. Dict
    /// rows contribute their values in key order and list rows their cells, with the kind decided
    /// from the first row only. Nothing is written for an empty table, and the workbook is saved
    /// once per table.
    /// </summary>
    private static IEnumerable<string> BuildExtractTableExcelLines(string indent, string varId, string path, string sheet)
    {
        var sheetEsc = PyEsc(sheet ?? "Sheet1");
        return new[]
        {
            indent + "if " + varId + ":",
            indent + "    import openpyxl as _xl_tbl",
            $"{indent}    _xl_wb2 = _xl_tbl.load_workbook(\"{PyEsc(path)}\") if os.path.exists(\"{PyEsc(path)}\") else _xl_tbl.Workbook()",
            $"{indent}    _xl_ws2 = _xl_wb2[\"{sheetEsc}\"] if \"{sheetEsc}\" in _xl_wb2.sheetnames else _xl_wb2.active",
            indent + "    _tbl_is_dicts2 = isinstance(" + varId + "[0], dict)",
            indent + "    for _r in " + varId + ":",
            indent + "        _xl_ws2.append(list(_r.values()) if _tbl_is_dicts2 else list(_r))",
            indent + "    _xl_wb2.save(\"" + PyEsc(path) + "\")",
            indent + $"    logging.info(\"  ✓ extract_table: \" + str(len({varId})) + \" rows saved to {PyEsc(path)}\")",
        };
    }

    // A data-source set belongs to the write-back save only if some extract actually targets it
    // as a WriteBack destination, naming it in its "DS_X.col" pair. datasets present in
    // session.DataSources but never WriteBack targets must NOT get write-back emitted at all.
    private static HashSet<string> ComputeWriteBackDatasets(List<RecordedInteraction> interactions)
    {
        var datasets = new HashSet<string>();
        foreach (var interaction in interactions)
        {
            // extract_table entries count as well. For example, "clientes.status" registers
            // CLIENTES, and a name before the dot is required (dotIdx > 0).
            if ((interaction.Type != "extract" && interaction.Type != "extract_table")
                || interaction.OutputDest != ExtractOutputDestination.WriteBack
                || string.IsNullOrEmpty(interaction.OutputColumn))
                continue;
            var dotIdx = interaction.OutputColumn.IndexOf('.');
            if (dotIdx > 0)
                datasets.Add(interaction.OutputColumn[..dotIdx].ToUpperInvariant());
        }
        return datasets;
    }

    // Regrava a dataset inteira (`_data_<DS>`) no seu workbook/CSV quando o loop_dataset termina.
    private static IEnumerable<string> BuildDataSourceSaveBackLines(string indent, string dsName, DataSourceDefinition ds)
    {
        // Uses the same path expression and separator default as the loader, so the save-back
        // targets the file that was read.
        var pathExpr = BuildSelectorPyExpr(ds.PathOrConnection);
        var sep      = PyEsc(string.IsNullOrEmpty(ds.Separator) ? ";" : ds.Separator);
        var sheet    = PyEsc(ds.SheetOrQuery);
        // Excel: the workbook is reopened for writing, and each row dict is written from sheet row
        // 2 down in list order; only keys equal to a header cell value are written. CSV: rows
        // beyond the loaded ones are re-read by position, given the loader's upper-case keys and
        // kept unchanged, then the whole file is rewritten with the first row's keys as header.
        // Other kinds get only a comment line.
        return ds.Kind switch
        {
            DataSourceKind.Excel => new[]
            {
                indent + "import openpyxl as _xl_wb_back",
                indent + $"_wb_back = _xl_wb_back.load_workbook({pathExpr})",
                indent + $"_ws_back = _wb_back[\"{sheet}\"] if \"{sheet}\" and \"{sheet}\" in _wb_back.sheetnames else _wb_back.active",
                indent + $"_hdrs_back = [c.value for c in next(_ws_back.iter_rows(max_row=1))]",
                indent + $"_col_idx_back = {{h: i+1 for i, h in enumerate(_hdrs_back) if h is not None}}",
                indent + $"for _ri_back, _row_back in enumerate(_data_{dsName}, start=2):",
                indent + $"    for _cn_back, _cv_back in _row_back.items():",
                indent + $"        if _cn_back in _col_idx_back:",
                indent + $"            _ws_back.cell(row=_ri_back, column=_col_idx_back[_cn_back]).value = _cv_back",
                indent + $"_wb_back.save({pathExpr})",
                indent + $"logging.info(\"  ✓ write-back: {dsName} saved\")",
            },
            DataSourceKind.Csv => new[]
            {
                indent + "import csv as _csv_wb_back",
                // The loader stops at the first blank row; that row and the ones after it are
                // written back as they are, with the loader's upper-case column names.
                indent + $"with open({pathExpr}, encoding='utf-8') as _f_wb_back:",
                indent + $"    _rows_wb_back = _data_{dsName} + [{{k.strip().upper(): v for k, v in _r.items()}} for _r in list(_csv_wb_back.DictReader(_f_wb_back, delimiter='{sep}'))[len(_data_{dsName}):]]",
                indent + $"with open({pathExpr}, 'w', newline='', encoding='utf-8') as _f_wb_back:",
                indent + $"    if _rows_wb_back:",
                indent + $"        _w_wb_back = _csv_wb_back.DictWriter(_f_wb_back, fieldnames=list(_rows_wb_back[0].keys()), delimiter='{sep}')",
                indent + $"        _w_wb_back.writeheader()",
                indent + $"        _w_wb_back.writerows(_rows_wb_back)",
                indent + $"logging.info(\"  ✓ write-back: {dsName} saved\")",
            },
            _ => new[] { indent + $"# write-back: {dsName} — save not supported for this data source kind" },
        };
    }

    // Matches {token} placeholders in selectors, URLs and values.
    private static readonly Regex TemplateToken = new(@"\{([^}]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// A token counts only if it contains no quote, parenthesis, semicolon or backslash. For
    /// example, {hoje:dd/MM/yyyy} and {CPF} qualify, but {"a": 1} does not.
    /// </summary>
    private static bool IsKnownTemplateToken(string token) =>
        !token.Any(c => c is '"' or '\'' or '(' or ')' or ';' or '\\');

    /// <summary>
    /// Returns Python source for a string: a double-quoted literal when nothing needs substituting,
    /// otherwise a single-quoted f-string in which each token becomes an expression.
    /// </summary>
    private static string BuildSelectorPyExpr(string selector)
    {
        if (!selector.Contains('{')) return $"\"{PyEsc(selector)}\"";
        // Braces that hold no plain token (e.g. a JS object literal with quotes or parentheses)
        // are not template tokens; such a selector stays a plain quoted string.
        if (!TemplateToken.Matches(selector).Cast<Match>().Any(m => IsKnownTemplateToken(m.Groups[1].Value)))
            return $"\"{PyEsc(selector)}\"";
        // Example: input[value='{CPF}'] becomes f'input[value=\'{str(row.get("CPF", ""))}\']'
        // after the quote escaping below.
        var inner = TemplateToken.Replace(selector, m =>
        {
            var raw = m.Groups[1].Value;

            if (raw == "hoje" || raw.StartsWith("hoje:"))
            {
                // The format defaults to dd/MM/yyyy. For example, {hoje:yyyy-MM-dd} becomes
                // datetime.now().strftime("%Y-%m-%d"), and BuildScript adds the datetime import
                // whenever it finds "{hoje".
                var fmt = raw.Contains(':') ? raw[(raw.IndexOf(':') + 1)..] : "dd/MM/yyyy";
                return "{datetime.now().strftime(\"" + ConvertDateFormat(fmt) + "\")}";
            }
            // py:<expr> — raw Python expression, emitted verbatim.
            if (raw.StartsWith("py:"))
            {
                return "{" + raw[3..].Trim() + "}";
            }
            // DATA.<DATASET>.<campo> — lookup in the dataset's own row variable.
            if (raw.StartsWith("DATA.", StringComparison.OrdinalIgnoreCase))
            {
                var dataRef = raw[5..];
                var dotIdx  = dataRef.IndexOf('.');
                // A reference with no dot after the dataset name, or one that starts with a dot,
                // falls through to the plain row lookup below.
                if (dotIdx > 0)
                {
                    var dataSetAlias = "ds_" + dataRef[..dotIdx].ToUpperInvariant();
                    var dataColumn   = dataRef[(dotIdx + 1)..];
                    return "{" + $"str({dataSetAlias}.get(\"{PyEsc(dataColumn)}\", \"\"))" + "}";
                }
            }
            // ASSET.<ref> — read from the environment as NORDEREN_ASSET_<REF>.
            if (raw.StartsWith("ASSET.", StringComparison.OrdinalIgnoreCase))
            {
                // Dots in the asset reference become underscores after upper-casing, so
                // "ASSET.erp.user" reads NORDEREN_ASSET_ERP_USER.
                var assetRef = raw[6..].ToUpperInvariant().Replace('.', '_');
                return "{str(os.environ.get(\"NORDEREN_ASSET_" + assetRef + "\", \"\"))}";
            }
            // PARAM.<campo> — read from the environment as NORDEREN_PARAM_<CAMPO>.
            if (raw.StartsWith("PARAM.", StringComparison.OrdinalIgnoreCase))
            {
                // PARAM names are upper-cased with the current culture and keep their dots, unlike
                // ASSET references.
                var paramName = raw[6..].ToUpper();
                return "{str(os.environ.get(\"NORDEREN_PARAM_" + paramName + "\", \"\"))}";
            }
            // Any other token reads the current row by that exact name, so {nome} and {NOME} are
            // different keys.
            return "{str(row.get(\"" + PyEsc(raw) + "\", \"\"))}";
        });
        // The f-string is single-quoted, so backslashes are doubled and single quotes escaped
        // across the whole text, inserted expressions included.
        return "f'" + inner.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
    }

    /// <summary>
    /// yyyy is replaced before yy so that a four-digit year is not split. For example, dd/MM/yyyy
    /// HH:mm gives %d/%m/%Y %H:%M.
    /// </summary>
    private static string ConvertDateFormat(string fmt) =>
        fmt.Replace("dd", "%d").Replace("MM", "%m").Replace("yyyy", "%Y")
           .Replace("yy", "%y").Replace("HH", "%H").Replace("mm", "%M").Replace("ss", "%S");

    /// <summary>
    /// Escapes text for a double-quoted Python literal. Backslashes go first so the ones added
    /// afterwards are not doubled again, and CRLF is replaced before a lone LF so it becomes a
    /// single \n. Null becomes an empty string.
    /// </summary>
    private static string PyEsc(string s) =>
        (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")
                 .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

    /// <summary>
    /// Makes a Python identifier. Blank input, or input with no letters or digits, becomes
    /// extracted_value, and a leading digit gets an underscore: "2 Valor" becomes "2_valor", then
    /// "_2_valor".
    /// </summary>
    private static string PySanitizeId(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "extracted_value";
        var id = SanitizeName(s);
        if (id.Length == 0) return "extracted_value";
        return char.IsDigit(id[0]) ? "_" + id : id;
    }

    /// <summary>
    /// Lower-cases the text, turns every character that is not a letter or digit into _, and trims
    /// underscores from both ends. For example, "Nota Fiscal (SP)" becomes "nota_fiscal__sp",
    /// keeping the inner run of underscores.
    /// </summary>
    private static string SanitizeName(string name) =>
        new string(name.ToLower().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray())
            .Trim('_');
}
