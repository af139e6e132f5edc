namespace Privobex.ProGet.Feeds;

/// <summary>
/// The kinds of feed. Feeds and connectors parse their stored FeedType_Name with
/// Enum.Parse(ignoreCase: true), so every name here matches its code in Domains.FeedTypes without
/// regard to case (for example "npm", "VSIX", "PyPI", "APK").
/// </summary>
public enum FeedType
{
    /// <summary>
    /// Never stored; the lowest value, used to seed sorted sets of types.
    /// </summary>
    UNUSED,
    NuGet,
    Chocolatey,
    Npm,
    Bower,
    Maven,
    Maven2,
    Universal,
    PowerShell,
    Docker,
    RubyGems,
    Vsix,
    Asset,
    Debian,
    Debian2,
    Pypi,
    Helm,
    Rpm,
    Conda,
    Apk,
    Cran,
    Pub,
    Terraform,
    Cargo,
    Composer,
    Conan,
    OpenVsx,
    /// <summary>
    /// Legacy NuGet-protocol types with no code in Domains.FeedTypes; they are served under the
    /// "/nuget/" prefix like NuGet, Chocolatey and PowerShell.
    /// </summary>
    ProGet,
    Default
}
