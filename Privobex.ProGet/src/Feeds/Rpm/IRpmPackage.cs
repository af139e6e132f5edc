/*
 * Declares the fields an RPM package exposes and uses default interface implementations to map
 * them onto the general package metadata: description, dependency groups, display properties and
 * blocks, file name and download path. Implementers supply only the RPM fields, and the explicit
 * members derive the rest from them on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ProGet.Feeds.Rpm;

/// <summary>
/// Defines properties available to a specific RPM package.
/// </summary>
public interface IRpmPackage : IPackageMetadata
{
    /// <summary>
    /// Name of the architecture the package targets (e.g. <c>amd64</c>)
    /// </summary>
    string Arch { get; }
    string? Url { get; }
    string? Packager { get; }
    long? InstalledSize { get; }
    long? ArchiveSize { get; }
    long HeaderStart { get; }
    long HeaderEnd { get; }
    DateTime? BuildTime { get; }
    string? Vendor { get; }
    string? Group { get; }
    string? BuildHost { get; }
    string? SourceRpm { get; }

    /// <summary>
    /// Raw description that may contain rpm format extensions.
    /// </summary>
    string? RawDescription { get; }
    string? License { get; }

    IEnumerable<RpmItemInfo> Provides { get; }
    IEnumerable<RpmItemInfo> Requires { get; }
    IEnumerable<RpmItemInfo> Obsoletes { get; }
    IEnumerable<RpmItemInfo> Conflicts { get; }
    IEnumerable<RpmFileInfo> Files { get; }
    IEnumerable<RpmFileInfo> IncludedFiles { get; }
    IEnumerable<RpmChangeLogEntry> ChangeLog { get; }

    FormattedText? IPackageMetadata.Description
    {
        get
        {
            if (string.IsNullOrEmpty(this.RawDescription))
                return null;

            return new FormattedText(this.RawDescription, TextFormat.PreserveLinebreaks);
        }
    }

    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups
    {
        // There are always two groups, Requires then Provides, even when either sequence is empty.
        get => [
            new("Requires", this.Requires.Select(d => new Dependency(d))),
            new("Provides", this.Provides.Select(d => new Dependency(d)))
        ];
    }

    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties
        => GetIfNotNull("Url", this.Url, TextFormat.Text);

    /// <summary>
    /// Entries are ordered newest first and joined with newlines. With no entries the joined string
    /// is empty, so GetIfNotNull yields no block.
    /// </summary>
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks
        => GetIfNotNull(
            "Change Log",
            string.Join(
                Environment.NewLine,
                this.ChangeLog.OrderByDescending(c => c.Timestamp).Select(c => c.Text)
            ),
            TextFormat.Markdown
        );
    /// <summary>
    /// For Name foo, Version 1.2 and Arch x86_64 this gives foo-1.2.x86_64.rpm, and the download
    /// path below becomes packages/x86_64/foo/foo-1.2.x86_64.rpm.
    /// </summary>
    string IPackageMetadata.FileName => $"{this.Name}-{this.Version}.{this.Arch}.rpm";
    string IPackageMetadata.DownloadUrl => $"packages/{this.Arch}/{this.Name}/{this.Name}-{this.Version}.{this.Arch}.rpm";

    /// <summary>
    /// Null, empty or whitespace-only values give an empty list. Any other value gives a single
    /// titled item.
    /// </summary>
    private static IReadOnlyList<TitledItem<FormattedText>> GetIfNotNull(string title, string? value, TextFormat format)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<TitledItem<FormattedText>>();

        return [new(title, new FormattedText(value, format))];
    }

    private sealed class Dependency(RpmItemInfo item) : IDisplayableDependency
    {
        public string DisplayName => item.Name;
        /// <summary>
        /// A missing version is shown as an empty string rather than null.
        /// </summary>
        public string DisplayVersion => item.Version ?? string.Empty;
    }
}
