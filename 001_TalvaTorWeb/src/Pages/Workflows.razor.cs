/*
 * Runs the authorized /workflows page, which has a list of workflows and a diagram editor for one
 * workflow, with the _inEditor flag choosing which of the two is shown. The list comes from
 * api/workflows, and create, rename, delete and version-history modals act on its rows. Opening a
 * workflow builds a fresh BlazorDiagram, loads the dropdown selectors, and rebuilds nodes, ports,
 * links and variables from the stored WfContent. SerializeCanvas turns the canvas back into that
 * same shape, and saving sends it with POST for a new workflow or PUT for an existing one. Playing
 * saves first, starts a run, and polls its status every two seconds through _pollCts, which play,
 * stop, leaving the editor and disposal all cancel. Throughout, a node's Ports and PortInfos are
 * kept in step, so the item at each index describes the same connector.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Blazor.Diagrams;
using Blazor.Diagrams.Core;
using Blazor.Diagrams.Core.Anchors;
using Blazor.Diagrams.Core.Geometry;
using Blazor.Diagrams.Core.Models;
using Blazor.Diagrams.Core.Models.Base;
using TalvaTor.Web.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TalvaTor.Web.Pages
{
    [Authorize]
    [Route("/workflows")]
    public partial class Workflows : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Used only to copy the run log to the clipboard.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
        /// <summary>
        /// All requests use relative api/ paths.
        /// </summary>
        [Inject] private HttpClient Http { get; set; } = default!;

        // List view
        private List<WfListVm> _workflows = new();
        private bool _loading = true;
        private string? _listError;
        /// <summary>
        /// Set around modal, history and create operations while a request is in flight.
        /// </summary>
        private bool _busy;

        // Create modal
        private bool _createModalOpen;
        private string _createName = "";
        private string _createError = "";

        // Rename modal
        private bool _renameModalOpen;
        private string _renameName = "";
        private string _renameError = "";
        private WfListVm? _renamingItem;

        // Delete modal
        private bool _deleteModalOpen;
        private string _deleteName = "";
        private WfListVm? _deletingItem;

        // History modal
        private bool _historyModalOpen;
        private bool _historyLoading;
        private string? _historyError;
        private List<EntityVersionDto> _historyVersions = new();
        private WfListVm? _historyItem;
        /// <summary>
        /// Version number and raw JSON of the history entry being previewed; both are cleared each
        /// time the history modal opens.
        /// </summary>
        private int? _previewVersion;
        private string? _previewContent;

        // Editor
        private bool _inEditor;
        private bool _isNewWorkflow;
        /// <summary>
        /// For a workflow made by create, this holds a client GUID until the first successful POST
        /// replaces it with the server's Id.
        /// </summary>
        private string _workflowId = "";
        private string _workflowName = "New Workflow";
        private bool _saving;
        private string _saveError = "";

        /// <summary>
        /// Assigned by InitDiagram, which OnInitializedAsync calls before the first render; it is
        /// replaced by a new instance each time the editor opens.
        /// </summary>
        private BlazorDiagram _diagram = null!;
        /// <summary>
        /// Set up in InitDiagram: configure opens the node panel for the node it is given, and
        /// delete removes the node from the canvas.
        /// </summary>
        private Action<WorkflowNodeModel>? _configureNodeAction;
        private Action<WorkflowNodeModel>? _deleteNodeAction;
        private WorkflowNodeModel? _editingNode;
        private WorkflowLinkModel? _editingEdge;
        private bool _varsPanelOpen;
        private List<CanvasVar> _variables = new();

        /// <summary>
        /// Filled when the editor opens; the Sync*Name methods look up ids here to set the display
        /// names stored on nodes.
        /// </summary>
        private List<WfBotDto> _availableBots = new();
        private List<WfRunnerDto> _availableRunners = new();
        private List<WfRunnerGroupDto> _availableGroups = new();
        private List<WfTriggerDto> _availableTriggers = new();
        private List<WfQueueDto> _availableQueues = new();
        private List<WfListItemDto> _availableWorkflows = new();

        // Run log
        private string _runLog = "";
        private string _runStatus = "";
        /// <summary>
        /// Sent as assetEnvironment on both list runs and canvas runs.
        /// </summary>
        private string _wfAssetEnv = "Dev";
        private bool _isRunning;
        private int _logTab; // 0=Log, 1=Variables
        /// <summary>
        /// Shared by PlayCanvasAsync, which replaces it, and by StopCanvas, BackToList and
        /// DisposeAsync, which cancel it to end the poll loop.
        /// </summary>
        private CancellationTokenSource? _pollCts;

        // ── lifecycle ─────────────────────────────────────────────

        protected override async Task OnInitializedAsync()
        {
            // The diagram is built before the awaited list load, so _diagram is not null while the
            // list is still loading.
            InitDiagram();
            await LoadListAsync();
        }

        private void InitDiagram()
        {
            _diagram = new BlazorDiagram();
            _diagram.RegisterComponent<WorkflowNodeModel, WorkflowNodeWidget>();
            _diagram.RegisterComponent<WorkflowLinkModel, WorkflowLinkWidget>();
            // Links dragged from a port become WorkflowLinkModel, so they can carry the edge
            // settings that are serialized. Any source that is not a PortModel gets null instead.
            _diagram.Options.Links.Factory = (d, src, anchor) =>
                src is not PortModel pm ? null : new WorkflowLinkModel(pm);

            // The handler runs on both select and deselect, and only a newly selected link opens
            // the edge panel. Deselecting does not close it; CloseEdgeConfig does that.
            _diagram.SelectionChanged += model =>
            {
                if (model is WorkflowLinkModel link && link.Selected)
                {
                    _editingEdge = link;
                    // The render is queued through InvokeAsync because the library raises this
                    // event, not a Blazor event handler.
                    InvokeAsync(StateHasChanged);
                }
            };

            _configureNodeAction = node => { _editingNode = node; StateHasChanged(); };
            // If the removed node is the one open in the config panel, the panel is closed, so it
            // never points at a node that is no longer on the canvas.
            _deleteNodeAction = node =>
            {
                _diagram.Nodes.Remove(node);
                if (_editingNode == node) _editingNode = null;
                StateHasChanged();
            };
        }

        public async ValueTask DisposeAsync()
        {
            // Cancelling the token ends PollExecutionAsync at its next delay or request.
            _pollCts?.Cancel();
            await Task.CompletedTask;
        }

        // ── list ──────────────────────────────────────────────────

        private async Task LoadListAsync()
        {
            _loading = true;
            _listError = null;
            try
            {
                // A null response body becomes an empty list.
                var dtos = await Http.GetFromJsonAsync<List<WfListItemDto>>("api/workflows") ?? [];
                // Mapped to view models so each row can hold its own IsRunning flag and RunStatus
                // text.
                _workflows = dtos.Select(d => new WfListVm { Id = d.Id, Name = d.Name, UpdatedAt = d.UpdatedAt }).ToList();
            }
            catch (Exception ex)
            {
                // On failure the previous rows stay and the message is shown in their place.
                _listError = ex.Message;
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Starts a run without opening the editor and does not poll. The row shows the response's
        /// error text, else its status, else "Dispatched.". If the body can't be read as JSON, the
        /// exception message is shown instead.
        /// </summary>
        private async Task RunWorkflowFromList(WfListVm wf)
        {
            wf.IsRunning = true;
            wf.RunStatus = "";
            try
            {
                var resp = await Http.PostAsJsonAsync($"api/workflows/{wf.Id}/run", new { assetEnvironment = _wfAssetEnv });
                var result = await resp.Content.ReadFromJsonAsync<WfRunResponse>();
                wf.RunStatus = result?.Message ?? result?.Status ?? "Dispatched.";
            }
            catch (Exception ex)
            {
                wf.RunStatus = ex.Message;
            }
            finally
            {
                wf.IsRunning = false;
            }
        }

        /// <summary>
        /// The panels, log and variables are reset first, so nothing from the last opened workflow
        /// remains in the editor.
        /// </summary>
        private async Task EditWorkflow(WfListVm wf)
        {
            // Reset editor state before switching
            _saving = false;
            _saveError = "";
            _runLog = "";
            _runStatus = "";
            _logTab = 0;
            _varsPanelOpen = false;
            _editingNode = null;
            _editingEdge = null;
            _variables.Clear();

            // A new diagram means nodes, links and selection handlers from the workflow opened
            // before are not reused.
            InitDiagram(); // fresh diagram for each workflow
            // Errors while loading the selectors are swallowed inside the call, so the editor
            // still opens with whatever lists were loaded before.
            await LoadCanvasSelectorsAsync(); // populate dropdown lists
            try
            {
                var dto = await Http.GetFromJsonAsync<WfFullDto>($"api/workflows/{wf.Id}");
                if (dto != null)
                {
                    _workflowId = dto.Id;
                    _workflowName = dto.Name;
                    _isNewWorkflow = false;
                    // Replaces the diagram's nodes, links and variables with the stored content.
                    DeserializeCanvas(dto.Content);
                }
            }
            // A failed load stays on the list with its error, so no save can write the empty
            // canvas over a workflow.
            catch (Exception ex) { _listError = ex.Message; return; }
            // Reached only when the GET did not throw.
            _inEditor = true;
        }

        // ── create modal ──────────────────────────────────────────

        private void OpenCreateModal() { _createName = ""; _createError = ""; _createModalOpen = true; }
        private void CloseCreateModal() => _createModalOpen = false;

        /// <summary>
        /// No request is sent here: the new workflow exists only on the client until its first save
        /// does a POST. The name is trimmed and compared without case against the loaded list only,
        /// so "Nightly" is rejected when "nightly" is already listed.
        /// </summary>
        private async Task ConfirmCreateAsync()
        {
            var name = _createName.Trim();
            if (string.IsNullOrEmpty(name)) { _createError = "Name is required."; return; }
            if (_workflows.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
            { _createError = "A workflow with that name already exists."; return; }

            _busy = true;
            try
            {
                // The modal closes before the selector requests are awaited.
                _createModalOpen = false;
                await LoadCanvasSelectorsAsync(); // populate dropdown lists before opening editor
                InitDiagram();
                // A temporary id; SaveInternalAsync swaps in the server's Id after the POST.
                _workflowId = Guid.NewGuid().ToString();
                _workflowName = name;
                _isNewWorkflow = true;
                _variables.Clear();
                _runLog = "";
                _runStatus = "";
                _logTab = 0;
                _saveError = "";
                _varsPanelOpen = false;
                _editingNode = null;
                _editingEdge = null;
                _inEditor = true;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// Enter submits the same as the confirm button.
        /// </summary>
        private async Task OnCreateKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") await ConfirmCreateAsync(); }

        // ── rename ────────────────────────────────────────────────

        private void OpenRenameModal(WfListVm wf) { _renamingItem = wf; _renameName = wf.Name; _renameError = ""; _renameModalOpen = true; }
        private void CloseRenameModal() => _renameModalOpen = false;

        /// <summary>
        /// The PUT carries the name and the content together, so the stored content is fetched
        /// first and sent back unchanged with the new name. Unlike create, this method does not
        /// check for a duplicate name.
        /// </summary>
        private async Task ConfirmRenameAsync()
        {
            if (_renamingItem == null) return;
            var name = _renameName.Trim();
            if (string.IsNullOrEmpty(name)) { _renameError = "Name is required."; return; }
            _busy = true;
            try
            {
                var full = await Http.GetFromJsonAsync<WfFullDto>($"api/workflows/{_renamingItem.Id}");
                var content = full?.Content ?? new WfContent();
                var resp = await Http.PutAsJsonAsync($"api/workflows/{_renamingItem.Id}", new WfSaveRequest { Name = name, Content = content });
                // The row is renamed and the modal closed only when the PUT returns a success
                // status; otherwise the modal stays open with an error.
                if (resp.IsSuccessStatusCode) { _renamingItem.Name = name; _renameModalOpen = false; }
                else _renameError = "Failed to rename.";
            }
            catch (Exception ex) { _renameError = ex.Message; }
            finally { _busy = false; }
        }

        /// <summary>
        /// Enter submits the same as the confirm button.
        /// </summary>
        private async Task OnRenameKeyDown(KeyboardEventArgs e) { if (e.Key == "Enter") await ConfirmRenameAsync(); }

        // ── delete ────────────────────────────────────────────────

        private void OpenDeleteModal(WfListVm wf) { _deletingItem = wf; _deleteName = wf.Name; _deleteModalOpen = true; }
        private void CloseDeleteModal() => _deleteModalOpen = false;

        /// <summary>
        /// Removes the row locally once DeleteAsync returns. If it throws, the error goes to the
        /// list view and the modal stays open.
        /// </summary>
        private async Task ConfirmDeleteAsync()
        {
            if (_deletingItem == null) return;
            _busy = true;
            try { await Http.DeleteAsync($"api/workflows/{_deletingItem.Id}"); _workflows.Remove(_deletingItem); _deleteModalOpen = false; }
            catch (Exception ex) { _listError = ex.Message; }
            finally { _busy = false; }
        }

        // ── history ───────────────────────────────────────────────

        private void OpenHistoryModal(WfListVm wf)
        {
            _historyItem = wf; _historyModalOpen = true;
            _previewVersion = null; _previewContent = null;
            // Started without awaiting so the modal opens at once; because no event handler awaits
            // it, LoadHistoryAsync calls StateHasChanged itself.
            _ = LoadHistoryAsync();
        }

        private void CloseHistoryModal() => _historyModalOpen = false;

        private async Task LoadHistoryAsync()
        {
            if (_historyItem == null) return;
            _historyLoading = true; _historyError = null;
            // A null response body becomes an empty list.
            try { _historyVersions = await Http.GetFromJsonAsync<List<EntityVersionDto>>($"api/workflows/{_historyItem.Id}/versions") ?? new(); }
            catch (Exception ex) { _historyError = ex.Message; }
            finally { _historyLoading = false; StateHasChanged(); }
        }

        /// <summary>
        /// Keeps the selected version's raw content JSON for preview; the editor canvas is not
        /// changed.
        /// </summary>
        private async Task PreviewHistoryVersion(int version)
        {
            if (_historyItem == null) return;
            _busy = true;
            try
            {
                var dto = await Http.GetFromJsonAsync<EntityVersionContentDto>($"api/workflows/{_historyItem.Id}/versions/{version}");
                _previewVersion = version;
                _previewContent = dto?.ContentJson;
            }
            finally { _busy = false; }
        }

        /// <summary>
        /// After the restore call, both the version list and the workflow list are reloaded, so the
        /// new version and the UpdatedAt time show up.
        /// </summary>
        private async Task RestoreHistoryVersion(int version)
        {
            if (_historyItem == null) return;
            _busy = true;
            try
            {
                await Http.PostAsync($"api/workflows/{_historyItem.Id}/versions/{version}/restore", null);
                await LoadHistoryAsync();
                await LoadListAsync();
            }
            finally { _busy = false; }
        }

        // ── canvas selectors (populated at editor open time) ──────

        private async Task LoadCanvasSelectorsAsync()
        {
            // The requests run one after another. The first one that throws stops the rest, and
            // the error is ignored. For example, if api/triggers fails, bots, runners and groups
            // are already updated, but triggers, queues and workflows keep their previous
            // contents.
            try
            {
                _availableBots      = await Http.GetFromJsonAsync<List<WfBotDto>>("api/bots")                 ?? [];
                _availableRunners   = await Http.GetFromJsonAsync<List<WfRunnerDto>>("api/runners")           ?? [];
                _availableGroups    = await Http.GetFromJsonAsync<List<WfRunnerGroupDto>>("api/runner-groups") ?? [];
                _availableTriggers  = await Http.GetFromJsonAsync<List<WfTriggerDto>>("api/triggers")         ?? [];
                _availableQueues    = await Http.GetFromJsonAsync<List<WfQueueDto>>("api/queues")             ?? [];
                // The same endpoint as the list view; here it feeds the sub-workflow dropdown.
                _availableWorkflows = await Http.GetFromJsonAsync<List<WfListItemDto>>("api/workflows")       ?? [];
            }
            catch { }
        }

        // ── canvas ────────────────────────────────────────────────

        private async Task BackToList()
        {
            // Stops any polling and returns to the list; unsaved canvas changes are not saved.
            _pollCts?.Cancel();
            _inEditor = false;
            await LoadListAsync();
        }

        private void AddNode(string type)
        {
            // New nodes are placed in a diagonal cascade: with no nodes the first goes at (80,80),
            // and with three nodes the next goes at (140,140).
            var offset = 80 + _diagram.Nodes.Count * 20;
            var node = new WorkflowNodeModel(Guid.NewGuid().ToString(), type, new Point(offset, offset));
            // Ports are added before the node joins the diagram.
            SetDefaultPorts(node);
            _diagram.Nodes.Add(node);
        }

        /// <summary>Resets a node to its type's default port configuration.</summary>
        private static void SetDefaultPorts(WorkflowNodeModel node)
        {
            // Each AddPort is paired with one PortInfos.Add in the same order, so Ports[i] and
            // PortInfos[i] describe the same connector. A node type not listed here gets no ports.
            switch (node.NodeType)
            {
                case "trigger":
                    node.AddPort(PortAlignment.Bottom);
                    node.PortInfos.Add(new WfPortInfo("Fire", "Output"));
                    break;

                case "start":
                    node.AddPort(PortAlignment.Bottom);
                    node.PortInfos.Add(new WfPortInfo("Start", "Output"));
                    break;

                case "bot":
                    node.AddPort(PortAlignment.Left);
                    node.PortInfos.Add(new WfPortInfo("In", "Input"));
                    node.AddPort(PortAlignment.Right);
                    node.PortInfos.Add(new WfPortInfo("Out", "Output"));
                    break;

                // A wait node has two left-side inputs and one output.
                case "wait":
                    node.AddPort(PortAlignment.Left);
                    node.PortInfos.Add(new WfPortInfo("Bot A", "Input"));
                    node.AddPort(PortAlignment.Left);
                    node.PortInfos.Add(new WfPortInfo("Bot B", "Input"));
                    node.AddPort(PortAlignment.Right);
                    node.PortInfos.Add(new WfPortInfo("Continue", "Output"));
                    break;

                case "queue":
                    node.AddPort(PortAlignment.Left);
                    node.PortInfos.Add(new WfPortInfo("In", "Input"));
                    node.AddPort(PortAlignment.Right);
                    node.PortInfos.Add(new WfPortInfo("Out", "Output"));
                    break;

                case "workflow":
                    node.AddPort(PortAlignment.Left);
                    node.PortInfos.Add(new WfPortInfo("In", "Input"));
                    node.AddPort(PortAlignment.Right);
                    node.PortInfos.Add(new WfPortInfo("Out", "Output"));
                    break;
            }
        }

        /// <summary>
        /// Refresh makes the node's widget render the values edited in the panel before the panel
        /// closes.
        /// </summary>
        private void CloseNodeConfig()
        {
            _editingNode?.Refresh();
            _editingNode = null;
        }

        /// <summary>
        /// An added port is always right-aligned, flows Output and is titled "Port".
        /// </summary>
        private void AddPortToNode(WorkflowNodeModel node)
        {
            node.AddPort(PortAlignment.Right);
            node.PortInfos.Add(new WfPortInfo("Port", "Output"));
            node.Refresh();
        }

        /// <summary>
        /// Links on the port are removed first, then the port, then the info at the same index, so
        /// later ports shift down by one in both lists. For example, removing index 1 from [In,
        /// Out, Port] leaves [In, Port]. An index out of range does nothing.
        /// </summary>
        private void RemovePortFromNode(WorkflowNodeModel node, int portIndex)
        {
            if (portIndex < 0 || portIndex >= node.Ports.Count) return;
            var port = node.Ports[portIndex];
            // The matches are copied with ToList before removal, so the Links collection is not
            // changed while it is being enumerated.
            foreach (var link in _diagram.Links.Where(l =>
                (l.Source as SinglePortAnchor)?.Port == port ||
                (l.Target as SinglePortAnchor)?.Port == port).ToList())
                _diagram.Links.Remove(link);
            node.RemovePort(port);
            // Guards against PortInfos being shorter than Ports.
            if (portIndex < node.PortInfos.Count)
                node.PortInfos.RemoveAt(portIndex);
            node.Refresh();
        }

        /// <summary>
        /// Only the PortInfos entry changes, and the port model is not touched. An empty value
        /// becomes "Input", and the record's with-expression replaces the entry rather than
        /// changing it.
        /// </summary>
        private void SetPortFlowType(WorkflowNodeModel node, int portIndex, string flowType)
        {
            if (string.IsNullOrEmpty(flowType)) flowType = "Input";
            if (portIndex < node.PortInfos.Count)
                node.PortInfos[portIndex] = node.PortInfos[portIndex] with { FlowType = flowType };
            node.Refresh();
        }

        /// <summary>
        /// Alignment is changed by rebuilding the port, which drops the links attached to the old
        /// port and moves the connector to the end of the list. For example, with [In(Left),
        /// Out(Right)], setting index 0 to "Top" gives [Out(Right), In(Top)]. Connector indexes on
        /// later saves follow that new order.
        /// </summary>
        private void SetPortAlignment(WorkflowNodeModel node, int portIndex, string orientation)
        {
            if (string.IsNullOrEmpty(orientation)) orientation = "Right";
            if (portIndex < 0 || portIndex >= node.Ports.Count) return;
            var port = node.Ports[portIndex];
            // Title and flow type are captured before the old port is removed, with "Port"/"Input"
            // used if the entry is missing.
            var info = portIndex < node.PortInfos.Count ? node.PortInfos[portIndex] : new WfPortInfo("Port", "Input");
            foreach (var link in _diagram.Links.Where(l =>
                (l.Source as SinglePortAnchor)?.Port == port ||
                (l.Target as SinglePortAnchor)?.Port == port).ToList())
                _diagram.Links.Remove(link);
            node.RemovePort(port);
            if (portIndex < node.PortInfos.Count)
                node.PortInfos.RemoveAt(portIndex);
            node.AddPort(OrientationToAlignment(orientation));
            // The rebuilt port is appended at the end of Ports, so its info goes to the end too and
            // ports and PortInfos stay in step.
            node.PortInfos.Add(info);
            node.Refresh();
        }

        /// <summary>
        /// The name is looked up by id in the loaded selector list; an id that isn't found clears
        /// the name to "".
        /// </summary>
        private void SyncBotName(WorkflowNodeModel node)
        {
            var match = _availableBots.FirstOrDefault(b => b.Id == node.BotId);
            node.BotName = match?.Name ?? "";
            node.Refresh();
        }

        private void SyncRunnerName(WorkflowNodeModel node)
        {
            // A runner group, when set, takes precedence over a single runner for the displayed
            // name.
            if (!string.IsNullOrEmpty(node.RunnerGroupId))
            {
                var g = _availableGroups.FirstOrDefault(g => g.Id == node.RunnerGroupId);
                node.RunnerName = g?.Name ?? "";
            }
            else
            {
                var r = _availableRunners.FirstOrDefault(r => r.Id == node.RunnerId);
                node.RunnerName = r?.Name ?? "";
            }
            node.Refresh();
        }

        private void SyncTriggerName(WorkflowNodeModel node)
        {
            var match = _availableTriggers.FirstOrDefault(t => t.Id == node.TriggerId);
            // The display name is the trigger type and its summary joined by a colon and a space.
            node.TriggerName = match is null ? "" : $"{match.TriggerType}: {match.Summary}";
            node.Refresh();
        }

        private void SyncQueueName(WorkflowNodeModel node)
        {
            var match = _availableQueues.FirstOrDefault(q => q.Id == node.QueueId);
            node.QueueName = match?.Name ?? "";
            node.Refresh();
        }

        private void SyncWorkflowName(WorkflowNodeModel node)
        {
            var match = _availableWorkflows.FirstOrDefault(w => w.Id == node.SubWorkflowId);
            node.SubWorkflowName = match?.Name ?? "";
            node.Refresh();
        }

        private void CloseEdgeConfig() => _editingEdge = null;

        private void DeleteEdge()
        {
            // Removes the selected link from the diagram and closes the edge panel.
            if (_editingEdge != null) { _diagram.Links.Remove(_editingEdge); _editingEdge = null; }
        }

        private void ToggleVarsPanel() => _varsPanelOpen = !_varsPanelOpen;
        /// <summary>
        /// Default names follow the count: with two variables the new one is "var3".
        /// </summary>
        private void AddVariable() => _variables.Add(new CanvasVar { Name = $"var{_variables.Count + 1}" });

        /// <summary>
        /// Failures from SaveInternalAsync are shown in the editor as _saveError rather than
        /// thrown.
        /// </summary>
        private async Task SaveCanvasAsync()
        {
            _saving = true; _saveError = "";
            try { await SaveInternalAsync(); }
            catch (Exception ex) { _saveError = ex.Message; }
            finally { _saving = false; }
        }

        /// <summary>
        /// A new workflow is POSTed and adopts the server's Id, so later saves PUT to that id.
        /// EnsureSuccessStatusCode throws on a non-success status, and the caller reports the
        /// error.
        /// </summary>
        private async Task SaveInternalAsync()
        {
            var content = SerializeCanvas();
            var req = new WfSaveRequest { Name = _workflowName, Content = content };
            if (_isNewWorkflow)
            {
                var resp = await Http.PostAsJsonAsync("api/workflows", req);
                resp.EnsureSuccessStatusCode();
                var created = await resp.Content.ReadFromJsonAsync<WfFullDto>();
                if (created != null) { _workflowId = created.Id; _isNewWorkflow = false; }
            }
            else
            {
                var resp = await Http.PutAsJsonAsync($"api/workflows/{_workflowId}", req);
                resp.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Saves first so the server runs the canvas as it is now. Any earlier poll is cancelled
        /// and a new token source replaces it, so only one poll loop updates the log.
        /// </summary>
        private async Task PlayCanvasAsync()
        {
            _runLog = "";
            _runStatus = "Running";
            _isRunning = true;
            _logTab = 0;
            _pollCts?.Cancel();
            _pollCts = new CancellationTokenSource();
            var ct = _pollCts.Token;

            try
            {
                await SaveInternalAsync();
                // The token lets Stop or Back cancel the request; the OperationCanceledException
                // is then caught below, which clears _isRunning.
                var resp = await Http.PostAsJsonAsync($"api/workflows/{_workflowId}/run", new { assetEnvironment = _wfAssetEnv }, ct);
                var result = await resp.Content.ReadFromJsonAsync<WfRunResponse>(ct);

                // An empty execution id means the run did not start: the server's error text, or a
                // default line, is logged and the status becomes Failed.
                if (result == null || string.IsNullOrEmpty(result.ExecutionId))
                {
                    _runLog += result?.Message ?? "[ERROR] Failed to start.\n";
                    _isRunning = false;
                    _runStatus = "Failed";
                    return;
                }

                // Polling runs without being awaited, so this method returns and the editor stays
                // responsive.
                _ = PollExecutionAsync(result.ExecutionId, ct);
            }
            catch (OperationCanceledException) { _isRunning = false; }
            catch (Exception ex)
            {
                _runLog += "[ERROR] " + ex.Message + "\n";
                _isRunning = false;
                _runStatus = "Failed";
            }
        }

        /// <summary>
        /// Every two seconds, LogTail is read as the whole log so far, and only the part past
        /// lastLen is appended. For example, if lastLen is 10 and the tail is 25 characters long,
        /// characters 10 to 24 are added and lastLen becomes 25. A tail that is not longer adds
        /// nothing. The loop ends on Completed, on Failed, or on cancellation.
        /// </summary>
        private async Task PollExecutionAsync(string execId, CancellationToken ct)
        {
            int lastLen = 0;
            while (!ct.IsCancellationRequested)
            {
                // Errors other than cancellation are swallowed, so a failed request is simply
                // retried on the next tick.
                try
                {
                    await Task.Delay(2000, ct);
                    var status = await Http.GetFromJsonAsync<WfExecStatus>($"api/workflows/executions/{execId}", ct);
                    // A null status skips this tick.
                    if (status == null) continue;

                    var newLog = status.LogTail ?? "";
                    if (newLog.Length > lastLen)
                    {
                        _runLog += newLog[lastLen..];
                        lastLen = newLog.Length;
                        await InvokeAsync(StateHasChanged);
                    }

                    // Only these two statuses end the loop; any other status keeps it polling.
                    if (status.Status is "Completed" or "Failed")
                    {
                        _runStatus = status.Status;
                        _isRunning = false;
                        if (status.Status == "Failed" && !string.IsNullOrEmpty(status.ErrorMessage))
                            _runLog += "[STOP] " + status.ErrorMessage + "\n";
                        await InvokeAsync(StateHasChanged);
                        break;
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
            // Runs however the loop ended, so the running flag is always cleared afterward.
            _isRunning = false;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Only client-side monitoring stops here; this method sends no request to the server.
        /// </summary>
        private void StopCanvas()
        {
            _pollCts?.Cancel();
            _isRunning = false;
            _runLog += "[INFO] Monitoring stopped.\n";
        }

        private void ClearLog() { _runLog = string.Empty; _runStatus = string.Empty; }

        private async Task CopyLogAsync()
        {
            // Clipboard errors are ignored.
            try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", _runLog); }
            catch { }
        }

        private string LogTabClass(int tab) => tab == _logTab ? "wf-log-tab wf-log-tab-active" : "wf-log-tab";

        /// <summary>
        /// Any status other than these three, including the empty string, gets the gray badge.
        /// </summary>
        private static string RunStatusBadge(string s) => s switch
        {
            "Running"   => "badge badge-yellow",
            "Completed" => "badge badge-green",
            "Failed"    => "badge badge-red",
            _           => "badge badge-gray",
        };

        // ── serialize / deserialize ───────────────────────────────

        private WfContent SerializeCanvas()
        {
            // Nodes are written with their connectors in port order, edges as a node id plus a
            // connector index on each end, then the variables.
            var content = new WfContent();

            foreach (var node in _diagram.Nodes.OfType<WorkflowNodeModel>())
            {
                var dto = new WfNodeDto
                {
                    Id = node.Id, NodeType = node.NodeType,
                    X = node.Position.X, Y = node.Position.Y,
                    BotId = node.BotId, BotName = node.BotName,
                    RunnerId = node.RunnerId, RunnerGroupId = node.RunnerGroupId, RunnerName = node.RunnerName,
                    TriggerId = node.TriggerId, TriggerName = node.TriggerName,
                    QueueId = node.QueueId, QueueName = node.QueueName,
                    SubWorkflowId = node.SubWorkflowId, SubWorkflowName = node.SubWorkflowName,
                    RequiredBotsCount = node.RequiredBotsCount,
                };
                // Connector i takes its title and flow type from PortInfos[i], or from
                // "Port"/"Input" if no entry exists, and its orientation from the actual port
                // alignment.
                var ports = node.Ports.ToList();
                for (int i = 0; i < ports.Count; i++)
                {
                    var info = i < node.PortInfos.Count ? node.PortInfos[i] : new WfPortInfo("Port", "Input");
                    dto.Connectors.Add(new WfConnDto { Title = info.Title, Orientation = AlignmentToOrientation(ports[i].Alignment), FlowType = info.FlowType });
                }
                content.Nodes.Add(dto);
            }

            // Only links with both ends anchored to a port on a WorkflowNodeModel are written; any
            // other link is skipped.
            foreach (var link in _diagram.Links.OfType<WorkflowLinkModel>())
            {
                var srcPort = (link.Source as SinglePortAnchor)?.Port;
                var tgtPort = (link.Target as SinglePortAnchor)?.Port;
                var srcNode = srcPort?.Parent as WorkflowNodeModel;
                var tgtNode = tgtPort?.Parent as WorkflowNodeModel;
                if (srcNode == null || tgtNode == null) continue;
                content.Edges.Add(new WfEdgeDto
                {
                    SourceNodeId = srcNode.Id, SourceConnectorIndex = srcNode.Ports.ToList().IndexOf(srcPort!),
                    TargetNodeId = tgtNode.Id, TargetConnectorIndex = tgtNode.Ports.ToList().IndexOf(tgtPort!),
                    ConnectionType = link.ConnectionType, VariableName = link.VariableName,
                    ExpectedValue = link.ExpectedValue, Operator = link.Operator,
                    IsAdvancedMode = link.IsAdvancedMode, AdvancedExpression = link.AdvancedExpression,
                });
            }

            foreach (var v in _variables)
                content.Variables.Add(new WfVarDto { Name = v.Name, Type = v.Type, InitialValue = v.InitialValue });

            return content;
        }

        /// <summary>
        /// The whole canvas is replaced: nodes first, then edges resolved through a lookup keyed by
        /// node id, then variables.
        /// </summary>
        private void DeserializeCanvas(WfContent content)
        {
            _diagram.Nodes.Clear();
            _diagram.Links.Clear();
            _variables.Clear();
            // If two nodes share an id, the later one wins in the lookup, so edges attach to it.
            var lookup = new Dictionary<string, WorkflowNodeModel>();

            foreach (var dto in content.Nodes)
            {
                var node = new WorkflowNodeModel(dto.Id, dto.NodeType, new Point(dto.X, dto.Y))
                {
                    BotId = dto.BotId ?? "", BotName = dto.BotName ?? "",
                    RunnerId = dto.RunnerId ?? "", RunnerGroupId = dto.RunnerGroupId ?? "", RunnerName = dto.RunnerName ?? "",
                    TriggerId = dto.TriggerId ?? "", TriggerName = dto.TriggerName ?? "",
                    QueueId = dto.QueueId ?? "", QueueName = dto.QueueName ?? "",
                    SubWorkflowId = dto.SubWorkflowId ?? "", SubWorkflowName = dto.SubWorkflowName ?? "",
                    RequiredBotsCount = dto.RequiredBotsCount,
                };

                // Stored connectors are rebuilt exactly and in order; a node with none gets its
                // type's default ports instead.
                if (dto.Connectors.Count > 0)
                {
                    foreach (var c in dto.Connectors)
                    {
                        node.AddPort(OrientationToAlignment(c.Orientation));
                        node.PortInfos.Add(new WfPortInfo(c.Title, c.FlowType));
                    }
                }
                else
                {
                    // Restore sensible defaults so the node isn't left without connectors (e.g. wait nodes)
                    SetDefaultPorts(node);
                }

                _diagram.Nodes.Add(node);
                lookup[node.Id] = node;
            }

            foreach (var edge in content.Edges)
            {
                // An edge is dropped when either node id is not on the canvas.
                if (!lookup.TryGetValue(edge.SourceNodeId, out var src) || !lookup.TryGetValue(edge.TargetNodeId, out var tgt)) continue;
                // ElementAtOrDefault returns null for any index out of range, negative ones
                // included, so such an edge is dropped instead of throwing.
                var sp = src.Ports.ElementAtOrDefault(edge.SourceConnectorIndex);
                var tp = tgt.Ports.ElementAtOrDefault(edge.TargetConnectorIndex);
                if (sp != null && tp != null)
                    _diagram.Links.Add(new WorkflowLinkModel(Guid.NewGuid().ToString(), sp, tp)
                    {
                        ConnectionType = edge.ConnectionType ?? "Success", VariableName = edge.VariableName ?? "",
                        ExpectedValue = edge.ExpectedValue ?? "", Operator = edge.Operator ?? "==",
                        IsAdvancedMode = edge.IsAdvancedMode, AdvancedExpression = edge.AdvancedExpression ?? "",
                    });
            }

            foreach (var v in content.Variables)
                _variables.Add(new CanvasVar { Name = v.Name, Type = v.Type, InitialValue = v.InitialValue });
        }

        /// <summary>
        /// Any other alignment is written as "Right".
        /// </summary>
        private static string AlignmentToOrientation(PortAlignment a) => a switch
        {
            PortAlignment.Left   => "Left",
            PortAlignment.Right  => "Right",
            PortAlignment.Bottom => "Bottom",
            PortAlignment.Top    => "Top",
            _                    => "Right",
        };

        /// <summary>
        /// Any unknown orientation becomes Right, matching the fallback in AlignmentToOrientation.
        /// </summary>
        private static PortAlignment OrientationToAlignment(string o) => o switch
        {
            "Left"   => PortAlignment.Left,
            "Right"  => PortAlignment.Right,
            "Bottom" => PortAlignment.Bottom,
            "Top"    => PortAlignment.Top,
            _        => PortAlignment.Right,
        };

        // ── view models ───────────────────────────────────────────

        private class WfListVm { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public DateTime UpdatedAt { get; set; } public bool IsRunning { get; set; } public string RunStatus { get; set; } = ""; }
        /// <summary>
        /// A version row in the history modal; its content is fetched separately as
        /// EntityVersionContentDto.
        /// </summary>
        private record EntityVersionDto(int Version, string CreatedBy, DateTime CreatedAt);
        private record EntityVersionContentDto(int Version, string ContentJson, string CreatedBy, DateTime CreatedAt);
        /// <summary>
        /// A workflow variable on the canvas, copied one to one to and from WfVarDto.
        /// </summary>
        private class CanvasVar { public string Name { get; set; } = ""; public string Type { get; set; } = "string"; public string InitialValue { get; set; } = ""; }

        // ── API contract types ────────────────────────────────────

        private class WfListItemDto
        {
            [JsonPropertyName("id")]        public string Id { get; set; } = "";
            [JsonPropertyName("name")]       public string Name { get; set; } = "";
            [JsonPropertyName("updatedAt")] public DateTime UpdatedAt { get; set; }
        }

        private class WfFullDto
        {
            [JsonPropertyName("id")]      public string Id { get; set; } = "";
            [JsonPropertyName("name")]    public string Name { get; set; } = "";
            [JsonPropertyName("content")] public WfContent Content { get; set; } = new();
        }

        /// <summary>
        /// The canvas shape sent on save and read on load, as the nodes, edges and variables lists.
        /// </summary>
        private class WfContent
        {
            [JsonPropertyName("nodes")]     public List<WfNodeDto> Nodes { get; set; } = new();
            [JsonPropertyName("edges")]     public List<WfEdgeDto> Edges { get; set; } = new();
            [JsonPropertyName("variables")] public List<WfVarDto> Variables { get; set; } = new();
        }

        private class WfNodeDto
        {
            [JsonPropertyName("id")]                public string Id { get; set; } = "";
            [JsonPropertyName("nodeType")]          public string NodeType { get; set; } = "";
            [JsonPropertyName("x")]                 public double X { get; set; }
            [JsonPropertyName("y")]                 public double Y { get; set; }
            [JsonPropertyName("triggerId")]         public string? TriggerId { get; set; }
            [JsonPropertyName("triggerName")]       public string? TriggerName { get; set; }
            [JsonPropertyName("botId")]             public string? BotId { get; set; }
            [JsonPropertyName("botName")]           public string? BotName { get; set; }
            [JsonPropertyName("runnerId")]          public string? RunnerId { get; set; }
            [JsonPropertyName("runnerGroupId")]     public string? RunnerGroupId { get; set; }
            [JsonPropertyName("runnerName")]        public string? RunnerName { get; set; }
            [JsonPropertyName("queueId")]           public string? QueueId { get; set; }
            [JsonPropertyName("queueName")]         public string? QueueName { get; set; }
            [JsonPropertyName("subWorkflowId")]     public string? SubWorkflowId { get; set; }
            [JsonPropertyName("subWorkflowName")]   public string? SubWorkflowName { get; set; }
            /// <summary>
            /// Gets 2 when the field is missing from the JSON.
            /// </summary>
            [JsonPropertyName("requiredBotsCount")] public int RequiredBotsCount { get; set; } = 2;
            [JsonPropertyName("connectors")]        public List<WfConnDto> Connectors { get; set; } = new();
        }

        private class WfConnDto
        {
            [JsonPropertyName("title")]       public string Title { get; set; } = "";
            /// <summary>
            /// A connector with no orientation in the JSON reads as "Left"; unrecognised values
            /// become Right when the canvas is built.
            /// </summary>
            [JsonPropertyName("orientation")] public string Orientation { get; set; } = "Left";
            [JsonPropertyName("flowType")]    public string FlowType { get; set; } = "Input";
        }

        private class WfEdgeDto
        {
            [JsonPropertyName("sourceNodeId")]         public string SourceNodeId { get; set; } = "";
            /// <summary>
            /// The connector's position in the source node's Ports list, as written by
            /// SerializeCanvas.
            /// </summary>
            [JsonPropertyName("sourceConnectorIndex")] public int SourceConnectorIndex { get; set; }
            [JsonPropertyName("targetNodeId")]         public string TargetNodeId { get; set; } = "";
            [JsonPropertyName("targetConnectorIndex")] public int TargetConnectorIndex { get; set; }
            [JsonPropertyName("connectionType")]       public string? ConnectionType { get; set; }
            [JsonPropertyName("variableName")]         public string? VariableName { get; set; }
            [JsonPropertyName("expectedValue")]        public string? ExpectedValue { get; set; }
            /// <summary>
            /// Defaults to "==" when missing; DeserializeCanvas also replaces a null value with
            /// "==".
            /// </summary>
            [JsonPropertyName("operator")]             public string Operator { get; set; } = "==";
            [JsonPropertyName("isAdvancedMode")]       public bool IsAdvancedMode { get; set; }
            [JsonPropertyName("advancedExpression")]   public string? AdvancedExpression { get; set; }
        }

        private class WfVarDto
        {
            [JsonPropertyName("name")]         public string Name { get; set; } = "";
            [JsonPropertyName("type")]         public string Type { get; set; } = "string";
            [JsonPropertyName("initialValue")] public string InitialValue { get; set; } = "";
        }

        private class WfSaveRequest
        {
            [JsonPropertyName("name")]    public string Name { get; set; } = "";
            [JsonPropertyName("content")] public WfContent Content { get; set; } = new();
        }

        private class WfRunResponse
        {
            [JsonPropertyName("executionId")] public string ExecutionId { get; set; } = "";
            [JsonPropertyName("status")]      public string Status { get; set; } = "";
            /// <summary>
            /// Filled from the JSON field "error", which is the text the list and play paths show
            /// when a run fails to start.
            /// </summary>
            [JsonPropertyName("error")]       public string? Message { get; set; }
        }

        private class WfExecStatus
        {
            [JsonPropertyName("id")]           public string Id { get; set; } = "";
            [JsonPropertyName("status")]       public string Status { get; set; } = "";
            [JsonPropertyName("errorMessage")]  public string? ErrorMessage { get; set; }
            /// <summary>
            /// PollExecutionAsync reads this as the whole log so far and appends only the new end.
            /// </summary>
            [JsonPropertyName("logTail")]       public string? LogTail { get; set; }
        }

        // ── selector DTO types for canvas ─────────────────────────

        private class WfBotDto
        {
            [JsonPropertyName("id")]          public string Id { get; set; } = "";
            [JsonPropertyName("name")]        public string Name { get; set; } = "";
            [JsonPropertyName("botFilePath")] public string? BotFilePath { get; set; }
        }
        private class WfRunnerDto
        {
            [JsonPropertyName("id")]       public string Id { get; set; } = "";
            [JsonPropertyName("name")]     public string Name { get; set; } = "";
            [JsonPropertyName("hostname")] public string? Hostname { get; set; }
        }
        private class WfRunnerGroupDto
        {
            [JsonPropertyName("id")]   public string Id { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
        }
        private class WfTriggerDto
        {
            [JsonPropertyName("id")]          public string Id { get; set; } = "";
            [JsonPropertyName("triggerType")] public string TriggerType { get; set; } = "";
            /// <summary>
            /// Combined with TriggerType to form a trigger node's display name.
            /// </summary>
            [JsonPropertyName("summary")]     public string? Summary { get; set; }
        }
        private class WfQueueDto
        {
            [JsonPropertyName("id")]   public string Id { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
        }
    }
}
