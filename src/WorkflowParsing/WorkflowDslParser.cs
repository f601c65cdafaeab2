/*
 * Turns workflow DSL text into a WorkflowDefinition in one pass over its lines. A stack of open
 * blocks decides which statements a line may hold, and the state, job and transition opened last
 * receive what nested lines set. A TRANSITION line may be followed by lines that carry only its ON
 * event or IF condition. Any error ends the parse, so no partial definition is ever returned.
 */
using System.Text.RegularExpressions;
using Orion.Common.Workflows;

namespace Orion.Services.WorkflowParsing;

/// <summary>
/// Reads the workflow DSL (see <see cref="WorkflowDslExample"/>) into a <see cref="WorkflowDefinition"/>,
/// one statement a line; text it cannot read is a <see cref="FormatException"/> that names the line.
/// </summary>
public static partial class WorkflowDslParser
{
    /// <summary>
    /// The kinds of open block; each decides which statements are legal until its closing brace.
    /// </summary>
    private enum Block
    {
        Workflow,
        State,
        OnEnter,
        Timeout,
        Job,
        Retry
    }

    public static WorkflowDefinition Parse(string dsl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dsl);

        WorkflowDefinition? definition = null;
        // Each entry keeps the line that opened its block, so an unclosed block can be reported
        // where it began.
        var blocks = new Stack<(Block Kind, int Line)>();
        WorkflowStateDefinition? state = null;
        WorkflowJobDefinition? job = null;
        // Set only right after a TRANSITION line, so the following lines can add its ON and IF
        // parts.
        WorkflowTransition? transition = null;
        // Split on newline only; a trailing carriage return is removed by the Trim below.
        var lines = dsl.Split('\n');

        for (var index = 0; index < lines.Length; index++)
        {
            var number = index + 1;
            var line = StripComment(lines[index]).Trim();
            if (line.Length == 0)
                continue;

            FormatException Unreadable() => new($"Line {number}: cannot read '{line}'");
            Match match;

            if (line == "}")
            {
                // A closing brace pops whatever block is open; a closing brace with nothing open
                // is an error.
                if (!blocks.TryPop(out _))
                    throw Unreadable();
                transition = null;
                continue;
            }

            if (blocks.Count == 0)
            {
                // Only one WORKFLOW block is allowed per text: a second header after the first
                // block closes is an error, and the brace must sit on the header line.
                if (definition != null || !(match = WorkflowLine().Match(line)).Success)
                    throw Unreadable();
                definition = new WorkflowDefinition { Name = match.Groups[1].Value, WorkflowType = match.Groups[1].Value };
                blocks.Push((Block.Workflow, number));
                continue;
            }

            var current = blocks.Peek().Kind;
            // Example: 'TRANSITION draft -> review', then 'ON submit', then 'IF approved' sets
            // event submit and condition approved; transition stays set, so a later tail line
            // overwrites them.
            if (current == Block.Workflow && transition != null && (match = TransitionTailLine().Match(line)).Success)
            {
                if (match.Groups[1].Success)
                    transition.Event = match.Groups[1].Value;
                if (match.Groups[2].Success)
                    transition.Condition = match.Groups[2].Value.Trim();
                continue;
            }

            // Any other statement ends the chance to continue the transition.
            transition = null;
            // Guards are tried in order and the first match wins; a statement that is legal only
            // in another block falls through to default and is an error.
            switch (current)
            {
                case Block.Workflow when (match = InitialStateLine().Match(line)).Success:
                    definition!.InitialState = match.Groups[1].Value;
                    break;
                case Block.Workflow when (match = FinalStatesLine().Match(line)).Success:
                    definition!.FinalStates = match.Groups[1].Value
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    break;
                case Block.Workflow when (match = StateLine().Match(line)).Success:
                    state = new WorkflowStateDefinition { Name = match.Groups[1].Value };
                    // A second state with the same name replaces the first; jobs and events behave
                    // the same way.
                    definition!.States[state.Name] = state;
                    blocks.Push((Block.State, number));
                    break;
                case Block.Workflow when (match = TransitionLine().Match(line)).Success:
                    transition = new WorkflowTransition { From = match.Groups[1].Value, To = match.Groups[2].Value };
                    if (match.Groups[3].Success)
                        transition.Event = match.Groups[3].Value;
                    if (match.Groups[4].Success)
                        transition.Condition = match.Groups[4].Value.Trim();
                    definition!.Transitions.Add(transition);
                    break;
                case Block.Workflow when (match = EventLine().Match(line)).Success:
                    definition!.Events[match.Groups[1].Value] =
                        new WorkflowEventDefinition { Name = match.Groups[1].Value, Type = match.Groups[2].Value };
                    break;
                case Block.Workflow when (match = JobLine().Match(line)).Success:
                    job = new WorkflowJobDefinition { Name = match.Groups[1].Value };
                    definition!.Jobs[job.Name] = job;
                    blocks.Push((Block.Job, number));
                    break;
                // Must be written exactly like this, with a single space before the brace.
                case Block.State when line == "ON_ENTER {":
                    blocks.Push((Block.OnEnter, number));
                    break;
                case Block.State when (match = TimeoutBlockLine().Match(line)).Success:
                    state!.Timeout = match.Groups[1].Value;
                    blocks.Push((Block.Timeout, number));
                    break;
                case Block.OnEnter when (match = ExecuteLine().Match(line)).Success:
                    // 'EXECUTE notify PRIORITY high RETRY 3' gives name notify, priority high and
                    // three attempts; a count too big for int throws OverflowException, not
                    // FormatException.
                    state!.OnEnter.Add(new WorkflowJobDefinition
                    {
                        Name = match.Groups[1].Value,
                        Priority = match.Groups[2].Success ? match.Groups[2].Value : null,
                        MaxAttempts = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : null
                    });
                    break;
                case Block.Timeout when (match = TransitionToLine().Match(line)).Success:
                    state!.TimeoutTransitionTo = match.Groups[1].Value;
                    break;
                case Block.Job when (match = JobTypeLine().Match(line)).Success:
                    job!.Type = match.Groups[1].Value;
                    break;
                case Block.Job when (match = JobSettingLine().Match(line)).Success:
                    // Any other match of the pattern is TIMEOUT, and its value is stored as
                    // written, such as 30s.
                    if (match.Groups[1].Value == "PRIORITY")
                        job!.Priority = match.Groups[2].Value;
                    else
                        job!.Timeout = match.Groups[2].Value;
                    break;
                case Block.Job when line == "RETRY {":
                    blocks.Push((Block.Retry, number));
                    break;
                case Block.Retry when (match = MaxAttemptsLine().Match(line)).Success:
                    job!.MaxAttempts = int.Parse(match.Groups[1].Value);
                    break;
                case Block.Retry when (match = BackoffLine().Match(line)).Success:
                    job!.Backoff = match.Groups[1].Value;
                    break;
                default:
                    throw Unreadable();
            }
        }

