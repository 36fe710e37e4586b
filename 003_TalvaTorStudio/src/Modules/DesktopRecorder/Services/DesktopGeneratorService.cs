/*
 * Turns a recorded desktop session into the text of a self-contained Python script that replays
 * it. GenerateAsync picks the Windows or Linux builder from the session platform. Each builder
 * writes a header, then imports and runtime helper functions, then one block per interaction
 * inside run(), then a main guard. Each step block starts with a numbered comment, adds the
 * platform's action code and an optional sleep. Clicks go through the platform's click emitter,
 * which picks a control, window-relative or raw-coordinate strategy. Text goes into single-quoted
 * Python literals through PyEsc, and numbers are formatted with the invariant culture so decimals
 * always use a dot.
 */
using TalvaTor.Studio.Modules.DesktopRecorder.Models;
using System.Text;

namespace TalvaTor.Studio.Modules.DesktopRecorder.Services;

/// <summary>
/// Emits a standalone Python script from a recorded desktop session.
/// Two separate code paths — one per OS — sharing only the per-step rendering helpers.
/// </summary>
public class DesktopGeneratorService : IDesktopGeneratorService
{
    public Task<string> GenerateAsync(DesktopSession session, string botName, CancellationToken ct = default)
    {
        // Any platform value other than Windows gets the Linux script; the work is synchronous and
        // its result is returned as an already completed task.
        var code = session.Platform == DesktopPlatform.Windows
            ? GenerateWindows(session, botName)
            : GenerateLinux(session, botName);
        return Task.FromResult(code);
    }

    // ── Windows: pywinauto (uia backend) + pyautogui ──

    private static string GenerateWindows(DesktopSession session, string botName)
    {
        var sb = new StringBuilder();
        Header(sb, botName, "Windows", session.RecordedAt);
        sb.AppendLine("import re");
        sb.AppendLine("import time");
        sb.AppendLine("import pyautogui");
        sb.AppendLine("from pywinauto import Desktop");
        sb.AppendLine();
        // In the emitted script, FAILSAFE lets the user abort a run by moving the mouse to a
        // screen corner, and PAUSE adds 0.3 s after every pyautogui call.
        sb.AppendLine("pyautogui.FAILSAFE = True");
        sb.AppendLine("pyautogui.PAUSE = 0.3");
        sb.AppendLine();
        sb.AppendLine("_desktop = Desktop(backend=\"uia\")");
        sb.AppendLine();
        sb.AppendLine();
        // Emitted helper: an exact title is matched as is, otherwise title_re turns the escaped
        // title into a contains-match, and a class name narrows the search further; it waits up to
        // 10 s for the window to exist and be visible before returning it.
        sb.AppendLine("def _find_window(title, exact, class_name):");
        sb.AppendLine("    kwargs = {}");
        sb.AppendLine("    if title:");
        sb.AppendLine("        if exact:");
        sb.AppendLine("            kwargs[\"title\"] = title");
        sb.AppendLine("        else:");
        sb.AppendLine("            kwargs[\"title_re\"] = \".*\" + re.escape(title) + \".*\"");
        sb.AppendLine("    if class_name:");
        sb.AppendLine("        kwargs[\"class_name\"] = class_name");
        sb.AppendLine("    win = _desktop.window(**kwargs)");
        sb.AppendLine("    win.wait(\"exists visible\", timeout=10)");
        sb.AppendLine("    return win");
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine("def run():");
        // Python needs at least one statement in a function body, so an empty session gets pass.
        if (session.Interactions.Count == 0)
        {
            sb.AppendLine("    pass");
        }
        else
        {
            for (var i = 0; i < session.Interactions.Count; i++)
            {
                // Steps are numbered from 1 in their comments, so the third interaction appears as
                // [3].
                sb.AppendLine(GenerateStepWindows(session.Interactions[i], i + 1));
            }
        }
        Footer(sb);
        return sb.ToString();
    }

