/*
 * Checks in a single pass that the control-flow markers of a flat step list are balanced, keeping
 * one stack for open IF blocks and another for open loops. Closers with nothing open, and ELSEIF
 * or ELSE in the wrong place, are reported where they occur; openers still on a stack at the end
 * are reported at their own index. The result is sorted by index and is empty when the structure
 * is balanced, and messages number steps from 1.
 */
using TalvaTor.Studio.Modules.Recorder.Models;

namespace TalvaTor.Studio.Modules.Recorder.Services;

/// <summary>
/// A structure-balance problem found by <see cref="StructureValidator"/>: an
/// orphan or misplaced control-flow marker (if_element_exists / if_value_equals
/// / if_custom / elseif_custom / else_branch / end_if / loop_dataset /
/// loop_range / end_loop) that would otherwise produce a broken bot.
/// </summary>
public record StructureValidationError(int Index, string ActionType, string Message);

/// <summary>
/// Checks a flat interaction list for balanced if/elseif/else/end_if and
/// loop_dataset|loop_range/end_loop pairing, without executing anything.
/// </summary>
public static class StructureValidator
{
    public static IReadOnlyList<StructureValidationError> Validate(IList<RecordedInteraction> interactions)
    {
        var errors = new List<StructureValidationError>();
        // (index, hasSeenElse) per open IF.
        var ifStack = new Stack<(int Index, bool HasSeenElse)>();
        var loopStack = new Stack<int>();

        for (var i = 0; i < interactions.Count; i++)
        {
            // Types that are not control-flow markers match no case and are skipped.
            var type = interactions[i].Type;

            switch (type)
            {
                case "if_element_exists":
                case "if_value_equals":
                case "if_custom":
                    ifStack.Push((i, false));
                    break;

                case "elseif_custom":
                    // ELSEIF only checks its placement and leaves the stack unchanged.
                    if (ifStack.Count == 0)
                    {
                        errors.Add(new StructureValidationError(i, type, $"Step {i + 1}: ELSEIF without matching IF"));
                    }
                    else if (ifStack.Peek().HasSeenElse)
                    {
                        errors.Add(new StructureValidationError(i, type, $"Step {i + 1}: ELSEIF after ELSE in the same IF block"));
                    }
                    break;

                case "else_branch":
                    if (ifStack.Count == 0)
                    {
                        errors.Add(new StructureValidationError(i, type, $"Step {i + 1}: ELSE without matching IF"));
                    }
                    else if (ifStack.Peek().HasSeenElse)
                    {
                        errors.Add(new StructureValidationError(i, type, $"Step {i + 1}: duplicate ELSE in the same IF block"));
                    }
                    else
                    {
                        // Tuples on the stack cannot be changed in place, so the top frame is
                        // popped and pushed back with the ELSE flag set.
                        var frame = ifStack.Pop();
                        ifStack.Push((frame.Index, true));
                    }
                    break;

                case "end_if":
                    if (ifStack.Count == 0)
                    {
                        errors.Add(new StructureValidationError(i, type, $"Step {i + 1}: ENDIF without matching IF"));
                    }
                    else
                    {
                        // ENDIF closes the innermost IF whatever branches it had.
                        ifStack.Pop();
                    }
                    break;

                case "loop_dataset":
                case "loop_range":
                    // Loop starts go on their own stack, so IF pairing and loop pairing are
                    // checked independently.
                    loopStack.Push(i);
                    break;

                case "end_loop":
                    if (loopStack.Count == 0)
                    {
                        errors.Add(new StructureValidationError(i, type, $"Step {i + 1}: END LOOP without matching LOOP"));
                    }
                    else
                    {
                        loopStack.Pop();
                    }
                    break;
            }
        }

        // Whatever is still open has no closer, and its error uses the opener's index and type.
        // For if_custom, else_branch, else_branch, the duplicate ELSE at step 3 is found during
        // the scan and the open IF at step 1 here.
        while (ifStack.Count > 0)
        {
            var (index, _) = ifStack.Pop();
            errors.Add(new StructureValidationError(index, interactions[index].Type,
                $"Step {index + 1}: IF without matching ENDIF"));
        }

        while (loopStack.Count > 0)
        {
            var index = loopStack.Pop();
            errors.Add(new StructureValidationError(index, interactions[index].Type,
                $"Step {index + 1}: LOOP without matching END LOOP"));
        }

        // Errors from the scan and from unclosed openers are merged into step order, so the
        // example above lists step 1 before step 3.
        errors.Sort((a, b) => a.Index.CompareTo(b.Index));
        return errors;
    }
}
