/*
 * Drives a visible Chromium window through Playwright and injects a JavaScript recorder with a
 * floating command panel into the page. It turns the JSON events that the page writes to the
 * console into a RecordedSession. RecordAsync records from a start URL. ReplayAndRecordAsync first
 * replays saved interactions and only afterwards injects the recorder and starts capturing. In
 * both methods, Playwright page handlers pass each step to AddInteraction, which appends it to the
 * shared session.Interactions list under a lock and raises InteractionCaptured; a step deleted in
 * the panel is removed from that same list by its timestamp. Recording ends when the page closes,
 * the browser disconnects or the token is cancelled; the list is then sorted by timestamp and
 * returned.
 */
using TalvaTor.Studio.Modules.Recorder.Models;
using Microsoft.Playwright;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalvaTor.Studio.Modules.Recorder.Services;

/// <summary>
/// Service responsible for recording browser interactions using Playwright
/// </summary>
public class RecorderService : IRecorderService
{
    /// <summary>
    /// Screenshots go to a recordings/screenshots folder under the user's application-data
    /// directory. The path is computed once per process, and the folder is created on demand by
    /// CaptureScreenshotAsync.
    /// </summary>
    private static readonly string ScreenshotDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TalvaTor", "recordings", "screenshots");
    /// <summary>
    /// Raised by AddInteraction for each interaction it accepts, after the list lock is released,
    /// from inside the Playwright page handlers set up by the recording methods. A navigate
    /// rejected as a duplicate never raises it.
    /// </summary>
    public event Action<RecordedInteraction>? InteractionCaptured;
    /// <summary>
    /// Receives every diagnostic line built by this class, each prefixed with [diag], including the
    /// page's own [norderen] status lines forwarded from the console handlers.
    /// </summary>
    public event Action<string>? DiagnosticLogged;

    /// <summary>
    /// With no subscriber the message is dropped; the interpolated string is still built by the
    /// caller.
    /// </summary>
    private void LogDiag(string msg) => DiagnosticLogged?.Invoke(msg);

    /// <summary>
    /// Records until the page is closed, the browser disconnects or cancellationToken fires. The
    /// mode only controls whether the script's automatic listeners log clicks, typing, key presses,
    /// dropdown, checkbox and file changes and scrolls. Main-frame navigations, URL changes inside
    /// the page and alt+click panel commands are recorded in either mode.
    /// </summary>
    public async Task<RecordedSession> RecordAsync(string url,
        RecordingMode mode = RecordingMode.DataMining,
        CancellationToken cancellationToken = default)
    {
        // Every handler below shares this session, and its Interactions list doubles as the lock
        // object for every read, write and removal.
        var session = new RecordedSession { Url = url };
        // Completed by whichever of page close, browser disconnect or cancellation happens first;
        // TrySetResult makes the later signals harmless. RunContinuationsAsynchronously keeps the
        // rest of this method from running inline inside the Playwright event that completed it.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Disposed when the method exits, after the finally block below has already disposed the
        // browser.
        using var playwright = await Playwright.CreateAsync();
        // Declared outside the try so the finally block can dispose it when launch succeeded but a
        // later step threw; it stays null if launch itself fails.
        IBrowser? browser = null;
        try
        {
            // Headless is turned off because the user drives this window by hand while it records.
            browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = false });
            // All handlers below are attached to this one page object.
            var page = await browser.NewPageAsync();

            // Sets automation mode before any navigation using InitScript
            var autoCapture = mode == RecordingMode.DataMining ? "true" : "false";
            // The script's listeners read this flag each time an event fires, not once at load.
            // DataMining sets it to true, so ordinary clicks, typing, key presses, changes and
            // scrolls are logged automatically. Any other mode sets false, which leaves alt+click
            // panel commands and URL-change events as the only script output. Init scripts run in
            // registration order on each new document, so the flag exists before the recorder
            // script below.
            await page.AddInitScriptAsync($"window.__norderen_auto_capture = {autoCapture};");

            // InitScript: registers the recorder before any page script executes,
            // guaranteeing injection on ALL loads (including the first one).
            await page.AddInitScriptAsync(RecorderScript);
            // The script sets window.__norderen_initialized on its first run and returns early
            // when the flag is already set, so each window installs its listeners and panel only
            // once.
            LogDiag("[diag] InitScript registered — will be injected automatically on every navigation");

