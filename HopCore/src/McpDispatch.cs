namespace Hop.Core;

/// <summary>What the Worker must carry over from a tool result, if anything.</summary>
/// <param name="Session">A keep-alive to store under the client's key.</param>
/// <param name="ClientKey">The client those concern.</param>
public readonly record struct McpDispatch(
    int StatusCode,
    string Body,
    string? Session = null,
    string? ClientKey = null);
