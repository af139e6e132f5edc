/*
 * Gives Cargo packages default implementations of the shared package metadata members, all derived
 * from Name, Version and the parsed Manifest. These members build the relative download path and
 * file name and sort dependencies into display groups. They also produce property rows and HTML
 * blocks for features, categories and keywords. Every manifest access is null-conditional, so a
 * package without a manifest still yields groups and empty lists. Any text placed into HTML is
 * encoded first.
 */
namespace Privobex.ProGet.Feeds.Cargo
{
    public interface ICargoPackage : IPackageMetadata
    {
        CargoMetadata Manifest { get; }

        /// <summary>
        /// Relative path; for Name "rand" and Version "0.8.5" it is "crates/rand/0.8.5/download",
        /// and the file name is "rand-0.8.5.crate".
        /// </summary>
        string IPackageMetadata.DownloadUrl => $"crates/{this.Name}/{this.Version}/download";
        string IPackageMetadata.FileName => $"{this.Name}-{this.Version}.crate";

        IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups
        {
            get
            {
                // These three groups are always present, each empty when the manifest or its list
                // is missing.
                var groups = new List<DisplayableDependencyGroup>
                {
                    new ("Dependencies", this.Manifest?.Dependencies ?? []),
                    new ("Dev Dependencies", this.Manifest?.DevDependencies ?? []),
                    new ("Build Dependencies", this.Manifest?.BuildDependencies ?? []),
                };
                // Target dependencies get one group per (Target, Dependency) pair. For example,
                // "cfg(windows)" with "dev-dependencies" is titled "Target cfg(windows)
                // dev-dependencies", and a blank Dependency leaves just "Target cfg(windows)".
                // Without target dependencies, a single empty placeholder group is added instead.
                groups.AddRange(this.Manifest?
                        .TargetDependencies?
                        .GroupBy(d => (d.Target, d.Dependency), d => d)
                        .Select(g => new DisplayableDependencyGroup($"Target {g.Key.Target}" + (string.IsNullOrWhiteSpace(g.Key.Dependency) ? "" : $" {g.Key.Dependency}"), g))
                    ?? [new DisplayableDependencyGroup("Trgets", [])]);
                return groups;
            }
        }

        /// <summary>
        /// Extended information to display
        /// </summary>
        IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties
        {
            get
            {
                static TitledItem<FormattedText> url(string name, string value)
                {
                    // Only absolute http or https URLs become links; any other value is shown as
                    // plain text.
                    if (!System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri)
                        || (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps))
                    {
                        return new TitledItem<FormattedText>(name, new FormattedText(value, TextFormat.Text));
                    }

                    // The same encoded value is used for both the href and the link text.
                    var encoded = System.Text.Encodings.Web.HtmlEncoder.Default.Encode(value);
                    return new TitledItem<FormattedText>(
                        name,
                        new FormattedText($"<a href=\"{encoded}\" target=\"_blank_\">{encoded}</a>", TextFormat.Html)
                    );
                }

                var properties = new List<TitledItem<FormattedText>>();

                // Authors are listed only when the array has at least one entry, joined with ", ".
                if (this.Manifest?.Authors is { Length: > 0 } authors)
                {
                    properties.Add(
                        new TitledItem<FormattedText>("Authors", new FormattedText(string.Join(", ", authors), TextFormat.Text))
                    );
                }

                if (!string.IsNullOrWhiteSpace(this.Manifest?.Homepage))
                {
                    properties.Add(
                        url("Homepage", this.Manifest.Homepage)
                    );
                }

                if (!string.IsNullOrWhiteSpace(this.Manifest?.Repository))
                {
                    properties.Add(
                        url("Repository", this.Manifest.Repository)
                    );
                }

                return properties;
            }
        }


        IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks
        {
            get
            {
                // Each tag is HTML-encoded inside its own span, and a null tag becomes an empty
                // span.
                static string renderTags(string[] values)
                {
                    var encoder = System.Text.Encodings.Web.HtmlEncoder.Default;
                    return $"<p class=\"tags\" >{string.Join(" ", values.Select(t => "<span>" + encoder.Encode(t ?? string.Empty) + "</span>"))}</p>";
                }

                var blocks = new List<TitledItem<FormattedText>>();

                // Features2 is used when present, otherwise Features.
                var features = this.Manifest?.Features2 ?? this.Manifest?.Features;
                if (features is { Count: > 0 })
                {
                    // Renders one table row; a feature with no entries shows an italic "default"
                    // in place of a list.
                    string renderFeature(KeyValuePair<string, string[]> feature)
                    {
                        var encoder = System.Text.Encodings.Web.HtmlEncoder.Default;
                        return $"<tr><td>{encoder.Encode(feature.Key ?? string.Empty)}</td><td>{(feature.Value.Length > 0 ? encoder.Encode(string.Join(", ", feature.Value)) : "<i style=\"opacity: 0.6;\">default</i>")}</td></tr>";
                    }

                    blocks.Add(
                        new TitledItem<FormattedText>("Features", new FormattedText($"<div class=\"ah-table\" ><table><tbody>{string.Join("", features.Select(renderFeature))}</tbody></table></div>", TextFormat.Html))
                    );
                }

                // Categories and keywords appear as tag blocks only when their arrays are
                // non-empty.
                if (this.Manifest?.Categories is { Length: > 0 })
                {
                    blocks.Add(
                        new TitledItem<FormattedText>("Categories", new FormattedText(renderTags(this.Manifest.Categories), TextFormat.Html))
                    );
                }
                if (this.Manifest?.Keywords is { Length: > 0 })
                {
                    blocks.Add(
                        new TitledItem<FormattedText>("Keywords", new FormattedText(renderTags(this.Manifest.Keywords), TextFormat.Html))
                    );
                }

                return blocks;
            }
        }
    }
}
