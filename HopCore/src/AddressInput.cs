namespace Hop.Core;

/// <summary>
/// What the address bar text turned out to be: nothing, a site to open, a search, or neither.
/// </summary>
public abstract record AddressInput
{
    public sealed record Empty : AddressInput
    {
        public static Empty Instance { get; } = new();
    }

    public sealed record Invalid : AddressInput
    {
        public static Invalid Instance { get; } = new();
    }

    public sealed record Open(WebAddress Address) : AddressInput;

    public sealed record Search(string Query) : AddressInput;
}
