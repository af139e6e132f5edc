/*
 * Supplies default members that turn an apk manifest into the generic package metadata shown to
 * users. Implementers provide ETag, Checksum, Manifest and the base metadata such as Name and
 * Version. The architecture, description, URL, dependencies and provides entries are read from
 * Manifest. From these, the display members build the file name, the download path, the dependency
 * groups and a URL property.
 */
using System.Diagnostics.CodeAnalysis;

namespace Privobex.ProGet.Feeds.Apk;

public interface IApkPackage : IPackageMetadata
{
    string ETag { get; }
    string Checksum { get; }
    PkgInfo Manifest { get; }

    string? Architecture => this.Manifest.Architecture;

    string? Url => AH.NullIf((string)this.Manifest["url"], string.Empty);
    IEnumerable<string>? Dependencies => (IEnumerable<string>?)this.Manifest["depend"];
    IEnumerable<string>? Provides => (IEnumerable<string>?)this.Manifest["provides"];

    string IPackageMetadata.DownloadUrl => $"{AH.CoalesceString(this.Architecture, "noarch")}/{((IPackageMetadata)this).FileName}";
    /// <summary>
    /// Built from Name and Version, so zlib 1.2.13-r3 gives "zlib-1.2.13-r3.apk"; DownloadUrl
    /// prefixes it with a directory derived from Architecture.
    /// </summary>
    string IPackageMetadata.FileName => $"{this.Name}-{this.Version}.apk";

    FormattedText? IPackageMetadata.Description
    {
        get
        {
            // Manifest descriptions are shown as plain text, not parsed as markup.
            if (this.Manifest.Description != null)
                return new(this.Manifest.Description, TextFormat.Text);
            return null;
        }
    }

    /// <summary>
    /// A manifest without "depend" or "provides" yields an empty group for it.
    /// </summary>
    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups =>
    [
        new("Requires", this.Dependencies.Select(r => new Dependency(r))),
        new("Provides", this.Provides.Select(p => new Dependency(p)))
    ];

    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties
    {
        get
        {
            if (!string.IsNullOrEmpty(this.Url))
            {
                // Only absolute http or https URLs become links, so other schemes from the
                // manifest never end up in an href.
                if (Uri.TryCreate(this.Url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    // The same encoded value fills both the href and the link text, so quotes or
                    // angle brackets in the manifest value stay text.
                    var encoded = System.Text.Encodings.Web.HtmlEncoder.Default.Encode(this.Url);
                    return [new TitledItem<FormattedText>("Url", new FormattedText($"<a href=\"{encoded}\" target=\"_blank_\">{encoded}</a>", TextFormat.Html))];
                }

                // A URL that is not absolute http(s) is still shown, but as plain text.
                return [new TitledItem<FormattedText>("Url", new FormattedText(this.Url, TextFormat.Text))];
            }
            else
            {
                return [];
            }
        }
    }

    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];

    private sealed class Dependency : IDisplayableDependency
    {
        public Dependency(string item)
        {
            // Splits at the first '=', '<' or '>', so "musl>=1.2.3" gives name "musl" and version
            // ">=1.2.3". An entry without any of these keeps the whole text as the name and an
            // empty version.
            var index = item.AsSpan().IndexOfAny(['=', '<', '>']);
            if (index >= 0)
            {
                this.DisplayName = item[..index];
                this.DisplayVersion = item[index..];
            }
            else
            {
                this.DisplayName = item;
                this.DisplayVersion = string.Empty;
            }
        }

        public string DisplayName { get; }
        public string DisplayVersion { get; }
    }
}
