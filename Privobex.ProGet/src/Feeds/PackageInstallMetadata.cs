using System;
using System.Linq;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.Feeds.Debian2;

namespace Privobex.ProGet.Feeds
{
    /// <summary>
    /// Package entry details not controlled by the package file.
    /// </summary>
    public sealed record PackageInstallMetadata
    {
        public PackageInstallMetadata()
        {
        }

        /// <summary>
        /// Only the file-type-specific identifier is kept: PyPI takes the file name and Debian2 the
        /// distribution from the PUrl qualifier, and every other feed type keeps the whole PUrl.
        /// Listed stays null, so the stored or default value applies.
        /// </summary>
        public PackageInstallMetadata(FeedType feedType, FeedReplicationPackageInfo25 packageInfo)
        {
            this.Published = packageInfo.PublishDate;

            if (feedType == FeedType.Pypi)
                this.FileName = packageInfo.PackageVersionId.Qualifier["file"];
            else if (feedType == FeedType.Debian2)
                this.DebianDistribution = packageInfo.PackageVersionId.Qualifier["distro"];
            else
                this.PUrl = packageInfo.PackageVersionId;
        }
        /// <summary>
        /// Sync data carries its qualifier in FileType, so it is parsed here. For feeds other than
        /// PyPI and Debian2 the PUrl is rebuilt from name, group, version and FileType under this
        /// feed's type.
        /// </summary>
        public PackageInstallMetadata(FeedType feedType, FeedSyncPackageInfo package)
        {
            this.Published = package.PublishDate;
            // Sync reports Unlisted, so the flag is inverted to match Listed.
            this.Listed = !package.Unlisted;

            if (feedType == FeedType.Pypi)
                this.FileName = new PUrlQualifier(package.PackageId.FileType)["file"];
            else if (feedType == FeedType.Debian2)
                this.DebianDistribution = new PUrlQualifier(package.PackageId.FileType)["distro"];
            else
                this.PUrl = new PackageVersionId(new PackageNameId(feedType, package.PackageId.Name, package.PackageId.Group), package.PackageId.Version, package.PackageId.FileType);
        }
        /// <summary>
        /// Copies the shared metadata from a stored package. The Debian and CRAN fields are set
        /// only when the package implements the matching interface, and a package gets one set at
        /// most.
        /// </summary>
        public PackageInstallMetadata(IPackageMetadata package)
        {
            this.PUrl = package.PUrl;
            this.FileName = package.FileName;
            this.OriginUrl = package.OriginUrl;
            this.Listed = package.Listed;
            this.Deprecated = package.Deprecated;
            this.DeprecationReason = package.DeprecationReason;
            this.Published = package.Published;

            if (package is IDebian2Package d2)
            {
                this.DebianComponent = d2.Component;
                this.DebianDistribution = d2.Distro;
            }
            else if (package is ICranPackage cp)
            {
                this.CranPath = cp.Path;
                this.CranExtension = cp.Extension;
            }
        }

        /// <summary>
        /// This package's PackageUrl (PUrl) identifier.
        /// </summary>
        /// <remarks>
        /// This value is the primary package identifier, and is required for all package types, except for PyPI and Debian2.
        /// </remarks>
        public PackageVersionId PUrl { get; init; }
        /// <summary>
        /// The file name of the package, used for PyPI packages.
        /// </summary>
        public string FileName { get; init; }
        /// <summary>
        /// The URL indicating where the origin was hosted, if available, used for TFS/Git repository URLs.
        /// </summary>
        public string OriginUrl { get; init; }
        /// <summary>
        /// Indicates whether the package version is listed, if unspecified, the value will be taken from the existing database value or default to true.
        /// </summary>
        public bool? Listed { get; init; }
        /// <summary>
        /// Indicates whether the package version is deprecated, if unspecified, the value will be taken from the existing database value or default to false.
        /// </summary>
        public bool? Deprecated { get; init; }
        /// <summary>
        /// The deprecation reason, if <see cref="Deprecated"/> is <see langword="true" />.
        /// </summary>
        public string DeprecationReason { get; init; }
        /// <summary>
        /// The timestamp of when the package was published, if available.
        /// </summary>
        public DateTime? Published { get; init; }

        /// <summary>
        /// The Debian component, used for Debian packages, typically <c>main</c>.
        /// </summary>
        public string DebianComponent { get; init; }
        /// <summary>
        /// The Debian distribution name, such as <c>buster</c>.
        /// </summary>
        public string DebianDistribution { get; init; }
        /// <summary>
        /// The CRAN PPM package path, such as <c>src/contrib</c>.
        /// </summary>
        public string CranPath { get; init; }
        /// <summary>
        /// The CRAN PPM file extension, such as <c>tar.gz</c>.
        /// </summary>
        public string CranExtension { get; init; }
    }
}
