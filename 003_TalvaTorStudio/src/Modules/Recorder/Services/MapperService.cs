/*
 * Builds a form-field-to-column mapping for a recorded session. It reads the configured data
 * source's headers and up to three sample rows, describes them beside the session's named fields
 * in a prompt, and asks the LLM router for JSON. ReadSourceAsync dispatches on SourceType to an
 * Excel, CSV or plain-text reader, and each reader returns empty lists on any exception.
 * MapColumnsAsync returns an empty dictionary when there is no source, no headers, no named
 * fields, an unsuccessful response or unusable JSON. GetSourceHeadersAsync reuses the same readers
 * and discards the samples.
 */
using TalvaTor.Studio.Core.LLM;
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Recorder.Models;
using System.Text.Json;

namespace TalvaTor.Studio.Modules.Recorder.Services;

public class MapperService : IMapperService
{
    private readonly LLMRouter _llm;

    /// <summary>
    /// Only the "mapeamento" object from this structure is read back by MapColumnsAsync;
    /// "confianca" and "duvidas" are requested but ignored here.
    /// </summary>
    private const string SystemPrompt = """
        You are building an RPA bot. Map the form fields to the data source columns.
        Return ONLY valid JSON with the structure:
        {
          "confianca": "alta|media|baixa",
          "mapeamento": { "field_name": "column_name" },
          "duvidas": ["description of doubt, if any"]
        }
        """;

    public MapperService(LLMRouter llm)
    {
        _llm = llm;
    }

    public async Task<IReadOnlyList<string>> GetSourceHeadersAsync(BotConfig config)
    {
        var (headers, _) = await ReadSourceAsync(config);
        return headers;
    }

    public async Task<Dictionary<string, string>> MapColumnsAsync(
        SessionAnalysis analysis,
        BotConfig config,
        CancellationToken cancellationToken = default)
    {
        if (config.SourceType == DataSourceType.None)
            return new();

        var (headers, samples) = await ReadSourceAsync(config);
        if (headers.Count == 0)
            return new();

        // Fields with empty names are dropped because each name becomes a key in the returned
        // mapping.
        var fields = analysis.DataFields.Where(f => !string.IsNullOrEmpty(f.FieldName)).ToList();
        if (fields.Count == 0)
            return new();

        var userMessage = BuildPrompt(fields, headers, samples);

        var request = new LLMRequest
        {
            SystemPrompt = SystemPrompt,
            UserMessage = userMessage,
            ForceJson = true
        };

        var response = await _llm.CompleteAsync(request, cancellationToken);
        if (!response.Success)
            return new();

        try
        {
            // A malformed document, a missing "mapeamento" property, a non-string value or a
            // duplicate property name all throw and land in the catch, giving an empty mapping; a
            // JSON null value becomes "".
            using var doc = JsonDocument.Parse(response.Content);
            var mapping = doc.RootElement.GetProperty("mapeamento");
            return mapping.EnumerateObject()
                         .ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
        }
        catch
        {
            return new();
        }
    }

