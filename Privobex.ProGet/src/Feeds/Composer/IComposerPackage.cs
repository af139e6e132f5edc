/*
 * Turns a Composer package's manifest into the metadata the feed displays: a download path and
 * file name, six named dependency groups, short properties and HTML blocks. Every member reads the
 * shared Manifest, and each one handles a null manifest by returning empty content. All manifest
 * text is HTML-encoded before it goes into markup. FormatLink and IsLinkable decide whether a URL
 * is rendered as an anchor or as plain encoded text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Privobex.ProGet.Feeds.Composer
{
    public interface IComposerPackage : IPackageMetadata
    {
        ComposerManifest Manifest { get; }

        /// <summary>
        /// Example: Name "vendor-lib" and Version "1.2.0" give "download/vendor-lib/1.2.0.zip",
        /// while FileName gives "vendor-lib-1.2.0.zip".
        /// </summary>
        string IPackageMetadata.DownloadUrl => $"download/{this.Name}/{this.Version}.zip";

        string IPackageMetadata.FileName => $"{this.Name}-{this.Version}.zip";

        /// <summary>
        /// The six groups are always returned with the same titles in the same order. A null
        /// manifest or a null list gives an empty group rather than leaving the group out.
        /// </summary>
        IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => [
            new("Dependencies", this.Manifest?.Dependencies ?? []),
            new("Dev Dependencies", this.Manifest?.DevDependencies ?? []),
            new("Provides", this.Manifest?.ProvideDependencies ?? []),
            new("Conflicts", this.Manifest?.ConflictDependencies ?? []),
            new("Replace", this.Manifest?.ReplaceDependencies ?? []),
            new("Suggested Dependencies", this.Manifest?.SuggestedDependencies ?? [])
        ];

        IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties
        {
            get
            {
                var displayProperties = new List<TitledItem<FormattedText>>();
                // A null manifest returns an empty list, not null, so callers can iterate without
                // a check.
                if (Manifest is null)
                    return displayProperties;

                displayProperties.Add(new("Type", new(Manifest.PackageType, TextFormat.Text)));
                // Both a null Bin and an empty Bin fail this test, because null?.Length > 0
                // evaluates to false.
                if (Manifest.Bin?.Length > 0)
                    displayProperties.Add(new("Bin", new($"[{string.Join(',', Manifest.Bin)}]", TextFormat.Text)));
                if (!string.IsNullOrWhiteSpace(Manifest.Homepage))
                    displayProperties.Add(new("Homepage", new(IsLinkable(Manifest.Homepage)
                        ? $"<a href=\"{WebUtility.HtmlEncode(Manifest.Homepage)}\" target=\"_blank\" >{WebUtility.HtmlEncode(Manifest.Homepage)}</a>"
                        : WebUtility.HtmlEncode(Manifest.Homepage), TextFormat.Html)));

                return displayProperties;
            }
        }

        IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks
        {
            get
            {
                var displayBlocks = new List<TitledItem<FormattedText>>();
                if (Manifest is null)
                    return displayBlocks;
                
                // Each keyword is encoded inside its own span, and the spans are joined with
                // spaces inside one paragraph.
                if (Manifest.Keywords.Length > 0)
                    displayBlocks.Add(new("Keywords", new($"<p class=\"tags\" >{string.Join(" ", Manifest.Keywords.Select(t => $"<span>{WebUtility.HtmlEncode(t)}</span>"))}</p>", TextFormat.Html)));
                // Each author becomes one table row with four parts: the name, the role in
                // parentheses only when it is not blank, the email, and the homepage passed
                // through FormatLink.
                if (Manifest.Authors?.Length > 0)
                    displayBlocks.Add(new("Authors",
                        new(
                            $"<div class=\"ah-table\" ><table><tbody>{
                                string.Join("", Manifest.Authors.Select(f => $"<tr><td>{WebUtility.HtmlEncode(f.Name)}{(string.IsNullOrWhiteSpace(f.Role) ? string.Empty : $"({WebUtility.HtmlEncode(f.Role)})")}</td><td>{WebUtility.HtmlEncode(f.Email)}</td><td>{(f.Homepage is null ? string.Empty : FormatLink(f.Homepage))}</td></tr>"))
                            }</tbody></table></div>", TextFormat.Html)));

                // Adds one row for each support channel that is not blank, in a fixed order. If
                // every channel is blank it returns an empty string.
                static string formatSupport(ComposerManifest.ComposerSupport support)
                {
                    string ret = string.Empty;
                    if (!string.IsNullOrWhiteSpace(support.Email))
                        ret += "<tr><td>Email</td><td>" + FormatLink(support.Email) + "</td></tr>";
                    if (!string.IsNullOrWhiteSpace(support.Issues))
                        ret += "<tr><td>Issues</td><td>" + FormatLink(support.Issues) + "</td></tr>";
                    if (!string.IsNullOrWhiteSpace(support.Forum))
                        ret += "<tr><td>Forums</td><td>" + FormatLink(support.Forum) + "</td></tr>";
                    if (!string.IsNullOrWhiteSpace(support.Wiki))
                        ret += "<tr><td>Wiki</td><td>" + FormatLink(support.Wiki) + "</td></tr>";
                    if (!string.IsNullOrWhiteSpace(support.Irc))
                        ret += "<tr><td>IRC</td><td>" + FormatLink(support.Irc) + "</td></tr>";
                    if (!string.IsNullOrWhiteSpace(support.Source))
                        ret += "<tr><td>Source</td><td>" + FormatLink(support.Source) + "</td></tr>";
                    if (!string.IsNullOrWhiteSpace(support.Docs))
                        ret += "<tr><td>Docs</td><td>" + FormatLink(support.Docs) + "</td></tr>";
                    if (!string.IsNullOrWhiteSpace(support.Rss))
                        ret += "<tr><td>RSS</td><td>" + FormatLink(support.Rss) + "</td></tr>";
                    if (!string.IsNullOrWhiteSpace(support.Chat))
                        ret += "<tr><td>Chat</td><td>" + FormatLink(support.Chat) + "</td></tr>";
                    if (!string.IsNullOrWhiteSpace(support.Security))
                        ret += "<tr><td>Security</td><td>" + FormatLink(support.Security) + "</td></tr>";
                    return ret;
                }

                // The block is added whenever Support is non-null, so a Support object whose
                // channels are all blank renders an empty table.
                if (Manifest.Support is not null)
                    displayBlocks.Add(new("Support", new($"<div class=\"ah-table\" ><table><tbody>{formatSupport(Manifest.Support)}</tbody></table></div>", TextFormat.Html)));

                return displayBlocks;
            }
        }

        /// <summary>
        /// The value is encoded once, and the same encoded string is used for both the href and the
        /// link text. When the URL cannot be linked, only the encoded text is returned.
        /// </summary>
        internal static string FormatLink(string url)
        {
            var encoded = WebUtility.HtmlEncode(url);
            return IsLinkable(url) ? $"<a href=\"{encoded}\" target=\"_blank\">{encoded}</a>" : encoded;
        }

        /// <summary>
        /// A URL is linkable only if it is absolute after trimming and its scheme is not
        /// javascript, vbscript or data. Uri.Scheme is lowercase, so "JavaScript:" is rejected too.
        /// A null url fails TryCreate and returns false.
        /// </summary>
        private static bool IsLinkable(string url)
        {
            return Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
                && uri.Scheme is not ("javascript" or "vbscript" or "data");
        }
    }
}
