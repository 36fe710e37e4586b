/*
 * Holds a Python program that records desktop clicks on Windows, reporting them as JSON lines on
 * stdout and taking arm and stop commands as JSON lines on stdin. It needs pynput and pywinauto;
 * if either import fails it prints one error event and exits with code 1. A capture happens only
 * on a mouse press while Alt is held and the script is armed, and it clears the armed flag, so
 * each capture needs its own arm command. Stop prints a stopped event and ends the process at
 * once.
 */
namespace TalvaTor.Studio.Modules.DesktopRecorder.Services;

/// <summary>
/// Uses the same commands and event names as the Linux script; only the element lookup and the
/// screenshot folder differ.
/// </summary>
internal static class DesktopRecorderScriptWindows
{
    /// <summary>
    /// The element under the point comes from UI Automation through pywinauto; its top-level window
    /// supplies the title, class name, handle as a string and the click offset from the window's
    /// top-left corner, e.g. a click at (800, 600) in a window whose rectangle starts at (200, 100)
    /// gives (600, 500). automation_id, control_name and control_role are added only when
    /// non-empty. A failed lookup emits a diagnostic but the click is still reported with screen
    /// coordinates. Screenshots go to TEMP, else TMP, else the current folder.
    /// </summary>
    public const string PythonScript = """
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
}