            // Covers full page loads, which the script cannot report itself: each new document
            // starts the script with that document's own URL as its last known URL, so the load
            // that created it never counts as a change.
            page.FrameNavigated += (_, frame) =>
            {
                // Child frames are ignored; only the top-level page produces navigate steps here.
                if (frame.ParentFrame != null) return;
                var frameUrl = frame.Url;
                if (string.IsNullOrEmpty(frameUrl) || frameUrl == "about:blank" || frameUrl.StartsWith("chrome://")) return;
                LogDiag($"[diag] Navigation detected → {frameUrl}");
                // Stamped with the C# clock in Unix milliseconds, the same unit as the script's
                // Date.now() timestamps, so the final sort interleaves both sources.
                var navInteraction = new RecordedInteraction
                {
                    Type = "navigate",
                    Url = frameUrl,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                // Only an accepted step is pushed to the panel, but the panel rebuild on the next
                // line runs after every main-frame navigation. It waits 1.2 s for the new
                // document's panel, then replaces the panel's step list with the session's.
                if (AddInteraction(session, navInteraction))
                    _ = PushStepToPanelAsync(page, navInteraction);
                // Re-inject the panel after navigation with steps already visible
                _ = RebuildWorkflowAsync(page, session);
            };

            // Console listener: captures events emitted via console.log (does not depend on the C#→JS binding)
            page.Console += (_, msg) =>
            {
                // Diagnostics: log all [norderen] messages from the page
                if (msg.Text.StartsWith("[norderen]"))
                {
                    // Lines starting with [norderen] are status messages, such as the notice the
                    // script logs after initializing in each document. They are logged and never
                    // parsed.
                    LogDiag($"[diag] {msg.Text}");
                    return;
                }

                // [norderen-event] does not match the [norderen] test above, because the character
                // after the word is '-' rather than ']'. Event lines therefore reach this point,
                // and every other console line from the site is ignored.
                if (!msg.Text.StartsWith("[norderen-event]")) return;
                try
                {
                    // Strips the prefix. What remains is the JSON object serialized by the
                    // script's klog or by the panel's delete button.
                    var json = msg.Text["[norderen-event]".Length..];

                    // Processes delete_step events from the panel
                    using var doc = JsonDocument.Parse(json);
                    // The panel's delete button sends a delete_step object with the row's step_id.
                    // The script's buffer and PushStepToPanelAsync both use the interaction
                    // Timestamp as step_id, so the id can be matched against Timestamp.
                    if (JsonElementExtensions.GetStringOrDefault(doc.RootElement, "type") == "delete_step")
                    {
                        var stepId = JsonElementExtensions.GetLongOrDefault(doc.RootElement, "step_id");
                        // RemoveAll drops every interaction whose Timestamp equals the id, under
                        // the same lock AddInteraction uses. The panel has already removed the row
                        // from its own buffer and sessionStorage before sending the message.
                        lock (session.Interactions)
                            session.Interactions.RemoveAll(i => i.Timestamp == stepId);
                        // Returning here means a delete message is never parsed as an interaction.
                        return;
                    }

                    // The payload is parsed a second time into a typed interaction. Malformed JSON
                    // throws, and the catch below logs it.
                    var interaction = ParseInteraction(json);
                    if (interaction != null)
                    {
                        // AddInteraction rejects only navigate steps that repeat a URL within 500
                        // ms, so every other parsed event is added, logged and pushed to the
                        // panel.
                        if (AddInteraction(session, interaction))
                        {
                            LogDiag($"[diag] Captured: [{interaction.Type}] '{interaction.DisplayLabel}'");
                            // Fire-and-forget: the handler does not wait for the page round trip.
                            // The panel ignores a step_id it already holds, and the script's klog
                            // has usually added the same step locally already.
                            _ = PushStepToPanelAsync(page, interaction);
                        }
                        // Called for every parsed interaction; MaybeCaptureScreenshot decides by
                        // type and bounding width whether a screenshot is taken.
                        MaybeCaptureScreenshot(page, interaction);
                    }
                    else
                    {
                        // Logs at most the first 80 characters of the payload; Math.Min keeps the
                        // range valid for shorter strings.
                        LogDiag($"[diag] ParseInteraction returned null for: {json[..Math.Min(80, json.Length)]}");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from parsing or adding is logged here, so a bad console line
                    // never escapes into Playwright's event dispatch.
                    LogDiag($"[diag] Error parsing event: {ex.Message}");
                }
            };

            // Ties a download to the click that caused it, then cancels the transfer so recording
            // does not save the file.
            page.Download += (_, download) =>
            {
                var filename = download.SuggestedFilename;
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Takes the same lock as AddInteraction, because console events may be adding
                // steps at the same moment.
                lock (session.Interactions)
                {
                    // Picks the latest click in list order stamped less than 5000 ms before now.
                    // For example, a click at 20,000 and a download at 23,000 differ by 3,000 and
                    // qualify, while a download at 26,000 (6,000 later) leaves the click unmarked.
                    var lastClick = session.Interactions
                        .Where(i => i.Type == "click" && (now - i.Timestamp) < 5000)
                        .LastOrDefault();
                    if (lastClick != null)
                    {
                        // The flag and file name are set on the interaction object already held by
                        // the session, so the returned session carries them. With no qualifying
                        // click, only the diagnostic line records the download.
                        lastClick.TriggerDownload = true;
                        lastClick.DownloadFilename = filename;
                    }
                }
                LogDiag($"[diag] Download detected: {filename}");
                // Cancellation runs on the thread pool so the event handler returns at once; any
                // failure to cancel is ignored.
                _ = Task.Run(async () =>
                {
                    try { await download.CancelAsync(); } catch { }
                });
            };

            page.PageError += (_, err) => LogDiag($"[diag] Page error: {err}");
            // Closing the page or losing the browser ends the recording by completing done.
            page.Close += (_, _) => done.TrySetResult();
            browser.Disconnected += (_, _) => done.TrySetResult();

            // Navigates to the starting URL
            await page.GotoAsync(url, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });

            // Waits until the browser is closed or the cancellation token fires
            using var reg = cancellationToken.Register(() => done.TrySetResult());
            // Waits for the whole recording while the handlers above do all the capturing. If the
            // token was already cancelled, Register has run the callback at once and this await
            // returns immediately. The registration is disposed on exit, so a late cancel does
            // nothing.
            await done.Task;

            // After a cancel the window is still open, so it is closed here. When the browser has
            // already disconnected, this step is skipped.
            if (browser.IsConnected)
            {
                // Errors from closing are ignored; DisposeAsync in the finally block still runs.
                try { await browser.CloseAsync(); } catch { }
            }

            // Sorts the captured interactions chronologically
            lock (session.Interactions)
                session.Interactions = session.Interactions.OrderBy(i => i.Timestamp).ToList();

            // The list was replaced by a sorted copy just above. OrderBy is stable, so steps with
            // equal timestamps keep the order in which they were captured.
            return session;
        }
        finally
        {
            // Runs on every exit path, including a failed GotoAsync, so the launched browser is
            // disposed whenever launch succeeded.
            if (browser is not null)
                await browser.DisposeAsync();
        }
    }

    /// <summary>
    /// Opens startUrl and replays the given interactions one at a time while no console handler is
    /// attached. It then stamps ReplayCutoffTs, injects the recorder and records until the page or
    /// browser closes or the token fires. Main-frame navigations are recorded throughout, including
    /// those caused by the replay itself.
    /// </summary>
    public async Task<RecordedSession> ReplayAndRecordAsync(
        string startUrl,
        IEnumerable<RecordedInteraction> actionsToReplay,
        CancellationToken cancellationToken = default)
    {
        var session = new RecordedSession { Url = startUrl };
        // Same completion scheme as RecordAsync: the first of close, disconnect or cancellation
        // wins, and continuations run asynchronously.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        using var playwright = await Playwright.CreateAsync();
        IBrowser? browser = null;
        try
        {
            browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = false });
            var page = await browser.NewPageAsync();

            // Registered before the first GotoAsync, so the start page and every navigation during
            // replay become navigate steps. Unlike in RecordAsync, nothing is pushed to the panel
            // and no panel rebuild follows.
            page.FrameNavigated += (_, frame) =>
            {
                if (frame.ParentFrame != null) return;
                var frameUrl = frame.Url;
                if (string.IsNullOrEmpty(frameUrl) || frameUrl == "about:blank" || frameUrl.StartsWith("chrome://")) return;
                LogDiag($"[diag] Navigation → {frameUrl}");
                // The return value is ignored here; a same-URL navigate within 500 ms is simply
                // not added.
                AddInteraction(session, new RecordedInteraction
                {
                    Type = "navigate",
                    Url = frameUrl,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
            };
            page.PageError += (_, err) => LogDiag($"[diag] Page error: {err}");
            page.Close += (_, _) => done.TrySetResult();
            browser.Disconnected += (_, _) => done.TrySetResult();

            // No console handler is attached yet, so nothing the page logs during this load or the
            // replay is parsed.
            await page.GotoAsync(startUrl, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
            LogDiag($"[diag] Starting replay of {actionsToReplay.Count()} action(s)");

            // Counts actions only to number the diagnostic lines.
            var replayIdx = 0;
            foreach (var action in actionsToReplay)
            {
                // Stops early on cancellation or a closed browser. The method still runs on to the
                // recording phase, where done is already complete or completes at once, so it
                // returns quickly.
                if (cancellationToken.IsCancellationRequested || !browser.IsConnected) break;
                LogDiag($"[diag] Replay [{replayIdx++}]: {action.Type} '{action.DisplayLabel}'");
                // Actions run strictly in sequence. ReplayActionAsync swallows its own failures,
                // so a missing element does not stop the loop.
                await ReplayActionAsync(page, action);
            }

            // Waits for any final navigation to settle
            if (browser.IsConnected)
            {
                // Gives a navigation started by the last action up to 5000 ms to reach
                // DOMContentLoaded. A timeout or other error is ignored, and recording starts
                // anyway.
                try
                {
                    await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded,
                        new PageWaitForLoadStateOptions { Timeout = 5000 });
                }
                catch { }
            }

            // Navigate steps stamped before this value were produced during the replay phase;
            // steps captured by the recorder afterwards carry later times.
            session.ReplayCutoffTs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            LogDiag($"[diag] Replay completed (cutoffTs={session.ReplayCutoffTs}) — injecting recorder");

            // Registers the capture listener BEFORE the recorder script so events dispatched
            // synchronously by the script are not missed.
            page.Console += (_, msg) =>
            {
                // Same console protocol as in RecordAsync: [norderen] status lines are logged,
                // delete_step removes by timestamp, and other event lines are parsed.
                if (msg.Text.StartsWith("[norderen]"))
                {
                    LogDiag($"[diag] {msg.Text}");
                    return;
                }
                if (!msg.Text.StartsWith("[norderen-event]")) return;
                try
                {
                    var json = msg.Text["[norderen-event]".Length..];
                    using var doc = JsonDocument.Parse(json);
                    if (JsonElementExtensions.GetStringOrDefault(doc.RootElement, "type") == "delete_step")
                    {
                        var stepId = JsonElementExtensions.GetLongOrDefault(doc.RootElement, "step_id");
                        lock (session.Interactions)
                            session.Interactions.RemoveAll(i => i.Timestamp == stepId);
                        return;
                    }
                    // Nothing in this method sets window.__norderen_auto_capture, so the script's
                    // automatic listeners stay off. Events here come from alt+click panel commands
                    // and in-page URL changes.
                    var interaction = ParseInteraction(json);
                    if (interaction != null)
                    {
                        // The result is not checked, so the diagnostic line below is written even
                        // for a rejected duplicate navigate, and no step is pushed back to the
                        // panel.
                        AddInteraction(session, interaction);
                        LogDiag($"[diag] Captured: [{interaction.Type}] '{interaction.DisplayLabel}'");
                        // Screenshots follow the same type and bounding-width rule as in
                        // RecordAsync.
                        MaybeCaptureScreenshot(page, interaction);
                    }
                    else
                    {
                        // This branch logs the raw console text, prefix included, cut to 80
                        // characters.
                        LogDiag($"[diag] ParseInteraction returned null for: {msg.Text[..Math.Min(80, msg.Text.Length)]}");
                    }
                }
                catch (Exception ex)
                {
                    // Any parse or add failure is logged, keeping the exception out of
                    // Playwright's event dispatch.
                    LogDiag($"[diag] Parse error: {ex.Message}");
                }
            };

            // Registers the recorder only after replay is complete: runs it on the current page
            // and keeps it as InitScript for later navigations.
            if (browser.IsConnected)
            {
                // Skipped when the browser went away during replay; the method then falls through
                // to waiting on done, which is already completed.
                try
                {
                    // Runs the script in the document that is open now, because an init script
                    // only affects documents created later. A failure is logged, and this page
                    // then has no recorder.
                    await page.EvaluateAsync(RecorderScript);
                }
                catch (Exception ex)
                {
                    LogDiag($"[diag] EvaluateAsync (recorder): {ex.Message}");
                }

                try
                {
                    // Registers the script for every later document. Its __norderen_initialized
                    // guard keeps it from installing twice in one window.
                    await page.AddInitScriptAsync(RecorderScript);
                }
                catch (Exception ex)
                {
                    LogDiag($"[diag] AddInitScriptAsync (recorder): {ex.Message}");
                }
            }

            LogDiag("[diag] Recorder active — waiting for user interaction (close the browser to finish)");

            // If cancellation was requested during replay, Register invokes the callback
            // immediately and the wait below returns at once.
            using var reg = cancellationToken.Register(() => done.TrySetResult());
            await done.Task;

            if (browser.IsConnected)
            {
                // Errors from closing are ignored; disposal in finally still happens.
                try { await browser.CloseAsync(); } catch { }
            }

            // Takes the lock on the current list while replacing it with a stable,
            // timestamp-ordered copy.
            lock (session.Interactions)
                session.Interactions = session.Interactions.OrderBy(i => i.Timestamp).ToList();

            // Lists the final step types in time order for diagnostics.
            LogDiag($"[diag] Session ended — {session.Interactions.Count} interactions: " +
                    string.Join(", ", session.Interactions.Select(i => i.Type)));
            return session;
        }
        finally
        {
            // Disposes the browser on every exit path once launch has succeeded.
            if (browser is not null)
                await browser.DisposeAsync();
        }
    }

    /// <summary>
    /// Performs one recorded step against the live page. Element steps resolve a locator from the
    /// step's selectors and are skipped when none exists; other types act on the page or keyboard
    /// directly.
    /// </summary>
    private static async Task ReplayActionAsync(IPage page, RecordedInteraction action)
    {
        // Waits up to 5000 ms before the step; a recorded 12,000 waits 5,000, and zero or negative
        // values skip the wait.
        if (action.DelayMs > 0)
            await Task.Delay(Math.Min(action.DelayMs, 5000));

        // Every Playwright error, including locator timeouts, is swallowed by the empty catch, so
        // the caller moves on to the next step.
        try
        {
            // Type strings match those emitted by the script and the panel commands. Types with no
            // case, such as extract, extract_table or file_upload, do nothing here.
            switch (action.Type)
            {
                case "click":
                    // Playwright locators are strict, so a selector that now matches several
                    // elements throws and the click is dropped by the catch below.
                    var clickLoc = ResolveLocator(page, action);
                    if (clickLoc != null) await clickLoc.ClickAsync();
                    break;
                case "double_click":
                    var dblLoc = ResolveLocator(page, action);
                    // DblClickAsync performs the double click on the resolved element.
                    if (dblLoc != null) await dblLoc.DblClickAsync();
                    break;
                case "right_click":
                    var rcLoc = ResolveLocator(page, action);
                    // A right click is an ordinary locator click with the right mouse button.
                    if (rcLoc != null) await rcLoc.ClickAsync(new LocatorClickOptions { Button = MouseButton.Right });
                    break;
                case "hover":
                    var hovLoc = ResolveLocator(page, action);
                    // Hover steps come only from the panel's Hover command; the script's automatic
                    // hover tracking never logs an event.
                    if (hovLoc != null) await hovLoc.HoverAsync();
                    break;
                case "wait_for":
                    var wfLoc = ResolveLocator(page, action);
                    if (wfLoc != null)
                        await wfLoc.WaitForAsync(new LocatorWaitForOptions { Timeout = 10000 });
                    break;
                case "type":
                    var typeLoc = ResolveLocator(page, action);
                    if (typeLoc != null)
                        await typeLoc.FillAsync(action.Value ?? string.Empty);
                    break;
                case "select":
                    var selLoc = ResolveLocator(page, action);
                    if (selLoc != null)
                        await selLoc.SelectOptionAsync(action.OptionValue ?? action.Value ?? string.Empty);
                    break;
                case "checkbox":
                    var chkLoc = ResolveLocator(page, action);
                    if (chkLoc != null)
                        await chkLoc.SetCheckedAsync(action.Checked == true);
                    break;
                case "scroll":
                    // Scrolls the window, not an element, to the absolute position the script
                    // captured 500 ms after scrolling stopped.
                    await page.EvaluateAsync($"window.scrollTo({action.ScrollX}, {action.ScrollY})");
                    break;
                case "key":
                    // The script writes Ctrl+ for both Ctrl and Meta presses, while Playwright
                    // calls the key Control. For example, Ctrl+Shift+S becomes Control+Shift+S,
                    // and keys such as Enter or F5 pass through unchanged.
                    var key = (action.Key ?? string.Empty).Replace("Ctrl+", "Control+");
                    // No locator is used, so the key goes to whatever element currently has focus.
                    await page.Keyboard.PressAsync(key);
                    break;
                case "navigate":
                    if (!string.IsNullOrEmpty(action.Url))
                        await page.GotoAsync(action.Url, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                    break;
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns a locator for the first non-empty selector only. ParseInteraction lists unique
    /// selectors in the element's attribute order and appends xpath=... last, so the XPath is used
    /// only when no unique attribute or class was found.
    /// </summary>
    private static ILocator? ResolveLocator(IPage page, RecordedInteraction action)
    {
        var candidates = action.Selectors
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();

        if (!string.IsNullOrEmpty(action.XPath))
        {
            // Adds the XPath only when no candidate already starts with xpath=. Interactions from
            // ParseInteraction already carry one, so this matters only for steps built elsewhere.
            if (!candidates.Any(s => s.StartsWith("xpath=")))
                candidates.Add($"xpath={action.XPath}");
        }

        // With no candidate at all, the caller skips the step.
        if (candidates.Count == 0) return null;
        // Creating a locator does not touch the page; the element is looked up when the caller
        // acts on it.
        return page.Locator(candidates[0]);
    }

    /// <summary>
    /// Saves a viewport screenshot named after the interaction's timestamp and stores the path only
    /// after the write succeeds. Any failure leaves ScreenshotPath unset.
    /// </summary>
    private async Task CaptureScreenshotAsync(IPage page, RecordedInteraction interaction)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so calling it for every
            // shot is fine.
            Directory.CreateDirectory(ScreenshotDir);
            var path = Path.Combine(ScreenshotDir, $"{interaction.Timestamp}.png");
            // No clip is set, so the image covers the current viewport. The bounding box stays
            // available on the interaction.
            await page.ScreenshotAsync(new PageScreenshotOptions { Path = path });
            interaction.ScreenshotPath = path;
        }
        catch { }
    }

    /// <summary>
    /// Starts a screenshot only for element-targeted step types, without awaiting it. Navigate,
    /// key, scroll and file_upload steps never get one.
    /// </summary>
    private void MaybeCaptureScreenshot(IPage page, RecordedInteraction interaction)
    {
        switch (interaction.Type)
        {
            case "click": case "hover": case "type": case "extract": case "extract_table":
            case "select": case "checkbox": case "wait_for":
            case "double_click": case "right_click":
                // BoundingW is nullable, and null > 0 is false in C#. A missing bounding box, or
                // an element the script measured with zero width, gives no screenshot.
                if (interaction.BoundingW > 0)
                    _ = CaptureScreenshotAsync(page, interaction);
                break;
        }
    }

    /// <summary>
    /// Adds the interaction to the session while filtering duplicate navigates (same URL within 500ms).
    /// Invokes InteractionCaptured only for accepted interactions.
    /// </summary>
    private bool AddInteraction(RecordedSession session, RecordedInteraction interaction)
    {
        lock (session.Interactions)
        {
            // Only navigates with a URL are checked; every other type is appended without any
            // duplicate test.
            if (interaction.Type == "navigate" && !string.IsNullOrEmpty(interaction.Url))
            {
                // Example: a stored navigate to the same URL at 10,000 blocks a new one stamped
                // 10,300 (cutoff 9,800), but not one stamped 10,600 (cutoff 10,100). Any stored
                // same-URL navigate at or after the cutoff blocks it, including one stamped later
                // than the new step.
                var cutoff = interaction.Timestamp - 500;
                if (session.Interactions.Any(i =>
                        i.Type == "navigate" && i.Url == interaction.Url && i.Timestamp >= cutoff))
                    return false;
            }
            // The list is unsorted until recording ends, so steps stay in arrival order here.
            session.Interactions.Add(interaction);
        }
        // Raised outside the lock so a slow subscriber does not block other handlers that are
        // adding steps.
        InteractionCaptured?.Invoke(interaction);
        return true;
    }

    /// <summary>Adds a recorded step to the panel buffer via JS without rebuilding the workflow.</summary>
    private static async Task PushStepToPanelAsync(IPage page, RecordedInteraction i)
    {
        try
        {
            // The property names match the step objects the script's klog puts in
            // window.__kp_steps_buf. step_id is the Timestamp, so the panel keeps one row per step
            // whichever side adds it first. selector is only the first selector, shown by the
            // panel's anchor test.
            var json = JsonSerializer.Serialize(new
            {
                step_id = i.Timestamp,
                type = i.Type,
                label = i.Label,
                value = i.Value,
                url = i.Url,
                key = i.Key,
                scroll_y = i.ScrollY,
                selector = i.Selectors?.FirstOrDefault()
            });
            // Serialized JSON is a valid JavaScript object literal, so it is inserted inline. The
            // && guard turns the call into a no-op when this document has not defined
            // __kp_add_step. Evaluation errors are ignored.
            await page.EvaluateAsync($"window.__kp_add_step && window.__kp_add_step({json})");
        }
        catch { }
    }

    /// <summary>Injects recorded steps into the floating panel in the recorded site.</summary>
    private static async Task RebuildWorkflowAsync(IPage page, RecordedSession session)
    {
        // Wait for the panel script to be fully injected before pushing steps
        await Task.Delay(1200);
        try
        {
            // Clears the sessionStorage copy that the script restores after a reload, and also the
            // in-memory buffer. The panel then ends up holding exactly the session's steps,
            // including the C#-recorded navigations the script never saw.
            await page.EvaluateAsync(
                "try{sessionStorage.removeItem('__norderen_steps')}catch(_){}; " +
                "window.__kp_steps_buf = []"
            );
            List<RecordedInteraction> snapshot;
            // Copies the list under the lock, so the awaits below run without holding it while
            // other handlers keep adding steps.
            lock (session.Interactions) snapshot = [.. session.Interactions];
            // Each push goes through __kp_add_step, which saves the buffer back to sessionStorage
            // and re-renders the workflow tab. This restores the copy cleared above.
            foreach (var i in snapshot)
                await PushStepToPanelAsync(page, i);
        }
        catch { }
    }

    /// <summary>
    /// Deserializes the JSON captured via console.log into a RecordedInteraction.
    /// Message format: { type, url, timestamp, element: { tag, xpath, ... }, ... }
    /// </summary>
    private static RecordedInteraction? ParseInteraction(string json)
    {
        // Throws on malformed JSON or, for example, a checked value that is not a boolean; both
        // callers' catch blocks log these failures.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing type becomes an empty string and falls through to the element-based path.
        var eventType = JsonElementExtensions.GetStringOrDefault(root, "type") ?? "";

        // ── Navigation events (URL change without full reload) ──
        if (eventType == "navigate")
            return ParseNavigateInteraction(root);

        // ── Key events (captured via keydown) ──
        if (eventType == "key")
            return ParseKeyInteraction(root);

        // ── Scroll events ──
        if (eventType == "scroll")
            return ParseScrollInteraction(root);

        // ── File upload events ──
        if (eventType == "file_upload")
            return ParseFileUploadInteraction(root);
        // Anything other than a JSON object leaves el null. The tag is then empty, no selectors
        // are built and replay has nothing to locate.
        System.Text.Json.JsonElement? el = root.TryGetProperty("element", out var elProp)
            && elProp.ValueKind == JsonValueKind.Object ? elProp : (System.Text.Json.JsonElement?)null;

        var tag         = el?.GetStringOrDefault("tag") ?? "";
        var xpath       = el?.GetStringOrDefault("xpath");
        // The label falls back from label_text to placeholder to aria_label. The script derives
        // label_text from a label element, aria-labelledby, aria-label, placeholder or title.
        var labelText   = el?.GetStringOrDefault("label_text")
                       ?? el?.GetStringOrDefault("placeholder")
                       ?? el?.GetStringOrDefault("aria_label");

        // all_attributes maps attribute names to values, skipping values longer than 400
        // characters. Entries starting with _ are the script's extra data: one per class of a
        // multi-class element, plus the element's inner text.
        Dictionary<string, string>? allAttribs = null;
        // match_counts maps the same names to how many elements in the document matched that exact
        // value when the event fired, with -1 where the query threw. It also holds _tag and
        // _innerText counts.
        Dictionary<string, int>?    matchCounts = null;
        var selectors = new List<string>();

        if (el is not null)
        {
            if (el.Value.TryGetProperty("all_attributes", out var attrsEl))
            {
                allAttribs = JsonSerializer.Deserialize<Dictionary<string, string>>(attrsEl.GetRawText());
                // Selectors are built only when both maps are present; all_attributes alone is
                // stored but yields none.
                if (el.Value.TryGetProperty("match_counts", out var countsEl))
                {
                    matchCounts = JsonSerializer.Deserialize<Dictionary<string, int>>(countsEl.GetRawText());

                    // Iterates the raw JSON rather than the deserialized dictionary, so the page's
                    // attribute order becomes the selector order.
                    foreach (var attr in attrsEl.EnumerateObject())
                    {
                        var name = attr.Name;
                        // Skips the script's synthetic underscore entries.
                        if (name.StartsWith('_')) continue;
                        // Skips every name starting with on in any letter case, such as onclick or
                        // ONLOAD.
                        if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase)) continue;

                        var val = attr.Value.GetString() ?? "";
                        // Empty values never produce a selector.
                        if (string.IsNullOrEmpty(val)) continue;

                        if (name == "class")
                        {
                            // The script emits _cls_ counts only when the element has more than
                            // one class. A single-class element therefore reaches only the
                            // whole-attribute check below.
                            foreach (var cls in val.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                            {
                                // A count of exactly 1 means the class matched just this element
                                // at capture time. Higher counts and -1 are skipped.
                                if (matchCounts.TryGetValue("_cls_" + cls, out var cc) && cc == 1)
                                {
                                    // Backslash-escapes CSS special characters, so the class
                                    // md:col-6 becomes .md\:col-6.
                                    var sel = "." + Regex.Replace(cls, @"([!""#$%&'()*+,./:;<=>?@\[\\\]^`{|}~])", @"\$1");
                                    selectors.Add(sel);
                                    // The new selector string is recorded with count 1 in the same
                                    // dictionary that is stored on the interaction, next to the
                                    // raw attribute counts.
                                    matchCounts[sel] = 1;
                                }
                            }
                            // The class count came from an exact match on the whole attribute
                            // value, so this selector depends on the order and spacing of the
                            // classes.
                            if (matchCounts.TryGetValue("class", out var fc) && fc == 1)
                            {
                                // Double quotes inside the value are escaped; for example, the
                                // value btn primary gives [class="btn primary"].
                                var sel = $"[class=\"{val.Replace("\"", "\\\"")}\"]";
                                selectors.Add(sel);
                                matchCounts[sel] = 1;
                            }
                        }
                        else
                        {
                            // Any other attribute whose exact value matched one element becomes an
                            // attribute selector; for example, data-test=save gives
                            // [data-test="save"].
                            if (matchCounts.TryGetValue(name, out var cnt) && cnt == 1)
                            {
                                var sel = $"[{name}=\"{val.Replace("\"", "\\\"")}\"]";
                                selectors.Add(sel);
                                matchCounts[sel] = 1;
                            }
                        }
                    }
                }
            }
        }

        if (!string.IsNullOrEmpty(xpath)) selectors.Add("xpath=" + xpath);

        // Bounding box for screenshot cropping
        int? boundX = null, boundY = null, boundW = null, boundH = null;
        // The box is the element's rectangle relative to the viewport, rounded to whole pixels by
        // the script so GetInt32 can read it. A null bounding leaves all four fields null.
        if (el is not null && el.Value.TryGetProperty("bounding", out var bndEl)
            && bndEl.ValueKind == JsonValueKind.Object)
        {
            boundX = bndEl.TryGetProperty("x", out var xProp) ? xProp.GetInt32() : null;
            boundY = bndEl.TryGetProperty("y", out var yProp) ? yProp.GetInt32() : null;
            boundW = bndEl.TryGetProperty("w", out var wProp) ? wProp.GetInt32() : null;
            boundH = bndEl.TryGetProperty("h", out var hProp) ? hProp.GetInt32() : null;
        }

        // Timestamp comes from the page's Date.now() in Unix milliseconds. checked is present only
        // for checkbox change events. Extract commands also send variable_name, and extract_table
        // adds table_headers, which is not read here.
        var interaction = new RecordedInteraction
        {
            Type = eventType,
            Tag = tag,
            XPath = xpath,
            Label = labelText,
            Selectors = selectors,
            Timestamp = JsonElementExtensions.GetLongOrDefault(root, "timestamp"),
            Url = JsonElementExtensions.GetStringOrDefault(root, "url"),
            Value = JsonElementExtensions.GetStringOrDefault(root, "value"),
            IsPassword = JsonElementExtensions.GetBoolOrDefault(root, "is_password"),
            Checked = root.TryGetProperty("checked", out var chkProp) ? chkProp.GetBoolean() : null,
            OptionValue = JsonElementExtensions.GetStringOrDefault(root, "option_value"),
            AllAttributes = allAttribs,
            MatchCounts = matchCounts,
            BoundingX = boundX,
            BoundingY = boundY,
            BoundingW = boundW,
            BoundingH = boundH,
            FrameLocator = JsonElementExtensions.GetStringOrDefault(root, "frame_locator"),
            VariableName = JsonElementExtensions.GetStringOrDefault(root, "variable_name"),
        };

        return interaction;
    }

    /// <summary>
    /// Handles navigations the script reports itself: URL changes through pushState, replaceState,
    /// popstate or hashchange, and URLs entered in the panel's Navigate command. These carry no
    /// element, so the selector list is empty.
    /// </summary>
    private static RecordedInteraction ParseNavigateInteraction(System.Text.Json.JsonElement root)
    {
        return new RecordedInteraction
        {
            Type = "navigate",
            Url = JsonElementExtensions.GetStringOrDefault(root, "url"),
            Timestamp = JsonElementExtensions.GetLongOrDefault(root, "timestamp"),
            Selectors = []
        };
    }

    private static RecordedInteraction ParseScrollInteraction(System.Text.Json.JsonElement root)
    {
        // A missing or non-numeric position becomes 0. The script rounds positions, so GetInt32
        // receives whole numbers.
        var scrollX = root.TryGetProperty("scrollX", out var sx) && sx.ValueKind == JsonValueKind.Number
            ? sx.GetInt32() : 0;
        var scrollY = root.TryGetProperty("scrollY", out var sy) && sy.ValueKind == JsonValueKind.Number
            ? sy.GetInt32() : 0;
        // Value shows the vertical position, for example scrollY 1240 gives Y=1240. The event
        // arrives once scrolling has been still for 500 ms, because of the script's debounce.
        return new RecordedInteraction
        {
            Type = "scroll",
            ScrollX = scrollX,
            ScrollY = scrollY,
            Label = "scroll",
            Value = $"Y={scrollY}",
            Timestamp = JsonElementExtensions.GetLongOrDefault(root, "timestamp"),
            Url = JsonElementExtensions.GetStringOrDefault(root, "url"),
            Selectors = []
        };
    }

    /// <summary>
    /// Builds a file_upload step from a file input's change event, which records only the first
    /// chosen file's name. Unlike ParseInteraction, it does not split classes or drop on-prefixed
    /// attributes. Each real attribute whose exact value matched one element becomes a selector,
    /// followed by the XPath.
    /// </summary>
    private static RecordedInteraction ParseFileUploadInteraction(System.Text.Json.JsonElement root)
    {
        // A missing filename becomes an empty string.
        var filename = JsonElementExtensions.GetStringOrDefault(root, "filename") ?? "";
        // Anything other than a JSON object leaves the element fields and selectors empty.
        var elTask = root.TryGetProperty("element", out var elt) && elt.ValueKind == JsonValueKind.Object ? elt : (System.Text.Json.JsonElement?)null;
        var xpath = elTask?.GetStringOrDefault("xpath");
        var label = elTask?.GetStringOrDefault("label_text") ?? elTask?.GetStringOrDefault("placeholder") ?? elTask?.GetStringOrDefault("aria_label");
        var tag = elTask?.GetStringOrDefault("tag");
        var selectors = new List<string>();
        Dictionary<string, string>? allAttribs = null;
        Dictionary<string, int>? counts = null;
        // Selectors are built only when both all_attributes and match_counts are present.
        if (elTask is not null && elTask.Value.TryGetProperty("all_attributes", out var attrsEl))
        {
            allAttribs = JsonSerializer.Deserialize<Dictionary<string, string>>(attrsEl.GetRawText());
            if (elTask.Value.TryGetProperty("match_counts", out var countsEl))
            {
                counts = JsonSerializer.Deserialize<Dictionary<string, int>>(countsEl.GetRawText());
                foreach (var attr in attrsEl.EnumerateObject())
                {
                    if (attr.Name.StartsWith('_')) continue;
                    var val = attr.Value.GetString() ?? "";
                    if (string.IsNullOrEmpty(val)) continue;
                    // Only attributes matching exactly one element become selectors; the class
                    // attribute counts as a single whole value here.
                    if (counts.TryGetValue(attr.Name, out var cnt) && cnt == 1)
                        selectors.Add($"[{attr.Name}=\"{val.Replace("\"", "\\\"")}\"]");
                }
            }
        }
        if (!string.IsNullOrEmpty(xpath)) selectors.Add("xpath=" + xpath);
        // ReplayActionAsync has no file_upload case, so this step is recorded but not replayed.
        return new RecordedInteraction
        {
            Type = "file_upload",
            Value = filename,
            Label = label,
            Tag = tag,
            XPath = xpath,
            Selectors = selectors,
            Timestamp = JsonElementExtensions.GetLongOrDefault(root, "timestamp"),
            Url = JsonElementExtensions.GetStringOrDefault(root, "url"),
            AllAttributes = allAttribs,
            MatchCounts = counts
        };
    }

    /// <summary>
    /// Builds a key step from the script's keydown event. That event fires only for Enter, Tab,
    /// Escape, F1 to F12, PageUp, PageDown, Home, End and Delete, or for a single-character key
    /// pressed with Ctrl or Meta.
    /// </summary>
    private static RecordedInteraction ParseKeyInteraction(System.Text.Json.JsonElement root)
    {
        // A missing key becomes an empty string.
        var key = JsonElementExtensions.GetStringOrDefault(root, "key") ?? "";
        // element is null when focus was on the body, which leaves no selectors. Replay presses
        // the key on whatever has focus in any case.
        var elTask = root.TryGetProperty("element", out var elt) && elt.ValueKind == JsonValueKind.Object ? elt : (System.Text.Json.JsonElement?)null;
        var xpath = elTask?.GetStringOrDefault("xpath");
        var label = elTask?.GetStringOrDefault("label_text") ?? elTask?.GetStringOrDefault("placeholder") ?? elTask?.GetStringOrDefault("aria_label");
        var tag = elTask?.GetStringOrDefault("tag");
        var selectors = new List<string>();
        Dictionary<string, string>? allAttribs = null;
        Dictionary<string, int>? counts = null;
        if (elTask is not null && elTask.Value.TryGetProperty("all_attributes", out var attrsEl))
        {
            allAttribs = JsonSerializer.Deserialize<Dictionary<string, string>>(attrsEl.GetRawText());
            if (elTask.Value.TryGetProperty("match_counts", out var countsEl))
            {
                counts = JsonSerializer.Deserialize<Dictionary<string, int>>(countsEl.GetRawText());
                foreach (var attr in attrsEl.EnumerateObject())
                {
                    if (attr.Name.StartsWith('_')) continue;
                    var val = attr.Value.GetString() ?? "";
                    if (string.IsNullOrEmpty(val)) continue;
                    // Same rule as for file uploads: an attribute whose exact value matched one
                    // element becomes a selector, and the XPath is appended last.
                    if (counts.TryGetValue(attr.Name, out var cnt) && cnt == 1)
                        selectors.Add($"[{attr.Name}=\"{val.Replace("\"", "\\\"")}\"]");
                }
            }
        }
        if (!string.IsNullOrEmpty(xpath)) selectors.Add("xpath=" + xpath);

        // The script writes the combo as an optional Ctrl+, then an optional Shift+, then the key,
        // e.g. Ctrl+Shift+S. KeyCtrl therefore tests the prefix, and KeyShift tests for Shift+
        // anywhere in the string.
        return new RecordedInteraction
        {
            Type = "key",
            Key = key,
            KeyCtrl = key.StartsWith("Ctrl+"),
            KeyShift = key.Contains("Shift+"),
            Value = key,
            Tag = tag,
            Label = label,
            XPath = xpath,
            Selectors = selectors,
            Timestamp = JsonElementExtensions.GetLongOrDefault(root, "timestamp"),
            Url = JsonElementExtensions.GetStringOrDefault(root, "url"),
            AllAttributes = allAttribs,
            MatchCounts = counts
        };
    }

    /// <summary>Recorder bootstrap script: capture listeners plus the floating command panel.</summary>
    private const string RecorderScript = @"(function() {
    if (window.__norderen_initialized) return;
    window.__norderen_initialized = true;

    function _saveSteps() {
        try { sessionStorage.setItem('__norderen_steps', JSON.stringify(window.__kp_steps_buf)); } catch(e) {}
    }

    // Detects iframe — computes the selector once per frame
    const _frameLocator = (function() {
        if (window === window.top) return null;
        try {
            const fe = window.frameElement;
            if (!fe) return null;
            if (fe.id)   return '#' + fe.id;
            if (fe.name) return 'iframe[name=""' + fe.name + '""]';
            if (fe.src)  return 'iframe[src*=""' + fe.src.split('/').pop().split('?')[0] + '""]';
            return 'iframe';
        } catch(e) { return null; }
    })();

    const _valueBuffer = new WeakMap();
    let _focusedEl = null;
    let _focusedInitialValue = '';

    // Smart hover: only emits a hover if the hovered element is an ancestor/parent
    // of the clicked element within 2s — captures navigation menus without ""noise""
    let _pendingHover = null;
    let _pendingHoverTimer = null;

    function _isHoverRelated(hoverEl, clickEl) {
        if (hoverEl === clickEl) return false;
        if (hoverEl.contains(clickEl)) return true;
        // common pattern: <li><a>Menu</a><ul><li><a>Item</a></li></ul></li>
        const p = hoverEl.parentElement;
        if (p && p.contains(clickEl)) return true;
        const gp = p && p.parentElement;
        if (gp && gp.contains(clickEl)) return true;
        return false;
    }

    document.addEventListener('mouseenter', function(e) {
        if (!window.__norderen_auto_capture) return;
        const el = e.target;
        if (!el || !el.tagName) return;
        if (el.id === '__kp_host') return;
        const tag = el.tagName.toLowerCase();
        if (['html','body','script','style','input','textarea','select'].includes(tag)) return;
        // Don't overwrite if we're already inside the pending hover (entering the submenu)
        if (_pendingHover && _pendingHover.el.contains(el)) return;
        if (_pendingHoverTimer) clearTimeout(_pendingHoverTimer);
        _pendingHover = { el, info: getInfo(el), timestamp: Date.now() };
        _pendingHoverTimer = setTimeout(function() { _pendingHover = null; _pendingHoverTimer = null; }, 3000);
    }, true);

    function escapeAttr(str) {
        return (str || '').replace(/\\/g, '\\\\').replace(/""/g, '\\""');
    }

    function getXPath(el) {
        try {
            if (el.id) return '//*[@id=""' + el.id + '""]';
            const parts = [];
            let cur = el;
            while (cur && cur.nodeType === 1) {
                const tag = cur.tagName.toLowerCase();
                let idx = 1, hasSib = false;
                let prev = cur.previousElementSibling;
                while (prev) { if (prev.tagName === cur.tagName) idx++; prev = prev.previousElementSibling; }
                let next = cur.nextElementSibling;
                while (next) { if (next.tagName === cur.tagName) { hasSib = true; break; } next = next.nextElementSibling; }
                parts.unshift((idx > 1 || hasSib) ? tag + '[' + idx + ']' : tag);
                cur = cur.parentElement;
            }
            return '/' + parts.join('/');
        } catch(e) { return ''; }
    }

    function getLabelText(el) {
        try {
            if (el.id) {
                const lbl = document.querySelector('label[for=""' + el.id + '""]');
                if (lbl) return lbl.textContent.trim();
            }
            const parent = el.closest('label');
            if (parent) {
                const text = Array.from(parent.childNodes)
                    .filter(n => n.nodeType === 3).map(n => n.textContent.trim())
                    .filter(t => t).join(' ').trim();
                if (text) return text;
            }
            const labelledBy = el.getAttribute('aria-labelledby');
            if (labelledBy) {
                const lbl = document.getElementById(labelledBy);
                if (lbl) return lbl.textContent.trim();
            }
            if (el.getAttribute('aria-label')) return el.getAttribute('aria-label');
            if (el.placeholder) return el.placeholder;
            if (el.title) return el.title;
        } catch(e) {}
        return null;
    }

    function getAttribs(el) {
        const all = {}, counts = {};
        try {
            for (const attr of el.attributes) {
                if (!attr.name || attr.value.length > 400) continue;
                all[attr.name] = attr.value;
                try {
                    counts[attr.name] = document.querySelectorAll('[' + attr.name + '=""' + escapeAttr(attr.value) + '""]').length;
                } catch(e) { counts[attr.name] = -1; }
                if (attr.name === 'class') {
                    const classes = (attr.value || '').trim().split(/\s+/).filter(Boolean);
                    if (classes.length > 1) {
                        for (const cls of classes) {
                            all['_cls_' + cls] = cls;
                            try {
                                const esc = cls.replace(/([!""#$%&'()*+,.\/:;<=>?@[\\\]^`{|}~])/g, '\\$1');
                                counts['_cls_' + cls] = document.querySelectorAll('.' + esc).length;
                            } catch(e) { counts['_cls_' + cls] = -1; }
                        }
                    }
                }
            }
            counts['_tag'] = document.querySelectorAll(el.tagName).length;
            const txt = (el.innerText || '').trim().substring(0, 100);
            if (txt) {
                all['_innerText'] = txt;
                try {
                    const sameTag = document.querySelectorAll(el.tagName);
                    let txtCount = 0;
                    for (const t of sameTag) {
                        if ((t.innerText || '').trim().substring(0, 100) === txt) txtCount++;
                    }
                    counts['_innerText'] = txtCount;
                } catch(e) { counts['_innerText'] = -1; }
            }
        } catch(e) {}
        return { all, counts };
    }

    function getInfo(el) {
        const { all, counts } = getAttribs(el);
        let bounding = null;
        try {
            const r = el.getBoundingClientRect();
            bounding = { x: Math.round(r.left), y: Math.round(r.top), w: Math.round(r.width), h: Math.round(r.height) };
        } catch(e) {}
        return {
            tag: el.tagName ? el.tagName.toLowerCase() : '',
            type: el.type || null,
            id: el.id || null,
            name: el.name || null,
            placeholder: el.placeholder || null,
            aria_label: el.getAttribute ? el.getAttribute('aria-label') : null,
            label_text: getLabelText(el),
            role: el.getAttribute ? el.getAttribute('role') : null,
            text: (el.innerText || '').trim().substring(0, 150),
            xpath: getXPath(el),
            all_attributes: all,
            match_counts: counts,
            bounding: bounding
        };
    }

    function klog(data) {
        if (_frameLocator) data.frame_locator = _frameLocator;
        try { console.log('[norderen-event]' + JSON.stringify(data)); } catch(e) {}
        // Updates the local panel immediately — without depending on the C# → EvaluateAsync round-trip
        try {
            if (window.__kp_steps_buf) {
                const _sid = data.timestamp || Date.now();
                if (!window.__kp_steps_buf.some(function(x) { return x.step_id === _sid; })) {
                    const _ei = data.element || null;
                    const _lbl = _ei ? (_ei.label_text || _ei.placeholder || _ei.aria_label || (_ei.text||'').substring(0,25) || null) : null;
                    let _sel = null;
                    if (_ei) {
                        if (_ei.id && _ei.match_counts && _ei.match_counts['id'] === 1)
                            _sel = '[id=""' + (_ei.id||'').replace(/\\/g,'\\\\').replace(/""/g,'\\""') + '""]';
                        else if (_ei.xpath)
                            _sel = 'xpath=' + _ei.xpath;
                    }
                    window.__kp_steps_buf.push({
                        step_id: _sid, type: data.type, label: _lbl,
                        value: data.value || null, url: data.url || null,
                        key: data.key || null, scroll_y: data.scrollY || null,
                        selector: _sel
                    });
                    _saveSteps();
                    if (window.__kp_render_workflow) window.__kp_render_workflow();
                }
            }
        } catch(e2) {}
    }

    document.addEventListener('focusin', function(e) {
        if (!window.__norderen_auto_capture) return;
        const el = e.target;
        if (el.tagName !== 'INPUT' && el.tagName !== 'TEXTAREA') return;
        const ft = (el.type || '').toLowerCase();
        if (['submit','button','reset','checkbox','radio','file'].includes(ft)) return;
        _focusedEl = el;
        _focusedInitialValue = el.value || '';
        _valueBuffer.set(el, el.value || '');
    }, true);

    document.addEventListener('input', function(e) {
        if (!window.__norderen_auto_capture) return;
        const el = e.target;
        if (el === _focusedEl) _valueBuffer.set(el, el.value || '');
    }, true);

    function flushTypedValue(el) {
        if (!el) return false;
        const val = _valueBuffer.get(el) || el.value || '';
        if (val === _focusedInitialValue) return false;
        klog({
            type: 'type',
            url: window.location.href,
            title: document.title,
            timestamp: Date.now(),
            element: getInfo(el),
            value: el.type === 'password' ? '***PASSWORD***' : val,
            is_password: el.type === 'password'
        });
        _focusedInitialValue = val; // avoids a duplicate if focusout fires later
        return true;
    }

    document.addEventListener('focusout', function(e) {
        if (!window.__norderen_auto_capture) return;
        const el = e.target;
        if (el !== _focusedEl) return;
        flushTypedValue(el);
        _focusedEl = null;
    }, true);

    // Action keys and Ctrl combos — captured even during navigation
    const _ACTION_KEYS = new Set([
        'Enter','Tab','Escape',
        'F1','F2','F3','F4','F5','F6','F7','F8','F9','F10','F11','F12',
        'PageUp','PageDown','Home','End','Delete'
    ]);

    document.addEventListener('keydown', function(e) {
        if (!window.__norderen_auto_capture) return;
        if (e.target && e.target.id === '__kp_host') return;
        const isAction  = _ACTION_KEYS.has(e.key);
        const isCtrl    = (e.ctrlKey || e.metaKey) && e.key.length === 1;
        if (!isAction && !isCtrl) return;

        // If the user was typing and pressed Enter, ensure the type event fires
        // before the possible navigation (race condition)
        if (e.key === 'Enter' && _focusedEl) {
            flushTypedValue(_focusedEl);
        }

        const el = document.activeElement;
        const combo = (e.ctrlKey || e.metaKey ? 'Ctrl+' : '') +
                      (e.shiftKey ? 'Shift+' : '') + e.key;
        klog({
            type: 'key',
            key: combo,
            url: window.location.href,
            title: document.title,
            timestamp: Date.now(),
            element: (el && el !== document.body) ? getInfo(el) : null
        });
    }, true);

    document.addEventListener('click', function(e) {
        const el = e.target;
        if (!el || !el.tagName) return;
        if (el.id === '__kp_host') return;

        if (e.altKey) {
            e.preventDefault();
            e.stopPropagation();
            const _armed = window.__kp_armed;
            if (_armed === 'select_option') {
                const _opts = [];
                const _srcEl = el.tagName === 'SELECT' ? el : (el.querySelector && el.querySelector('select'));
                if (_srcEl && _srcEl.tagName === 'SELECT') {
                    for (var _oi = 0; _oi < _srcEl.options.length; _oi++) {
                        _opts.push({ index: _oi, text: (_srcEl.options[_oi].text || '').trim(), value: _srcEl.options[_oi].value });
                    }
                }
                if (window.__kp_show_options) window.__kp_show_options(_opts, getInfo(el));
                _pendingHover = null;
                if (_pendingHoverTimer) { clearTimeout(_pendingHoverTimer); _pendingHoverTimer = null; }
                return;
            } else if (_armed && _armed !== 'navigate') {
                const _tblEl = (_armed === 'extract_table' && el.closest) ? (el.closest('table') || el) : el;
                const _target = _armed === 'extract_table' ? _tblEl : el;
                const _evt = {
                    type: _armed,
                    url: window.location.href,
                    title: document.title,
                    timestamp: Date.now(),
                    element: getInfo(_target)
                };
                if (_frameLocator) _evt.frame_locator = _frameLocator;
                if (_armed === 'extract_table') {
                    _evt.variable_name = 'table';
                    let _ths = _tblEl.querySelectorAll('thead th,thead td');
                    if (!_ths.length) _ths = _tblEl.querySelectorAll('tr:first-child th,tr:first-child td');
                    const _hdrs = Array.from(_ths).map(function(h) { return (h.innerText||'').trim(); }).filter(Boolean);
                    if (_hdrs.length) _evt.table_headers = _hdrs;
                }
                if (_armed === 'extract') _evt.variable_name = 'extracted_value';
                if (_armed === 'type') {
                    const _inp = window.__kp_armed_input;
                    const _val = _inp ? _inp.value.trim() : '';
                    if (!_val) { _pendingHover = null; if (_pendingHoverTimer) { clearTimeout(_pendingHoverTimer); _pendingHoverTimer = null; } return; }
                    _evt.value = _val;
                }
                klog(_evt);
                window.__kp_armed = null;
                window.__kp_disarm && window.__kp_disarm();
            } else if (!_armed) {
                klog({ type: 'click', url: window.location.href, title: document.title, timestamp: Date.now(), element: getInfo(el) });
            }
            _pendingHover = null;
            if (_pendingHoverTimer) { clearTimeout(_pendingHoverTimer); _pendingHoverTimer = null; }
            return;
        }

        if (!window.__norderen_auto_capture) return;
        const tag = el.tagName.toLowerCase();
        const t = (el.type || '').toLowerCase();
        if (tag === 'input' && ['checkbox','radio','file'].includes(t)) return;
        if (tag === 'textarea') return;
        if (el === _focusedEl) return;
        klog({
            type: 'click',
            url: window.location.href,
            title: document.title,
            timestamp: Date.now(),
            element: getInfo(el)
        });
    }, true);

    document.addEventListener('change', function(e) {
        if (!window.__norderen_auto_capture) return;
        const el = e.target;
        if (!el) return;
        if (el.tagName === 'SELECT') {
            const opt = el.options[el.selectedIndex];
            klog({
                type: 'select',
                url: window.location.href,
                title: document.title,
                timestamp: Date.now(),
                element: getInfo(el),
                value: opt ? opt.text : el.value,
                option_value: el.value
            });
        } else if (el.tagName === 'INPUT' && el.type === 'checkbox') {
            klog({
                type: 'checkbox',
                url: window.location.href,
                title: document.title,
                timestamp: Date.now(),
                element: getInfo(el),
                checked: el.checked
            });
        } else if (el.tagName === 'INPUT' && el.type === 'file' && el.files && el.files.length > 0) {
            klog({
                type: 'file_upload',
                filename: el.files[0].name,
                url: window.location.href,
                title: document.title,
                timestamp: Date.now(),
                element: getInfo(el)
            });
        }
    }, true);

    // Scroll with debounce — captures the final position after scrolling stops
    let _scrollTimer = null;
    window.addEventListener('scroll', function() {
        if (!window.__norderen_auto_capture) return;
        if (_scrollTimer) clearTimeout(_scrollTimer);
        _scrollTimer = setTimeout(function() {
            _scrollTimer = null;
            klog({
                type: 'scroll',
                scrollX: Math.round(window.scrollX),
                scrollY: Math.round(window.scrollY),
                url: window.location.href,
                timestamp: Date.now()
            });
        }, 500);
    }, { passive: true });

    // URL change monitoring — captures same-document navigations
    // (SPA routing via pushState/replaceState, hash changes, back/forward button)
    let _lastNavUrl = window.location.href;
    function _emitNavIfChanged() {
        const url = window.location.href;
        if (url !== _lastNavUrl) {
            _lastNavUrl = url;
            klog({
                type: 'navigate',
                url: url,
                title: document.title,
                timestamp: Date.now()
            });
        }
    }
    const _origPushState = history.pushState;
    history.pushState = function() {
        _origPushState.apply(this, arguments);
        _emitNavIfChanged();
    };
    const _origReplaceState = history.replaceState;
    history.replaceState = function() {
        _origReplaceState.apply(this, arguments);
        _emitNavIfChanged();
    };
    window.addEventListener('popstate', _emitNavIfChanged);
    window.addEventListener('hashchange', _emitNavIfChanged);

    // ── TalvaTor Command Panel ─────────────────────────────────────────────
    (function _kp() {
        if (window.__kp_init) return;
        window.__kp_init = true;

        // Step buffer: restores from sessionStorage to survive form navigations
        window.__kp_steps_buf = window.__kp_steps_buf || (function() {
            try { var _s = sessionStorage.getItem('__norderen_steps'); return _s ? JSON.parse(_s) : []; } catch(_) { return []; }
        })();
        window.__kp_add_step = function(s) {
            if (window.__kp_steps_buf.some(function(x) { return x.step_id === s.step_id; })) return;
            window.__kp_steps_buf.push(s);
            _saveSteps();
            if (window.__kp_render_workflow) window.__kp_render_workflow();
        };

        function _run() {
            const host = document.createElement('div');
            host.id = '__kp_host';
            host.style.cssText = 'position:fixed;top:0;left:0;width:100%;height:100%;pointer-events:none;z-index:2147483646';
            (document.documentElement || document.body).appendChild(host);
            const sr = host.attachShadow({ mode: 'open' });

            const ov = document.createElement('div');
            ov.style.cssText = 'position:fixed;border:2px solid #3b82f6;background:rgba(59,130,246,.07);border-radius:3px;pointer-events:none;box-sizing:border-box;display:none';
            sr.appendChild(ov);

            const st = document.createElement('style');
            st.textContent =
                '#pnl{position:fixed;right:10px;top:50%;transform:translateY(-50%);background:#0f172a;border:1px solid #1e3a5f;border-radius:10px;padding:10px;width:210px;font:12px system-ui,sans-serif;color:#cbd5e1;box-shadow:0 8px 32px rgba(0,0,0,.5);pointer-events:all;user-select:none}' +
                '#hdr{font-size:10px;font-weight:700;color:#3b82f6;letter-spacing:.5px;margin-bottom:6px;padding-bottom:5px;border-bottom:1px solid #1e293b;display:flex;justify-content:center;align-items:center}' +
                '#toggle{background:none;border:none;cursor:pointer;color:#64748b;font-size:11px;line-height:1;padding:0 0 0 6px;margin-left:auto;flex-shrink:0}' +
                '#toggle:hover{color:#94a3b8}' +
                '.opt-item{display:block;width:100%;margin-bottom:2px;background:#1e293b;border:1px solid #334155;border-radius:5px;padding:4px 8px;cursor:pointer;color:#e2e8f0;font-size:11px;text-align:left;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;box-sizing:border-box}' +
                '.opt-item:hover{background:#2d3f55;border-color:#3b82f6}' +
                '#opts-scroll{max-height:200px;overflow-y:auto;margin-bottom:3px}' +
                '#tabs{display:flex;gap:3px;margin-bottom:6px}' +
                '.tab{flex:1;padding:4px 2px;background:#0a1628;border:1px solid #1e293b;border-radius:5px;cursor:pointer;font-size:9px;text-align:center;color:#64748b;white-space:nowrap}' +
                '.tab.active{background:#1e3a5f;border-color:#3b82f6;color:#93c5fd}' +
                '.b{display:block;width:100%;margin-bottom:3px;background:#1e293b;border:1px solid #334155;border-radius:6px;padding:5px 8px;cursor:pointer;color:#e2e8f0;font-size:11px;text-align:left}' +
                '.b:hover{background:#2d3f55;border-color:#3b82f6}' +
                '.armed{background:#1e3a5f!important;border-color:#3b82f6!important;color:#93c5fd!important}' +
                '#hint{font-size:10px;color:#94a3b8;text-align:center;margin:4px 0 3px;padding:3px 5px;background:#0a1628;border-radius:5px}' +
                '#ok{font-size:10px;color:#22c55e;text-align:center;min-height:13px;margin-top:3px}' +
                '#inp{width:100%;box-sizing:border-box;background:#1e293b;border:1px solid #334155;border-radius:5px;padding:4px 6px;color:#e2e8f0;font-size:11px;margin-bottom:3px;outline:none}' +
                '#inp:focus{border-color:#3b82f6}' +
                '.cancel{border-color:#7f1d1d!important;color:#fca5a5!important;margin-top:2px}' +
                '.cancel:hover{background:#3f1111!important;border-color:#ef4444!important}' +
                '#wf{max-height:280px;overflow-y:auto}' +
                '.step{display:flex;align-items:center;gap:3px;padding:4px 5px;background:#1e293b;border-radius:5px;margin-bottom:3px;min-width:0}' +
                '.step-lbl{flex:1;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;color:#cbd5e1;font-size:10px;min-width:0}' +
                '.sbt{background:none;border:none;cursor:pointer;padding:1px 4px;font-size:11px;border-radius:3px;line-height:1;flex-shrink:0}' +
                '.del{color:#ef4444}.del:hover{background:#3f1111}' +
                '.anc{color:#f59e0b}.anc:hover{background:#2d1d00}' +
                '.empty{color:#475569;font-size:10px;text-align:center;padding:8px 0}';
            sr.appendChild(st);

            const pnl = document.createElement('div');
            pnl.id = 'pnl';
            sr.appendChild(pnl);

            let activeTab = 'actions';
            let armedCmd = null;
            let collapsed = false;
            let selectOptions = null, selectElInfo = null;

            const ACTIONS = [
                { cmd: 'click',         label: '🖱\uFE0F Click'              },
                { cmd: 'double_click',  label: '🖱\uFE0F Double Click'       },
                { cmd: 'right_click',   label: '🖱\uFE0F Right Click'        },
                { cmd: 'hover',         label: '🔍 Hover'              },
                { cmd: 'wait_for',      label: '⏳ Wait for Element'   },
                { cmd: 'extract',       label: '📋 Extract Text'       },
                { cmd: 'extract_table', label: '📊 Extract Table'      },
                { cmd: 'type',          label: '⌨\uFE0F Type'                },
                { cmd: 'select_option', label: '▼ Select Dropdown'     },
                { cmd: 'navigate',      label: '🌐 Navigate'           },
            ];

            window.__kp_disarm = function() { disarm(); };
            window.__kp_show_options = function(opts, elInfo) {
                selectOptions = opts; selectElInfo = elInfo;
                activeTab = 'actions'; collapsed = false; render();
            };
            window.__kp_render_workflow = function() {
                if (activeTab === 'workflow') renderContent();
                updateBadge();
            };

            function flash(msg) {
                const ok = sr.querySelector('#ok');
                if (ok) { ok.textContent = msg; setTimeout(function() { const o = sr.querySelector('#ok'); if (o) o.textContent = ''; }, 2000); }
            }

            function updateOv(el) {
                if (!el) { ov.style.display = 'none'; return; }
                try {
                    const r = el.getBoundingClientRect();
                    if (!r.width && !r.height) { ov.style.display = 'none'; return; }
                    ov.style.cssText = 'position:fixed;border:2px solid #3b82f6;background:rgba(59,130,246,.07);border-radius:3px;pointer-events:none;box-sizing:border-box;display:block;' +
                        'top:' + r.top + 'px;left:' + r.left + 'px;width:' + r.width + 'px;height:' + r.height + 'px';
                } catch(_) { ov.style.display = 'none'; }
            }

            function mkBtn(label, cls, onClick) {
                const b = document.createElement('button');
                b.className = cls ? 'b ' + cls : 'b';
                b.textContent = label;
                b.addEventListener('click', function(e) { e.stopPropagation(); e.preventDefault(); onClick(); });
                return b;
            }

            function stepLabel(s) {
                const ICONS = { click:'🖱\uFE0F', double_click:'🖱\uFE0F', right_click:'🖱\uFE0F', hover:'🔍', wait_for:'⏳', extract:'📋', extract_table:'📊', type:'⌨\uFE0F', navigate:'🌐', select:'▼', checkbox:'☑\uFE0F', key:'⌨\uFE0F', scroll:'↕\uFE0F', file_upload:'📎' };
                const icon = ICONS[s.type] || '•';
                const tgt = (s.label || s.selector || '').substring(0, 20);
                if (s.type === 'navigate') {
                    const path = (s.url || '').replace(/^https?:\/\/[^/]+/, '') || s.url || '';
                    return icon + ' ' + (path || s.url || '').substring(0, 28);
                }
                if (s.type === 'type') return icon + ' ""' + (s.value || '').substring(0, 12) + '""' + (tgt ? ' → ' + tgt : '');
                if (s.type === 'key') return '⌨\uFE0F ' + (s.key || s.value || '');
                if (s.type === 'scroll') return '↕\uFE0F scroll Y=' + (s.scroll_y || 0);
                if (s.type === 'select') return '▼ ""' + (s.value || '').substring(0, 12) + '""' + (tgt ? ' → ' + tgt : '');
                if (s.type === 'checkbox') return '☑\uFE0F ' + (s.value ? 'check' : 'uncheck') + (tgt ? ' ' + tgt : '');
                return icon + ' ' + tgt;
            }

            function testAnchor(selector) {
                if (!selector) { flash('⚠\uFE0F No selector'); return; }
                try {
                    let el;
                    if (selector.startsWith('xpath=')) {
                        const res = document.evaluate(selector.replace(/^xpath=/, ''), document, null, XPathResult.FIRST_ORDERED_NODE_TYPE, null);
                        el = res.singleNodeValue;
                    } else {
                        el = document.querySelector(selector);
                    }
                    if (!el) { flash('⚠\uFE0F Not found'); return; }
                    el.scrollIntoView({ behavior: 'smooth', block: 'center' });
                    const prevOutline = el.style.outline;
                    const prevOffset = el.style.outlineOffset;
                    el.style.outline = '3px solid #f59e0b';
                    el.style.outlineOffset = '2px';
                    setTimeout(function() { el.style.outline = prevOutline; el.style.outlineOffset = prevOffset; }, 2000);
                    flash('✓ Found!');
                } catch(e) { flash('⚠\uFE0F Error'); }
            }

            function updateBadge() {
                const btn = sr.querySelector('[data-tab=""workflow""]');
                if (btn) {
                    const n = (window.__kp_steps_buf || []).length;
                    btn.textContent = n > 0 ? 'Workflow (' + n + ')' : 'Workflow';
                }
            }

            function renderContent() {
                const content = sr.querySelector('#tab-content');
                if (!content) return;
                content.innerHTML = '';

                if (activeTab === 'workflow') {
                    const steps = window.__kp_steps_buf || [];
                    if (!steps.length) {
                        const empty = document.createElement('div');
                        empty.className = 'empty';
                        empty.textContent = 'No actions recorded yet';
                        content.appendChild(empty);
                    } else {
                        const wf = document.createElement('div'); wf.id = 'wf';
                        steps.forEach(function(s, idx) {
                            const row = document.createElement('div'); row.className = 'step';

                            const num = document.createElement('span');
                            num.style.cssText = 'color:#475569;font-size:9px;flex-shrink:0;min-width:14px';
                            num.textContent = (idx + 1) + '.';
                            row.appendChild(num);

                            const lbl = document.createElement('span');
                            lbl.className = 'step-lbl';
                            lbl.title = s.selector || s.url || '';
                            lbl.textContent = stepLabel(s);
                            row.appendChild(lbl);

                            if (s.selector) {
                                const anc = document.createElement('button');
                                anc.className = 'sbt anc'; anc.title = 'Test anchor'; anc.textContent = '🎯';
                                anc.addEventListener('click', function(e) { e.stopPropagation(); e.preventDefault(); testAnchor(s.selector); });
                                row.appendChild(anc);
                            }

                            const del = document.createElement('button');
                            del.className = 'sbt del'; del.title = 'Delete step'; del.textContent = '✕';
                            del.addEventListener('click', function(e) {
                                e.stopPropagation(); e.preventDefault();
                                try { console.log('[norderen-event]' + JSON.stringify({ type: 'delete_step', step_id: s.step_id })); } catch(_) {}
                                window.__kp_steps_buf.splice(idx, 1);
                                _saveSteps();
                                renderContent(); updateBadge();
                            });
                            row.appendChild(del);
                            wf.appendChild(row);
                        });
                        content.appendChild(wf);
                    }
                    return;
                }

                // ── Actions tab ──
                if (armedCmd === 'navigate') {
                    const lbl = document.createElement('div'); lbl.id = 'hint'; lbl.textContent = '🌐 Destination URL:'; content.appendChild(lbl);
                    const inp = document.createElement('input'); inp.id = 'inp'; inp.type = 'text'; inp.placeholder = 'https://...'; content.appendChild(inp);
                    setTimeout(function() { inp.focus(); }, 30);
                    content.appendChild(mkBtn('→ Register', '', function() {
                        const url = inp.value.trim(); if (!url) return;
                        klog({ type: 'navigate', url: url, title: document.title, timestamp: Date.now(), element: null });
                        flash('✓ Navigation registered!'); disarm();
                    }));
                    content.appendChild(mkBtn('✕ Cancel', 'cancel', disarm));

                } else if (armedCmd === 'type') {
                    const lbl = document.createElement('div'); lbl.id = 'hint'; lbl.textContent = '⌨\uFE0F Value to type:'; content.appendChild(lbl);
                    const inp = document.createElement('input'); inp.id = 'inp'; inp.type = 'text'; inp.placeholder = 'value...'; content.appendChild(inp);
                    setTimeout(function() { inp.focus(); }, 30);
                    window.__kp_armed_input = inp;
                    const alt = document.createElement('div'); alt.id = 'hint'; alt.textContent = 'then alt+click on the field'; content.appendChild(alt);
                    content.appendChild(mkBtn('✕ Cancel', 'cancel', disarm));

                } else if (armedCmd === 'select_option' && selectOptions !== null) {
                    const lbl = document.createElement('div'); lbl.id = 'hint';
                    lbl.textContent = selectOptions.length ? '▼ Choose the option:' : '⚠\uFE0F No option found';
                    content.appendChild(lbl);
                    if (selectOptions.length) {
                        const scroll = document.createElement('div'); scroll.id = 'opts-scroll';
                        selectOptions.forEach(function(opt) {
                            const btn = document.createElement('button');
                            btn.className = 'opt-item';
                            btn.title = 'value=""' + opt.value + '""';
                            btn.textContent = '[' + opt.index + '] ' + opt.text;
                            btn.addEventListener('click', function(e) {
                                e.stopPropagation(); e.preventDefault();
                                klog({ type: 'select', url: window.location.href, title: document.title,
                                    timestamp: Date.now(), element: selectElInfo,
                                    value: opt.text, option_value: opt.value });
                                selectOptions = null; selectElInfo = null;
                                flash('✓ Option registered!'); disarm();
                            });
                            scroll.appendChild(btn);
                        });
                        content.appendChild(scroll);
                    }
                    content.appendChild(mkBtn('✕ Cancel', 'cancel', function() {
                        selectOptions = null; selectElInfo = null; disarm();
                    }));
                } else if (armedCmd) {
                    const hint = document.createElement('div'); hint.id = 'hint'; hint.textContent = 'alt+click on the target element'; content.appendChild(hint);
                    ACTIONS.forEach(function(a) {
                        if (a.cmd === 'navigate') return;
                        const isA = a.cmd === armedCmd;
                        content.appendChild(mkBtn(isA ? a.label + ' ✓' : a.label, isA ? 'armed' : '', function() {
                            if (isA) disarm(); else setArmed(a.cmd);
                        }));
                    });
                    content.appendChild(mkBtn('✕ Cancel (Esc)', 'cancel', disarm));

                } else {
                    ACTIONS.forEach(function(a) {
                        content.appendChild(mkBtn(a.label, '', function() { setArmed(a.cmd); }));
                    });
                }
            }

            function render() {
                pnl.innerHTML = '';
                const hdr = document.createElement('div'); hdr.id = 'hdr'; pnl.appendChild(hdr);
                const hdrTxt = document.createElement('span'); hdrTxt.textContent = 'TALVATOR'; hdr.appendChild(hdrTxt);
                const tog = document.createElement('button'); tog.id = 'toggle';
                tog.textContent = collapsed ? '▼' : '▲'; tog.title = collapsed ? 'Expand' : 'Minimize';
                tog.addEventListener('click', function(e) { e.stopPropagation(); e.preventDefault(); collapsed = !collapsed; render(); });
                hdr.appendChild(tog);
                if (collapsed) return;

                const tabs = document.createElement('div'); tabs.id = 'tabs'; pnl.appendChild(tabs);
                ['actions', 'workflow'].forEach(function(t) {
                    const btn = document.createElement('button');
                    btn.className = 'tab' + (activeTab === t ? ' active' : '');
                    btn.setAttribute('data-tab', t);
                    btn.textContent = t === 'actions' ? 'Actions' : 'Workflow';
                    btn.addEventListener('click', function(e) { e.stopPropagation(); e.preventDefault(); activeTab = t; render(); });
                    tabs.appendChild(btn);
                });

                const content = document.createElement('div'); content.id = 'tab-content'; pnl.appendChild(content);
                renderContent();

                const ok = document.createElement('div'); ok.id = 'ok'; pnl.appendChild(ok);
                updateBadge();
            }

            function setArmed(cmd) {
                armedCmd = cmd; window.__kp_armed = cmd; window.__kp_armed_input = null; render();
            }

            function disarm() {
                armedCmd = null; window.__kp_armed = null; window.__kp_armed_input = null;
                selectOptions = null; selectElInfo = null; render();
            }

            render();

            document.addEventListener('mouseover', function(e) {
                const el = e.target;
                if (!el || !el.tagName || el.id === '__kp_host') return;
                updateOv(el);
            }, true);

            document.documentElement.addEventListener('mouseleave', function() {
                ov.style.display = 'none';
            });

            document.addEventListener('keydown', function(e) {
                if (e.key === 'Escape' && armedCmd) { e.stopPropagation(); disarm(); }
            }, true);
        }

        if (document.readyState === 'loading') {
            document.addEventListener('DOMContentLoaded', _run);
        } else {
            _run();
        }
    })();

    console.log('[norderen] Recorder initialized at: ' + window.location.href);
})();";
}
