/*
 * Gives Conda packages default implementations of the package-metadata members, deriving every
 * value from the Manifest that implementers supply. The file name and download path both join
 * name, version, build and extension, and the download path is prefixed with the subdir.
 * Dependency strings are split into name and version pairs, and the home, dev and doc links become
 * HTML display properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Web;
using Privobex.ProGet.Packages;
using Privobex.Web;

namespace Privobex.ProGet.Feeds.Conda;

public interface ICondaPackage : IPackageMetadata
{
    CondaPackageManifest Manifest { get; }
    FormattedText IPackageMetadata.Description => this.Manifest.Description == null ? null : new(this.Manifest.Description, TextFormat.Markdown);
    /// <summary>
    /// For example, name "numpy", version "1.26.0", build "py312_0" and extension ".conda" give
    /// "numpy-1.26.0-py312_0.conda".
    /// </summary>
    string IPackageMetadata.FileName => $"{this.Manifest.Name}-{this.Manifest.Version}-{this.Manifest.Build}{this.Manifest.Extension}";
    string IPackageMetadata.DownloadUrl => $"{this.Manifest.Subdir}/{this.Manifest.Name}-{this.Manifest.Version}-{this.Manifest.Build}{this.Manifest.Extension}";
    /// <summary>
    /// A non-empty remote icon URL is used first; otherwise the icon hash gives a relative icons
    /// path; with neither, the result is null.
    /// </summary>
    string IPackageMetadata.IconUrl => !string.IsNullOrEmpty(this.Manifest.RemoteIconUrl)
        ? this.Manifest.RemoteIconUrl
        : this.Manifest.IconHash != null
            ? $"icons/{this.Manifest.IconHash.FormatHex()}.png"
            : null;
    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups
    {
        get
        {
            // All dependencies go into a single group keyed by the subdir, so a manifest with no
            // dependencies yields an empty collection and not an empty group.
            if (this.Manifest.Dependencies.Length > 0)
                return [new(this.Manifest.Subdir, this.Manifest.Dependencies.Select(d => new CondaDependency(d)))];
            else
                return [];
        }
    }
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties
    {
        get
        {
            var properties = new List<TitledItem<FormattedText>>();
            static string formatUrl(string url)
            {
                // Only absolute http or https URLs become links; anything else is HTML-encoded and
                // shown as plain text.
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    return $"<a href=\"{HttpUtility.HtmlAttributeEncode(url)}\" target=\"_blank\">{HttpUtility.HtmlEncode(url)}</a>";
                return HttpUtility.HtmlEncode(url);
            }
            void addUrl(string title, string url)
            {
                if (!string.IsNullOrWhiteSpace(url))
                    properties.Add(new(title, new FormattedText(formatUrl(url), TextFormat.Html)));
            }
            void addUrls(string title, ImmutableArray<string> urls)
            {
                // Several URLs are joined with a break tag; an empty array adds no property.
                if (urls.Length > 0)
                    properties.Add(new(title, new FormattedText(string.Join("</br> ", urls.Select(formatUrl)), TextFormat.Html)));
            }

            addUrl("Home", this.Manifest.Home);
            addUrls("Dev", this.Manifest.DevUrl);
            addUrl("Doc", this.Manifest.DocUrl);

            return properties;
        }
    }
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];

    private sealed class CondaDependency : IDisplayableDependency
    {
        public CondaDependency(string s)
        {
            // The split is at the first space or comparison character, so "python >=3.8" gives
            // name "python" and version ">=3.8", while "numpy" alone gives an empty version.
            var index = s.AsSpan().IndexOfAny([' ', '<', '>', '=']);
            if (index == -1)
            {
                this.DisplayName = s;
                this.DisplayVersion = string.Empty;
            }
            else
            {
                this.DisplayName = s[..index].Trim();
                this.DisplayVersion = s[index..].Trim();
            }
        }
        public string DisplayName { get; }
        public string DisplayVersion { get; }
    }
}
