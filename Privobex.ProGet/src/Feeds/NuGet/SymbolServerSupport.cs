namespace Privobex.ProGet.Feeds.NuGet;

/// <summary>
/// Which symbol package format a NuGet feed's symbol server accepts and serves.
/// </summary>
public enum SymbolServerSupport
{
    Disabled,
    /// <summary>Standard .snupkg packages.</summary>
    Snupkg,
    /// <summary>Symbols inside .symbols.nupkg packages.</summary>
    Legacy,
    /// <summary>Both formats.</summary>
    Mixed
}
