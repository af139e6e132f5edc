/*
 * Reads a Helm chart's Chart.yaml out of a gzip-compressed tar archive and parses it into chart
 * metadata. ReadAndParseMetadataFromPackage first copies the matching entry's bytes out of the
 * archive, then Load parses them, and both the parsed file and the raw bytes are returned.
 * ReadMetadataFromDataRow parses stored manifest bytes instead. When install metadata is supplied,
 * its PUrl replaces the one the base class derives from the YAML.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ICSharpCode.SharpZipLib.Tar;
using Privobex.Data;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Privobex.ProGet.Feeds.Helm
{
    public sealed class ChartYamlFile : ChartYamlMetadata, IPackageManifest<ChartYamlFile>
    {
        /// <summary>
        /// A non-null overridePurl wins over the PUrl the base class reads from the mapping node.
        /// </summary>
        private ChartYamlFile(YamlMappingNode node, PackageVersionId? overridePurl)
            : base(node)
        {
            this.PUrl = overridePurl ?? base.PUrl;
        }

        public override PackageVersionId PUrl { get; }

        private static ChartYamlFile Load(byte[] chartYamlData, PackageInstallMetadata? context)
        {
            using var stream = new MemoryStream(chartYamlData);

            var yaml = new YamlStream();
            try
            {
                // No BOM detection is done, and the reader leaves the MemoryStream open because
                // the using declaration disposes it.
                yaml.Load(new StreamReader(stream, PrivobexLib.UTF8Encoding, false, 4096, true));
            }
            catch (YamlException ex)
            {
                throw new InvalidPackageException("Invalid or corrupt Chart.yaml.", ex);
            }

            // An empty file has no documents, so SingleOrDefault yields null and the file is
            // rejected, as is any root that is not a mapping.
            if (yaml.Documents.SingleOrDefault()?.RootNode is not YamlMappingNode rootNode)
                throw new InvalidPackageException("Invalid or corrupt Chart.yaml: root node is not a mapping node.");

            // The data-row path passes null context, so there the YAML's own PUrl is kept.
            return new ChartYamlFile(rootNode, context?.PUrl);
        }

        private static byte[] ReadChartYamlFromChartArchive(Stream packageStream, PackageInstallMetadata installInto)
        {
            using var chartYamlData = new MemoryStream();
            string? chartPath = null;
            // leaveOpen is true, so the caller's package stream stays open after reading.
            using (var zip = new GZipStream(packageStream, CompressionMode.Decompress, true))
            using (var tar = new TarInputStream(zip, PrivobexLib.UTF8Encoding) { IsStreamOwner = false })
            {
                TarEntry? entry;
                while ((entry = tar.GetNextEntry()) != null)
                {
                    // Matches the file name case-insensitively and only one folder deep:
                    // "mychart/Chart.yaml" has directory "mychart", whose own directory is empty,
                    // so it matches, while "mychart/charts/dep/Chart.yaml" does not.
                    if (string.Equals(PathEx.GetFileName(entry.Name), "Chart.yaml", StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrEmpty(PathEx.GetDirectoryName(PathEx.GetDirectoryName(entry.Name))))
                    {
                        // A second match means the archive holds more than one top-level chart, so
                        // it is rejected.
                        if (chartPath != null)
                            throw new InvalidPackageException("Could not determine path of Chart.yaml (multiple candidates).");

                        chartPath = PathEx.GetDirectoryName(entry.Name);
                        tar.CopyEntryContents(chartYamlData);
                        chartYamlData.Position = 0;
                    }
                }
            }

            // chartPath is set only on a match, so it doubles as the found flag.
            if (chartPath == null)
                throw new InvalidPackageException("Could not determine path of Chart.yaml (no candidate).");

            return chartYamlData.ToArray();
        }

        PackageLicenseDeclaration IPackageManifest.LicenseDeclaration
        {
            get
            {
                if (this.ArtifacthubLicense != null)
                    return new PackageLicenseDeclaration.Spdx(new[] { this.ArtifacthubLicense }); // this isn't technically SPDX license, but it's close enough

                return new PackageLicenseDeclaration.None();
            }
        }

        static (ChartYamlFile, byte[]) IPackageManifest<ChartYamlFile>.ReadAndParseMetadataFromPackage(
            Stream packageStream,
            PackageInstallMetadata installMetadata)
        {
            ArgumentNullException.ThrowIfNull(packageStream, nameof(packageStream));
            var chartYamlData = ChartYamlFile.ReadChartYamlFromChartArchive(packageStream, installMetadata);

            return (ChartYamlFile.Load(chartYamlData, installMetadata), chartYamlData);
        }

        bool IPackageManifest.TryGetProperty(string name, [MaybeNullWhen(false)] out object value)
        {
            // No named properties are exposed, so lookups always fail.
            value = null;
            return false;
        }

        static ChartYamlFile IPackageManifest<ChartYamlFile>.ReadMetadataFromDataRow(Privobex.ProGet.Data.IFeedPackageVersionTable row)
        {
            return ChartYamlFile.Load(row.Manifest_Bytes!, null);
        }
    }
}
