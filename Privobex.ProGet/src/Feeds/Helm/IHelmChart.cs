/*
 * Gives Helm charts default implementations of the IPackageMetadata members, built from the
 * package's PUrl and its parsed chart manifest. The download path and file name come from the PUrl
 * alone. Description, summary, dependencies and display properties come from Manifest and shrink
 * to nothing when it is null. The display members rebuild their lists from the private iterators
 * on every access.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.Web.Controls;

namespace Privobex.ProGet.Feeds.Helm;

public interface IHelmChart : IPackageMetadata
{
    ChartYamlMetadata? Manifest { get; }

    /// <summary>
    /// A chart acme/web at 1.2.0 gives acme/web/1.2.0/web-1.2.0.tgz, and without a group it gives
    /// web/1.2.0/web-1.2.0.tgz.
    /// </summary>
    static string GetUrlFromPurl(PackageVersionId purl)
    {
        if (purl.Name.Group != null)
            return purl.Name.Group + "/" + purl.Name.Name + "/" + purl.Version + "/" + GetFileNameFromPurl(purl);
        else
            return purl.Name.Name + "/" + purl.Version + "/" + GetFileNameFromPurl(purl);
    }
    private static string GetFileNameFromPurl(PackageVersionId purl) => purl.Name.Name + "-" + purl.Version + ".tgz";

    /// <summary>
    /// Yields no groups when there are no dependencies, otherwise exactly one group titled
    /// Dependencies.
    /// </summary>
    private IEnumerable<DisplayableDependencyGroup> GetDependencyGroups()
    {
        if (this.Manifest?.Dependencies == null)
            yield break;

        yield return new DisplayableDependencyGroup("Dependencies", this.Manifest.Dependencies.Select(d => d.ToBrowsablePackageDependency()));
    }
    /// <summary>
    /// Items come in a fixed order and blank text fields are left out. Sources becomes HTML with
    /// one div per source, and the link text of each is the URL itself.
    /// </summary>
    private IEnumerable<TitledItem<FormattedText>> GetDisplayProperties()
    {
        if (this.Manifest == null)
            yield break;

        if (!string.IsNullOrWhiteSpace(this.Manifest.Type))
            yield return Text("Chart type", this.Manifest.Type);

        if (!string.IsNullOrWhiteSpace(this.Manifest.AppVersion))
            yield return Text("App version", this.Manifest.AppVersion);

        if (!string.IsNullOrWhiteSpace(this.Manifest.KubeVersion))
            yield return
                Text("Kubernetes version", this.Manifest.KubeVersion);

        if (this.Manifest.Keywords.Count > 0)
            yield return
                Text("Keywords", string.Join(" ", this.Manifest.Keywords));

        if (!string.IsNullOrWhiteSpace(this.Manifest.Home))
            yield return Link("Home", this.Manifest.Home);

        if (this.Manifest.Sources.Count > 0)
            yield return
                new TitledItem<FormattedText>(
                    "Sources",
                    new FormattedText(new SimpleHtml.Div(this.Manifest.Sources.Select(s => new SimpleHtml.Div(new SimpleHtml.A(s, s)))).ToString(), TextFormat.Html)
                );

        if (this.Manifest.Maintainers.Count > 0)
            yield return
                new TitledItem<FormattedText>(
                    "Maintainers",
                    new FormattedText(new SimpleHtml.Div(this.Manifest.Maintainers.Select(RenderMaintainer)).ToString(), TextFormat.Html)
                );
    }
    /// <summary>
    /// Each part is added only when present, which gives for example Name &lt;Email&gt;  (Url),
    /// with the URL rendered as a link.
    /// </summary>
    private static SimpleHtml.Div RenderMaintainer(ChartYamlMetadata.MaintainerInfo m)
    {
        var div = new SimpleHtml.Div();
        if (m.Name != null) div.Controls.Add((m.Name + " "));
        if (m.Email != null) div.Controls.Add("<" + m.Email + "> ");
        if (m.Url != null) div.Controls.Add(" (", new SimpleHtml.A(m.Url, m.Url), ")");
        return div;
    }
    /// <summary>
    /// Plain text is the default format, while Link renders an anchor as HTML.
    /// </summary>
    private static TitledItem<FormattedText> Text(string title, string text, TextFormat format = TextFormat.Text) => new TitledItem<FormattedText>(title, new FormattedText(text, format));
    private static TitledItem<FormattedText> Link(string title, string url) => new TitledItem<FormattedText>(title, new FormattedText(new SimpleHtml.A(url, url).ToString(), TextFormat.Html));

    FormattedText? IPackageMetadata.Description => this.Manifest?.Description;
    string IPackageMetadata.DownloadUrl => GetUrlFromPurl(this.PUrl);
    string IPackageMetadata.FileName => GetFileNameFromPurl(this.PUrl);
    string IPackageMetadata.Summary => this.Manifest?.Name;
    string IPackageMetadata.Name => this.PUrl.Name.ToReadableName();
    /// <summary>
    /// Parses the PUrl version as a semantic version on every access.
    /// </summary>
    PackageVersion IPackageMetadata.Version => PackageVersion<SemanticVersion2>.Parse(this.PUrl.Version, null);
    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => this.GetDependencyGroups().ToList();
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties => GetDisplayProperties().ToList();
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => Array.Empty<TitledItem<FormattedText>>();
    /// <summary>
    /// Charts expose no extra named properties, so the lookup always fails and sets value to null.
    /// </summary>
    bool IPackageMetadata.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
    {
        value = null;
        return false;
    }
}
