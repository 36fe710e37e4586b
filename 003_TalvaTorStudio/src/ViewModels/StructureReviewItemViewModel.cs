/*
 * Wraps one recorded interaction as an editable row in a structure list, where every row holds a
 * reference to the same shared collection. The constructor copies the interaction's fields into
 * observable properties, and ApplyBack writes the edits back to it. The row commands change the
 * shared collection directly: they insert, remove or reorder flow-control markers, and they find
 * the matching end_if by counting nesting depth. None of these commands updates IndentLevel or
 * HasElse, so the static RecalculateIndents has to be run over the whole list after it changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Views;

namespace TalvaTor.Studio.ViewModels
{
    public partial class StructureReviewItemViewModel : ViewModelBase
    {
        /// <summary>
        /// The original interaction is kept so that ApplyBack can write the edited values back into
        /// it; Source exposes the same object.
        /// </summary>
        private readonly RecordedInteraction _source;
        /// <summary>
        /// The shared list this row lives in; every row created here gets the same collection
        /// reference, and the commands locate their own row in it with IndexOf.
        /// </summary>
        private readonly ObservableCollection<StructureReviewItemViewModel> _owner;

        // Flow-control kinds, in display order.
        // Each entry is (kind string, display label).
        public static readonly (string kind, string label)[] FlowControlKinds =
        {
            ("if_custom",    "If..."),
            ("elseif_custom","Else If..."),
            ("else_branch",  "Else"),
            ("end_if",       "End If"),
            ("loop_range",   "Loop (range)..."),
            ("end_loop",     "End Loop"),
            ("custom_code",  "Custom Code..."),
            ("ai_action",    "AI Action..."),
        };

        public ObservableCollection<LoopInsertOption> FlowControlMenuItems { get; }

        public StructureReviewItemViewModel(RecordedInteraction source, ObservableCollection<StructureReviewItemViewModel> owner)
        {
            _source = source;
            _owner = owner;
            ActionType = source.Type;
            DisplayLabel = source.DisplayLabel;
            Value = source.Value ?? "";
            _phase = source.Phase;
            _delayMs = source.DelayMs;
            _urlTemplateValue = source.UrlTemplate ?? "";
            _waitState = source.WaitState ?? "visible";

            // Each inline editor is seeded from Value only when the type matches, so for example a
            // click's Value never appears as code or a condition; otherwise it starts empty, and
            // the loop variable defaults to "item".
            _codeValue = ActionType == "custom_code" ? (source.Value ?? "") : "";
            _conditionExpression = (ActionType == "if_custom" || ActionType == "elseif_custom")
                ? (source.Value ?? "") : "";
            _loopCountExpression = ActionType == "loop_range" ? (source.Value ?? "") : "";
            _loopVariableName = ActionType == "loop_range" ? (source.VariableName ?? "item") : "item";

            // Each menu entry's command captures its own kind string, so choosing "End If" calls
            // InsertFlowControlBefore("end_if") for this row.
            FlowControlMenuItems = new ObservableCollection<LoopInsertOption>(
                FlowControlKinds.Select(t => new LoopInsertOption(
                    t.label,
                    true,
                    new RelayCommand(() => InsertFlowControlBefore(t.kind)))));
        }

        public RecordedInteraction Source => _source;

        public string ActionType { get; }
        /// <summary>
        /// Four types get a shorter display name; any other type is shown as its raw type string.
        /// </summary>
        public string ActionTypeLabel
        {
            get
            {
                return ActionType switch
                {
                    "extract_table" => "tabela",
                    "file_upload" => "upload",
                    "right_click" => "r_click",
                    "double_click" => "dbl_clk",
                    _ => ActionType
                };
            }
        }

        public string DisplayLabel { get; }
        public string Value { get; }

        public bool IsNavigate => ActionType == "navigate";
        public bool IsWaitFor => ActionType == "wait_for";

        public bool IsConditional => ActionType is "if_element_exists" or "if_value_equals" or "if_custom" or "elseif_custom" or "else_branch" or "end_if";
        public bool IsLoopMarker => ActionType is "loop_dataset" or "loop_range" or "end_loop";
        public bool IsRegularAction => !IsConditional && !IsLoopMarker;
        /// <summary>
        /// Only these three types open an if block; elseif_custom, else_branch and end_if are
        /// excluded, matching the openers that FindMatchingEndIfIndex and RecalculateIndents count.
        /// </summary>
        public bool IsIfBlock => ActionType is "if_element_exists" or "if_value_equals" or "if_custom";
        public bool IsCustomCode => ActionType == "custom_code";
        public bool IsIfCustom => ActionType == "if_custom";
        public bool IsElseIfCustom => ActionType == "elseif_custom";
        public bool IsLoopRange => ActionType == "loop_range";
        public bool ShowExpressionEditor => IsIfCustom || IsElseIfCustom;

        // Inline expression editor for if/elseif
        [ObservableProperty]
        private string _conditionExpression;

        // Loop range fields
        [ObservableProperty]
        private string _loopCountExpression;

        [ObservableProperty]
        private string _loopVariableName;

        // Indentation computed by RecalculateIndents
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IndentLeftMargin))]
        private int _indentLevel;
        /// <summary>
        /// Indentation is 20 pixels per level, so IndentLevel 3 gives a left margin of 60.
        /// </summary>
        public Thickness IndentLeftMargin => new(IndentLevel * 20, 0, 0, 0);

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsArrange), nameof(IsAct), nameof(IsAssert), nameof(PhaseColor), nameof(PhaseName))]
        private StructurePhase _phase;

        [ObservableProperty]
        private decimal? _delayMs;

        [ObservableProperty]
        private string _urlTemplateValue;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWaitHidden))]
        private string _waitState;
        public bool IsWaitHidden => WaitState == "hidden";

        // Inline editors
        [ObservableProperty]
        private string _codeValue;

        // Else toggle
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ElseButtonLabel))]
        private bool _hasElse;

        [ObservableProperty]
        private bool _hasStructureError;

        public string ElseButtonLabel => HasElse ? "× ELSE" : "+ ELSE";

        public bool IsArrange => Phase == StructurePhase.Arrange;
        public bool IsAct => Phase == StructurePhase.Act;
        public bool IsAssert => Phase == StructurePhase.Assert;

        public string PhaseColor => Phase switch
        {
            StructurePhase.Arrange => "#3B82F6",
            StructurePhase.Act => "#22C55E",
            StructurePhase.Assert => "#F97316",
            _ => "#6B7280"
        };

        public string PhaseName => Phase switch
        {
            StructurePhase.Arrange => "ARRANGE",
            StructurePhase.Act => "ACT",
            StructurePhase.Assert => "ASSERT",
            _ => "?"
        };

        [RelayCommand]
        private void SetArrange() => Phase = StructurePhase.Arrange;

        [RelayCommand]
        private void SetAct() => Phase = StructurePhase.Act;

        [RelayCommand]
        private void SetAssert() => Phase = StructurePhase.Assert;

        [RelayCommand]
        private void SetWaitVisible() => WaitState = "visible";

        [RelayCommand]
        private void SetWaitHidden() => WaitState = "hidden";

        [RelayCommand]
        private void ToggleElse()
        {
            // Only an opening if row can toggle an else; for any other row the command does
            // nothing.
            if (!IsIfBlock) return;

            int idx = _owner.IndexOf(this);
            // The search starts at the if row itself, so depth becomes 1 there and the first
            // end_if that brings it back to 0 is the matching one.
            int endIdx = FindMatchingEndIfIndex(idx);
            if (endIdx < 0) return;

            // Look for an existing else_branch between this if_* and its matching end_if
            int depth = 0;
            // Nested if blocks raise depth, so an else that belongs to an inner block is skipped;
            // in if A, if B, else, end_if, end_if, the else is seen at depth 1 and left alone.
            for (int i = idx + 1; i < endIdx; i++)
            {
                var at = _owner[i].ActionType;
                if (_owner[i].IsIfBlock) depth++;
                else if (at == "end_if") depth--;
                else if (at == "else_branch" && depth == 0)
                {
                    // If an else is found, the first one at depth 0 is removed and the command
                    // ends without inserting anything.
                    _owner.RemoveAt(i);
                    return;
                }
            }

            // Not found: insert one right before end_if
            var elseInteraction = new RecordedInteraction
            {
                Type = "else_branch",
                Phase = Phase
            };
            var vm = new StructureReviewItemViewModel(elseInteraction, _owner);
            // Inserting at the end_if's index places the new else directly before the end_if; the
            // else takes this row's phase.
            _owner.Insert(endIdx, vm);
        }

        [RelayCommand]
        private void WrapInCondition()
        {
            if (IsConditional) return;
            int idx = _owner.IndexOf(this);
            if (idx < 0) return;

            // The new check reuses a copy of this action's selectors and label, and its timestamp
            // is one less than the action's so it sorts before it.
            var ifInteraction = new RecordedInteraction
            {
                Type = "if_element_exists",
                Selectors = _source.Selectors.ToList(),
                Phase = Phase,
                ConditionLabel = _source.DisplayLabel,
                Timestamp = _source.Timestamp - 1
            };
            var endIfInteraction = new RecordedInteraction
            {
                Type = "end_if",
                Phase = Phase,
                Timestamp = _source.Timestamp + 1
            };

            // The end_if is inserted first at idx + 1 so that this row's index is still idx;
            // inserting the if at idx then gives the order if, action, end_if.
            _owner.Insert(idx + 1, new StructureReviewItemViewModel(endIfInteraction, _owner));
            _owner.Insert(idx, new StructureReviewItemViewModel(ifInteraction, _owner));
        }

        [RelayCommand]
        private void InsertFlowControlBefore(string kind)
        {
            int idx = _owner.IndexOf(this);
            if (idx < 0) return;
            // The timestamp one below this row's places the marker ahead of it; no row is inserted
            // when CreateFlowControl returns null.
            var newItem = RecordedInteraction.CreateFlowControl(kind, Phase, _source.Timestamp - 1);
            if (newItem == null) return;
            _owner.Insert(idx, new StructureReviewItemViewModel(newItem, _owner));
        }

        [RelayCommand]
        private async Task DeleteAsync()
        {
            // The row is removed only after the dialog returns true; only this single row is
            // removed, and a paired marker such as its end_if stays in the list.
            var confirmed = await ConfirmDialog.ShowAsync(
                $"Are you sure you want to delete this \"{ActionType}\" action?\n\nThis action cannot be undone.",
                "Confirm deletion");
            if (!confirmed) return;
            _owner.Remove(this);
        }

        [RelayCommand]
        private void MoveUp()
        {
            int idx = _owner.IndexOf(this);
            // Each move shifts one row by one position and stops at either end of the list; paired
            // markers are not moved together.
            if (idx > 0) _owner.Move(idx, idx - 1);
        }

        [RelayCommand]
        private void MoveDown()
        {
            int idx = _owner.IndexOf(this);
            if (idx < _owner.Count - 1) _owner.Move(idx, idx + 1);
        }

        // Pushes UI edits back into the source model.
        // For if/elseif: the inline expression editor writes directly into Value.
        public void ApplyBack()
        {
            _source.Phase = Phase;
            // A null delay is written as 0, and the decimal-to-int cast truncates, so 250.7 ms
            // becomes 250.
            _source.DelayMs = (int)(DelayMs ?? 0);
            // A blank or whitespace-only URL clears the template to null instead of storing an
            // empty string.
            if (IsNavigate) _source.UrlTemplate = string.IsNullOrWhiteSpace(UrlTemplateValue) ? null : UrlTemplateValue;
            if (IsWaitFor) _source.WaitState = WaitState;
            if (IsCustomCode) _source.Value = CodeValue;
            // Condition, loop count and code all write into the same Value field; each row's
            // single type selects which of these writes runs.
            if (ShowExpressionEditor) _source.Value = ConditionExpression;
            if (IsLoopRange)
            {
                _source.Value = LoopCountExpression;
                _source.VariableName = LoopVariableName;
            }
        }

        /// <summary>
        /// Returns the index of the end_if that balances the opener at startIdx by counting openers
        /// up and end_if rows down, or -1 when none does; for [if, if, end_if, end_if] from 0,
        /// depth goes 1, 2, 1, 0 and the result is 3.
        /// </summary>
        private int FindMatchingEndIfIndex(int startIdx)
        {
            int depth = 0;
            for (int i = startIdx; i < _owner.Count; i++)
            {
                var at = _owner[i].ActionType;
                if (at == "if_element_exists" || at == "if_value_equals" || at == "if_custom")
                {
                    depth++;
                }
                else if (at == "end_if")
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        public static void RecalculateIndents(System.Collections.Generic.IList<StructureReviewItemViewModel> items)
        {
            // Ifs and loops share one nesting counter; the pass does not check that an end_if
            // closes an if or that an end_loop closes a loop.
            int level = 0;
            for (int i = 0; i < items.Count; i++)
            {
                var t = items[i].ActionType;
                switch (t)
                {
                    case "if_element_exists":
                    case "if_value_equals":
                    case "if_custom":
                    case "loop_dataset":
                    case "loop_range":
                        // An opener sits at the current level, and the rows after it are indented
                        // one level deeper.
                        items[i].IndentLevel = level;
                        level++;
                        break;
                    case "elseif_custom":
                    case "else_branch":
                        // elseif and else rows sit one level back, lined up with their opener; for
                        // if, click, else, click, end_if the levels are 0, 1, 0, 1, 0.
                        items[i].IndentLevel = Math.Max(0, level - 1);
                        break;
                    case "end_if":
                    case "end_loop":
                        // A closer drops the level before taking it, so it lines up with its
                        // opener; the clamp keeps a stray closer from making the level negative.
                        level = Math.Max(0, level - 1);
                        items[i].IndentLevel = level;
                        break;
                    default:
                        items[i].IndentLevel = level;
                        break;
                }
            }

            // Populate HasElse for each if_* block
            for (int i = 0; i < items.Count; i++)
            {
                var t = items[i].ActionType;
                if (t == "if_element_exists" || t == "if_value_equals" || t == "if_custom")
                {
                    bool hasElse = false;
                    int depth = 0;
                    // The scan starts at the if row itself, so depth 1 means directly inside this
                    // block.
                    for (int j = i; j < items.Count; j++)
                    {
                        var ct = items[j].ActionType;
                        if (ct == "if_element_exists" || ct == "if_value_equals" || ct == "if_custom") { depth++; continue; }
                        if (ct == "end_if")
                        {
                            depth--;
                            if (depth == 0) break;
                            continue;
                        }
                        // Only an else_branch counts, not an elseif_custom, and an else inside a
                        // nested block (depth 2 or more) is ignored; an if with no matching end_if
                        // is scanned to the end of the list.
                        if (ct == "else_branch" && depth == 1) { hasElse = true; break; }
                    }
                    items[i].HasElse = hasElse;
                }
            }
        }
    }
}
