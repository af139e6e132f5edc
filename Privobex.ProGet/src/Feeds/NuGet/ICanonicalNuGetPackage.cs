/*
 * Supplies default IPackageMetadata members for NuGet packages, deriving the file name, download
 * path, dependency groups and display sections from the V3 package record and its feed. Display
 * properties list authors and tags. Display blocks come from a separate extended-info lookup on
 * the feed, which is waited on synchronously, and are rendered as an HTML repository table plus
 * line-preserving release notes. Dependencies are wrapped so each can link to a concrete package
 * version when its range yields a parseable version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.Feeds.NuGet;

public interface ICanonicalNuGetPackage : IPackageMetadata
{
    NuGetFeed Feed { get; }
    NuGetPackageV3 NuGetPackage { get; }

    /// <summary>
    /// For a package named Foo whose normalized version string is 1.0.0, this gives
    /// Foo.1.0.0.nupkg.
    /// </summary>
    string IPackageMetadata.FileName => $"{this.Name}.{this.Version.ToNormalizedUniqueString()}.nupkg";
    /// <summary>
    /// Both segments are URI-escaped so reserved characters in a name or version cannot split or
    /// alter the relative path, e.g. package/Foo/1.0.0.
    /// </summary>
    string IPackageMetadata.DownloadUrl => $"package/{Uri.EscapeDataString(this.Name)}/{Uri.EscapeDataString(this.Version.ToNormalizedUniqueString())}";

    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups
    {
        get
        {
            var items = new List<DisplayableDependencyGroup>();
            // Each group keeps its target framework, and each dependency is wrapped in
            // NuGetDependency; the list is rebuilt on every read.
            items.AddRange(this.NuGetPackage.DependencyGroups.Select(g => new DisplayableDependencyGroup(g.TargetFramework, g.Dependencies.Select(d => new NuGetDependency(d)))));
            return new ReadOnlyListView<DisplayableDependencyGroup>(items);
        }
    }

    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties
    {
        get
        {
            var list = new List<TitledItem<FormattedText>>();
            list.AddRange(this.GetDisplayProperties());
            return new ReadOnlyListView<TitledItem<FormattedText>>(list);
        }
    }

    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks
    {
        get
        {
            // Every read of DisplayBlocks repeats this lookup and blocks until it completes; a
            // null result yields an empty list.
            ExtendedNuGetPackageInfo? extraData = this.Feed.GetExtendedPackageInfoAsync(this.NuGetPackage.Id, this.NuGetPackage.Version).GetAwaiter().GetResult();
            if (extraData != null)
            {
                var list = new List<TitledItem<FormattedText>>();
                list.AddRange(GetDisplayBlocks(extraData));
                return new ReadOnlyListView<TitledItem<FormattedText>>(list);
            }

            return [];
        }
    }

    private IEnumerable<TitledItem<FormattedText>> GetDisplayProperties()
    {
        // Authors is read without a null check, while Tags below uses ?. so a null tag list is
        // simply skipped.
        if (this.NuGetPackage.Authors.Count > 0)
            yield return new TitledItem<FormattedText>("Authors", new FormattedText(string.Join(", ", this.NuGetPackage.Authors), TextFormat.Text));

        if (this.NuGetPackage.Tags?.Count > 0)
            yield return new TitledItem<FormattedText>("Tags", new FormattedText(string.Join(", ", this.NuGetPackage.Tags), TextFormat.Text));
    }

    /// <summary>
    /// Tolerates a null argument through the ?. checks, yielding nothing.
    /// </summary>
    internal static IEnumerable<TitledItem<FormattedText>> GetDisplayBlocks(ExtendedNuGetPackageInfo extraData)
    {
        if (extraData?.Repository != null)
        {
            var table = new StyledTable();
            // Rows are added only for non-empty fields, in the order Type, URL, Branch, Commit;
            // the URL is shown as a link whose text is the URL itself.
            if (!string.IsNullOrEmpty(extraData.Repository.Type))
                table.Rows.Add(new StyledTableRow(new B("Type"), extraData.Repository.Type));
            if (!string.IsNullOrEmpty(extraData.Repository.Url))
                table.Rows.Add(new StyledTableRow(new B("URL"), new A(extraData.Repository.Url, extraData.Repository.Url)));
            if (!string.IsNullOrEmpty(extraData.Repository.Branch))
                table.Rows.Add(new StyledTableRow(new B("Branch"), extraData.Repository.Branch));
            if (!string.IsNullOrEmpty(extraData.Repository.Commit))
                table.Rows.Add(new StyledTableRow(new B("Commit"), extraData.Repository.Commit));

            // A repository whose fields are all empty produces no block at all.
            if (table.Rows.Count > 0)
                yield return new TitledItem<FormattedText>("Repository Information", new FormattedText(table.ToString(), TextFormat.Html));
        }

        // Whitespace-only notes are skipped.
        if (!string.IsNullOrWhiteSpace(extraData?.ReleaseNotes))
            yield return new TitledItem<FormattedText>("Release Notes", new FormattedText(extraData.ReleaseNotes, TextFormat.PreserveLinebreaks));
    }

    private sealed class NuGetDependency(NuGetPackageDependencyV3 d) : IDisplayableDependency
    {
        public string DisplayName => d.Id;
        public string DisplayVersion => d.Range.ToString();
        PackageVersionId? IDisplayableDependency.PackageVersionId
        {
            get
            {
                // MinVersion wins over MaxVersion: a range with min 1.0.0 and max 2.0.0 links to
                // 1.0.0, and one with only max 2.0.0 links to 2.0.0.
                string? version = null;
                if (!string.IsNullOrEmpty(d.Range.MinVersion))
                    version = d.Range.MinVersion;
                else if (!string.IsNullOrEmpty(d.Range.MaxVersion))
                    version = d.Range.MaxVersion;

                // If the chosen string fails to parse, null is returned without falling back to
                // the other bound.
                if (version != null && PackageVersion<NuGetVersion>.TryParse(version, null, out _))
                    return new PackageVersionId(new PackageNameId(FeedType.NuGet, d.Id), version);

                return null;
            }
        }
    }
}
