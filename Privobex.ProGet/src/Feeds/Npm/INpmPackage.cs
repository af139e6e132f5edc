/*
 * Supplies the npm-specific default implementations of IPackageMetadata by reading the package's
 * RawJson manifest and its PUrl. The download path and file name come from the PUrl name, group
 * and version. Display properties, blocks and dependency groups come from private iterators that
 * read known manifest keys; each getter copies their output into a read-only list. Static helpers
 * render a URL as a link or as plain text, resolve a license declaration from "license" or the
 * older "licenses" field, and read any property as a string.
 */
using System.CodeDom.Compiler;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Web;
using Privobex.ProGet.Licenses;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace Privobex.ProGet.Feeds.Npm;

public partial interface INpmPackage : IPackageMetadata
{
    /// <summary>
    /// JSON whose top-level keys are read by every member below; the TryGetProperty calls on it
    /// require a JSON object, or JsonElement throws.
    /// </summary>
    JsonElement RawJson { get; }


    string IPackageMetadata.DownloadUrl
    {
        get
        {
            // Name, group and version are each URI-escaped separately, so the slashes added here
            // stay as separators. For name "left-pad" and version "1.3.0" the result is
            // "left-pad/-/left-pad-1.3.0.tgz", with no leading slash.
            var pUrl = this.PUrl;
            string escapedName = Uri.EscapeDataString(pUrl.Name.Name);
            string escapedVersion = Uri.EscapeDataString(pUrl.Version);
            string path = $"{escapedName}/-/{escapedName}-{escapedVersion}.tgz";
            if (pUrl.Name.Group != null)
            {
                // A scoped package gets its escaped group prepended as one more path segment.
                path = $"{Uri.EscapeDataString(pUrl.Name.Group)}/{path}";
            }
            return path;
        }
    }
    /// <summary>
    /// Unlike DownloadUrl, this name is not escaped and carries no group.
    /// </summary>
    string IPackageMetadata.FileName => $"{this.PUrl.Name.Name}-{this.PUrl.Version}.tgz";

    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties
    {
        get
        {
            var props = new List<TitledItem<FormattedText>>();
            // The iterator runs again on every access, so each caller gets a fresh snapshot of
            // RawJson.
            props.AddRange(this.GetProperties());
            return props.AsReadOnly();
        }
    }
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks
    {
        get
        {
            var props = new List<TitledItem<FormattedText>>();
            props.AddRange(this.GetBlocks());
            return props.AsReadOnly();
        }
    }

    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups
    {
        get
        {
            var groups = new List<DisplayableDependencyGroup>();
            // Groups come out in this order, and each key is paired with the title shown for it.
            groups.AddRange(this.GetDependencyGroups(
                ("dependencies", "Dependencies"),
                ("devDependencies", "Development Dependencies"),
                ("optionalDependencies", "Optional Dependencies"),
                ("bundleDependencies", "Bundled Dependencies"),
                ("peerDependencies", "Peer Dependencies")
            ));
            return groups.AsReadOnly();
        }
    }

