namespace Hop.Core;

/// <summary>
/// One recruiter message waiting for an AI draft. Owner is the worker key of the agent run for
/// it; only that worker's session (whose digest is the key) can claim and answer it.
/// </summary>
public sealed class JobReplyTask(string id, string owner, string record, string position, string facts, string message)
{
    public string Id { get; } = id;
    public string Record { get; } = record;
    public string Position { get; } = position;
    public string Facts { get; } = facts;
    public string Message { get; } = message;
    internal string Owner { get; } = owner;
    internal DateTimeOffset? Claimed { get; set; }
    // Continuations run off the submitting thread, so Submit never runs Request's tail.
    internal TaskCompletionSource<string> Reply { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

/// <summary>
/// Hands recruiter messages to a short-lived agent over MCP and takes its draft back. Nothing is
/// stored: a task lives only while its Request waits.
/// </summary>
public sealed class JobReplyInbox
{
    public static IReadOnlyList<string> WorkerTools { get; } = ["job_pending_replies", "job_submit_reply"];
    // A draft must come within this long of the latest claim.
    static readonly TimeSpan ClaimLife = TimeSpan.FromMinutes(2);
    static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(3);

    readonly List<JobReplyTask> _tasks = [];

    /// <summary>
    /// Queues the message for the worker key, runs the agent with a deadline token (timeout, or
    /// three minutes when null) and returns the accepted draft, or null when the agent ends or the
    /// deadline passes without one. The agent is stopped once a draft is in; only the caller's
    /// token throws.
    /// </summary>
    public async Task<string?> Request(string key, string position, string facts, string message,
        Func<CancellationToken, Task> run, CancellationToken token, TimeSpan? timeout, string recordId)
    {
        var task = new JobReplyTask(Guid.NewGuid().ToString("N"), key, recordId, position, facts, message);
        lock (_tasks) _tasks.Add(task);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout ?? DefaultTimeout);
        try
        {
            var running = run(deadline.Token);
            try { await Task.WhenAny(task.Reply.Task, running).WaitAsync(deadline.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            deadline.Cancel();
            try { await running; }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            return task.Reply.Task.IsCompleted ? task.Reply.Task.Result : null;
        }
        finally { lock (_tasks) _tasks.Remove(task); }
    }

    /// <summary>
    /// The owner's waiting task, optionally only for one record. Claiming again returns the same
    /// task and renews the claim.
    /// </summary>
    public JobReplyTask? Claim(string owner, DateTimeOffset now, string? record)
    {
        lock (_tasks)
        {
            var task = _tasks.FirstOrDefault(task => task.Owner == owner && !task.Reply.Task.IsCompleted
                && (record == null || task.Record == record));
            if (task != null) task.Claimed = now;
            return task;
        }
    }

    /// <summary>
    /// False without a live claim by owner on that id, or for a draft IsReply refuses; a refused
    /// draft leaves the claim live, so the agent may try again.
    /// </summary>
    public bool Submit(string owner, string id, string reply, DateTimeOffset now)
    {
        lock (_tasks)
        {
            var task = _tasks.FirstOrDefault(task => task.Id == id && task.Owner == owner);
            return task?.Claimed is { } claimed && now - claimed < ClaimLife
                && JobConversation.IsReply(reply) && task.Reply.TrySetResult(reply.Trim());
        }
    }
}
