/*
 * Implements package metadata for a Maven artifact as default interface members, drawing on its
 * parsed POM file and its package URL. The file name and repository path come from the package
 * URL's qualifiers, group, name and version. The summary, description, dependency groups and
 * display properties come from the POM, and fall back to null or empty results when the POM is
 * absent. Display properties are built lazily by an iterator and gathered into a new list on each
 * read, mixing plain-text and HTML values.
 */
using Privobex.Web.Controls;

namespace Privobex.ProGet.Feeds.Maven2;

/// <summary>
/// Represents a Maven2 artifact.
/// </summary>
public interface IMaven2Artifact : IPackageMetadata
{
    PomFile? PomFile { get; }

    /// <summary>
    /// Normally, a POM file is downloaded, but if a "file" qualifier is provided, then the file named
    /// in the qualifier is downloaded.
    /// 
    /// https://github.com/package-url/purl-spec/blob/63195f53a6223f5bf87afa0e309ef87eeef9f9df/PURL-TYPES.rst?plain=1#L1284
    /// </summary>
    public static string GetFileNameFromPurl(PackageVersionId purl)
    {
        // A "file" qualifier wins outright and is returned unchanged, so any "type" qualifier is
        // then ignored.
        if (purl.Qualifier.TryGetValue("file", out var filename))
            return filename;
        // The "type" qualifier is appended with a leading dot added when it starts with neither a
        // dot nor a classifier's hyphen (as in "-sources.jar"); without it the file name defaults
        // to the POM, e.g. name "core", version "1.2" gives "core-1.2.pom".
        string type = purl.Qualifier.TryGetValue("type", out var t) ? (t == "" || t[0] is '.' or '-' ? t : "." + t) : ".pom";
        return $"{purl.Name.Name}-{purl.Version}{type}";

    }

    public static string GetUrlFromPurl(PackageVersionId purl)
    {
        var snapshotResolvedName = purl.Name;
        // When the version string parses as a Maven2 version, the path uses the result of
        // GetUnresolvedSnapshot on it; otherwise the raw version string is used as is.
        var version = PackageVersion<Maven2Version>.Parse(purl.Version)?.ParsedVersion?.GetUnresolvedSnapshot() ?? purl.Version;

        // Dots in the group become path separators, so group "org.example", name "core", version
        // "1.2" and no qualifiers give "org/example/core/1.2/core-1.2.pom". A null group
        // interpolates as empty, which leaves a leading "/".
        return $"{snapshotResolvedName.Group?.Replace(".", "/")}/{snapshotResolvedName.Name}/{version}/{GetFileNameFromPurl(purl)}";
    }

    string IPackageMetadata.Summary => this.PomFile?.Name!;
    FormattedText IPackageMetadata.Description
    {
        get
        {
            // A null or empty POM description both lead to the null result below.
            if (!string.IsNullOrEmpty(this.PomFile?.Description))
                return new FormattedText(this.PomFile.Description, TextFormat.Text);

            return null;
        }
    }
    string IPackageMetadata.FileName => GetFileNameFromPurl(this.PUrl);
    string IPackageMetadata.DownloadUrl => GetUrlFromPurl(this.PUrl);

    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups
    {
        get
        {
            if (this.PomFile?.Dependencies != null)
            {
                // Dependencies without a scope are grouped under "compile", giving one group per
                // distinct scope in order of first appearance.
                return this.PomFile.Dependencies
                    .GroupBy(d => d.Scope ?? "compile")
                    .Select(g => new DisplayableDependencyGroup(
                        title: g.Key,
                        dependencies: g.Select(d => d.ToBrowsablePackageDependency())
                    ))
                    .ToList();
            }
            return [];
        }
    }