    /// <summary>
    /// Group 1 is an optional lowercase prefix before a colon, and group 2 is the rest.
    /// "gitlab:user/repo" gives "gitlab" and "user/repo"; plain "user/repo" leaves group 1 empty.
    /// </summary>
    [GeneratedRegex("^((?<1>[a-z]+):)?(?<2>.+)$", RegexOptions.ExplicitCapture)]
    private static partial Regex AbbreviatedRepoRegex();
    private IEnumerable<TitledItem<FormattedText>> GetProperties()
    {
        if (this.RawJson.TryGetProperty("homepage", out var homepage))
            yield return new TitledItem<FormattedText>("Homepage", CreateUrl(homepage.ToString()));

        // Only the object form of "bugs" with a "url" is shown; any other form yields no row.
        if (this.RawJson.TryGetProperty("bugs", out var bugs) && bugs.ValueKind == JsonValueKind.Object && bugs.TryGetProperty("url", out var bugsUrl))
            yield return new TitledItem<FormattedText>("Bugs", CreateUrl(bugsUrl.ToString()));

        // https://docs.npmjs.com/cli/v7/configuring-npm/package-json#repository
        if (this.RawJson.TryGetProperty("repository", out var repository))
        {
            string? repoUrl = null;
            if (repository.ValueKind == JsonValueKind.Object && repository.TryGetProperty("url", out var directUrl))
            {
                repoUrl = directUrl.ToString();
            }
            else if (repository.ValueKind == JsonValueKind.String)
            {
                // attempt to convert to an "official" url to avoid git+ssh redirects to requesting a private key
                var match = AbbreviatedRepoRegex().Match(repository.ToString());
                if (match.Success)
                {
                    // Any prefix other than these three, including no prefix at all, maps to
                    // GitHub.
                    repoUrl = match.Groups[1].ValueSpan switch
                    {
                        "bitbucket" => $"git+https://bitbucket.org/{match.Groups[2].ValueSpan}.git",
                        "gitlab" => $"git+https://gitlab.com/{match.Groups[2].ValueSpan}.git",
                        "gist" => $"git+https://gist.github.com/{match.Groups[2].ValueSpan}.git",
                        _ => $"git+https://github.com/{match.Groups[2].ValueSpan}.git",
                    };
                }
            }

            if (!string.IsNullOrEmpty(repoUrl) && repoUrl.StartsWith("git+") && repoUrl.EndsWith(".git"))
            {
                repoUrl = repoUrl["git+".Length..^".git".Length];
                yield return new TitledItem<FormattedText>("Repository", CreateUrl(repoUrl));
            }
        }

        if (this.RawJson.TryGetProperty("author", out var author))
        {
            // The string form is shown verbatim, while the object form shows only its "name".
            if (author.ValueKind == JsonValueKind.String)
                yield return new TitledItem<FormattedText>("Author", new FormattedText(author.ToString(), TextFormat.Text));
            else if (author.ValueKind == JsonValueKind.Object && author.TryGetProperty("name", out var authorName))
                yield return new TitledItem<FormattedText>("Author", new FormattedText(authorName.ToString(), TextFormat.Text));
        }
    }

    internal static FormattedText CreateUrl(string url)
    {
        // Relative URLs and schemes other than http or https become plain text, so only http(s)
        // values turn into links.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return new FormattedText(url, TextFormat.Text);

        // The href is attribute-encoded and the link text is HTML-encoded, so manifest text cannot
        // break out of the markup.
        return new FormattedText($"<a href=\"{HttpUtility.HtmlAttributeEncode(url)}\" target=\"_blank\">{HttpUtility.HtmlEncode(url)}</a>", TextFormat.Html);
    }

    private IEnumerable<TitledItem<FormattedText>> GetBlocks()
    {
        // An empty or non-array "keywords" yields no block; each keyword is HTML-encoded into its
        // own span.
        if (this.RawJson.TryGetProperty("keywords", out var keywords) && keywords.ValueKind == JsonValueKind.Array && keywords.GetArrayLength() > 0)
            yield return new TitledItem<FormattedText>("Keywords", new FormattedText($"<p class=\"tags\" >{string.Join(" ", keywords.EnumerateArray().Select(t => $"<span>{WebUtility.HtmlEncode(t.ToString())}</span>"))}</p>", TextFormat.Html));
    }

