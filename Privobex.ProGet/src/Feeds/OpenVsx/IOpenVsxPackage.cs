/*
 * Default members build the .vsix file name and the relative asset download path from Extension,
 * and report empty dependency and display lists. For example, namespace "acme", name "tool",
 * version "1.2.0" and target "linux-x64" give "acme.tool-1.2.0@linux-x64.vsix". A null target
 * yields "@.vsix" in the file name and "universal" in the URL.
 */
using Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi;

namespace Privobex.ProGet.Feeds.OpenVsx;

public interface IOpenVsxPackage : IPackageMetadata
{
  ExtensionItem Extension { get; }
  Guid? MarketplaceId { get; }
  string IPackageMetadata.FileName => $"{this.Extension.Namespace}.{this.Extension.Name}-{this.Extension.Version}@{this.Extension.TargetPlatform}.vsix";
  string IPackageMetadata.DownloadUrl => $"asset/{this.Extension.Namespace}/{this.Extension.Name}/{this.Extension.Version}/Microsoft.VisualStudio.Services.VSIXPackage?platform={Uri.EscapeDataString(this.Extension.TargetPlatform ?? "universal")}";
  IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => [];
  IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties => [];
  IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];
}
