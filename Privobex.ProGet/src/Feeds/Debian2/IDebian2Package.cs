/*
 * Exposes Debian package data through the general package-metadata interface. File name, download
 * URL and the single dependency group are derived from Distro, Component, Architecture and raw
 * control properties looked up by name. Static helpers split a Description field into a one-line
 * summary and the rest of the text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Licenses;
using Privobex.Web;
#nullable enable

namespace Privobex.ProGet.Feeds.Debian2;

public partial interface IDebian2Package : IPackageMetadata
{
    string Component { get; }
    string Architecture { get; }
    string Distro { get; }
    bool TryGetProperty(string name, [MaybeNullWhen(false)] out string value);

    public string? Homepage => this.TryGetProperty("Homepage", out var value) ? value : null;

    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => [new("Dependencies", this.GetDependencies())];
    /// <summary>
    /// For example, distro d, component main, name foo, version 1.0 and arch amd64 give
    /// "d/main/foo_1.0_amd64.deb".
    /// </summary>
    string IPackageMetadata.FileName => $"{this.Distro}/{this.Component}/{this.Name}_{this.Version}_{this.Architecture}.deb";
    string? IPackageMetadata.DownloadUrl => Debian2Feed.GetRelativeDownloadUrl(this.Distro, this.Component, this.Architecture, this.Name!, this.Version!.OriginalString);
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties => [];
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];
    PackageLicenseDeclaration IPackageMetadata.LicenseDeclaration => new PackageLicenseDeclaration.None();

    /// <summary>
    /// A single-line value is returned untrimmed, a value starting with a newline gives null, and
    /// "foo \n bar" gives "foo".
    /// </summary>
    public static string? GetSummary(Dictionary<string, string> header)
    {
        if (!header.TryGetValue("Description", out var description))
            return null;

        var newlineIndex = description.IndexOf('\n');
        return newlineIndex switch
        {
            -1 => description,
            0 => null,
            _ => description.AsSpan(0, newlineIndex).Trim().ToString(),
        };
    }
    /// <summary>
    /// Returns the trimmed text after the first newline, so a single-line description gives null.
    /// </summary>
    public static FormattedText? GetDescription(Dictionary<string, string> header)
    {
        if (header.TryGetValue("Description", out var description))
        {
            // cut off summary line
            var newlineIndex = description.IndexOf('\n');
            if (newlineIndex >= 0)
                return new FormattedText(description.AsSpan(newlineIndex + 1).Trim().ToString(), TextFormat.Text);
        }

        return null;
    }

    /// <summary>
    /// Group 1 is the name up to whitespace or "(", and group 2 is the optional text in
    /// parentheses; "libc6 (&gt;= 2.34)" gives "libc6" and "&gt;= 2.34".
    /// </summary>
    [GeneratedRegex(@"^(?<1>[^\s(]+)\s*(\((?<2>[^)]+)\))?$", RegexOptions.ExplicitCapture)]
    private static partial Regex DependencyRegex();

    bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object? value)
    {
        var found = this.TryGetProperty(name, out string? text);
        value = text;
        return found;
    }

    /// <remarks>
    /// This implementation is a guess, based on the format of the dependency standard line, since no proper documentation
    /// was found.
    /// </remarks>
    private IEnumerable<IDisplayableDependency> GetDependencies()
    {
        if (!this.TryGetProperty("Depends", out string? value))
            yield break;

        // Entries that fail the regex, such as the alternatives "a | b", are dropped.
        foreach (var dependency in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = DependencyRegex().Match(dependency);
            if (match.Success)
                yield return IDisplayableDependency.CreateDefault(match.Groups[1].Value, match.Groups[2].Value);
        }
    }
}
