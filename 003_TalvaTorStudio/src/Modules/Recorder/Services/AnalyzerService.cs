/*
 * Turns a recorded browser session into a structured SessionAnalysis by asking an LLM.
 * FormatInteractions renders the session as a numbered plain-text list. AnalyzeAsync sends that
 * list with the fixed system prompt and forces JSON output, then deserializes the reply with
 * snake_case name mapping. A failed LLM call or a null result becomes an
 * InvalidOperationException.
 */
using System.Text.Json;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Core.LLM;

namespace TalvaTor.Studio.Modules.Recorder.Services;

public class AnalyzerService : IAnalyzerService
{
    private readonly LLMRouter _llm;

    /// <summary>
    /// The JSON keys requested here are snake_case to match the SnakeCaseLower policy used when
    /// deserializing, so a key renamed here must still map to a SessionAnalysis property under that
    /// policy.
    /// </summary>
    private const string SystemPrompt =
        """
        You are an RPA automation expert. Analyze the interactions recorded in a browser and return ONLY valid JSON (no markdown) with:
        {
          "task_name": "task name (max 5 words)",
          "task_type": "registration|extraction|login|form|navigation|other",
          "description": "detailed description of the process",
          "steps": [{"step": 1, "description": "...", "type": "navigate|click|type|select|submit"}],
          "data_fields": [{"field_name": "snake_case", "description": "what it represents", "xpath": "element xpath", "example_value": "recorded value"}],
          "warnings": ["warning1"],
          "complexity": "simple|medium|complex",
          "automation_notes": "technical notes"
        }
        """;

    public AnalyzerService(LLMRouter llm) => _llm = llm;

    public async Task<SessionAnalysis> AnalyzeAsync(RecordedSession session, CancellationToken cancellationToken = default)
    {
        var request = new LLMRequest
        {
            SystemPrompt = SystemPrompt,
            UserMessage  = FormatInteractions(session),
            ForceJson    = true
        };

        var response = await _llm.CompleteAsync(request, cancellationToken);

        if (!response.Success)
            throw new InvalidOperationException($"LLM analysis failed: {response.ErrorMessage}");

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        // Deserialize yields null only when the content is the JSON literal null; malformed JSON
        // throws JsonException instead of reaching this fallback.
        return JsonSerializer.Deserialize<SessionAnalysis>(response.Content, options)
            ?? throw new InvalidOperationException("Invalid LLM response.");
    }

    private static string FormatInteractions(RecordedSession session)
    {
        var lines = new List<string>
        {
            $"Initial URL: {session.Url}",
            "Recorded interactions:"
        };

        int i = 0;
        foreach (var interaction in session.Interactions)
        {
            var label = interaction.DisplayLabel;
            // Upper-casing makes matching case-insensitive, so "click" hits the CLICK arm.
            // Password entries leave out the typed value. Unknown types fall to the default arm,
            // which prints only the type and value.
            var desc = interaction.Type.ToUpperInvariant() switch
            {
                "NAVIGATE" => $"NAVIGATED → {interaction.Url}",
                "CLICK"    => $"CLICKED on '{label}' [{interaction.Tag}] [xpath: {interaction.XPath}]",
                "TYPE"     => interaction.IsPassword
                    ? $"TYPED password into '{label}' [xpath: {interaction.XPath}]"
                    : $"TYPED '{interaction.Value}' into '{label}' [xpath: {interaction.XPath}]",
                "SELECT"   => $"SELECTED '{interaction.Value}' in field '{label}' [xpath: {interaction.XPath}]",
                "CHECKBOX" => $"{(interaction.Checked == true ? "CHECKED" : "UNCHECKED")} checkbox '{label}' [xpath: {interaction.XPath}]",
                _          => $"{interaction.Type.ToUpper()} '{interaction.Value}'"
            };
            // Pre-increment numbers lines from 1, so three interactions become "1.", "2.", "3."
            // after the two header lines.
            lines.Add($"{++i}. {desc}");
        }

        return string.Join("\n", lines);
    }
}