    private static string BuildPrompt(
        List<DataField> fields,
        List<string> headers,
        List<Dictionary<string, string>> samples)
    {
        var fieldList = fields.Select(f =>
            $"- Field: \"{f.FieldName}\" | Example: \"{f.ExampleValue}\"");

        var columnList = headers.Select(h =>
        {
            // For each header, takes that column's value from at most three sample rows, using ""
            // where a row lacks the key; for example, header "Nome" over rows "Ana" and "Rui"
            // yields Samples: "Ana", "Rui".
            var vals = samples
                .Select(r => r.TryGetValue(h, out var v) ? v : "")
                .Take(3);
            return $"- Column: \"{h}\" | Samples: {string.Join(", ", vals.Select(v => $"\"{v}\""))}";
        });

        return $"""
            Form fields:
            {string.Join("\n", fieldList)}

            Data source columns:
            {string.Join("\n", columnList)}
            """;
    }

    private static async Task<(List<string> Headers, List<Dictionary<string, string>> Samples)>
        ReadSourceAsync(BotConfig config)
    {
        // None and any other unlisted source type fall to the default arm and produce empty
        // headers and samples.
        return config.SourceType switch
        {
            DataSourceType.Excel => await ReadExcelAsync(config),
            DataSourceType.Csv   => await ReadCsvAsync(config),
            DataSourceType.Text  => await ReadTextAsync(config),
            _                    => (new(), new())
        };
    }

    private static Task<(List<string>, List<Dictionary<string, string>>)> ReadExcelAsync(BotConfig config)
    {
        try
        {
            using var package = new OfficeOpenXml.ExcelPackage(new FileInfo(config.FilePath));
            // An empty SheetName selects the first worksheet; otherwise the sheet is looked up by
            // name and a null result returns empty lists.
            var sheet = string.IsNullOrEmpty(config.SheetName)
                ? package.Workbook.Worksheets[0]
                : package.Workbook.Worksheets[config.SheetName];
            if (sheet == null) return Task.FromResult((new List<string>(), new List<Dictionary<string, string>>()));

            var headers = new List<string>();
            // Row 1 supplies the headers; on a sheet with no cells Dimension is null, the access
            // throws, and the catch returns empty lists.
            for (int col = 1; col <= sheet.Dimension.End.Column; col++)
                headers.Add(sheet.Cells[1, col].Text);

            var samples = new List<Dictionary<string, string>>();
            // Rows 2 to 4 become samples, so at most three; if two headers share the same text,
            // the later column overwrites the earlier one in each sample.
            for (int row = 2; row <= Math.Min(4, sheet.Dimension.End.Row); row++)
            {
                var sample = new Dictionary<string, string>();
                for (int col = 1; col <= headers.Count; col++)
                    sample[headers[col - 1]] = sheet.Cells[row, col].Text;
                samples.Add(sample);
            }
            return Task.FromResult((headers, samples));
        }
        catch { return Task.FromResult((new List<string>(), new List<Dictionary<string, string>>())); }
    }

    private static async Task<(List<string>, List<Dictionary<string, string>>)> ReadCsvAsync(BotConfig config)
    {
        try
        {
            // Only the first character of Separator is used for splitting, and a semicolon is used
            // when none is configured.
            var sep = string.IsNullOrEmpty(config.Separator) ? ";" : config.Separator;
            using var reader = new System.IO.StreamReader(config.FilePath);
            var headerLine = await reader.ReadLineAsync();
            if (headerLine == null) return (new(), new());
            var headers = headerLine.Split(sep[0]).ToList();
            var samples = new List<Dictionary<string, string>>();
            for (int i = 0; i < 3; i++)
            {
                var line = await reader.ReadLineAsync();
                if (line == null) break;
                var vals = line.Split(sep[0]);
                var sample = new Dictionary<string, string>();
                // A short line fills its missing columns with "", and values beyond the header
                // count are dropped.
                for (int j = 0; j < headers.Count; j++)
                    sample[headers[j]] = j < vals.Length ? vals[j] : "";
                samples.Add(sample);
            }
            return (headers, samples);
        }
        catch { return (new(), new()); }
    }

    private static async Task<(List<string>, List<Dictionary<string, string>>)> ReadTextAsync(BotConfig config)
    {
        try
        {
            using var reader = new System.IO.StreamReader(config.FilePath);
            var samples = new List<Dictionary<string, string>>();
            string? line;
            // Blank lines are skipped and not counted, so up to three non-blank, trimmed lines are
            // kept under the single synthetic column "LINHA".
            while ((line = await reader.ReadLineAsync()) != null && samples.Count < 3)
            {
                if (!string.IsNullOrWhiteSpace(line))
                    samples.Add(new Dictionary<string, string> { ["LINHA"] = line.Trim() });
            }
            return (new List<string> { "LINHA" }, samples);
        }
        catch { return (new(), new()); }
    }
}