    /// <summary>
    /// Reading this property runs the iterator again and copies its output into a new list.
    /// </summary>
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties => [.. this.GetDisplayProperties()];

    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];

    /// <summary>
    /// Yields up to five properties in fixed order (Parent, Url, Organization, Developers,
    /// Contributors), each only when its POM data is present.
    /// </summary>
    private IEnumerable<TitledItem<FormattedText>> GetDisplayProperties()
    {
        if (this.PomFile == null)
        {
            // if no pom file reported, can't show any properties
            yield break;
        }

        if (this.PomFile.ParentArtifact != null)
        {
            // Shown as "group/name version" from the parent artifact's coordinates.
            yield return new TitledItem<FormattedText>(
                title: "Parent",
                value: new FormattedText($"{this.PomFile.ParentArtifact.Name.Group}/{this.PomFile.ParentArtifact.Name.Name} {this.PomFile.ParentArtifact.Version}", TextFormat.Text)
            );
        }

        if (this.PomFile.Url != null)
        {
            // The URL becomes a link whose visible text is the URL itself, so this value is HTML
            // rather than plain text.
            yield return new TitledItem<FormattedText>(
                title: "Url",
                value: new FormattedText(new Privobex.Web.Controls.SimpleHtml.A { Href = this.PomFile.Url, InnerText = this.PomFile.Url }.ToString(), TextFormat.Html)
            );
        }

        if (this.PomFile.OrganizationName != null)
        {
            // Without an organization URL the name is plain text; with one it becomes an HTML
            // link.
            yield return new TitledItem<FormattedText>(
                title: "Organization",
                value: this.PomFile.OrganizationUrl == null
                    ? new FormattedText(this.PomFile.OrganizationName, TextFormat.Text)
                    : new FormattedText(new Privobex.Web.Controls.SimpleHtml.A(this.PomFile.OrganizationUrl, this.PomFile.OrganizationName).ToString(), TextFormat.Html)
            );
        }

        // Each developer becomes its own Div inside an outer Div. Name, "<email>" and a
        // parenthesised organization are appended only when set, so name "N", email "e" and
        // organization "O" with no URL give "N <e>  (O)", with two spaces before the parenthesis.
        if (this.PomFile.Developers.Count > 0)
        {
            yield return new TitledItem<FormattedText>(
                title: "Developers",
                value: new FormattedText(new Privobex.Web.Controls.SimpleHtml.Div(this.PomFile.Developers.Select(c =>
                {
                    var n = new Privobex.Web.Controls.SimpleHtml.Div();
                    if (c.Name != null) AhControls.Add(n.Controls, c.Name + " ");
                    if (c.Email != null) AhControls.Add(n.Controls, "<" + c.Email + "> ");
                    if (c.Organization != null)
                    {
                        AhControls.Add(n.Controls, " (");
                        // A link is added directly to the controls, while the other pieces go
                        // through AhControls.Add.
                        if (c.OrganizationUrl != null)
                            n.Controls.Add(new Privobex.Web.Controls.SimpleHtml.A(c.OrganizationUrl, c.Organization));
                        else
                            AhControls.Add(n.Controls, c.Organization);
                        AhControls.Add(n.Controls, ")");
                    }
                    return n;
                })).ToString(), TextFormat.Html)
            );
        }


        // Contributors use the same per-person layout as developers above.
        if (this.PomFile.Contributors.Count > 0)
        {
            yield return new TitledItem<FormattedText>(
                title: "Contributors",
                value: new FormattedText(new Privobex.Web.Controls.SimpleHtml.Div(this.PomFile.Contributors.Select(c =>
                {
                    var n = new Privobex.Web.Controls.SimpleHtml.Div();
                    if (c.Name != null) AhControls.Add(n.Controls, c.Name + " ");
                    if (c.Email != null) AhControls.Add(n.Controls, "<" + c.Email + "> ");
                    if (c.Organization != null)
                    {
                        AhControls.Add(n.Controls, " (");
                        if (c.OrganizationUrl != null)
                            n.Controls.Add(new Privobex.Web.Controls.SimpleHtml.A(c.OrganizationUrl, c.Organization));
                        else
                            AhControls.Add(n.Controls, c.Organization);
                        AhControls.Add(n.Controls, ")");
                    }
                    return n;
                })).ToString(), TextFormat.Html)
            );
        }

    }
}