    private IEnumerable<DisplayableDependencyGroup> GetDependencyGroups(params (string Key, string Title)[] groups)
    {
        foreach (var (key, title) in groups)
        {
            var group = new List<IDisplayableDependency>();
            // An object maps names to version specs, while an array such as bundled names lists
            // names only, so it gets an empty version; other value kinds add nothing.
            if (this.RawJson.TryGetProperty(key, out var dependencies))
            {
                if (dependencies.ValueKind == JsonValueKind.Object)
                {
                    foreach (var dependency in dependencies.EnumerateObject())
                    {
                        group.Add(IDisplayableDependency.CreateDefault(dependency.Name, dependency.Value.ToString()));
                    }
                }
                else if (dependencies.ValueKind == JsonValueKind.Array)
                {
                    foreach (var dependency in dependencies.EnumerateArray())
                    {
                        group.Add(IDisplayableDependency.CreateDefault(dependency.ToString(), string.Empty));
                    }
                }
            }

            // Groups with no entries are left out.
            if (group.Count > 0)
                yield return new DisplayableDependencyGroup(title, group);
        }
    }

    internal static PackageLicenseDeclaration GetLicenseDeclaration(JsonElement rawJson)
    {
        // https://docs.npmjs.com/cli/v8/configuring-npm/package-json#license
        // https://github.com/npm/cli/blob/563f539f3574c56917cb87598d201ce9b89dab4a/lib/utils/npm-usage.js#L122-L160
        if (rawJson.TryGetProperty("license", out var licenseExpr))
        {
            // Once "license" is present, its result is returned even when it is None, and
            // "licenses" is never consulted.
            return ExtractLicense(licenseExpr);
        }

        // now check the deprecated `licenses` field
        if (rawJson.TryGetProperty("licenses", out var licenseExprsEl) && licenseExprsEl.ValueKind == JsonValueKind.Array)
        {
            var spdxCodes = new List<string>();

            foreach (var element in licenseExprsEl.EnumerateArray())
            {
                var decl = ExtractLicense(element);
                // The first file-based entry wins outright, and entries that resolve to None are
                // skipped.
                if (decl is PackageLicenseDeclaration.File file)
                    return file;
                if (decl is not PackageLicenseDeclaration.Spdx spdx)
                    continue;

                spdxCodes.AddRange(spdx.SpdxCodes);
            }

            // if none of the codes are file-based, then return the SPDX codes
            if (spdxCodes.Count > 0)
            {
                return new PackageLicenseDeclaration.Spdx(spdxCodes.ToArray());
            }
        }

        // else no license is found
        return new PackageLicenseDeclaration.None();
    }
    /// <summary>
    /// Accepts either a string or an object's "type" value; null, empty or whitespace results give
    /// None.
    /// </summary>
    private static PackageLicenseDeclaration ExtractLicense(JsonElement element)
    {
        string? licenseExpr = null;
        if (element.ValueKind == JsonValueKind.String)
        {
            licenseExpr = element.GetString();
        }
        else if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty("type", out var typeEl))
        {
            licenseExpr = typeEl.ToString();
        }

        if (!string.IsNullOrWhiteSpace(licenseExpr))
        {
            // The prefix match ignores case, so "SEE LICENSE IN LICENSE.md" gives File
            // "package/LICENSE.md".
            if (licenseExpr.StartsWith("SEE LICENSE IN ", StringComparison.OrdinalIgnoreCase))
            {
                var file = licenseExpr.AsSpan()["SEE LICENSE IN ".Length..];
                // npm normalization typically strips "./" from the front, so we add it back for ProGet's package view
                return new PackageLicenseDeclaration.File($"package/{file}");
            }
            else
            {
                // note that we could use NuGetLicenseExpression.Parse() here to get more accurate codes, but not everyone
                // provides valid expressions, so there might be cases where an SPDX exception is thrown
                return new PackageLicenseDeclaration.Spdx([licenseExpr]);
            }
        }

        return new PackageLicenseDeclaration.None();
    }

    /// <summary>
    /// The value is the element's ToString form, so objects and arrays come back as their raw JSON
    /// text rather than null.
    /// </summary>
    internal static bool TryGetProperty(JsonElement rawJson, string name, [MaybeNullWhen(false)] out object value)
    {
        if (rawJson.TryGetProperty(name, out var el))
        {
            value = el.ToString();
            return true;
        }

        value = null;
        return false;
    }
}