    private static string GenerateStepWindows(DesktopInteraction step, int index)
    {
        // Each step is built as a list of lines already indented by four spaces for the body of
        // run(), then joined at the end.
        var lines = new List<string> { Comment(step, index) };

        switch (step.Type)
        {
            case "click":
            case "double_click":
            case "right_click":
                EmitWindowsClick(lines, step);
                break;

            case "type":
                // interval=0.05 types one character every 50 ms; the value goes through PyEsc, so
                // a null value types an empty string.
                lines.Add($"    pyautogui.typewrite('{PyEsc(step.Value)}', interval=0.05)");
                break;

            case "key":
                // With no recorded value, the Enter key is pressed.
                lines.Add($"    pyautogui.press('{PyEsc(step.Value ?? "enter")}')");
                break;

            case "hotkey":
                // A hotkey with no keys leaves only the step comment; keys ctrl and c become
                // pyautogui.hotkey('ctrl', 'c').
                if (step.Keys.Count > 0)
                    lines.Add($"    pyautogui.hotkey('{string.Join("', '", step.Keys.Select(k => PyEsc(k)))}')");
                break;

            case "wait":
                // A wait step uses DelayMs as its own duration, or 1 s when it is zero or
                // negative; 1500 ms emits time.sleep(1.5).
                lines.Add(FormattableString.Invariant($"    time.sleep({WaitSeconds(step):F1})"));
                break;

            default:
                // Unknown step types become only a Python comment, so the script still runs but
                // does nothing for them.
                lines.Add($"    # TODO: {step.Type}");
                break;
        }

        // Excluding wait keeps its delay from being slept twice; F1 keeps one decimal, so 2000 ms
        // gives time.sleep(2.0).
        if (step.DelayMs > 0 && step.Type != "wait")
            lines.Add(FormattableString.Invariant($"    time.sleep({step.DelayMs / 1000.0:F1})"));
        // The empty last entry ends the block with a newline, leaving a blank line before the next
        // step.
        lines.Add(string.Empty);
        return string.Join("\n", lines);
    }

    private static void EmitWindowsClick(List<string> lines, DesktopInteraction step)
    {
        // pywinauto input method names; the raw pyautogui names are chosen separately below
        // because the two libraries spell them differently.
        var method = step.Type switch
        {
            "double_click" => "double_click_input",
            "right_click" => "right_click_input",
            _ => "click_input",
        };

        // Tier 1: uiautomation via pywinauto
        if (step.SelectedTier == DesktopAnchorTier.Control && (step.AutomationId != null || step.ControlName != null))
        {
            // This path needs an automation id or a control name; the role is only added as an
            // extra filter. The window is focused before the child lookup.
            lines.Add($"    win = _find_window({PyStrOrNone(step.WindowTitle)}, {PyBool(step.TitleMatchMode == WindowTitleMatchMode.Exact)}, {PyStrOrNone(step.WindowClass)})");
            lines.Add("    win.set_focus()");
            var criteria = new List<string>();
            if (step.AutomationId != null) criteria.Add($"auto_id='{PyEsc(step.AutomationId)}'");
            if (step.ControlName != null) criteria.Add($"title='{PyEsc(step.ControlName)}'");
            if (step.ControlRole != null) criteria.Add($"control_type='{PyEsc(step.ControlRole)}'");
            // An automation id btnOk with role Button gives win.child_window(auto_id='btnOk',
            // control_type='Button').
            lines.Add($"    ctrl = win.child_window({string.Join(", ", criteria)})");
            // The control must become visible within 10 s before the input is sent.
            lines.Add("    ctrl.wait(\"visible\", timeout=10)");
            lines.Add($"    ctrl.{method}()");
            return;
        }

        // Fallback: window-relative coords via pywinauto, else raw screen coords.
        if (step.SelectedTier is not DesktopAnchorTier.Coordinates and not DesktopAnchorTier.ImageMatch
            && step.WindowTitle != null && step.WindowRelX.HasValue && step.WindowRelY.HasValue)
        {
            // Reached for any tier except Coordinates and ImageMatch, including Control when
            // neither id nor name was recorded, as long as the window title and both relative
            // coordinates exist.
            lines.Add($"    win = _find_window({PyStrOrNone(step.WindowTitle)}, {PyBool(step.TitleMatchMode == WindowTitleMatchMode.Exact)}, {PyStrOrNone(step.WindowClass)})");
            lines.Add("    win.set_focus()");
            // The coords are relative to the window's top-left corner, so the click follows the
            // window if it has moved since recording.
            lines.Add(FormattableString.Invariant($"    win.{method}(coords=({step.WindowRelX}, {step.WindowRelY}))"));
            return;
        }

        var rawMethod = step.Type switch
        {
            "double_click" => "doubleClick",
            "right_click" => "rightClick",
            _ => "click",
        };
        // Everything else clicks absolute screen coordinates using the pyautogui method name.
        EmitRawCoordinateClick(lines, step, "    ", rawMethod);
    }

    // ── Linux: xdotool + pyautogui ──