        // Reached when every line was blank or only a comment.
        if (definition == null)
            throw new FormatException("Line 1: no WORKFLOW block");
        // The innermost open block is the one reported.
        if (blocks.Count > 0)
            throw new FormatException($"Line {blocks.Peek().Line}: block is never closed");
        return definition;
    }

    private static string StripComment(string line)
    {
        var inQuotes = false;
        for (var i = 0; i < line.Length - 1; i++)
        {
            if (line[i] == '\'')
                inQuotes = !inQuotes;
            else if (!inQuotes && line[i] == '/' && line[i + 1] == '/')
                return line[..i];
        }

        return line;
    }

    [GeneratedRegex(@"^WORKFLOW\s+(\w+)\s*\{$")]
    private static partial Regex WorkflowLine();

    [GeneratedRegex(@"^INITIAL_STATE\s*:\s*(\w+)$")]
    private static partial Regex InitialStateLine();

    /// <summary>
    /// An empty list [] is allowed and gives no final states; entries are trimmed and empty ones
    /// are dropped.
    /// </summary>
    [GeneratedRegex(@"^FINAL_STATES\s*:\s*\[([\w\s,]*)\]$")]
    private static partial Regex FinalStatesLine();

    [GeneratedRegex(@"^STATE\s+(\w+)\s*\{$")]
    private static partial Regex StateLine();

    [GeneratedRegex(@"^TRANSITION\s+(\w+)\s*->\s*(\w+)(?:\s+ON\s+(\w+))?(?:\s+IF\s+(.+))?$")]
    private static partial Regex TransitionLine();

    /// <summary>
    /// Every part is optional, but blank lines never reach this pattern, so only lines that start
    /// with ON or IF match it.
    /// </summary>
    [GeneratedRegex(@"^(?:ON\s+(\w+))?\s*(?:IF\s+(.+))?$")]
    private static partial Regex TransitionTailLine();

    /// <summary>
    /// Only these three event types are accepted, and only in capitals.
    /// </summary>
    [GeneratedRegex(@"^EVENT\s+(\w+)\s*\{\s*(INTERNAL|EXTERNAL|SIGNAL)\s*\}$")]
    private static partial Regex EventLine();

    [GeneratedRegex(@"^JOB\s+(\w+)\s*\{$")]
    private static partial Regex JobLine();

    /// <summary>
    /// The duration is digits followed by one unit out of s, m, h or d, kept as text.
    /// </summary>
    [GeneratedRegex(@"^TIMEOUT\s+(\d+[smhd])\s*\{$")]
    private static partial Regex TimeoutBlockLine();

    [GeneratedRegex(@"^EXECUTE\s+(\w+)(?:\s+PRIORITY\s+(\w+))?(?:\s+RETRY\s+(\d+))?$")]
    private static partial Regex ExecuteLine();

    [GeneratedRegex(@"^TRANSITION_TO\s+(\w+)$")]
    private static partial Regex TransitionToLine();

    /// <summary>
    /// The type name cannot contain a single quote.
    /// </summary>
    [GeneratedRegex(@"^TYPE\s+'([^']+)'$")]
    private static partial Regex JobTypeLine();

    [GeneratedRegex(@"^(PRIORITY|TIMEOUT)\s+(\w+)$")]
    private static partial Regex JobSettingLine();

    [GeneratedRegex(@"^MAX_ATTEMPTS\s+(\d+)$")]
    private static partial Regex MaxAttemptsLine();

    /// <summary>
    /// A word followed by parentheses that hold digits and dots, such as linear(1.5).
    /// </summary>
    [GeneratedRegex(@"^BACKOFF\s+(\w+\([\d.]*\))$")]
    private static partial Regex BackoffLine();
}
