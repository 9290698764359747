using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Jint;
using Jint.Runtime;
using Ixrovik.Content.Contracts;
namespace Ixrovik.Ai.Functions

{
/// <summary>
/// Boundaries for AI-authored JavaScript: run time, statement count,
/// allocated memory and script size, plus whether the script may call tools.
/// </summary>
public sealed class JavaScriptExecutionOptions
{
    public TimeSpan TimeoutInterval { get; set; } = TimeSpan.FromSeconds(30);
    public int MaxStatements { get; set; } = 10000;
    public long MemoryLimitBytes { get; set; } = 64000000L;
    public int MaxScriptLengthChars { get; set; } = 50000;
    public bool AllowToolCalls { get; set; } = true;
    public bool BlockSelfInvocation { get; set; } = true;
    public string SelfToolName { get; set; } = "execute-javascript";
    public IReadOnlyCollection<string> BlockedToolNames { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Builds the options from the tool's configuration fields. Absent fields
    /// keep the defaults; a present one must be a positive whole number no
    /// greater than its maximum. A null source returns the defaults.
    /// </summary>
    public static JavaScriptExecutionOptions FromFields(Func<string, string> readField)
    {
        var options = new JavaScriptExecutionOptions();
        if (readField is null) return options;

        // The current default is passed in, so a blank field keeps the value set above. Seconds
        // are capped at int.MaxValue.
        options.TimeoutInterval = TimeSpan.FromSeconds(ReadLimit(readField, "Timeout Seconds", (long)options.TimeoutInterval.TotalSeconds, int.MaxValue));
        options.MaxStatements = (int)ReadLimit(readField, "Max Statements", options.MaxStatements, int.MaxValue);
        options.MemoryLimitBytes = ReadLimit(readField, "Memory Limit Bytes", options.MemoryLimitBytes, long.MaxValue);
        options.MaxScriptLengthChars = (int)ReadLimit(readField, "Max Script Length Chars", options.MaxScriptLengthChars, int.MaxValue);
        return options;
    }

    private static long ReadLimit(Func<string, string> readField, string name, long defaultValue, long maximum)
    {
        var value = readField(name);
        if (string.IsNullOrWhiteSpace(value)) return defaultValue;

        // Zero and negative values are refused rather than meaning "no limit". The message names
        // the field, and a bad value throws instead of falling back to the default.
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0 || parsed > maximum)
            throw new InvalidOperationException($"JavaScript tool field '{name}' must be a positive whole number no greater than {maximum} (or blank to use the default).");

        return parsed;
    }
}

public sealed class JavaScriptExecutionResult
{
    public object Result { get; set; }
    public List<string> Logs { get; } = new List<string>();
}

/// <summary>
/// Outcome of dispatching one engine tool call: the result JSON, a message,
/// an error, or a pending approval request.
/// </summary>
public sealed class JavaScriptToolCallResult
{
    public string Json { get; set; }
    public string Message { get; set; }
    public string Error { get; set; }
    public ToolApprovalRequest ApprovalRequired { get; set; }
}

/// <summary>
/// Counts bytes allocated on the engine's thread between checks and stops
/// the script once the total exceeds the limit.
/// </summary>
internal sealed class ScriptMemoryConstraint : Constraint
{
    private readonly long _limit;
    private long _consumed;
    private int _threadId;
    private long _threadBaseline;

    public ScriptMemoryConstraint(long limit)
    {
        _limit = limit;
        Rebaseline();
    }

    public long ConsumedBytes => _consumed;

    public override void Reset()
    {
        _consumed = 0;
        Rebaseline();
    }

    public override void Check()
    {
        // The allocation counter is per thread. If the engine resumes on another thread, that
        // first check only rebaselines, so allocation between the two checks is not counted.
        var thread = Environment.CurrentManagedThreadId;
        var total = GC.GetAllocatedBytesForCurrentThread();
        if (thread == _threadId)
        {
            var delta = total - _threadBaseline;
            // A negative delta is never subtracted, so the consumed total only grows until Reset.
            if (delta > 0) _consumed += delta;
        }
        _threadId = thread;
        _threadBaseline = total;

        // A limit of 0 or below disables the check. FromFields never produces one, but direct
        // assignment can.
        if (_limit > 0 && _consumed > _limit)
            throw new MemoryLimitExceededException($"Script has allocated {_consumed} but is limited to {_limit}");
    }

    /// <summary>
    /// Call this on the thread that will run the script, so the first Check measures from that
    /// point.
    /// </summary>
    public void Rebaseline()
    {
        _threadId = Environment.CurrentManagedThreadId;
        _threadBaseline = GC.GetAllocatedBytesForCurrentThread();
    }
}
}
