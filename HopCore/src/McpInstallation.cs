namespace Hop.Core;

/// <summary>A satellite installation: its shown name, its digest, and the
/// worker key when the installation is cloud-backed.</summary>
public sealed record McpInstallation(string Name, string Digest, string? WorkerKey = null);
