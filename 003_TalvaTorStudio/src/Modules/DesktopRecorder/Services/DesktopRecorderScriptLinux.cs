/*
 * Holds a Python program that records desktop clicks on Linux and talks to whoever runs it through
 * JSON lines on stdin and stdout. Stdin takes commands: {"cmd":"arm"} allows one capture, and
 * {"cmd":"stop"} prints a stopped event and ends the process at once; blank lines are skipped and
 * unparsable ones produce a diagnostic. Stdout carries events: ready once both listeners have
 * started, interaction with the captured data, diagnostic for problems, and error when pynput is
 * missing, after which the script exits with code 1. A capture needs all three of a mouse press,
 * Alt held and the armed flag, and it clears the flag, so each click needs its own arm command.
 */
namespace TalvaTor.Studio.Modules.DesktopRecorder.Services;

/// <summary>
/// Uses the same commands and event names as the Windows script, so either can be driven the same
/// way.
/// </summary>
internal static class DesktopRecorderScriptLinux
{
    /// <summary>
    /// Window details come from xdotool, each call with a 2 second timeout: getmouselocation
    /// --shell gives the WINDOW id under the pointer, an id of 0 or none skips all window fields,
    /// and getwindowgeometry --shell gives X and Y, so window_rel_x/y are the click minus the
    /// window origin, e.g. a click at (500, 300) in a window at (100, 50) gives (400, 250). If
    /// xdotool is absent only a diagnostic is emitted and the click is still reported with screen
    /// coordinates. A 120x60 screenshot centred on the click, clamped at 0 on the left and top, is
    /// saved under /tmp with a millisecond timestamp, and its path is added only if pyautogui
    /// succeeds.
    /// </summary>
    public const string PythonScript = """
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
