/*
 * Describes a VSIX package's manifest, tags and image paths, and supplies default package
 * metadata. The defaults are a download path built from the escaped name and version, a
 * name-version .vsix file name, and empty dependency groups and display lists.
 */
using System.Collections.ObjectModel;

namespace Privobex.ProGet.Feeds.Vsix;
public interface IVsixPackage : IPackageMetadata
{
    VsixManifest Manifest { get; }
    ReadOnlyCollection<string> Tags { get; }
    string IconPath { get; }
    string PreviewImagePath { get; }

    string IPackageMetadata.DownloadUrl => $"downloads/{Uri.EscapeDataString(this.Name)}/{this.Version}";
    string IPackageMetadata.FileName => $"{this.Name}-{this.Version}.vsix";
    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => [];
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties => [];
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];
}
