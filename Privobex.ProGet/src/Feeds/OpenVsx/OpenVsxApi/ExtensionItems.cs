using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi;

/// <summary>
/// Represents the allVersionsItem object within an extension item.
/// https://github.com/eclipse-openvsx/openvsx/wiki/openvsx-api#allVersionsItem
/// </summary>
public sealed record ExtensionItem
{
    /// <summary>
    /// Gets the required name of the extension.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the required namespace of the extension.
    /// </summary>
    public required string Namespace { get; init; }

    /// <summary>
    /// Gets the required version of the extension.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>
    /// Gets the optional target platform this extension version is compatible with.
    /// </summary>
    /// <remarks>This should be one of "win32-ia32", "win32-x64", "win32-arm64", "linux-x64", "linux-arm64",
    /// "linux-armhf", "alpine-x64", "alpine-arm64", "darwin-x64", or "darwin-arm64".</remarks>
    public string? TargetPlatform { get; init; }

    /// <summary>
    /// Gets a value indicating whether a target platform is prerelease.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Prerelease { get; init; }

    /// <summary>
    /// Gets a value indicating whether or not a namespace is verified.
    /// </summary>
    /// <remarks>Namespaces can be verified by the namespace owner using the Eclipse Open VSX CLI (<c>ovsx verify-pat</c> command).</remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Verified { get; init; }

    /// <summary>
    /// Gets the publishing user of this extension.
    /// </summary>
    public PublishingUser? PublishedBy { get; init; }

    /// <summary>
    /// Gets an optional URL to download the version metadata.
    /// </summary>
    public string? AllVersionsUrl { get; init; }

    /// <summary>
    /// Gets an optional average number from 1 to 5 containing the ratings for this extension.
    /// </summary>
    /// <remarks>If an extension doesn't have ratings yet then it isn't part of the Eclipse Open VSX API response.</remarks>
    public double? AverageRating { get; init; }

    /// <summary>
    /// Gets the download count indicating the number of successful downloads for the target platform in the case of platform specific extensions.
    /// </summary>
    public long DownloadCount { get; init; }

    /// <summary>
    /// Gets an array of aliases for the version, this currently only supports <c>"latest"</c> and <c>"pre-release"</c>.
    /// </summary>
    public string[]? VersionAlias { get; init; }

    /// <summary>
    /// Gets the timestamp of the version indication.
    /// </summary>
    public required DateTime Timestamp { get; init; }

    /// <summary>
    /// Gets a value indicating whether the version preview.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Preview { get; init; }

    /// <summary>
    /// Gets the optional display name of the extension.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// Gets the display name namespace.
    /// </summary>
    public string? NamespaceDisplayName { get; init; }

    /// <summary>
    /// Gets the description of the extension.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets the list of categories the extension claims to belong to, which user can choose from when installing and filter searches by.
    /// </summary>
    /// <remarks>Extension Visual Studio Code categories: "Themes", "Snippets", "Programming Languages", "Linters", "Formatters", "Debuggers",
    /// "Keymaps", "Machine Learning", "Visualization", "Testing", "Extension Packs",
    /// "Data Science", "Other", "SCM Providers", "Notebooks", "Education", "Language Packs".</remarks>
    public ImmutableArray<string> Categories { get; init; }

    /// <summary>
    /// Gets the array of extension kind possibilities.
    /// </summary>
    /// <remarks>Extension kind values: <c>"workspace"</c>, <c>"ui"</c>, or <c>"executor"</c>.</remarks>
    public string[]? ExtensionKind { get; init; }

    /// <summary>
    /// Gets the list of predefined Eclipse Open VSX tags.
    /// </summary>
    /// <remarks>Eclipse Open VSX tags: "adapter", "azure", "chat-participant", "chat-participant-extension",
    /// "chat-participant-extension-pack", "chat-prompt-file",
    /// "debuggers", "formatters", "language-pack-fr", "languages", "linters", "mcp", "mcp-server",
    /// "python", "snippets", "syntax-highlighting", "themes", "values".</remarks>
    public ImmutableArray<string> Tags { get; init; }

    /// <summary>
    /// Gets the license of this extension.
    /// </summary>
    public string? License { get; init; }

    /// <summary>
    /// Gets the URL to the website of the extension.
    /// </summary>
    public string? Homepage { get; init; }

    /// <summary>
    /// Gets the URL of the public Git repository for this extension.
    /// </summary>
    public string? Repository { get; init; }

    /// <summary>
    /// Gets the sponsorship link if an extension owner is sponsored by their users.
    /// </summary>
    public string? SponsorLink { get; init; }

    /// <summary>
    /// Gets the URL to the issue tracker of this extension or an URL to contact the publishing user.
    /// </summary>
    public string? Bugs { get; init; }

    /// <summary>
    /// Gets the URL to the Markdown file content for further information about this extension.
    /// </summary>
    public string? Markdown { get; init; }

    /// <summary>
    /// Gets the mapping from the file type to a download URL of the file in the downloaded package content.
    /// </summary>
    public Dictionary<string, string>? Files { get; init; }

    /// <summary>
    /// Gets the VSCode ecosystem version mapping.
    /// </summary>
    public VsxEngines? Engines { get; init; }
}

/// <summary>
/// Represents the publishingUser object within an extension item.
/// https://github.com/eclipse-openvsx/openvsx/wiki/openvsx-api#publishingUser
/// </summary>
public sealed class PublishingUser
{
    /// <summary>
    /// Gets the required login name of the publishing user.
    /// </summary>
    public required string LoginName { get; init; }

    /// <summary>
    /// Gets the full name.
    /// </summary>
    public string? FullName { get; init; }

    /// <summary>
    /// Gets the optional URL to the avatar image.
    /// </summary>
    public string? AvatarUrl { get; init; }

    /// <summary>
    /// Gets the URL to the home page or profile page.
    /// </summary>
    public string? Homepage { get; init; }

    /// <summary>
    /// Gets the optional provider name of the publishing user.
    /// </summary>
    /// <remarks>Possible provider names: <c>"github"</c> if login is used using GitHub or <c>"eclipse"</c> if login using Eclipse account.</remarks>
    public string? Provider { get; init; }
}