    private static string GenerateLinux(DesktopSession session, string botName)
    {
        var sb = new StringBuilder();
        Header(sb, botName, "Linux", session.RecordedAt);
        sb.AppendLine("import re");
        sb.AppendLine("import time");
        // subprocess is used to call xdotool, which finds and activates windows in place of
        // pywinauto.
        sb.AppendLine("import subprocess");
        sb.AppendLine("import pyautogui");
        sb.AppendLine();
        sb.AppendLine("pyautogui.FAILSAFE = True");
        sb.AppendLine("pyautogui.PAUSE = 0.3");
        sb.AppendLine();
        sb.AppendLine();
        // Emitted helper: a window class, when given, takes precedence over the title, and an
        // exact title is escaped and anchored with ^ and $. The first id printed by xdotool search
        // is activated with --sync, which waits for activation to finish. No match, a timeout or
        // any other exception returns None.
        sb.AppendLine("def _activate_window(title, exact, win_class):");
        sb.AppendLine("    try:");
        sb.AppendLine("        if win_class:");
        sb.AppendLine("            args = [\"xdotool\", \"search\", \"--class\", win_class]");
        sb.AppendLine("        else:");
        sb.AppendLine("            pattern = (\"^\" + re.escape(title) + \"$\") if exact else title");
        sb.AppendLine("            args = [\"xdotool\", \"search\", \"--name\", pattern]");
        sb.AppendLine("        result = subprocess.run(args, capture_output=True, text=True, timeout=3)");
        sb.AppendLine("        win_ids = [w for w in result.stdout.split() if w]");
        sb.AppendLine("        if not win_ids:");
        sb.AppendLine("            return None");
        sb.AppendLine("        win_id = win_ids[0]");
        sb.AppendLine("        subprocess.run([\"xdotool\", \"windowactivate\", \"--sync\", win_id], timeout=3)");
        sb.AppendLine("        return win_id");
        sb.AppendLine("    except Exception:");
        sb.AppendLine("        return None");
        sb.AppendLine();
        sb.AppendLine();
        // Emitted helper: reads the X= and Y= lines of the getwindowgeometry --shell output as the
        // window's screen origin, and returns (0, 0) on any exception.
        sb.AppendLine("def _window_origin(win_id):");
        sb.AppendLine("    try:");
        sb.AppendLine("        geom = subprocess.run([\"xdotool\", \"getwindowgeometry\", \"--shell\", win_id],");
        sb.AppendLine("                               capture_output=True, text=True, timeout=2)");
        sb.AppendLine("        x, y = 0, 0");
        sb.AppendLine("        for line in geom.stdout.splitlines():");
        sb.AppendLine("            if \"=\" in line:");
        sb.AppendLine("                k, v = line.split(\"=\", 1)");
        sb.AppendLine("                if k.strip() == \"X\":");
        sb.AppendLine("                    x = int(v.strip())");
        sb.AppendLine("                elif k.strip() == \"Y\":");
        sb.AppendLine("                    y = int(v.strip())");
        sb.AppendLine("        return x, y");
        sb.AppendLine("    except Exception:");
        sb.AppendLine("        return 0, 0");
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine("def run():");
        if (session.Interactions.Count == 0)
        {
            sb.AppendLine("    pass");
        }
        else
        {
            for (var i = 0; i < session.Interactions.Count; i++)
            {
                sb.AppendLine(GenerateStepLinux(session.Interactions[i], i + 1));
            }
        }
        Footer(sb);
        return sb.ToString();
    }

    private static string GenerateStepLinux(DesktopInteraction step, int index)
    {
        // Same rendering as GenerateStepWindows, except that clicks go through EmitLinuxClick.
        var lines = new List<string> { Comment(step, index) };

        switch (step.Type)
        {
            case "click":
            case "double_click":
            case "right_click":
                EmitLinuxClick(lines, step);
                break;

            case "type":
                lines.Add($"    pyautogui.typewrite('{PyEsc(step.Value)}', interval=0.05)");
                break;

            case "key":
                lines.Add($"    pyautogui.press('{PyEsc(step.Value ?? "enter")}')");
                break;

            case "hotkey":
                if (step.Keys.Count > 0)
                    lines.Add($"    pyautogui.hotkey('{string.Join("', '", step.Keys.Select(k => PyEsc(k)))}')");
                break;

            case "wait":
                lines.Add(FormattableString.Invariant($"    time.sleep({WaitSeconds(step):F1})"));
                break;

            default:
                lines.Add($"    # TODO: {step.Type}");
                break;
        }

        if (step.DelayMs > 0 && step.Type != "wait")
            lines.Add(FormattableString.Invariant($"    time.sleep({step.DelayMs / 1000.0:F1})"));
        lines.Add(string.Empty);
        return string.Join("\n", lines);
    }

