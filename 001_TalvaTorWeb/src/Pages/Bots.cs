using Blazor.Diagrams;
using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Models.Base;
using Blazor.Diagrams.Core.PathGenerators;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TalvaTor.Web.Pages
{
    public partial class Bots : ComponentBase, IAsyncDisposable
    {
        // Bot + its prod-published version (null when never prod-published) + the
        // max *staging*-published UNPROCESSED version (null when none pending) +
        // the in-flight job status ("pending"/"running"/"done"/"failed"/null).
        private List<BotItem>? _bots;
        /// <summary>
        /// Page-level load failure text; null when the last load succeeded.
        /// </summary>
        private string? _error;
        /// <summary>
        /// Set while a page-wide action runs, so a second action can't start until it finishes.
        /// </summary>
        private bool _busy;
        private bool _showImport;
        /// <summary>
        /// Shown inside the import panel while _showImport is true.
        /// </summary>
        private string? _importError;
        // Which bot's Configuration+Design dropdown is open (rendered inline,
        // position:static) — mirrors TalvaTor.Control's BotDesignPage toggle.
        private string? _openMenu;
        // Bot whose "Run" was just chosen — setting it opens the shared Run modal
        // (Bots.Run.cs); null = hidden.
        private BotItem? _runnerSelectBot;
        // State for "Run with Grid Editor selected" modal.
        private bool _runnerSelectDryRun;
        // Bumped on every modal open so Blazor remounts the modal and lets its
        // embedded ParamsEditor reseed from the selected bot.
        private int _runModalKey;
        /// <summary>
        /// Version chosen to run instead of the prod-published one; null means no override, so the
        /// run uses the live version.
        /// </summary>
        private int? _overrideVersion;
        // Bot whose Script modal is open, the read-only flag it was opened with
        // (Design→Script = r/w; Configuration→Script = ro always), and the
        // original read-only flag so Cancel can revert to it.
        private BotItem? _scriptBot;
        private bool _scriptReadOnly;
        /// <summary>
        /// Kept apart from _scriptReadOnly so a toggle made inside the modal can be undone on
        /// Cancel.
        /// </summary>
        private bool _originalReadOnly;
        // When set, the Script modal shows the *published* version of the bot
        // identified by (_scriptBot!.BotId, _previewVersion) instead of the
        // dev file (ScriptCode). Opened from the Configuration grid's Script
        // button so "what runs unless overridden" can be audited per version.
        // null means "use the dev file" — same as every other entry point into
        // the modal.
        private int? _previewVersion;
        /// <summary>
        /// Status line for the Script modal's save or load outcome; null hides it.
        /// </summary>
        private string? _scriptMsg;
        // Bot whose Config modal is open and its in-progress strict +
        // time-saved drafts (Bots.Config.cs owns the loaders / save helper).
        private BotItem? _configBot;
        private bool _configStrictMode;
        private decimal? _configTimeSavedMinutes;
        // "Analyze errors with AI" (error_analysis.enabled in RobotProject.json).
        private bool _configAiErrorAnalysis;
        private string? _configMsg;
        // Outcome of the last "Resync with RPA project assets" run (non-blocking
        // footer line).
        private string? _resyncMsg;
        // Bot whose Notification modal is open — in-progress draft lives in
        // _notif (the shape matches the form's bindings); Bots.Notifications.cs
        // owns the loaders / save helper.
        private BotItem? _notifBot;
        /// <summary>
        /// Never null, so the form's bindings always have a target; reset it when another bot's
        /// modal opens.
        /// </summary>
        private NotifForm _notif = new();
        // Which notification channel tab the modal shows (0=Gmail, 1=Telegram).
        private int _notifTab;
        private string? _notifMsg;
        // Bot whose Property Map modal is open: window scan → pick → tree →
        // aliases → save (Bots.PropertyMap.cs owns the flow). _mapSessionMeta is
        // the dumped window's "<process> — '<title>'" line, empty = no session.
        private BotItem? _mapBot;
        private string? _mapSessionMeta;
        /// <summary>
        /// True while a window dump or tree load is running; the modal shows a loading state
        /// instead of the tree.
        /// </summary>
        private bool _mapLoading;
        private string? _mapMsg;
        // Bot whose Assets modal is open: the formats sample pool + the uploaded
        // assets seeding export_values / property_map INPUT entries (the
        // Variables-pane flow — a chosen file's columns auto-add to export_values
        // with source "file", an uploaded XML's tags to property_map, and deleting
        // a file removes them again). _assetsAnalyzed = the open's one local
        // analyze+merge ran; _assetsNote = modal footer (the empty-pool explainer).
        private BotItem? _assetsBot;
        private bool _assetsLoading;
        private bool _assetsAnalyzed;
        private string? _assetsNote;
        // Bot whose Private Assets modal is open — the AI-assistance implicit
        // secrets store (shared with the Control room's Create Assistance card;
        // see Bots.PrivateAssets.cs). _pa* = the modal's load/busy/form state.
        private BotItem? _privateAssetsBot;
        private bool _paLoading;
        private bool _paBusy;
        private bool _paFormVisible;
        /// <summary>
        /// Id of the private asset being edited; null with _paFormVisible set means the form adds a
        /// new entry.
        /// </summary>
        private string? _paEditingId;
        private bool _paFormIsCredential;
        private string? _paFormError;
        /// <summary>
        /// Which environments (prod, staging, dev) the edited asset already holds a value for.
        /// </summary>
        private bool _paEditHasProd;
        private bool _paEditHasStaging;
        private bool _paEditHasDev;
        /// <summary>
        /// Cancels the in-flight job status polling; it is disposed along with the component
        /// (IAsyncDisposable), so no poll outlives the page.
        /// </summary>
        private CancellationTokenSource? _pollCts;
    }
}
