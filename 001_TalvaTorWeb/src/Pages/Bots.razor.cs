/*
 * Renders the authorized bots page as one render tree: a header with Refresh and Import, an
 * optional import form, one card per bot with run, stop and a settings menu, and up to seven modal
 * dialogs. Each dialog appears only while its own field, such as _runnerSelectBot, _scriptBot or
 * _configBot, is non-null. Every value shown is read from component fields. Every button, select
 * and input either calls a handler method or writes straight back into a field, or into an object
 * held by a field, through a two-way binder. Each callback is created with this component as
 * receiver, so the framework re-renders after a handler runs and the changed fields show up on the
 * next pass through this method.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalvaTor.Web.Pages;

[Route("/bots")]
[Authorize]
public partial class Bots : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Builds the whole page on each render. Every frame gets a literal sequence number that stays
    /// the same on every pass. The renderer diffs successive trees by those numbers, so conditional
    /// branches and loop bodies reuse the same numbers each time they run. Any edit must keep each
    /// number unique within the method and ascending in source order. Open and close calls must
    /// stay balanced, because each CloseElement or CloseComponent ends the most recently opened
    /// element or component.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // PageTitle is a framework component that sets the browser tab title from its child
        // content; the fragment passed as ChildContent is that content.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(2, "My Bots — TalvaTor");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenElement(4, "div");
        // Any click that bubbles up to this outer div calls CloseMenu, so clicking elsewhere on
        // the page reaches the gear-menu handler. The import panel and each card's button group
        // stop propagation, so their own clicks do not get here. The modal dialogs are rendered
        // after this div is closed, so clicks inside them never reach CloseMenu.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(5, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseMenu));
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "page-header");
        __builder.OpenElement(8, "div");
        __builder.AddMarkupContent(9, "<h2>My Bots</h2>");
        // The subtitle is skipped while _bots is null. With three bots in the list it reads "3
        // bot(s) ready to run", the count followed by a fixed suffix.
        if (_bots != null) {
            __builder.OpenElement(10, "p");
            __builder.AddAttribute(11, "class", "page-subtitle");
            __builder.AddContent(12, _bots.Count);
            __builder.AddContent(13, " bot(s) ready to run");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\n    ");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "header-actions");
        __builder.OpenElement(17, "button");
        __builder.AddAttribute(18, "class", "btn");
        // Refresh calls LoadAsync. It is disabled while _loading is true, so this button cannot
        // start another load while the loading text is shown.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(19, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LoadAsync));
        __builder.AddAttribute(20, "disabled", _loading);
        __builder.AddContent(21, "Refresh");
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\n        ");
        __builder.OpenElement(23, "button");
        __builder.AddAttribute(24, "class", "btn bot-import-btn");
        // Toggles the import form through ToggleImport; the form itself is rendered only while
        // _showImport is true.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(25, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleImport));
        __builder.AddContent(26, "+ Import Script");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        if (_showImport) {
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "import-panel");
            // Clicks inside the import panel stop here instead of bubbling to the outer div, so
            // focusing a field or picking a runner does not also call CloseMenu.
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 29, "onclick", true);
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "import-row");
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "import-field");
            __builder.AddMarkupContent(34, "<label>Bot File Path</label>\n                ");
            __builder.OpenElement(35, "input");
            __builder.AddAttribute(36, "placeholder", "/path/to/bot.py or bot.zip");
            // Two-way binding. The value attribute shows _importPath, and the onchange binder
            // writes the input text back into the field when the change event fires. For a text
            // input that is when it loses focus after an edit, not on each keystroke.
            // SetUpdatesAttributeName tells the renderer that this event updates value, so the DOM
            // and the field stay in step.
            __builder.AddAttribute(37, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_importPath, null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(38, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _importPath = __value, _importPath));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\n            ");
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "class", "import-field");
            __builder.AddMarkupContent(42, "<label>Name</label>\n                ");
            __builder.OpenElement(43, "input");
            __builder.AddAttribute(44, "placeholder", "my-bot-name");
            // Same binding pattern for the name. A null _importName is formatted as an empty
            // input, and the placeholder is shown instead.
            __builder.AddAttribute(45, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_importName, null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(46, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _importName = __value, _importName));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "\n            ");
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "import-field");
            __builder.AddMarkupContent(50, "<label>Runner (optional)</label>\n                ");
            __builder.OpenElement(51, "select");
            // The runner choice is optional: _importRunnerId receives the value of whichever
            // option is picked.
            __builder.AddAttribute(52, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_importRunnerId, null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(53, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _importRunnerId = __value, _importRunnerId));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(54, "option");
            // The bare value attribute renders this option with an empty value. Picking None
            // therefore binds an empty string to _importRunnerId rather than a runner id.
            __builder.AddAttribute(55, "value");
            __builder.AddMarkupContent(56, "— None —");
            __builder.CloseElement();
            // Lists every runner in _runners whatever its status, with the runner Id as the option
            // value and its Name as the text. The run dialog further down lists only online
            // runners instead.
            foreach (RunnerItem r in _runners) {
                __builder.OpenElement(57, "option");
                __builder.AddAttribute(58, "value", r.Id);
                __builder.AddContent(59, r.Name);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(60, "\n        ");
            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "class", "import-footer");
            // The error span is rendered only while _importError is non-null; it takes the free
            // space in the footer row so the buttons stay at the end.
            if (_importError != null) {
                __builder.OpenElement(63, "span");
                __builder.AddAttribute(64, "class", "error-msg");
                __builder.AddAttribute(65, "style", "margin:0;flex:1");
                __builder.AddContent(66, _importError);
                __builder.CloseElement();
            }
            __builder.OpenElement(67, "button");
            __builder.AddAttribute(68, "class", "btn");
            // Cancel only clears _showImport. This lambda leaves the typed path, name, runner
            // choice and any error message in their fields.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(69, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _showImport = false));
            __builder.AddContent(70, "Cancel");
            __builder.CloseElement();
            __builder.AddMarkupContent(71, "\n            ");
            __builder.OpenElement(72, "button");
            __builder.AddAttribute(73, "class", "btn bot-import-btn");
            // Import calls ImportScript and is disabled while _busy is true. The same flag also
            // disables run, stop, import and save buttons elsewhere on the page, so at most one
            // such action can be started from these buttons at a time.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(74, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ImportScript));
            __builder.AddAttribute(75, "disabled", _busy);
            __builder.AddContent(76, "Import");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // These locals are declared once, outside the card loop, and reassigned for each bot. None
        // of the click lambdas below capture them; they only feed attribute values and conditions.
        // Reusing them across iterations therefore cannot leak one card's state into another
        // card's handlers.
        bool isActive;
        string runnerName;
        string liveLog;
        // Exactly one of four states is shown, checked in this order: the loading text, the error
        // message, an empty-list prompt, then the card list. An error is only shown once loading
        // has finished, and the empty check runs only when there is no error.
        if (_loading) {
            __builder.AddMarkupContent(77, "<p class=\"loading\">Loading…</p>");
        }
        else if (_error != null) {
            __builder.OpenElement(78, "p");
            __builder.AddAttribute(79, "class", "error-msg");
            __builder.AddContent(80, _error);
            __builder.CloseElement();
        }
        else if (_bots.Count == 0) {
            // Reached only when not loading and _error is null. A list with zero entries shows
            // this prompt instead of an empty container.
            __builder.AddMarkupContent(81, "<p class=\"loading\">No bots registered yet. Import a script or publish from Studio.</p>");
        }
        else {
            __builder.OpenElement(82, "div");
            __builder.AddAttribute(83, "class", "bot-list");
            // One card per bot. The cards carry no key, so when the list changes the renderer
            // matches cards to the previous render by position. Each lambda below captures this
            // iteration's own bot variable, so a card's buttons always act on the bot that card
            // shows.
            foreach (BotItem bot in _bots) {
                // isActive is IsActiveStatus applied to the bot's ActiveJobStatus. It decides
                // which of Run and Stop is enabled and whether the live log block under the card
                // is rendered.
                isActive = IsActiveStatus(bot.ActiveJobStatus);
                // The ?? maps a bot with no runner to the empty key, so the lookup is never given
                // null. A missing entry comes back as the default, null for a string, and the
                // runner span further down is then skipped.
                runnerName = _runnerNames.GetValueOrDefault(bot.RunnerId ?? "");
                __builder.OpenElement(84, "div");
                __builder.AddAttribute(85, "class", "bot-card");
                __builder.OpenElement(86, "div");
                __builder.AddAttribute(87, "class", "bot-card-row");
                __builder.OpenElement(88, "div");
                __builder.AddAttribute(89, "class", "bot-info");
                __builder.OpenElement(90, "div");
                __builder.AddAttribute(91, "class", "bot-name-row");
                __builder.OpenElement(92, "strong");
                __builder.AddAttribute(93, "class", "bot-name");
                __builder.AddContent(94, bot.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(95, "\n                            ");
                __builder.OpenElement(96, "span");
                // OriginClass and OriginText turn the bot's Origin into the badge's extra CSS
                // class and its label. The class is appended after "badge ", so a helper result of
                // badge-x yields the class list badge badge-x.
                __builder.AddAttribute(97, "class", "badge " + OriginClass(bot.Origin));
                __builder.AddContent(98, OriginText(bot.Origin));
                __builder.CloseElement();
                // The OS badge appears for every AutomationKind except the exact, case-sensitive
                // string Web. A kind of "web" in lower case would therefore also get the badge.
                // AutomationKindText supplies the label, and the tooltip explains that only a
                // runner on a matching OS can run the bot.
                if (bot.AutomationKind != "Web") {
                    __builder.OpenElement(99, "span");
                    __builder.AddAttribute(100, "class", "badge badge-cyan");
                    __builder.AddAttribute(101, "title", "This bot can only run on a matching-OS Runner");
                    __builder.AddContent(102, AutomationKindText(bot.AutomationKind));
                    __builder.CloseElement();
                }
                // The verification badge is rendered only for bots IsImported accepts.
                // VerifyClass, VerifyTitle and VerifyText give its CSS class, tooltip and label
                // from the same bot, and the config dialog reuses two of them.
                if (IsImported(bot)) {
                    __builder.OpenElement(103, "span");
                    __builder.AddAttribute(104, "class", "badge " + VerifyClass(bot));
                    __builder.AddAttribute(105, "title", VerifyTitle(bot));
                    __builder.AddContent(106, VerifyText(bot));
                    __builder.CloseElement();
                }
                __builder.OpenElement(107, "span");
                // The status badge is always rendered. Both its class and its text come from
                // ActiveJobStatus, so a bot with no job still shows whatever StatusClass and
                // StatusText return for that value.
                __builder.AddAttribute(108, "class", "badge " + StatusClass(bot.ActiveJobStatus));
                __builder.AddContent(109, StatusText(bot.ActiveJobStatus));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(110, "\n                        ");
                __builder.OpenElement(111, "div");
                __builder.AddAttribute(112, "class", "bot-meta-row");
                __builder.OpenElement(113, "span");
                __builder.AddAttribute(114, "class", "text-muted");
                __builder.AddContent(115, "Created ");
                // Converts the creation time to the local time zone of the process rendering the
                // page, then formats it as day, month, year and 24-hour time. In .NET custom
                // formats the slash is the culture's date separator, so under a culture whose
                // separator is a dot the output shows dots instead.
                __builder.AddContent(116, bot.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
                __builder.CloseElement();
                // Shown only when the lookup found a non-empty name. An unassigned bot, or one
                // whose runner id has no entry in _runnerNames, shows no runner text at all.
                if (!string.IsNullOrEmpty(runnerName)) {
                    __builder.OpenElement(117, "span");
                    __builder.AddAttribute(118, "class", "text-muted");
                    __builder.AddMarkupContent(119, "· ");
                    __builder.AddContent(120, runnerName);
                    __builder.CloseElement();
                }
                __builder.OpenElement(121, "span");
                __builder.AddAttribute(122, "class", "text-muted mono");
                __builder.AddContent(123, "v");
                // ArtifactVersion is printed after a literal v, so a version of 4 reads v4.
                __builder.AddContent(124, bot.ArtifactVersion);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(125, "\n                    ");
                __builder.OpenElement(126, "div");
                __builder.AddAttribute(127, "class", "bot-btns");
                // Stopping propagation here keeps clicks on Run, Stop, the gear and the menu items
                // from reaching the outer div. Without it, the bubbling click would also call
                // CloseMenu right after ToggleMenu or a menu item ran.
                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 128, "onclick", true);
                __builder.OpenElement(129, "button");
                __builder.AddAttribute(130, "class", "icon-btn");
                __builder.AddAttribute(131, "title", "Run");
                // Run hands the card's bot and false to RunBot. It is disabled while the bot is
                // active or the page is busy, so when isActive is true only Stop can be pressed.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(132, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => await RunBot(bot, false)));
                __builder.AddAttribute(133, "disabled", isActive || _busy);
                __builder.AddMarkupContent(134, "▶");
                __builder.CloseElement();
                __builder.AddMarkupContent(135, "\n                        ");
                __builder.OpenElement(136, "button");
                __builder.AddAttribute(137, "class", "icon-btn icon-btn-danger");
                __builder.AddAttribute(138, "title", "Stop");
                // Stop mirrors Run: it is enabled only while the bot is active and _busy is false,
                // and it passes just the bot's Id to StopBot.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(139, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => StopBot(bot.Id)));
                __builder.AddAttribute(140, "disabled", !isActive || _busy);
                __builder.AddMarkupContent(141, "■");
                __builder.CloseElement();
                __builder.AddMarkupContent(142, "\n                        ");
                __builder.OpenElement(143, "div");
                __builder.AddAttribute(144, "class", "gear-wrap");
                __builder.OpenElement(145, "button");
                __builder.AddAttribute(146, "class", "icon-btn");
                __builder.AddAttribute(147, "title", "Settings");
                // ToggleMenu receives the card's bot id. The menu renders only on the card whose
                // id equals _openMenu, so one shared field allows at most one open gear menu at a
                // time.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(148, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleMenu(bot.Id)));
                __builder.AddMarkupContent(149, "⚙");
                __builder.CloseElement();
                if (_openMenu == bot.Id) {
                    __builder.OpenElement(150, "div");
                    __builder.AddAttribute(151, "class", "gear-menu");
                    __builder.OpenElement(152, "button");
                    // Each menu item passes the card's bot to its own method. Delete passes only
                    // the id. Which dialog or panel opens depends on those methods.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(153, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenBotConfig(bot)));
                    __builder.AddContent(154, "Bot Config");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(155, "\n                                    ");
                    __builder.OpenElement(156, "button");
                    // The dependency task is started first, and the menu is closed while that task
                    // may still be pending. The handler then awaits the task. The framework
                    // re-renders once when the handler first yields and again when it completes.
                    // The menu can therefore disappear while the dependency analysis is still
                    // running, and the finished result appears on the later render.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(157, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => { var deps = ToggleDeps(bot.Id); CloseMenu(); await deps; }));
                    __builder.AddContent(158, "Dependencies");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(159, "\n                                    ");
                    __builder.OpenElement(160, "button");
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(161, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenNotifications(bot)));
                    __builder.AddContent(162, "Notifications");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(163, "\n                                    ");
                    __builder.OpenElement(164, "button");
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(165, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenBotAssets(bot)));
                    __builder.AddContent(166, "Assets");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(167, "\n                                    ");
                    __builder.OpenElement(168, "button");
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(169, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenPrivateAssets(bot)));
                    __builder.AddContent(170, "Bot Assets");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(171, "\n                                    <div class=\"gear-sep\"></div>\n                                    ");
                    __builder.OpenElement(172, "button");
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(173, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenMapEdit(bot)));
                    __builder.AddContent(174, "Map Edit");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(175, "\n                                    ");
                    __builder.OpenElement(176, "button");
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(177, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenScriptEditor(bot)));
                    __builder.AddContent(178, "Edit Script");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(179, "\n                                    <div class=\"gear-sep\"></div>\n                                    ");
                    __builder.OpenElement(180, "button");
                    __builder.AddAttribute(181, "class", "menu-danger");
                    // Delete sends only the bot id to DeleteBot and is styled with the menu-danger
                    // class to set it apart from the other entries.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(182, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeleteBot(bot.Id)));
                    __builder.AddContent(183, "Delete");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // The live log appears only while the bot is active, _liveLogs has an entry for
                // its id, and that entry is neither null nor empty. A finished bot hides its log
                // even if an entry is still stored.
                if (isActive && _liveLogs.TryGetValue(bot.Id, out liveLog) && !string.IsNullOrEmpty(liveLog)) {
                    __builder.OpenElement(184, "pre");
                    __builder.AddAttribute(185, "class", "hitem-log");
                    __builder.AddContent(186, liveLog);
                    __builder.CloseElement();
                }
                // The dependency panel is rendered for every bot id in _expandedDeps. Several
                // cards can show their panels at once, because this is a set and not a single
                // field like _openMenu.
                if (_expandedDeps.Contains(bot.Id)) {
                    __builder.OpenElement(187, "div");
                    __builder.AddAttribute(188, "class", "deps-panel");
                    // The loading check comes first, so a bot whose id is in _depsLoading shows
                    // the analyzing text even if an older entry already exists in _deps.
                    if (_depsLoading.Contains(bot.Id)) {
                        __builder.AddMarkupContent(189, "<span class=\"text-muted\" style=\"font-size:12px\">Analyzing dependencies…</span>");
                    }
                    else {
                        List<string>? botDeps;
                        // If the bot is expanded but is neither loading nor present in _deps, the
                        // panel renders empty. An entry with zero packages gets an explicit
                        // message, and each listed package becomes its own chip in list order.
                        if (_deps.TryGetValue(bot.Id, out botDeps)) {
                            if (botDeps.Count == 0) {
                                __builder.AddMarkupContent(190, "<span class=\"text-muted\" style=\"font-size:12px\">No external Python dependencies detected.</span>");
                            }
                            else {
                                __builder.AddMarkupContent(191, "<span class=\"text-muted\" style=\"font-size:12px;margin-right:6px\">Packages:</span>");
                                foreach (string dep in botDeps) {
                                    __builder.OpenElement(192, "span");
                                    __builder.AddAttribute(193, "class", "dep-chip");
                                    __builder.AddContent(194, dep);
                                    __builder.CloseElement();
                                }
                            }
                        }
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // The runner dialog renders while _runnerSelectBot is non-null and shows that bot's name,
        // kind and version. It sits outside the outer div, so clicks in it never trigger
        // CloseMenu.
        if (_runnerSelectBot != null) {
            __builder.OpenElement(195, "div");
            __builder.AddAttribute(196, "class", "modal-backdrop");
            // The backdrop, the close button and Cancel all just clear _runnerSelectBot. The
            // chosen runner, environment and version strings stay in their fields.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(197, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _runnerSelectBot = null));
            __builder.OpenElement(198, "div");
            __builder.AddAttribute(199, "class", "modal");
            // Clicks inside the dialog stop here so they do not reach the backdrop handler and
            // close it. Every modal below uses the same backdrop-plus-stopPropagation arrangement.
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 200, "onclick", true);
            __builder.OpenElement(201, "div");
            __builder.AddAttribute(202, "class", "modal-hdr");
            __builder.AddMarkupContent(203, "<span>Select Runner</span>\n                ");
            __builder.OpenElement(204, "button");
            __builder.AddAttribute(205, "class", "modal-x");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(206, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _runnerSelectBot = null));
            __builder.AddMarkupContent(207, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(208, "\n            ");
            __builder.OpenElement(209, "div");
            __builder.AddAttribute(210, "class", "modal-bdy");
            __builder.OpenElement(211, "p");
            __builder.AddAttribute(212, "class", "text-muted");
            __builder.AddAttribute(213, "style", "margin-bottom:12px");
            __builder.AddMarkupContent(214, "\n                    Choose a runner to execute ");
            __builder.OpenElement(215, "strong");
            __builder.AddContent(216, _runnerSelectBot.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(217, ":\n                ");
            __builder.CloseElement();
            __builder.AddMarkupContent(218, "\n                ");
            __builder.OpenElement(219, "select");
            __builder.AddAttribute(220, "class", "bot-select");
            // _selectedRunnerId holds the value of the chosen option. The placeholder option has
            // an empty value, which keeps the Run button disabled until a real runner is picked.
            __builder.AddAttribute(221, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_selectedRunnerId, null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(222, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _selectedRunnerId = __value, _selectedRunnerId));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(223, "option");
            __builder.AddAttribute(224, "value");
            __builder.AddMarkupContent(225, "— Select runner —");
            __builder.CloseElement();
            __builder.AddMarkupContent(226, "\n                    ");
            __builder.OpenElement(227, "optgroup");
            __builder.AddAttribute(228, "label", "Runners");
            // Only runners whose Status is exactly the string Online are listed; any other status,
            // or a different letter case, leaves a runner out of this list.
            foreach (RunnerItem runner in _runners.Where(r => r.Status == "Online")) {
                // IsOsCompatible compares the bot's AutomationKind with the runner's OsFamily. An
                // incompatible runner is still listed but disabled, with a "(wrong OS)" suffix and
                // a tooltip naming the required kind. For a bot of kind Windows the tooltip reads
                // "This bot requires a Windows Runner".
                bool compatible = IsOsCompatible(_runnerSelectBot.AutomationKind, runner.OsFamily);
                __builder.OpenElement(229, "option");
                __builder.AddAttribute(230, "value", runner.Id);
                __builder.AddAttribute(231, "disabled", !compatible);
                __builder.AddAttribute(232, "title", compatible ? "" : "This bot requires a " + _runnerSelectBot.AutomationKind + " Runner");
                __builder.AddContent(233, runner.Name);
                __builder.AddContent(234, compatible ? "" : " (wrong OS)");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The runner-groups optgroup is added only when _groups has entries. With no groups,
            // the select holds just the placeholder and the runners.
            if (_groups.Count > 0) {
                __builder.OpenElement(235, "optgroup");
                __builder.AddAttribute(236, "label", "Runner Groups");
                // Group entries are rendered with an empty value and the disabled attribute. They
                // are visible but can never become _selectedRunnerId, so choosing one is not
                // possible and Run stays governed by the runner options alone.
                foreach (RunnerGroupRef group in _groups) {
                    __builder.OpenElement(237, "option");
                    __builder.AddAttribute(238, "value");
                    __builder.AddAttribute(239, "disabled");
                    __builder.AddAttribute(240, "title", "Group dispatch is not available yet — coming soon");
                    __builder.AddContent(241, group.Name);
                    __builder.AddMarkupContent(242, " (group — coming soon)");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Uses the same Status == "Online" test as the runner list, so this note appears
            // exactly when the Runners optgroup has no options.
            if (!_runners.Any(r => r.Status == "Online")) {
                __builder.AddMarkupContent(243, "<p class=\"text-muted\" style=\"font-size:12px;margin-top:10px\">No runners online.</p>");
            }
            __builder.OpenElement(244, "div");
            __builder.AddAttribute(245, "style", "margin-top:14px");
            __builder.AddMarkupContent(246, "<label style=\"display:block;font-size:12px;color:var(--text-muted);margin-bottom:4px\">Asset Environment</label>\n                    ");
            __builder.OpenElement(247, "div");
            __builder.AddAttribute(248, "style", "display:flex;gap:6px");
            __builder.OpenElement(249, "button");
            __builder.AddAttribute(250, "type", "button");
            // Each environment button sets _selectedEnv to Dev, Staging or Prod. The button
            // matching the current value gets the bot-import-btn class as its highlight. If
            // _selectedEnv holds any other value, including null, none is highlighted.
            __builder.AddAttribute(251, "class", "btn " + (_selectedEnv == "Dev" ? "bot-import-btn" : ""));
            __builder.AddAttribute(252, "style", "font-size:12px;padding:4px 12px");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(253, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _selectedEnv = "Dev"));
            __builder.AddContent(254, "DEV");
            __builder.CloseElement();
            __builder.AddMarkupContent(255, "\n                        ");
            __builder.OpenElement(256, "button");
            __builder.AddAttribute(257, "type", "button");
            __builder.AddAttribute(258, "class", "btn " + (_selectedEnv == "Staging" ? "bot-import-btn" : ""));
            __builder.AddAttribute(259, "style", "font-size:12px;padding:4px 12px");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(260, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _selectedEnv = "Staging"));
            __builder.AddContent(261, "STAGING");
            __builder.CloseElement();
            __builder.AddMarkupContent(262, "\n                        ");
            __builder.OpenElement(263, "button");
            __builder.AddAttribute(264, "type", "button");
            __builder.AddAttribute(265, "class", "btn " + (_selectedEnv == "Prod" ? "bot-import-btn" : ""));
            __builder.AddAttribute(266, "style", "font-size:12px;padding:4px 12px");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(267, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _selectedEnv = "Prod"));
            __builder.AddContent(268, "PROD");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The version picker appears only when _runVersions has entries. With no saved
            // versions the dialog offers no version choice at all.
            if (_runVersions.Count > 0) {
                __builder.OpenElement(269, "div");
                __builder.AddAttribute(270, "style", "margin-top:14px");
                __builder.AddMarkupContent(271, "<label style=\"display:block;font-size:12px;color:var(--text-muted);margin-bottom:4px\">Version</label>\n                        ");
                __builder.OpenElement(272, "select");
                __builder.AddAttribute(273, "class", "bot-select");
                __builder.AddAttribute(274, "style", "font-size:12px");
                // The select writes the chosen option value, as a string, into
                // _overrideVersionStr. The first option has an empty value and is labelled with
                // the bot's current ArtifactVersion as the latest.
                __builder.AddAttribute(275, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_overrideVersionStr, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(276, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _overrideVersionStr = __value, _overrideVersionStr));
                __builder.SetUpdatesAttributeName("value");
                __builder.OpenElement(277, "option");
                __builder.AddAttribute(278, "value");
                __builder.AddContent(279, "Latest (v");
                __builder.AddContent(280, _runnerSelectBot.ArtifactVersion);
                __builder.AddContent(281, ")");
                __builder.CloseElement();
                // Each saved version becomes an option whose value is its Version and whose text
                // adds the save time, in local time and day/month/year form.
                foreach (BotVersionItem v in _runVersions) {
                    __builder.OpenElement(282, "option");
                    __builder.AddAttribute(283, "value", v.Version);
                    __builder.AddContent(284, "v");
                    __builder.AddContent(285, v.Version);
                    __builder.AddMarkupContent(286, " — ");
                    __builder.AddContent(287, v.SavedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The note reads _overrideVersion, a nullable field separate from the bound
                // string. It shows only while that field has a value; holding 3, it reads "This
                // run will use v3".
                if (_overrideVersion.HasValue) {
                    __builder.OpenElement(288, "small");
                    __builder.AddAttribute(289, "style", "display:block;margin-top:4px;color:var(--text-muted);font-size:11px");
                    __builder.AddMarkupContent(290, "\n                                This run will use v");
                    __builder.AddContent(291, _overrideVersion);
                    __builder.AddMarkupContent(292, " — current version is unaffected.\n                            ");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(293, "\n            ");
            __builder.OpenElement(294, "div");
            __builder.AddAttribute(295, "class", "modal-ftr");
            __builder.OpenElement(296, "button");
            __builder.AddAttribute(297, "class", "btn");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(298, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _runnerSelectBot = null));
            __builder.AddContent(299, "Cancel");
            __builder.CloseElement();
            __builder.AddMarkupContent(300, "\n                ");
            __builder.OpenElement(301, "button");
            __builder.AddAttribute(302, "class", "btn bot-import-btn");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(303, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ConfirmRunWithRunner));
            // Run calls ConfirmRunWithRunner. It is disabled while no runner is chosen, which
            // covers both a null and the empty placeholder value, or while _busy is true.
            __builder.AddAttribute(304, "disabled", string.IsNullOrEmpty(_selectedRunnerId) || _busy);
            __builder.AddContent(305, "Run");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The script editor renders while _scriptBot is non-null. It shows an editable or
        // read-only script beside the version history list.
        if (_scriptBot != null) {
            __builder.OpenElement(306, "div");
            __builder.AddAttribute(307, "class", "modal-backdrop");
            // The backdrop, the close button and the footer Close button all route to
            // CloseScriptEditor, so whatever that method resets applies to every way out of the
            // dialog.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(308, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseScriptEditor));
            __builder.OpenElement(309, "div");
            __builder.AddAttribute(310, "class", "modal modal-xl");
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 311, "onclick", true);
            __builder.OpenElement(312, "div");
            __builder.AddAttribute(313, "class", "modal-hdr");
            __builder.OpenElement(314, "span");
            __builder.AddMarkupContent(315, "Edit Script — ");
            __builder.AddContent(316, _scriptBot.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(317, "\n                ");
            __builder.OpenElement(318, "button");
            __builder.AddAttribute(319, "class", "modal-x");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(320, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseScriptEditor));
            __builder.AddMarkupContent(321, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(322, "\n            ");
            __builder.OpenElement(323, "div");
            __builder.AddAttribute(324, "class", "modal-bdy modal-split");
            __builder.OpenElement(325, "div");
            __builder.AddAttribute(326, "style", "flex:1;display:flex;flex-direction:column;min-width:0;border-right:1px solid var(--border)");
            // The read-only banner appears only while a version is being previewed, that is while
            // _previewVersion has a value.
            if (_previewVersion.HasValue) {
                __builder.OpenElement(327, "div");
                __builder.AddAttribute(328, "style", "display:flex;align-items:center;justify-content:space-between;padding:6px 12px;background:var(--bg-sidebar);border-bottom:1px solid var(--border);font-size:12px;flex-shrink:0");
                __builder.OpenElement(329, "span");
                __builder.AddAttribute(330, "style", "color:var(--text-muted)");
                __builder.AddContent(331, "Viewing ");
                __builder.OpenElement(332, "strong");
                __builder.AddAttribute(333, "style", "color:var(--text)");
                __builder.AddContent(334, "v");
                __builder.AddContent(335, _previewVersion);
                __builder.CloseElement();
                __builder.AddMarkupContent(336, " — read only");
                __builder.CloseElement();
                __builder.AddMarkupContent(337, "\n                            ");
                __builder.OpenElement(338, "div");
                __builder.AddAttribute(339, "style", "display:flex;gap:6px");
                __builder.OpenElement(340, "button");
                __builder.AddAttribute(341, "class", "btn btn-sm bot-import-btn");
                // The lambda reads _previewVersion when the button is clicked, not when it is
                // rendered. The null-forgiving operator relies on this banner being rendered only
                // while a preview version is set.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(342, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RestoreVersion(_previewVersion!.Value)));
                __builder.AddAttribute(343, "disabled", _busy);
                __builder.AddContent(344, "Set active");
                __builder.CloseElement();
                __builder.AddMarkupContent(345, "\n                                ");
                __builder.OpenElement(346, "button");
                __builder.AddAttribute(347, "class", "btn btn-sm");
                // The current-version button calls ExitPreview, which is how the editor leaves the
                // preview state.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(348, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExitPreview));
                __builder.AddMarkupContent(349, "← Current");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(350, "textarea");
            __builder.AddAttribute(351, "class", "script-ta");
            // The textarea is read-only when _scriptReadOnly is set or any version is being
            // previewed. Either condition alone is enough to block edits.
            __builder.AddAttribute(352, "readonly", _scriptReadOnly || _previewVersion.HasValue);
            __builder.AddAttribute(353, "placeholder", "# Python script…");
            __builder.AddAttribute(354, "style", "border-right:none;flex:1");
            __builder.AddAttribute(355, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_scriptContent, null));
            // _scriptContent is updated by the change event, which for a textarea fires when it
            // loses focus after an edit, not on each keystroke. The field therefore holds the last
            // committed text.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(356, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _scriptContent = __value, _scriptContent));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(357, "\n                ");
            __builder.OpenElement(358, "div");
            __builder.AddAttribute(359, "class", "ver-panel");
            __builder.AddMarkupContent(360, "<div class=\"ver-title\">Version History</div>");
            // The empty-history message and the loop are independent. With no versions only the
            // message appears; with any versions only the rows do.
            if (_versions.Count == 0) {
                __builder.AddMarkupContent(361, "<p class=\"text-muted\" style=\"font-size:12px;padding:6px 0\">No saved versions yet.</p>");
            }
            foreach (BotVersionItem v in _versions) {
                __builder.OpenElement(362, "div");
                __builder.AddAttribute(363, "class", "ver-item");
                __builder.OpenElement(364, "div");
                __builder.OpenElement(365, "div");
                __builder.AddAttribute(366, "class", "mono");
                __builder.AddAttribute(367, "style", "font-size:12px");
                __builder.AddMarkupContent(368, "\n                                    v");
                __builder.AddContent(369, v.Version);
                // Versions flagged HasSession get an extra icon with a tooltip. Versions without
                // the flag show just the number.
                if (v.HasSession) {
                    __builder.AddMarkupContent(370, "<span title=\"Includes Map Edit session\" style=\"margin-left:4px\">📋</span>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(371, "\n                                ");
                __builder.OpenElement(372, "div");
                __builder.AddAttribute(373, "class", "text-muted");
                __builder.AddAttribute(374, "style", "font-size:11px");
                // The history list uses a shorter format without the year: day/month and 24-hour
                // time, in local time.
                __builder.AddContent(375, v.SavedAt.ToLocalTime().ToString("dd/MM HH:mm"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(376, "\n                            ");
                __builder.OpenElement(377, "div");
                __builder.AddAttribute(378, "style", "display:flex;flex-direction:column;gap:4px;align-items:flex-end");
                __builder.OpenElement(379, "button");
                __builder.AddAttribute(380, "class", "btn btn-sm");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(381, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => PreviewVersion(v.Version)));
                // View is disabled while busy or while this exact version is already previewed.
                // With _previewVersion at 3, only the v3 row's View button is disabled. When
                // nothing is previewed, the nullable comparison is false for every row.
                __builder.AddAttribute(382, "disabled", _busy || _previewVersion == v.Version);
                __builder.AddContent(383, "View");
                __builder.CloseElement();
                __builder.AddMarkupContent(384, "\n                                ");
                __builder.OpenElement(385, "button");
                __builder.AddAttribute(386, "class", "btn btn-sm");
                __builder.AddAttribute(387, "title", "Promotes this version to active — creates a new version number");
                // Set active in the history list passes the row's version to RestoreVersion, the
                // same method the preview banner's Set active button calls.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(388, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RestoreVersion(v.Version)));
                __builder.AddAttribute(389, "disabled", _busy);
                __builder.AddContent(390, "Set active");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(391, "\n            ");
            __builder.OpenElement(392, "div");
            __builder.AddAttribute(393, "class", "modal-ftr");
            // _scriptMsg is rendered as plain text in the footer whenever it is non-null.
            if (_scriptMsg != null) {
                __builder.OpenElement(394, "span");
                __builder.AddContent(395, _scriptMsg);
                __builder.CloseElement();
            }
            __builder.OpenElement(396, "button");
            __builder.AddAttribute(397, "class", "btn");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(398, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseScriptEditor));
            __builder.AddContent(399, "Close");
            __builder.CloseElement();
            // Save is offered only while the editor is neither read-only nor previewing. This is
            // the same pair of conditions that makes the textarea read-only, inverted.
            if (!_scriptReadOnly && _previewVersion == null) {
                __builder.OpenElement(400, "button");
                __builder.AddAttribute(401, "class", "btn bot-import-btn");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(402, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveScript));
                __builder.AddAttribute(403, "disabled", _busy);
                __builder.AddContent(404, "Save");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The notification dialog needs both the bot and its settings object. While either is null
        // nothing is rendered, so the bindings below never read a null _notif.
        if (_notifBot != null && _notif != null) {
            __builder.OpenElement(405, "div");
            __builder.AddAttribute(406, "class", "modal-backdrop");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(407, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseNotifications));
            __builder.OpenElement(408, "div");
            __builder.AddAttribute(409, "class", "modal modal-md");
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 410, "onclick", true);
            __builder.OpenElement(411, "div");
            __builder.AddAttribute(412, "class", "modal-hdr");
            __builder.OpenElement(413, "span");
            __builder.AddMarkupContent(414, "Notifications — ");
            __builder.AddContent(415, _notifBot.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(416, "\n                ");
            __builder.OpenElement(417, "button");
            __builder.AddAttribute(418, "class", "modal-x");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(419, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseNotifications));
            __builder.AddMarkupContent(420, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(421, "\n            ");
            __builder.OpenElement(422, "div");
            __builder.AddAttribute(423, "class", "modal-bdy");
            __builder.OpenElement(424, "div");
            __builder.AddAttribute(425, "class", "tab-bar");
            __builder.AddAttribute(426, "style", "margin-bottom:16px;border-bottom:1px solid var(--border)");
            __builder.OpenElement(427, "button");
            // _notifTab picks the tab: 0 On Start, 1 On Error, 2 On Success, 3 Webhook. Each tab
            // button sets its number and gets tab-active when that number is current.
            __builder.AddAttribute(428, "class", "tab " + (_notifTab == 0 ? "tab-active" : ""));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(429, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _notifTab = 0));
            __builder.AddContent(430, "On Start");
            __builder.CloseElement();
            __builder.AddMarkupContent(431, "\n                    ");
            __builder.OpenElement(432, "button");
            __builder.AddAttribute(433, "class", "tab " + (_notifTab == 1 ? "tab-active" : ""));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(434, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _notifTab = 1));
            __builder.AddContent(435, "On Error");
            __builder.CloseElement();
            __builder.AddMarkupContent(436, "\n                    ");
            __builder.OpenElement(437, "button");
            __builder.AddAttribute(438, "class", "tab " + (_notifTab == 2 ? "tab-active" : ""));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(439, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _notifTab = 2));
            __builder.AddContent(440, "On Success");
            __builder.CloseElement();
            __builder.AddMarkupContent(441, "\n                    ");
            __builder.OpenElement(442, "button");
            __builder.AddAttribute(443, "class", "tab " + (_notifTab == 3 ? "tab-active" : ""));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(444, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _notifTab = 3));
            __builder.AddContent(445, "Webhook");
            __builder.CloseElement();
            __builder.CloseElement();
            // The body branches on _notifTab. Any value other than 0, 1 or 2 falls through to the
            // final branch, so 3 and also 5 both show the webhook field.
            if (_notifTab == 0) {
                __builder.OpenElement(446, "label");
                __builder.AddAttribute(447, "class", "chk-row");
                __builder.OpenElement(448, "input");
                __builder.AddAttribute(449, "type", "checkbox");
                // The checkbox binds through checked instead of value. The binder writes the box's
                // boolean state straight into _notif.NotifyOnStart, so edits change the _notif
                // object in place until a save or close handler acts on it.
                __builder.AddAttribute(450, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.NotifyOnStart, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(451, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.NotifyOnStart = __value, _notif.NotifyOnStart));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddMarkupContent(452, " Notify when bot starts\n                    ");
                __builder.CloseElement();
                __builder.AddMarkupContent(453, "\n                    ");
                __builder.OpenElement(454, "div");
                __builder.AddAttribute(455, "class", "notif-field");
                __builder.AddMarkupContent(456, "<label>Email To</label>");
                __builder.OpenElement(457, "input");
                __builder.AddAttribute(458, "placeholder", "recipient@email.com");
                __builder.AddAttribute(459, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.StartEmailTo, null));
                // The address, subject and body fields write into the start-specific properties of
                // _notif. The error and success tabs repeat this layout against their own
                // properties.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(460, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.StartEmailTo = __value, _notif.StartEmailTo));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(461, "\n                    ");
                __builder.OpenElement(462, "div");
                __builder.AddAttribute(463, "class", "notif-field");
                __builder.AddMarkupContent(464, "<label>Subject</label>");
                __builder.OpenElement(465, "input");
                __builder.AddAttribute(466, "placeholder", "Bot started…");
                __builder.AddAttribute(467, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.StartEmailSubject, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(468, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.StartEmailSubject = __value, _notif.StartEmailSubject));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(469, "\n                    ");
                __builder.OpenElement(470, "div");
                __builder.AddAttribute(471, "class", "notif-field");
                __builder.AddMarkupContent(472, "<label>Body</label>");
                __builder.OpenElement(473, "textarea");
                __builder.AddAttribute(474, "placeholder", "Email body…");
                __builder.AddAttribute(475, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.StartEmailBody, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(476, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.StartEmailBody = __value, _notif.StartEmailBody));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (_notifTab == 1) {
                __builder.OpenElement(477, "label");
                __builder.AddAttribute(478, "class", "chk-row");
                __builder.OpenElement(479, "input");
                __builder.AddAttribute(480, "type", "checkbox");
                __builder.AddAttribute(481, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.NotifyOnError, null));
                // Same layout as the start tab, bound to NotifyOnError and the error-specific
                // email properties of the same _notif object.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(482, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.NotifyOnError = __value, _notif.NotifyOnError));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddMarkupContent(483, " Notify on error\n                    ");
                __builder.CloseElement();
                __builder.AddMarkupContent(484, "\n                    ");
                __builder.OpenElement(485, "div");
                __builder.AddAttribute(486, "class", "notif-field");
                __builder.AddMarkupContent(487, "<label>Email To</label>");
                __builder.OpenElement(488, "input");
                __builder.AddAttribute(489, "placeholder", "recipient@email.com");
                __builder.AddAttribute(490, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.ErrorEmailTo, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(491, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.ErrorEmailTo = __value, _notif.ErrorEmailTo));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(492, "\n                    ");
                __builder.OpenElement(493, "div");
                __builder.AddAttribute(494, "class", "notif-field");
                __builder.AddMarkupContent(495, "<label>Subject</label>");
                __builder.OpenElement(496, "input");
                __builder.AddAttribute(497, "placeholder", "Bot failed…");
                __builder.AddAttribute(498, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.ErrorEmailSubject, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(499, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.ErrorEmailSubject = __value, _notif.ErrorEmailSubject));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(500, "\n                    ");
                __builder.OpenElement(501, "div");
                __builder.AddAttribute(502, "class", "notif-field");
                __builder.AddMarkupContent(503, "<label>Body</label>");
                __builder.OpenElement(504, "textarea");
                __builder.AddAttribute(505, "placeholder", "Email body…");
                __builder.AddAttribute(506, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.ErrorEmailBody, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(507, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.ErrorEmailBody = __value, _notif.ErrorEmailBody));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (_notifTab == 2) {
                __builder.OpenElement(508, "label");
                __builder.AddAttribute(509, "class", "chk-row");
                __builder.OpenElement(510, "input");
                __builder.AddAttribute(511, "type", "checkbox");
                __builder.AddAttribute(512, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.NotifyOnSuccess, null));
                // Same layout again, bound to NotifyOnSuccess and the success-specific email
                // properties.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(513, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.NotifyOnSuccess = __value, _notif.NotifyOnSuccess));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddMarkupContent(514, " Notify on success\n                    ");
                __builder.CloseElement();
                __builder.AddMarkupContent(515, "\n                    ");
                __builder.OpenElement(516, "div");
                __builder.AddAttribute(517, "class", "notif-field");
                __builder.AddMarkupContent(518, "<label>Email To</label>");
                __builder.OpenElement(519, "input");
                __builder.AddAttribute(520, "placeholder", "recipient@email.com");
                __builder.AddAttribute(521, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.SuccessEmailTo, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(522, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.SuccessEmailTo = __value, _notif.SuccessEmailTo));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(523, "\n                    ");
                __builder.OpenElement(524, "div");
                __builder.AddAttribute(525, "class", "notif-field");
                __builder.AddMarkupContent(526, "<label>Subject</label>");
                __builder.OpenElement(527, "input");
                __builder.AddAttribute(528, "placeholder", "Bot completed…");
                __builder.AddAttribute(529, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.SuccessEmailSubject, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(530, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.SuccessEmailSubject = __value, _notif.SuccessEmailSubject));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(531, "\n                    ");
                __builder.OpenElement(532, "div");
                __builder.AddAttribute(533, "class", "notif-field");
                __builder.AddMarkupContent(534, "<label>Body</label>");
                __builder.OpenElement(535, "textarea");
                __builder.AddAttribute(536, "placeholder", "Email body…");
                __builder.AddAttribute(537, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.SuccessEmailBody, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(538, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.SuccessEmailBody = __value, _notif.SuccessEmailBody));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else {
                __builder.OpenElement(539, "div");
                __builder.AddAttribute(540, "class", "notif-field");
                __builder.AddMarkupContent(541, "<label>Webhook URL</label>");
                __builder.OpenElement(542, "input");
                __builder.AddAttribute(543, "placeholder", "https://hooks.example.com/…");
                __builder.AddAttribute(544, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_notif.WebhookUrl, null));
                // The webhook tab has only the URL field, bound to _notif.WebhookUrl, followed by
                // fixed explanatory markup. The payload text in that note is static and not built
                // from any data.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(545, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _notif.WebhookUrl = __value, _notif.WebhookUrl));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(546, "\n                    ");
                __builder.AddMarkupContent(547, "<p class=\"text-muted\" style=\"font-size:11px;margin-top:8px;line-height:1.5\">\n                        The webhook fires for any event that has its notification flag enabled (On Start / Error / Success tabs).\n                        <br>Payload: <span class=\"mono\">{\"{ bot, status, error, rows_processed, duration_s, timestamp }\"}</span></p>");
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(548, "\n            ");
            __builder.OpenElement(549, "div");
            __builder.AddAttribute(550, "class", "modal-ftr");
            // _notifMsg is shown in the footer whenever it is non-null, next to the Cancel and
            // Save buttons.
            if (_notifMsg != null) {
                __builder.OpenElement(551, "span");
                __builder.AddContent(552, _notifMsg);
                __builder.CloseElement();
            }
            __builder.OpenElement(553, "button");
            __builder.AddAttribute(554, "class", "btn");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(555, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseNotifications));
            __builder.AddContent(556, "Cancel");
            __builder.CloseElement();
            __builder.AddMarkupContent(557, "\n                ");
            __builder.OpenElement(558, "button");
            __builder.AddAttribute(559, "class", "btn bot-import-btn");
            // Save calls SaveNotifications and is disabled while _busy is true. Cancel calls
            // CloseNotifications, the same handler as the backdrop and the close button.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(560, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveNotifications));
            __builder.AddAttribute(561, "disabled", _busy);
            __builder.AddContent(562, "Save");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The config dialog renders while _configBot is non-null. Its inputs edit separate _config
        // fields rather than the bot object itself.
        if (_configBot != null) {
            __builder.OpenElement(563, "div");
            __builder.AddAttribute(564, "class", "modal-backdrop");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(565, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseBotConfig));
            __builder.OpenElement(566, "div");
            __builder.AddAttribute(567, "class", "modal modal-md");
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 568, "onclick", true);
            __builder.OpenElement(569, "div");
            __builder.AddAttribute(570, "class", "modal-hdr");
            __builder.OpenElement(571, "span");
            __builder.AddMarkupContent(572, "Bot Config — ");
            __builder.AddContent(573, _configBot.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(574, "\n                ");
            __builder.OpenElement(575, "button");
            __builder.AddAttribute(576, "class", "modal-x");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(577, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseBotConfig));
            __builder.AddMarkupContent(578, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(579, "\n            ");
            __builder.OpenElement(580, "div");
            __builder.AddAttribute(581, "class", "modal-bdy");
            __builder.OpenElement(582, "div");
            __builder.AddAttribute(583, "class", "import-field");
            __builder.AddMarkupContent(584, "<label>Name</label>\n                    ");
            __builder.OpenElement(585, "input");
            __builder.AddAttribute(586, "placeholder", "my-bot-name");
            __builder.AddAttribute(587, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_configName, null));
            // The name input edits _configName, not _configBot.Name, so the header keeps showing
            // the old name until the bot object is replaced.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(588, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _configName = __value, _configName));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            // The file path, strict mode and re-sync block applies only to imported bots. The
            // comparison ignores case, so an Origin of "imported" or "IMPORTED" also shows it.
            if (_configBot.Origin.Equals("Imported", StringComparison.OrdinalIgnoreCase)) {
                __builder.OpenElement(589, "div");
                __builder.AddAttribute(590, "class", "import-field");
                __builder.AddAttribute(591, "style", "margin-top:12px");
                __builder.AddMarkupContent(592, "<label>Bot File Path</label>\n                        ");
                __builder.OpenElement(593, "input");
                __builder.AddAttribute(594, "placeholder", "/path/to/bot.py or bot.zip");
                __builder.AddAttribute(595, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_configFilePath, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(596, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _configFilePath = __value, _configFilePath));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(597, "\n                    ");
                __builder.OpenElement(598, "label");
                __builder.AddAttribute(599, "class", "chk-row");
                __builder.AddAttribute(600, "style", "margin-top:12px");
                __builder.OpenElement(601, "input");
                __builder.AddAttribute(602, "type", "checkbox");
                // Strict mode is a checkbox bound to _configStrictMode; like the other config
                // fields, it only changes the field until SaveBotConfig runs.
                __builder.AddAttribute(603, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_configStrictMode, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(604, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _configStrictMode = __value, _configStrictMode));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddMarkupContent(605, " Strict mode — abort run on hash mismatch\n                    ");
                __builder.CloseElement();
                __builder.AddMarkupContent(606, "\n                    ");
                __builder.OpenElement(607, "div");
                __builder.AddAttribute(608, "style", "margin-top:12px;display:flex;align-items:center;gap:10px");
                __builder.OpenElement(609, "button");
                __builder.AddAttribute(610, "class", "btn");
                __builder.AddAttribute(611, "type", "button");
                // Re-sync calls ResyncBot and is disabled while busy or while _configRunnerId is
                // null or empty. Because the runner select further down writes that same field,
                // picking a runner in this dialog enables Re-sync on the next render, before
                // anything is saved.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(612, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResyncBot));
                __builder.AddAttribute(613, "disabled", _busy || string.IsNullOrEmpty(_configRunnerId));
                __builder.AddContent(614, "Re-sync");
                __builder.CloseElement();
                __builder.AddMarkupContent(615, "\n                        ");
                __builder.OpenElement(616, "span");
                // The badge reuses VerifyClass and VerifyText with _configBot, so it matches the
                // verification badge on that bot's card.
                __builder.AddAttribute(617, "class", "badge " + VerifyClass(_configBot));
                __builder.AddContent(618, VerifyText(_configBot));
                __builder.CloseElement();
                // _resyncMsg appears beside the badge only while it is non-null.
                if (_resyncMsg != null) {
                    __builder.OpenElement(619, "span");
                    __builder.AddAttribute(620, "class", "text-muted");
                    __builder.AddAttribute(621, "style", "font-size:12px");
                    __builder.AddContent(622, _resyncMsg);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The hint uses the same null-or-empty test that disables Re-sync, so it shows
                // exactly when that button is disabled for lack of a runner.
                if (string.IsNullOrEmpty(_configRunnerId)) {
                    __builder.AddMarkupContent(623, "<p class=\"text-muted\" style=\"font-size:11px;margin-top:4px\">Assign a runner to enable Re-sync.</p>");
                }
            }
            __builder.OpenElement(624, "div");
            __builder.AddAttribute(625, "class", "import-field");
            __builder.AddAttribute(626, "style", "margin-top:12px");
            __builder.AddMarkupContent(627, "<label>Runner (optional)</label>\n                    ");
            __builder.OpenElement(628, "select");
            __builder.AddAttribute(629, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_configRunnerId, null));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(630, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _configRunnerId = __value, _configRunnerId));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(631, "option");
            __builder.AddAttribute(632, "value");
            __builder.AddMarkupContent(633, "— None —");
            __builder.CloseElement();
            // Like the import form, this lists every runner regardless of status. An offline
            // runner can be assigned here even though the run dialog would not offer it.
            foreach (RunnerItem r in _runners) {
                __builder.OpenElement(634, "option");
                __builder.AddAttribute(635, "value", r.Id);
                __builder.AddContent(636, r.Name);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(637, "\n                ");
            __builder.OpenElement(638, "div");
            __builder.AddAttribute(639, "class", "import-field");
            __builder.AddAttribute(640, "style", "margin-top:12px");
            __builder.AddMarkupContent(641, "<label>Time Spent per Execution (minutes)</label>\n                    ");
            __builder.OpenElement(642, "input");
            __builder.AddAttribute(643, "type", "number");
            __builder.AddAttribute(644, "step", "0.5");
            __builder.AddAttribute(645, "min", "0");
            __builder.AddAttribute(646, "placeholder", "Auto-estimated");
            // The invariant culture is passed to both formatting and parsing. A value of one and a
            // half minutes is therefore exchanged as 1.5, the form a number input expects, even
            // when the current culture writes 1,5.
            __builder.AddAttribute(647, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_configTimeSavedMinutes, System.Globalization.CultureInfo.InvariantCulture));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(648, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _configTimeSavedMinutes = __value, _configTimeSavedMinutes, System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(649, "\n                    ");
            __builder.AddMarkupContent(650, "<p class=\"text-muted\" style=\"font-size:11px;margin-top:4px\">\n                        Optional — overrides the auto-estimated ROI. For looping bots, enter the time per row/iteration; leave blank to use the automatic estimate.\n                    </p>");
            __builder.CloseElement();
            // The AI analysis checkbox and its note appear only for bots whose AutomationKind is
            // exactly Web; every other kind hides them.
            if (_configBot.AutomationKind == "Web") {
                __builder.OpenElement(651, "label");
                __builder.AddAttribute(652, "class", "chk-row");
                __builder.AddAttribute(653, "style", "margin-top:12px");
                __builder.OpenElement(654, "input");
                __builder.AddAttribute(655, "type", "checkbox");
                __builder.AddAttribute(656, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_configAiErrorAnalysis, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(657, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _configAiErrorAnalysis = __value, _configAiErrorAnalysis));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddMarkupContent(658, " AI Error Analysis — ask an LLM for a probable cause when a run fails\n                    ");
                __builder.CloseElement();
                __builder.AddMarkupContent(659, "\n                    ");
                __builder.AddMarkupContent(660, "<p class=\"text-muted\" style=\"font-size:11px;margin-top:4px\">\n                        Off by default. The failure screenshot/page-source/message are always captured into the run's log regardless of this setting — this only sends them to your configured LLM for a description, likely cause and suggested fix.\n                    </p>");
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(661, "\n            ");
            __builder.OpenElement(662, "div");
            __builder.AddAttribute(663, "class", "modal-ftr");
            // _configMsg is shown in the footer while non-null, alongside Cancel and Save.
            if (_configMsg != null) {
                __builder.OpenElement(664, "span");
                __builder.AddContent(665, _configMsg);
                __builder.CloseElement();
            }
            __builder.OpenElement(666, "button");
            __builder.AddAttribute(667, "class", "btn");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(668, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseBotConfig));
            __builder.AddContent(669, "Cancel");
            __builder.CloseElement();
            __builder.AddMarkupContent(670, "\n                ");
            __builder.OpenElement(671, "button");
            __builder.AddAttribute(672, "class", "btn bot-import-btn");
            // Save calls SaveBotConfig and is disabled while _busy is true. Cancel, the backdrop
            // and the close button all go to CloseBotConfig.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(673, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveBotConfig));
            __builder.AddAttribute(674, "disabled", _busy);
            __builder.AddContent(675, "Save");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The map-edit dialog renders while _mapBot is non-null. It shows a loading note, an
        // empty-session note or an editable table of recorded actions.
        if (_mapBot != null) {
            __builder.OpenElement(676, "div");
            __builder.AddAttribute(677, "class", "modal-backdrop");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(678, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseMapEdit));
            __builder.OpenElement(679, "div");
            __builder.AddAttribute(680, "class", "modal modal-xl");
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 681, "onclick", true);
            __builder.OpenElement(682, "div");
            __builder.AddAttribute(683, "class", "modal-hdr");
            __builder.OpenElement(684, "span");
            __builder.AddMarkupContent(685, "Map Edit — ");
            __builder.AddContent(686, _mapBot.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(687, "\n                ");
            __builder.OpenElement(688, "button");
            __builder.AddAttribute(689, "class", "modal-x");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(690, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseMapEdit));
            __builder.AddMarkupContent(691, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(692, "\n            ");
            __builder.OpenElement(693, "div");
            __builder.AddAttribute(694, "class", "modal-bdy");
            __builder.AddAttribute(695, "style", "padding:0");
            // Loading wins over the other states. Once _mapLoading is false, an empty _mapActions
            // list shows the no-session message, and any entries show the table.
            if (_mapLoading) {
                __builder.AddMarkupContent(696, "<p class=\"loading\">Loading session…</p>");
            }
            else if (_mapActions.Count == 0) {
                __builder.AddMarkupContent(697, "<p class=\"text-muted\" style=\"padding:24px\">No recorded session found for this bot. Record a session in Studio first.</p>");
            }
            else {
                __builder.OpenElement(698, "div");
                __builder.AddAttribute(699, "class", "table-wrap");
                __builder.AddAttribute(700, "style", "border:none;border-radius:0");
                __builder.OpenElement(701, "table");
                __builder.AddAttribute(702, "class", "data-table");
                __builder.AddMarkupContent(703, "<thead><tr><th style=\"width:90px\">Type</th>\n                                    <th>Label</th>\n                                    <th>Selector</th>\n                                    <th>URL</th></tr></thead>\n                            ");
                __builder.OpenElement(704, "tbody");
                // One row per recorded action. The inputs bind directly to properties of each
                // MapInteraction in _mapActions, so edits change those objects in place until
                // SaveMapEdit sends them.
                foreach (MapInteraction action in _mapActions) {
                    __builder.OpenElement(705, "tr");
                    __builder.OpenElement(706, "td");
                    __builder.OpenElement(707, "span");
                    // ActionClass picks the badge class from the action type, and the raw Type
                    // string is shown as the badge text.
                    __builder.AddAttribute(708, "class", "badge " + ActionClass(action.Type));
                    __builder.AddContent(709, action.Type);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(710, "\n                                        ");
                    __builder.OpenElement(711, "td");
                    __builder.OpenElement(712, "input");
                    __builder.AddAttribute(713, "class", "map-input");
                    // The placeholder falls back through Label, then Tag, then Type. An action
                    // with no Label but a Tag of button shows button as its hint, while the typed
                    // text goes into ActionLabel.
                    __builder.AddAttribute(714, "placeholder", action.Label ?? action.Tag ?? action.Type);
                    __builder.AddAttribute(715, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(action.ActionLabel, null));
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(716, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => action.ActionLabel = __value, action.ActionLabel));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(717, "\n                                        ");
                    __builder.OpenElement(718, "td");
                    // With more than one candidate selector the cell becomes a dropdown of them.
                    // With one or none it is a free-text input. Both forms write into
                    // SelectedSelector.
                    if (action.Selectors.Count > 1) {
                        __builder.OpenElement(719, "select");
                        __builder.AddAttribute(720, "class", "map-input mono");
                        __builder.AddAttribute(721, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(action.SelectedSelector, null));
                        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(722, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => action.SelectedSelector = __value, action.SelectedSelector));
                        __builder.SetUpdatesAttributeName("value");
                        foreach (string s in action.Selectors) {
                            __builder.OpenElement(723, "option");
                            __builder.AddAttribute(724, "value", s);
                            __builder.AddContent(725, s);
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    else {
                        __builder.OpenElement(726, "input");
                        __builder.AddAttribute(727, "class", "map-input mono");
                        // The free-text selector input shows the action's XPath as its
                        // placeholder, or nothing when XPath is null.
                        __builder.AddAttribute(728, "placeholder", action.XPath ?? "");
                        __builder.AddAttribute(729, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(action.SelectedSelector, null));
                        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(730, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => action.SelectedSelector = __value, action.SelectedSelector));
                        __builder.SetUpdatesAttributeName("value");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(731, "\n                                        ");
                    __builder.OpenElement(732, "td");
                    __builder.AddAttribute(733, "class", "text-muted mono");
                    __builder.AddAttribute(734, "style", "font-size:11px;max-width:180px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap");
                    // The full URL goes into the tooltip, while TruncateUrl supplies the visible
                    // text. The inline style also clips any overflow with an ellipsis.
                    __builder.AddAttribute(735, "title", action.Url);
                    __builder.AddContent(736, TruncateUrl(action.Url));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(737, "\n            ");
            __builder.OpenElement(738, "div");
            __builder.AddAttribute(739, "class", "modal-ftr");
            if (_mapMsg != null) {
                __builder.OpenElement(740, "span");
                __builder.AddContent(741, _mapMsg);
                __builder.CloseElement();
            }
            __builder.OpenElement(742, "button");
            __builder.AddAttribute(743, "class", "btn");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(744, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseMapEdit));
            __builder.AddContent(745, "Close");
            __builder.CloseElement();
            // Save is shown only when there are actions to save. It calls SaveMapEdit and is
            // disabled while _busy is true.
            if (_mapActions.Count > 0) {
                __builder.OpenElement(746, "button");
                __builder.AddAttribute(747, "class", "btn bot-import-btn");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(748, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveMapEdit));
                __builder.AddAttribute(749, "disabled", _busy);
                __builder.AddContent(750, "Save");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The workspace assets dialog renders while _assetsBot is non-null. It is read-only: it
        // only lists assets and their per-environment status.
        if (_assetsBot != null) {
            __builder.OpenElement(751, "div");
            __builder.AddAttribute(752, "class", "modal-backdrop");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(753, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseBotAssets));
            __builder.OpenElement(754, "div");
            __builder.AddAttribute(755, "class", "modal modal-md");
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 756, "onclick", true);
            __builder.OpenElement(757, "div");
            __builder.AddAttribute(758, "class", "modal-hdr");
            __builder.OpenElement(759, "span");
            __builder.AddMarkupContent(760, "Assets — ");
            __builder.AddContent(761, _assetsBot.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(762, "\n                ");
            __builder.OpenElement(763, "button");
            __builder.AddAttribute(764, "class", "modal-x");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(765, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseBotAssets));
            __builder.AddMarkupContent(766, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(767, "\n            ");
            __builder.OpenElement(768, "div");
            __builder.AddAttribute(769, "class", "modal-bdy");
            // While _assetsLoading is true only the analyzing text shows. The note, the empty
            // message and the table are all skipped.
            if (_assetsLoading) {
                __builder.AddMarkupContent(770, "<p class=\"loading\">Analyzing script…</p>");
            }
            else {
                // _assetsNote is shown above the list whenever it is non-null, independent of how
                // many assets were found.
                if (_assetsNote != null) {
                    __builder.OpenElement(771, "p");
                    __builder.AddAttribute(772, "class", "text-muted");
                    __builder.AddAttribute(773, "style", "font-size:12px;margin-bottom:10px");
                    __builder.AddContent(774, _assetsNote);
                    __builder.CloseElement();
                }
                // The no-assets message needs all three: the script was analyzed, the list is
                // empty, and a note is set. An unanalyzed empty list, or one without a note,
                // renders nothing below the note.
                if (_assetsAnalyzed && _assetsList.Count == 0 && _assetsNote != null) {
                    __builder.AddMarkupContent(775, "<p class=\"text-muted\" style=\"font-size:13px\">This bot does not reference any workspace assets.</p>");
                }
                else if (_assetsList.Count > 0) {
                    __builder.OpenElement(776, "div");
                    __builder.AddAttribute(777, "style", "font-size:12px;color:var(--text-muted);margin-bottom:8px");
                    // The heading wording depends on _assetsAnalyzed. With two entries it reads "2
                    // asset(s) referenced in script" after analysis, and "2 workspace asset(s)"
                    // otherwise.
                    __builder.AddContent(778, _assetsAnalyzed ? $"{_assetsList.Count} asset(s) referenced in script" : $"{_assetsList.Count} workspace asset(s)");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(779, "\n                        ");
                    __builder.OpenElement(780, "div");
                    __builder.AddAttribute(781, "class", "table-wrap");
                    __builder.AddAttribute(782, "style", "border:none;border-radius:0;margin:0");
                    __builder.OpenElement(783, "table");
                    __builder.AddAttribute(784, "class", "data-table");
                    __builder.AddAttribute(785, "style", "font-size:12px");
                    __builder.AddMarkupContent(786, "<thead><tr><th>Asset</th>\n                                        <th style=\"text-align:center;width:48px\">Dev</th>\n                                        <th style=\"text-align:center;width:64px\">Staging</th>\n                                        <th style=\"text-align:center;width:48px\">Prod</th>\n                                        <th style=\"text-align:center;width:40px\"></th></tr></thead>\n                                ");
                    __builder.OpenElement(787, "tbody");
                    foreach (BotAssetItem asset in _assetsList) {
                        __builder.OpenElement(788, "tr");
                        // Assets flagged IsMissing are dimmed to just over half opacity so they
                        // stand apart from configured ones.
                        __builder.AddAttribute(789, "style", asset.IsMissing ? "opacity:0.55" : "");
                        __builder.OpenElement(790, "td");
                        __builder.OpenElement(791, "div");
                        __builder.AddAttribute(792, "style", "font-weight:500");
                        // Each asset is shown as Group.Name, with its environment variable name in
                        // small monospace text underneath.
                        __builder.AddContent(793, asset.Group);
                        __builder.AddContent(794, ".");
                        __builder.AddContent(795, asset.Name);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(796, "\n                                                ");
                        __builder.OpenElement(797, "div");
                        __builder.AddAttribute(798, "class", "text-muted mono");
                        __builder.AddAttribute(799, "style", "font-size:10px");
                        __builder.AddContent(800, asset.EnvVarName);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(801, "\n                                            ");
                        __builder.OpenElement(802, "td");
                        __builder.AddAttribute(803, "style", "text-align:center");
                        // Each environment column shows a tick when the matching flag is true and
                        // a dash otherwise. The flags are booleans, so no values are displayed
                        // here.
                        __builder.AddContent(804, asset.HasDevValue ? "✓" : "—");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(805, "\n                                            ");
                        __builder.OpenElement(806, "td");
                        __builder.AddAttribute(807, "style", "text-align:center");
                        __builder.AddContent(808, asset.HasStagingValue ? "✓" : "—");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(809, "\n                                            ");
                        __builder.OpenElement(810, "td");
                        __builder.AddAttribute(811, "style", "text-align:center");
                        __builder.AddContent(812, asset.HasProdValue ? "✓" : "—");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(813, "\n                                            ");
                        __builder.OpenElement(814, "td");
                        __builder.AddAttribute(815, "style", "text-align:center");
                        // The last column shows at most one icon, and the missing warning takes
                        // priority. An asset that is both missing and a credential shows only the
                        // warning.
                        if (asset.IsMissing) {
                            __builder.AddMarkupContent(816, "<span title=\"Referenced in script but not configured in workspace\" style=\"color:#e57373\">⚠</span>");
                        }
                        else if (asset.IsCredential) {
                            __builder.AddMarkupContent(817, "<span title=\"Credential (masked)\" class=\"text-muted\">🔒</span>");
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(818, "\n            ");
            __builder.OpenElement(819, "div");
            __builder.AddAttribute(820, "class", "modal-ftr");
            __builder.OpenElement(821, "button");
            __builder.AddAttribute(822, "class", "btn");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(823, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseBotAssets));
            __builder.AddContent(824, "Close");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The private assets dialog renders while _privateAssetsBot is non-null. It combines an
        // add-or-edit form with the list of that bot's own assets.
        if (_privateAssetsBot != null) {
            __builder.OpenElement(825, "div");
            __builder.AddAttribute(826, "class", "modal-backdrop");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(827, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClosePrivateAssets));
            __builder.OpenElement(828, "div");
            __builder.AddAttribute(829, "class", "modal modal-md");
            Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 830, "onclick", true);
            __builder.OpenElement(831, "div");
            __builder.AddAttribute(832, "class", "modal-hdr");
            __builder.OpenElement(833, "span");
            __builder.AddMarkupContent(834, "Bot Assets — ");
            __builder.AddContent(835, _privateAssetsBot.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(836, "\n                ");
            __builder.OpenElement(837, "button");
            __builder.AddAttribute(838, "class", "modal-x");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(839, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClosePrivateAssets));
            __builder.AddMarkupContent(840, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(841, "\n            ");
            __builder.OpenElement(842, "div");
            __builder.AddAttribute(843, "class", "modal-bdy");
            __builder.AddMarkupContent(844, "<p class=\"text-muted\" style=\"font-size:12px;margin-bottom:10px\">\n                    Assets here are exclusive to this bot — they never appear on the workspace\n                    Assets page, and only this bot's jobs receive them as env vars.\n                </p>");
            // Either the form or the add button is shown, never both. _paFormVisible switches
            // between them, and ShowAddPrivateAssetForm and EditPrivateAsset are the entry points
            // into the form.
            if (_paFormVisible) {
                __builder.OpenElement(845, "div");
                __builder.AddAttribute(846, "class", "import-panel");
                __builder.AddAttribute(847, "style", "margin-bottom:12px");
                __builder.OpenElement(848, "div");
                __builder.AddAttribute(849, "style", "margin-bottom:14px;font-size:15px;font-weight:600");
                // _paFormTitle is shown as the form heading, so one form serves both adding and
                // editing.
                __builder.AddContent(850, _paFormTitle);
                __builder.CloseElement();
                __builder.AddMarkupContent(851, "\n\n                        ");
                __builder.OpenElement(852, "div");
                __builder.AddAttribute(853, "class", "import-row");
                __builder.OpenElement(854, "div");
                __builder.AddAttribute(855, "class", "import-field");
                __builder.AddMarkupContent(856, "<label>Name *</label>\n                                ");
                __builder.OpenElement(857, "input");
                __builder.AddAttribute(858, "placeholder", "E.g.: API_KEY");
                // The uppercase text-transform only changes how the name is displayed. The bound
                // _paFormName keeps the case the user typed.
                __builder.AddAttribute(859, "style", "font-family:monospace;font-size:13px;text-transform:uppercase");
                __builder.AddAttribute(860, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_paFormName, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(861, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _paFormName = __value, _paFormName));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(862, "\n                            ");
                __builder.OpenElement(863, "div");
                __builder.AddAttribute(864, "class", "import-field");
                __builder.AddMarkupContent(865, "<label title=\"Just a naming namespace for the env var (NORDEREN_ASSET_GROUP_NAME) — not related to whether this asset is shared. This asset is exclusive to this bot regardless of Group.\">Group ⓘ</label>\n                                ");
                __builder.OpenElement(866, "input");
                __builder.AddAttribute(867, "placeholder", "GROUP");
                __builder.AddAttribute(868, "title", "Just a naming namespace for the env var (NORDEREN_ASSET_GROUP_NAME) — not related to whether this asset is shared. This asset is exclusive to this bot regardless of Group.");
                __builder.AddAttribute(869, "style", "font-family:monospace;font-size:13px;text-transform:uppercase");
                __builder.AddAttribute(870, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_paFormGroup, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(871, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _paFormGroup = __value, _paFormGroup));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(872, "\n                            ");
                __builder.OpenElement(873, "div");
                __builder.AddAttribute(874, "class", "import-field");
                __builder.AddAttribute(875, "style", "display:flex;align-items:flex-end;flex:0 0 auto");
                __builder.OpenElement(876, "label");
                __builder.AddAttribute(877, "class", "chk-row");
                __builder.AddAttribute(878, "style", "padding-bottom:8px");
                __builder.OpenElement(879, "input");
                __builder.AddAttribute(880, "type", "checkbox");
                // Toggling the credential box changes the three value inputs below on the next
                // render: they switch to password type and may show masked placeholders.
                __builder.AddAttribute(881, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_paFormIsCredential, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(882, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _paFormIsCredential = __value, _paFormIsCredential));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddMarkupContent(883, "\n                                    Credential (mask)\n                                ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(884, "\n                        ");
                __builder.AddMarkupContent(885, "<p class=\"text-muted\" style=\"font-size:11px;margin:-6px 0 10px\">\n                            \"Group\" only names the env var (NORDEREN_ASSET_GROUP_NAME) — it does not affect scope.\n                            This asset stays exclusive to this bot no matter what Group you pick.\n                        </p>\n\n                        ");
                __builder.OpenElement(886, "div");
                __builder.AddAttribute(887, "style", "display:flex;flex-direction:column;gap:6px;margin-bottom:12px");
                __builder.OpenElement(888, "div");
                __builder.AddAttribute(889, "class", "asset-env-row");
                __builder.AddMarkupContent(890, "<span class=\"badge asset-env-badge\" style=\"background:rgba(248,81,73,0.15);color:#f85149\">PROD *</span>\n                                ");
                __builder.OpenElement(891, "input");
                __builder.AddAttribute(892, "class", "asset-env-input");
                // The dotted placeholder appears only when the asset is a credential and the
                // edited asset already has a prod value, per _paEditHasProd. Otherwise the
                // placeholder marks prod as required.
                __builder.AddAttribute(893, "placeholder", _paFormIsCredential && _paEditHasProd ? "••••••••" : "Prod value (required)");
                // Credential values are typed into password inputs, so the browser hides them.
                // Text inputs are used for plain values.
                __builder.AddAttribute(894, "type", _paFormIsCredential ? "password" : "text");
                __builder.AddAttribute(895, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_paFormValueProd, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(896, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _paFormValueProd = __value, _paFormValueProd));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(897, "\n                            ");
                __builder.OpenElement(898, "div");
                __builder.AddAttribute(899, "class", "asset-env-row");
                __builder.AddMarkupContent(900, "<span class=\"badge asset-env-badge\" style=\"background:rgba(245,158,11,0.15);color:#f59e0b\">STAGING</span>\n                                ");
                __builder.OpenElement(901, "input");
                __builder.AddAttribute(902, "class", "asset-env-input");
                // Staging follows the prod rule: masked dots when a credential already has a
                // staging value, otherwise a hint that the value is optional.
                __builder.AddAttribute(903, "placeholder", _paFormIsCredential && _paEditHasStaging ? "••••••••" : "Staging value (optional)");
                __builder.AddAttribute(904, "type", _paFormIsCredential ? "password" : "text");
                __builder.AddAttribute(905, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_paFormValueStaging, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(906, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _paFormValueStaging = __value, _paFormValueStaging));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(907, "\n                            ");
                __builder.OpenElement(908, "div");
                __builder.AddAttribute(909, "class", "asset-env-row");
                __builder.AddMarkupContent(910, "<span class=\"badge asset-env-badge\" style=\"background:rgba(34,197,94,0.15);color:#22c55e\">DEV</span>\n                                ");
                __builder.OpenElement(911, "input");
                __builder.AddAttribute(912, "class", "asset-env-input");
                // Dev follows the same rule, using _paEditHasDev to decide between the masked
                // placeholder and the optional-value hint.
                __builder.AddAttribute(913, "placeholder", _paFormIsCredential && _paEditHasDev ? "••••••••" : "Dev value (optional)");
                __builder.AddAttribute(914, "type", _paFormIsCredential ? "password" : "text");
                __builder.AddAttribute(915, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_paFormValueDev, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(916, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _paFormValueDev = __value, _paFormValueDev));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(917, "\n\n                        ");
                __builder.OpenElement(918, "div");
                __builder.AddAttribute(919, "class", "import-row");
                __builder.OpenElement(920, "div");
                __builder.AddAttribute(921, "class", "import-field");
                __builder.AddMarkupContent(922, "<label>Description</label>\n                                ");
                __builder.OpenElement(923, "input");
                __builder.AddAttribute(924, "placeholder", "E.g.: Only used by this bot");
                __builder.AddAttribute(925, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_paFormDescription, null));
                __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(926, "onchange", Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(Microsoft.AspNetCore.Components.EventCallback.Factory, this, __value => _paFormDescription = __value, _paFormDescription));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(927, "\n\n                        ");
                __builder.OpenElement(928, "div");
                __builder.AddAttribute(929, "class", "import-footer");
                // _paFormError is rendered only while non-null, taking the free space in the
                // footer row beside the buttons.
                if (_paFormError != null) {
                    __builder.OpenElement(930, "span");
                    __builder.AddAttribute(931, "class", "error-msg");
                    __builder.AddAttribute(932, "style", "margin:0;flex:1");
                    __builder.AddContent(933, _paFormError);
                    __builder.CloseElement();
                }
                __builder.OpenElement(934, "button");
                __builder.AddAttribute(935, "class", "btn");
                // Cancel calls CancelPrivateAssetForm, which is what leaves the form and brings
                // back the add button.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(936, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelPrivateAssetForm));
                __builder.AddContent(937, "Cancel");
                __builder.CloseElement();
                __builder.AddMarkupContent(938, "\n                            ");
                __builder.OpenElement(939, "button");
                __builder.AddAttribute(940, "class", "btn bot-import-btn");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(941, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SavePrivateAssetForm));
                // Save Asset calls SavePrivateAssetForm and is disabled by _paBusy, a flag
                // separate from _busy. A page-level action in progress does not disable this
                // button, and this one does not disable the page-level buttons.
                __builder.AddAttribute(942, "disabled", _paBusy);
                __builder.AddContent(943, "Save Asset");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else {
                __builder.OpenElement(944, "button");
                __builder.AddAttribute(945, "class", "btn bot-import-btn");
                __builder.AddAttribute(946, "style", "margin-bottom:12px");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(947, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowAddPrivateAssetForm));
                __builder.AddContent(948, "+ Add Asset");
                __builder.CloseElement();
            }
            // Loading wins, then an empty list shows the italic note, then one row per asset. The
            // form or add button above stays visible in all three cases.
            if (_paLoading) {
                __builder.AddMarkupContent(949, "<p class=\"loading\">Loading…</p>");
            }
            else if (_privateAssets.Count == 0) {
                __builder.AddMarkupContent(950, "<p class=\"text-muted\" style=\"font-size:13px;font-style:italic\">No bot-exclusive assets yet.</p>");
            }
            else {
                foreach (PrivateAssetItem asset in _privateAssets) {
                    __builder.OpenElement(951, "div");
                    __builder.AddAttribute(952, "style", "border-bottom:1px solid var(--border);padding:10px 8px");
                    __builder.OpenElement(953, "div");
                    __builder.AddAttribute(954, "style", "display:grid;grid-template-columns:1fr 1fr 80px;gap:12px;align-items:center");
                    __builder.OpenElement(955, "div");
                    __builder.OpenElement(956, "span");
                    __builder.AddAttribute(957, "style", "font-weight:700;font-family:'SFMono-Regular',Consolas,monospace;font-size:13px");
                    __builder.AddContent(958, asset.Group);
                    __builder.AddContent(959, ".");
                    __builder.AddContent(960, asset.Name);
                    __builder.CloseElement();
                    // The description line is skipped when it is null, empty or only whitespace,
                    // so blank descriptions leave no empty gap.
                    if (!string.IsNullOrWhiteSpace(asset.Description)) {
                        __builder.OpenElement(961, "div");
                        __builder.AddAttribute(962, "style", "font-size:11px;color:var(--text-muted);margin-top:3px");
                        __builder.AddContent(963, asset.Description);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(964, "\n                                ");
                    __builder.OpenElement(965, "div");
                    __builder.AddAttribute(966, "style", "display:flex;align-items:center;gap:8px;min-width:0");
                    __builder.OpenElement(967, "span");
                    __builder.AddAttribute(968, "style", "font-family:'SFMono-Regular',Consolas,monospace;font-size:12px;color:var(--text-muted)");
                    // Shows ValueProd as held in the item, or a dash when it is null or empty.
                    // Whether a credential's value arrives masked depends on how the list was
                    // filled.
                    __builder.AddContent(969, string.IsNullOrEmpty(asset.ValueProd) ? "—" : asset.ValueProd);
                    __builder.CloseElement();
                    // Credential assets get a purple badge beside the value, independent of what
                    // the value text shows.
                    if (asset.IsCredential) {
                        __builder.AddMarkupContent(970, "<span class=\"badge badge-purple\" style=\"flex-shrink:0\">Credential</span>");
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(971, "\n                                ");
                    __builder.OpenElement(972, "div");
                    __builder.AddAttribute(973, "style", "display:flex;gap:6px;justify-content:flex-end");
                    __builder.OpenElement(974, "button");
                    __builder.AddAttribute(975, "class", "icon-btn");
                    __builder.AddAttribute(976, "title", "Edit");
                    // Edit passes the whole asset object to EditPrivateAsset, captured per row, so
                    // each row edits its own entry.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(977, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => EditPrivateAsset(asset)));
                    __builder.AddMarkupContent(978, "✎");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(979, "\n                                    ");
                    __builder.OpenElement(980, "button");
                    __builder.AddAttribute(981, "class", "icon-btn icon-btn-danger");
                    __builder.AddAttribute(982, "title", "Delete");
                    // Delete passes both the asset's id and its name to DeletePrivateAsset.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(983, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DeletePrivateAsset(asset.Id, asset.Name)));
                    __builder.AddMarkupContent(984, "🗑");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(985, "\n            ");
            __builder.OpenElement(986, "div");
            __builder.AddAttribute(987, "class", "modal-ftr");
            __builder.OpenElement(988, "button");
            __builder.AddAttribute(989, "class", "btn");
            // Close calls ClosePrivateAssets, the same handler as the backdrop and the close
            // button in the header.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(990, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClosePrivateAssets));
            __builder.AddContent(991, "Close");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