    private static void EmitLinuxClick(List<string> lines, DesktopInteraction step)
    {
        // pyautogui names serve both the window-relative click and the raw fallback, since both
        // run through pyautogui.
        var method = step.Type switch
        {
            "double_click" => "doubleClick",
            "right_click" => "rightClick",
            _ => "click",
        };

        // xdotool-resolved window origin + window-relative coords; falls back to raw screen
        // coords when the window isn't found on replay.
        if (step.SelectedTier is not DesktopAnchorTier.Coordinates and not DesktopAnchorTier.ImageMatch
            && step.WindowTitle != null && step.WindowRelX.HasValue && step.WindowRelY.HasValue)
        {
            // The recorded offset is added to the window origin read at replay time: a window at
            // (100, 50) with an offset of (20, 30) gives a click at (120, 80).
            lines.Add($"    win_id = _activate_window({PyStrOrNone(step.WindowTitle)}, {PyBool(step.TitleMatchMode == WindowTitleMatchMode.Exact)}, {PyStrOrNone(step.WindowClass)})");
            lines.Add("    if win_id:");
            lines.Add("        wx, wy = _window_origin(win_id)");
            lines.Add(FormattableString.Invariant($"        pyautogui.{method}(wx + {step.WindowRelX}, wy + {step.WindowRelY})"));
            // If the window is not found on replay, the raw click is emitted one level deeper so
            // it sits inside the else branch.
            lines.Add("    else:");
            EmitRawCoordinateClick(lines, step, "        ", method);
            return;
        }

        EmitRawCoordinateClick(lines, step, "    ", method);
    }

    // ── Shared per-step helpers ──

    private static void EmitRawCoordinateClick(List<string> lines, DesktopInteraction step, string indent = "    ", string pyautoguiMethod = "click")
    {
        // The screenshot path only appears in a comment; no image matching is emitted, so the raw
        // coordinates are used.
        if (step.SelectedTier == DesktopAnchorTier.ImageMatch && step.ElementScreenshotPath != null)
            lines.Add($"{indent}# Image-match fallback not bundled with the bot (recording-machine path: {step.ElementScreenshotPath}) -- using raw coordinates instead");
        lines.Add(FormattableString.Invariant($"{indent}pyautogui.{pyautoguiMethod}({step.ScreenX}, {step.ScreenY})"));
    }

    private static void Header(StringBuilder sb, string botName, string platform, DateTime recordedAt)
    {
        sb.AppendLine("# Generated by TalvaTor Desktop Recorder");
        sb.AppendLine($"# Bot: {botName}");
        sb.AppendLine($"# Platform: {platform}");
        sb.AppendLine($"# Recorded: {recordedAt:yyyy-MM-ddTHH:mm:ss}");
        sb.AppendLine();
    }

    /// <summary>
    /// Appends the main guard so run() executes only when the script is started directly, not when
    /// it is imported.
    /// </summary>
    private static void Footer(StringBuilder sb)
    {
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine("if __name__ == '__main__':");
        sb.AppendLine("    run()");
    }

    private static string Comment(DesktopInteraction step, int index)
    {
        var label = step.ActionLabel != null ? $" ({step.ActionLabel})" : "";
        var win = step.WindowTitle != null ? $" -- {step.WindowTitle}" : "";
        // Line breaks in the title or label are replaced by spaces so the text cannot end the
        // Python comment and spill into code.
        return $"    # [{index}] {step.Type}{win}{label}".Replace("\r", " ").Replace("\n", " ");
    }

    private static double WaitSeconds(DesktopInteraction step)
    {
        return step.DelayMs > 0 ? step.DelayMs / 1000.0 : 1.0;
    }

    /// <summary>
    /// Backslash, single quote, carriage return and newline are escaped for the single-quoted
    /// Python literal.
    /// </summary>
    private static string PyEsc(string? value) => (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");

    /// <summary>
    /// Null maps to Python None; other values become escaped single-quoted literals, so it's
    /// becomes 'it\'s'.
    /// </summary>
    private static string PyStrOrNone(string? value) => value != null ? $"'{PyEsc(value)}'" : "None";

    private static string PyBool(bool value) => value ? "True" : "False";
}
