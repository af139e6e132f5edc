/*
 * Supplies default Pub implementations of the package metadata members, all derived from the
 * Pubspec plus the name and version. It builds the download path and file name, one dependency
 * group, and homepage and repository display entries. An implementing type only has to supply
 * Pubspec and the base metadata.
 */
#nullable enable

namespace Privobex.ProGet.Feeds.Pub
{
    public interface IPubPackage : IPackageMetadata
    {
        Pubspec Pubspec { get; }

        /// <summary>
        /// A relative path; for example, name "foo" and version "1.2.0" give
        /// "packages/foo/versions/1.2.0.tar.gz".
        /// </summary>
        string IPackageMetadata.DownloadUrl => $"packages/{this.Name}/versions/{this.Version}.tar.gz";
        string IPackageMetadata.FileName => $"{this.Name}-{this.Version}.tar.gz";

        /// <summary>
        /// Every Pubspec dependency goes into a single group called "Dependencies", built from the
        /// dependency's key and value.
        /// </summary>
        IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => [
            new DisplayableDependencyGroup(
                "Dependencies",
                this.Pubspec.Dependencies.Select(d => IDisplayableDependency.CreateDefault(d.Key, d.Value))
            )
        ];

        IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties
        {
            get
            {
                // The value is HTML-encoded before use, and only absolute http or https URLs
                // become anchors; any other value is shown as encoded plain text.
                static TitledItem<FormattedText> url(string name, string value){
                    string encodedUrl = System.Text.Encodings.Web.HtmlEncoder.Default.Encode(value);
                    if (System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri)
                        && (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps))
                    {
                        return new(name, new FormattedText($"<a href=\"{encodedUrl}\" target=\"_blank_\">{encodedUrl}</a>", TextFormat.Html));
                    }

                    return new(name, new FormattedText(encodedUrl, TextFormat.Html));
                }
                
                var list = new List<TitledItem<FormattedText>>();

                // Homepage comes before Repository, and null or empty values are skipped, so the
                // list can be empty.
                if (!string.IsNullOrEmpty(this.Pubspec.Homepage))
                    list.Add(url("Homepage", this.Pubspec.Homepage));

                if (!string.IsNullOrEmpty(this.Pubspec.Repository))
                    list.Add(url("Repository", this.Pubspec.Repository));

                return list;
            }
        }

        IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];
    }
}
