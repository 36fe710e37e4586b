/*
 * Runs desktop capture in a Python child process and relays its output. StartAsync writes the
 * platform's embedded script to a fresh temp file, starts it with redirected streams and waits for
 * its 'ready' event. Two background loops then read stdout, where each line is one JSON event
 * parsed by HandleMessage, and stderr, which is forwarded as diagnostics. Commands travel the
 * other way as JSON lines on stdin: ArmNextCapture sends 'arm' and StopAsync sends 'stop'. Each
 * captured interaction gets an anchor tier, is appended to the session and is raised through
 * InteractionCaptured.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalvaTor.Studio.Core;
using TalvaTor.Studio.Modules.DesktopRecorder.Models;

namespace TalvaTor.Studio.Modules.DesktopRecorder.Services;

/// <summary>
/// Records desktop interactions via a Python subprocess (pynput for input,
/// OS-specific APIs for window/element context). The Python script runs all
/// capture logic — this service is a thin relay that turns stdout JSON
/// events into .NET events.
/// </summary>
public class DesktopRecorderService : IDesktopRecorderService, IDisposable
{
    /// <summary>
    /// The running script process; replaced by each StartAsync and used by the stdin writers and
    /// both read loops.
    /// </summary>
    private Process? _process;
    /// <summary>
    /// Session that captured interactions are appended to; StartAsync creates a new one each time,
    /// so StopAsync returns only the latest run.
    /// </summary>
    private DesktopSession? _session;
    /// <summary>
    /// Path of the script written by the last StartAsync, kept so the next start and Dispose can
    /// delete it.
    /// </summary>
    private string? _scriptPath;
    /// <summary>
    /// Completed by the script's 'ready' event and faulted by its 'error' event; StartAsync waits
    /// on it to know when the script is listening.
    /// </summary>
    private TaskCompletionSource<bool>? _readyTcs;

    public event Action<DesktopInteraction>? InteractionCaptured;
    /// <summary>
    /// Carries the ready notice, script diagnostics, 'Error: ' messages, '[py] ' stderr lines, and
    /// read or parse failures.
    /// </summary>
    public event Action<string>? DiagnosticLogged;

    /// <summary>
    /// The platform comes from the OS the app runs on: Windows uses the pywinauto script, and every
    /// other OS uses the xdotool one.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var platform = OperatingSystem.IsWindows() ? DesktopPlatform.Windows : DesktopPlatform.Linux;

        _session = new DesktopSession { Platform = platform };

        // Both scripts print 'ready' once their listeners run and accept 'arm' and 'stop' on
        // stdin. For an armed Alt+click they emit one 'interaction' holding screen coordinates, a
        // timestamp and any window or control context found.
        string script = platform == DesktopPlatform.Windows ? WindowsScript : LinuxScript;

        // Each run gets its own newly created script file, so two recorders running at once do not
        // share one.
        if (_scriptPath != null) { try { File.Delete(_scriptPath); } catch { } }
        // The GUID in 'N' format is 32 hex digits without hyphens, so the name is unique per run
        // and valid as a file name.
        _scriptPath = Path.Combine(Path.GetTempPath(), $"norderen_desktop_recorder_{Guid.NewGuid():N}.py");
        // CreateNew fails if the file already exists; the writer is disposed before the process
        // starts, so the script is fully on disk when Python reads it.
        await using (var fs = new FileStream(_scriptPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        await using (var writer = new StreamWriter(fs))
        {
            await writer.WriteAsync(script.AsMemory(), cancellationToken);
        }

        // Shell execution must be off for redirection; stdin carries commands, stdout the JSON
        // events, and stderr Python's own output such as tracebacks.
        var startInfo = new ProcessStartInfo
        {
            FileName = PythonEnv.Python!,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add(_scriptPath);

        _process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        _process.Start();

        // Created before either loop starts, so the 'ready' line is always handled with this
        // source in place.
        _readyTcs = new TaskCompletionSource<bool>();

        // Neither loop is awaited; each ends on its own when its stream closes or the process
        // exits.
        _ = ReadLoopAsync(cancellationToken);
        // Stderr is drained continuously so a full stderr pipe cannot block the script's writes.
        _ = DrainStderrAsync();

        // WhenAny does not observe the finished task's outcome. A timeout, an 'error' event that
        // faults the ready task, or cancellation of the delay all let StartAsync return normally,
        // and failures surface only through DiagnosticLogged.
        await Task.WhenAny(_readyTcs.Task, Task.Delay(8000, cancellationToken));
    }

    /// <summary>
    /// Each 'arm' allows one capture: the script sets its armed flag, takes the next mouse-button
    /// press made while Alt is held, and clears the flag again. Does nothing when no process is
    /// running.
    /// </summary>
    public void ArmNextCapture()
    {
        if (_process == null || _process.HasExited) return;
        _process.StandardInput.WriteLine(JsonSerializer.Serialize(new { cmd = "arm" }));
        // Flushing pushes the line through the writer's buffer so the script sees it now instead
        // of when the buffer fills.
        _process.StandardInput.Flush();
    }

    /// <summary>
    /// Asks the script to stop and returns the session captured so far, or an empty new session if
    /// StartAsync never ran; disposing the process and deleting the script are left to Dispose.
    /// </summary>
    public async Task<DesktopSession> StopAsync()
    {
        if (_process != null && !_process.HasExited)
        {
            try
            {
                _process.StandardInput.WriteLine(JsonSerializer.Serialize(new { cmd = "stop" }));
                _process.StandardInput.Flush();
                // The script answers 'stop' by emitting 'stopped' and exiting at once; the wait is
                // capped at 3 seconds, and a timeout or a closed pipe is swallowed by the catch.
                await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch { }
        }
        return _session ?? new DesktopSession();
    }

    public void Dispose()
    {
        if (_process != null && !_process.HasExited)
        {
            try { _process.Kill(); } catch { }
        }
        _process?.Dispose();
        if (_scriptPath != null && File.Exists(_scriptPath))
        {
            try { File.Delete(_scriptPath); } catch { }
        }
    }

    // -------------------------------------------------------------------------

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            // Stops on process exit, on cancellation, or at end of stream, since ReadLineAsync
            // returns null once stdout is closed.
            while (_process != null && !_process.HasExited && !ct.IsCancellationRequested)
            {
                var line = await _process.StandardOutput.ReadLineAsync(ct);
                if (line == null) break;
                HandleMessage(line);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DiagnosticLogged?.Invoke($"Read loop ended: {ex.Message}");
        }
    }

    private async Task DrainStderrAsync()
    {
        try
        {
            // Stderr has no structure, so each line is forwarded as a diagnostic with a '[py] '
            // prefix.
            while (_process != null && !_process.HasExited)
            {
                var line = await _process.StandardError.ReadLineAsync();
                if (line == null) break;
                DiagnosticLogged?.Invoke($"[py] {line}");
            }
        }
        catch { }
    }

    /// <summary>
    /// Dispatches one stdout line, expected to be a JSON object with an 'event' field. Lines
    /// without that field, and event types not listed such as 'stopped', are ignored. Malformed
    /// JSON is reported together with the raw line.
    /// </summary>
    private void HandleMessage(string line)
    {
        try
        {
            var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;

            if (!root.TryGetProperty("event", out var evtProp)) return;
            var evtType = evtProp.GetString();

            switch (evtType)
            {
                case "ready":
                    DiagnosticLogged?.Invoke("Desktop recorder ready.");
                    _readyTcs?.TrySetResult(true);
                    break;

                case "interaction":
                    if (!root.TryGetProperty("data", out var dataEl)) break;
                    // The payload uses snake_case keys, which JsonOpts maps onto the model:
                    // 'screen_x' fills ScreenX, 'window_rel_x' fills WindowRelX and
                    // 'element_screenshot_path' fills ElementScreenshotPath.
                    var interaction = JsonSerializer.Deserialize<DesktopInteraction>(dataEl.GetRawText(), JsonOpts);
                    if (interaction == null) break;

                    // The tier is worked out here from the fields the script filled, replacing the
                    // model's default of Window.
                    interaction.SelectedTier = DetectTier(interaction);
                    // Added before the event is raised, so handlers already find the interaction
                    // in the session.
                    _session?.Interactions.Add(interaction);
                    InteractionCaptured?.Invoke(interaction);
                    break;

                case "diagnostic":
                    if (!root.TryGetProperty("message", out var msgEl)) break;
                    DiagnosticLogged?.Invoke(msgEl.GetString() ?? "");
                    break;

                case "error":
                    // A missing or null message falls back to 'Unknown error'. The scripts send
                    // 'error' when a required Python package cannot be imported, then exit.
                    var errMsg = root.TryGetProperty("message", out var errEl)
                        ? errEl.GetString() ?? "Unknown error"
                        : "Unknown error";
                    DiagnosticLogged?.Invoke($"Error: {errMsg}");
                    _readyTcs?.TrySetException(new InvalidOperationException(errMsg));
                    break;
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogged?.Invoke($"Parse error: {ex.Message} -- line: {line}");
        }
    }

    /// <summary>
    /// Picks an anchor in fixed priority: Control if an automation id or control name exists, else
    /// Window if there is a title, else Coordinates if a screen X exists, else ImageMatch. For
    /// example, a Linux capture with a window title but no control data gets Window.
    /// </summary>
    private static DesktopAnchorTier DetectTier(DesktopInteraction i)
    {
        if (!string.IsNullOrEmpty(i.AutomationId) || !string.IsNullOrEmpty(i.ControlName))
            return DesktopAnchorTier.Control;
        if (!string.IsNullOrEmpty(i.WindowTitle))
            return DesktopAnchorTier.Window;
        if (i.ScreenX.HasValue)
            return DesktopAnchorTier.Coordinates;
        return DesktopAnchorTier.ImageMatch;
    }

    /// <summary>
    /// Snake-case naming matches the keys the scripts emit, and the converter reads enum values
    /// given as strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter() },
    };

    // =========================================================================
    // Python scripts
    // =========================================================================

    private const string WindowsScript = """
        import sys
        import json
        import os
        import threading
        import time

        try:
            from pynput import mouse, keyboard
        except ImportError:
            print(json.dumps({"event": "error", "message": "pynput not installed"}), flush=True)
            sys.exit(1)

        try:
            from pywinauto import Desktop
        except ImportError:
            print(json.dumps({"event": "error", "message": "pywinauto not installed"}), flush=True)
            sys.exit(1)

        _armed = False
        _running = True
        _alt_held = False
        _desktop = Desktop(backend="uia")


        def emit(event_type, **kwargs):
            obj = {"event": event_type}
            obj.update(kwargs)
            print(json.dumps(obj), flush=True)


        def get_element_info(x, y):
            data = {
                "type": "click",
                "screen_x": x,
                "screen_y": y,
                "timestamp": int(time.time() * 1000),
            }

            try:
                element = _desktop.from_point(x, y)
                win = element.top_level_parent()

                rect = win.rectangle()
                data["window_title"] = win.window_text()
                data["window_class"] = win.friendly_class_name()
                data["window_handle"] = str(win.handle)
                data["window_rel_x"] = x - rect.left
                data["window_rel_y"] = y - rect.top

                info = element.element_info
                if getattr(info, "automation_id", None):
                    data["automation_id"] = info.automation_id
                if getattr(info, "name", None):
                    data["control_name"] = info.name
                if getattr(info, "control_type", None):
                    data["control_role"] = info.control_type
            except Exception as e:
                emit("diagnostic", message=f"UIA lookup failed: {e}")

            try:
                path = _take_screenshot(x, y)
                if path:
                    data["element_screenshot_path"] = path
            except Exception:
                pass

            return data


        def _take_screenshot(x, y, w=120, h=60):
            try:
                import pyautogui
                region = (max(0, x - w // 2), max(0, y - h // 2), w, h)
                img = pyautogui.screenshot(region=region)
                tmp = os.environ.get("TEMP") or os.environ.get("TMP") or "."
                path = os.path.join(tmp, f"norderen_elem_{int(time.time() * 1000)}.png")
                img.save(path)
                return path
            except Exception:
                return None


        def on_click(x, y, button, pressed):
            global _armed
            if not _running:
                return False
            if pressed and _alt_held and _armed:
                _armed = False
                try:
                    data = get_element_info(x, y)
                    emit("interaction", data=data)
                except Exception as e:
                    emit("diagnostic", message=f"Capture error: {e}")


        def on_key_press(key):
            global _alt_held
            try:
                if key in (keyboard.Key.alt, keyboard.Key.alt_l, keyboard.Key.alt_r):
                    _alt_held = True
            except Exception:
                pass


        def on_key_release(key):
            global _alt_held
            try:
                if key in (keyboard.Key.alt, keyboard.Key.alt_l, keyboard.Key.alt_r):
                    _alt_held = False
            except Exception:
                pass


        def stdin_reader():
            global _armed, _running
            for raw in sys.stdin:
                line = raw.strip()
                if not line:
                    continue
                try:
                    cmd = json.loads(line)
                    action = cmd.get("cmd")
                    if action == "arm":
                        _armed = True
                        emit("diagnostic", message="Armed -- Alt+Click the target element")
                    elif action == "stop":
                        _running = False
                        emit("stopped")
                        os._exit(0)
                except Exception as e:
                    emit("diagnostic", message=f"Parse error: {e}")


        mouse_listener = mouse.Listener(on_click=on_click)
        kb_listener = keyboard.Listener(on_press=on_key_press, on_release=on_key_release)
        mouse_listener.start()
        kb_listener.start()

        emit("ready", platform="windows")

        t = threading.Thread(target=stdin_reader, daemon=True)
        t.start()

        while _running:
            time.sleep(0.1)
        """;

    /// <summary>
    /// Uses the same protocol and Alt+click arming as the Windows script, but window context comes
    /// from xdotool. getmouselocation finds the window under the pointer, and its name, class and
    /// geometry are then queried to derive window-relative coordinates. No control fields are sent,
    /// so DetectTier gives Linux captures Window at best. A missing xdotool becomes a diagnostic
    /// while the click is still emitted.
    /// </summary>
    private const string LinuxScript = """
        import sys
        import json
        import os
        import threading
        import time
        import subprocess

        try:
            from pynput import mouse, keyboard
        except ImportError:
            print(json.dumps({"event": "error", "message": "pynput not installed"}), flush=True)
            sys.exit(1)

        _armed = False
        _running = True
        _alt_held = False


        def emit(event_type, **kwargs):
            obj = {"event": event_type}
            obj.update(kwargs)
            print(json.dumps(obj), flush=True)


        def _xdotool(args):
            return subprocess.run(["xdotool", *args], capture_output=True, text=True, timeout=2)


        def get_element_info(x, y):
            data = {
                "type": "click",
                "screen_x": x,
                "screen_y": y,
                "timestamp": int(time.time() * 1000),
            }

            try:
                loc = _xdotool(["getmouselocation", "--shell"])
                win_id = None
                for line in loc.stdout.splitlines():
                    if "=" in line:
                        k, v = line.split("=", 1)
                        if k.strip() == "WINDOW":
                            win_id = v.strip()

                if win_id and win_id != "0":
                    data["window_handle"] = win_id

                    name_r = _xdotool(["getwindowname", win_id])
                    data["window_title"] = name_r.stdout.strip()

                    class_r = _xdotool(["getwindowclassname", win_id])
                    if class_r.returncode == 0 and class_r.stdout.strip():
                        data["window_class"] = class_r.stdout.strip()

                    geom_r = _xdotool(["getwindowgeometry", "--shell", win_id])
                    win_x, win_y = 0, 0
                    for line in geom_r.stdout.splitlines():
                        if "=" in line:
                            k, v = line.split("=", 1)
                            k = k.strip()
                            if k == "X":
                                win_x = int(v.strip())
                            elif k == "Y":
                                win_y = int(v.strip())

                    data["window_rel_x"] = x - win_x
                    data["window_rel_y"] = y - win_y
            except FileNotFoundError:
                emit("diagnostic", message="xdotool not found -- install it (apt install xdotool) for window anchoring")
            except Exception as e:
                emit("diagnostic", message=f"xdotool: {e}")

            try:
                path = _take_screenshot(x, y)
                if path:
                    data["element_screenshot_path"] = path
            except Exception:
                pass

            return data


        def _take_screenshot(x, y, w=120, h=60):
            try:
                import pyautogui
                region = (max(0, x - w // 2), max(0, y - h // 2), w, h)
                img = pyautogui.screenshot(region=region)
                path = f"/tmp/norderen_elem_{int(time.time() * 1000)}.png"
                img.save(path)
                return path
            except Exception:
                return None


        def on_click(x, y, button, pressed):
            global _armed
            if not _running:
                return False
            if pressed and _alt_held and _armed:
                _armed = False
                try:
                    data = get_element_info(x, y)
                    emit("interaction", data=data)
                except Exception as e:
                    emit("diagnostic", message=f"Capture error: {e}")


        def on_key_press(key):
            global _alt_held
            try:
                if key in (keyboard.Key.alt, keyboard.Key.alt_l, keyboard.Key.alt_r):
                    _alt_held = True
            except Exception:
                pass


        def on_key_release(key):
            global _alt_held
            try:
                if key in (keyboard.Key.alt, keyboard.Key.alt_l, keyboard.Key.alt_r):
                    _alt_held = False
            except Exception:
                pass


        def stdin_reader():
            global _armed, _running
            for raw in sys.stdin:
                line = raw.strip()
                if not line:
                    continue
                try:
                    cmd = json.loads(line)
                    action = cmd.get("cmd")
                    if action == "arm":
                        _armed = True
                        emit("diagnostic", message="Armed -- Alt+Click the target element")
                    elif action == "stop":
                        _running = False
                        emit("stopped")
                        os._exit(0)
                except Exception as e:
                    emit("diagnostic", message=f"Parse error: {e}")


        mouse_listener = mouse.Listener(on_click=on_click)
        kb_listener = keyboard.Listener(on_press=on_key_press, on_release=on_key_release)
        mouse_listener.start()
        kb_listener.start()

        emit("ready", platform="linux")

        t = threading.Thread(target=stdin_reader, daemon=True)
        t.start()

        while _running:
            time.sleep(0.1)
        """;
}
