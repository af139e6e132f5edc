using Privobex.Serialization;

namespace Privobex.ProGet.Feeds.NuGet;

/// <summary>
/// Feed settings for NuGet, Chocolatey and PowerShell feeds; each flag is persisted with the rest of
/// the feed configuration.
/// </summary>
public sealed class NuGetFeedConfig : FeedConfig
{
    [Persistent]
    public SymbolServerSupport SymbolServerSupport { get; set; }
    [Persistent]
    public bool StripSymbolFiles { get; set; }
    /// <summary>
    /// Set when source code is stripped differently from symbol files (see <see cref="StripSourceCode"/>).
    /// </summary>
    [Persistent]
    public bool StripSourceCodeInvert { get; set; }
    [Persistent]
    public bool StripSignature { get; set; }
    [Persistent]
    public bool UseApiV3 { get; set; }
    [Persistent]
    public bool DisableApiV2 { get; set; }
    [Persistent]
    public bool ProxyIcons { get; set; }
    [Persistent]
    public bool IgnoreInvalidApiKeys { get; set; }
    [Persistent]
    public bool ExcludeAllDelistedPackages { get; set; }
    /// <summary>
    /// Set once a connector or client used a v2 query that a remote feed no longer supports.
    /// </summary>
    [Persistent]
    public bool V2DeprecatedQueriesUsed { get; set; }
    [Persistent]
    public bool HideV2DeprecatedQueriesUsedMessage { get; set; }

    /// <summary>
    /// Source code goes with the symbol files unless <see cref="StripSourceCodeInvert"/> is set.
    /// </summary>
    public bool StripSourceCode => this.StripSymbolFiles != this.StripSourceCodeInvert;
    /// <summary>
    /// Turning the symbol server on keeps a chosen format, or picks the standard .snupkg one.
    /// </summary>
    public bool SymbolServerEnabled
    {
        get => this.SymbolServerSupport != SymbolServerSupport.Disabled;
        set => this.SymbolServerSupport = !value ? SymbolServerSupport.Disabled : this.SymbolServerEnabled ? this.SymbolServerSupport : SymbolServerSupport.Snupkg;
    }
}
