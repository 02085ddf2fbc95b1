namespace Hop.Core;

/// <summary>
/// The person's one approval of AI control on this machine. Once given, every later MCP client is
/// let in without asking, until Revoke.
/// </summary>
public sealed class MachineApproval(BrowserSettings settings, Action save)
{
    private readonly SemaphoreSlim _prompt = new(1);
    // Cancelled and replaced by InvalidatePending; every prompt asked or queued before then hangs
    // on the old one.
    private CancellationTokenSource _pending = new();

    /// <summary>
    /// True at once for an approved machine. Otherwise asks, one prompt at a time, and records a
    /// yes. ask gets a token that ends with the caller's or with InvalidatePending.
    /// </summary>
    public async Task<bool> Authorize(Func<CancellationToken, Task<bool>> ask, CancellationToken token)
    {
        if (settings.AiMachineApproved) return true;
        using var current = CancellationTokenSource.CreateLinkedTokenSource(token, _pending.Token);
        await _prompt.WaitAsync(current.Token);
        try
        {
            // A client that queued behind an approving prompt is let in without a second one.
            if (settings.AiMachineApproved) return true;
            // A yes that arrives after the prompt was voided does not count.
            if (!await ask(current.Token) || current.IsCancellationRequested) return false;
            settings.AiMachineApproved = true;
            save();
            return true;
        }
        finally { _prompt.Release(); }
    }

    public void InvalidatePending() => Interlocked.Exchange(ref _pending, new()).Cancel();

    public void Revoke()
    {
        settings.AiMachineApproved = false;
        save();
    }
}
