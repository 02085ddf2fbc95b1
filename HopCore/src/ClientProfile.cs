namespace Hop.Core;

/// <summary>A client profile: name, path, collection, URL property and whether it is typed.</summary>
public sealed record ClientProfile(string Name, string Path, string Collection, string UrlProperty, bool Typed)
{
}
