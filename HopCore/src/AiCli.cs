namespace Hop.Core;
/// <summary>The three supported local AI engines.</summary>
public enum AiCli
{
    /// <summary>
    /// Explicit values keep each engine's number fixed if members are reordered.
    /// </summary>
    Codex = 0,
    Claude = 1,
    CodeBuddy = 2,
}
