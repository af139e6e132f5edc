using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Privobex.ProGet.WebApplication.OData;

namespace Privobex.ProGet.WebApplication.Packages
{
    /// <summary>
    /// Implements support for a repository that is located on the local file system.
    /// </summary>
    internal sealed class LocalPackageSource : IPackageSource
    {
        /// <summary>
        /// Captures the first folder under "lib/", for example "net40" from "lib/net40/Foo.dll".
        /// Matching ignores case.
        /// </summary>
        private static readonly Regex FrameworkPathRegex = new Regex(@"^lib/(?<n>[^/]+)/", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Splits a folder name into an optional non-digit prefix, one or two single version digits
        /// and an optional profile after '-'. For example, "net40-client" gives v1=4, v2=0 and
        /// p="client".
        /// </summary>
        private static readonly Regex FrameworkNameRegex = new Regex(@"^(?<fw>[^0-9]+)?(?<v1>\d)(?<v2>\d)?(-(?<p>[^/]+))?", RegexOptions.Compiled);

        private ReadOnlyCollection<LocalPackage> packageCache;
        private readonly object cacheLock = new object();
        private FileSystemWatcher fileSystemWatcher;

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalPackageSource"/> class.
        /// </summary>
        /// <param name="repositoryRoot">The local repository root.</param>
        public LocalPackageSource(string repositoryRoot)
        {
            this.RepositoryRoot = repositoryRoot;
            // Watches only top-level *.nupkg files, the same set GetAllPackages scans, so the
            // cache and the files on disk are kept in step.
            this.fileSystemWatcher = new FileSystemWatcher(repositoryRoot, "*.nupkg")
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };

            this.fileSystemWatcher.Changed += HandlePackageFileChange;
            this.fileSystemWatcher.Created += HandlePackageFileChange;
            this.fileSystemWatcher.Deleted += HandlePackageFileChange;
            this.fileSystemWatcher.Renamed += HandlePackageFileChange;

            this.fileSystemWatcher.EnableRaisingEvents = true;
        }
        /// <summary>
        /// Gets the path to the local repository root.
        /// </summary>
        public string RepositoryRoot { get; private set; }
        /// <summary>
        /// Gets a collection of all packages stored in the repository.
        /// </summary>
        public IEnumerable<IPackage> AllPackages
        {
            get { return this.Packages; }
        }

        /// <summary>
        /// Builds the cache lazily under the lock. The first read after an invalidation rescans and
        /// rehashes every package file, and concurrent readers wait for that scan to finish. The
        /// cached list is read-only, so callers share one instance.
        /// </summary>
        private IEnumerable<LocalPackage> Packages
        {
            get
            {
                lock (this.cacheLock)
                {
                    if (this.packageCache == null)
                        this.packageCache = this.GetAllPackages().AsReadOnly();

                    return this.packageCache;
                }
            }
        }

        /// <summary>
        /// Finds and returns a package from the specified file.
        /// </summary>
        /// <param name="fileName">The file name of the package.</param>
        /// <returns>The found package, or null if the package could not be located.</returns>
        /// <exception cref="ArgumentNullException">The specified file name is null or empty.</exception>
        /// <exception cref="InvalidDataException">The specified package is invalid.</exception>
        public static IPackage VerifyPackage(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName");

            XDocument nuspec = ReadPackageMetadata(fileName);
            XElement package = nuspec.Element("package");
            XElement metadata = package.Element("metadata");

            // Builds a package without target frameworks, hash or download URL. This package is
            // used only to validate a file and read its id and version.
            LocalPackage lp = new LocalPackage
            {
                Id = (string)metadata.Element("id"),
                Version = (string)metadata.Element("version"),
                Title = (string)metadata.Element("title"),
                Authors = (string)metadata.Element("authors"),
                RequireLicenseAcceptance = (bool?)metadata.Element("requireLicenseAcceptance") ?? false,
                Description = (string)metadata.Element("description"),
                ReleaseNotes = (string)metadata.Element("releaseNotes"),
                Summary = (string)metadata.Element("summary"),
                ProjectUrl = (string)metadata.Element("projectUrl"),
                IconUrl = (string)metadata.Element("iconUrl"),
                LicenseUrl = (string)metadata.Element("licenseUrl"),
                Copyright = (string)metadata.Element("copyright"),
                Tags = (string)metadata.Element("tags"),
                Published = File.GetLastWriteTimeUtc(fileName),
                PackageSize = new FileInfo(fileName).Length
            };

            // Only id and version are required. Every other element may be absent and is left
            // null, except RequireLicenseAcceptance, which defaults to false.
            if (string.IsNullOrWhiteSpace(lp.Id))
                throw new InvalidDataException("Package is missing required \"id\" element.");
            else if (string.IsNullOrWhiteSpace(lp.Version))
                throw new InvalidDataException("Package is missing required \"version\" element.");

            return lp;
        }
        /// <summary>
        /// Installs a package into the repository.
        /// </summary>
        /// <param name="fileName">The location of the package file to install.</param>
        /// <exception cref="InvalidPackageException">The specified package is invalid.</exception>
        /// <exception cref="ArgumentNullException">The specified file name is null or empty.</exception>
        /// <exception cref="FileNotFoundException">The specified package file does not exist.</exception>
        /// <exception cref="IOException">An I/O error occurred.</exception>
        /// <exception cref="NotSupportedException">The specified source file name is improperly formatted.</exception>
        /// <exception cref="UnauthorizedAccessException">The file system denied access to a part of the repository.</exception>
        /// <exception cref="DirectoryNotFoundException">A part of the repository does not exist.</exception>
        public void InstallPackage(string fileName)
        {
            IPackage package;

            try
            {
                package = VerifyPackage(fileName);
            }
            catch (Exception ex)
            {
                // Any failure while reading the package, whether a bad zip, a missing nuspec or a
                // missing id or version, reaches the caller as an InvalidPackageException that
                // wraps the original exception.
                throw new InvalidPackageException(ex.Message, ex);
            }

            // An empty RepositoryRoot falls back to the current directory, so the containment
            // check still has a full path to compare against.
            string rootPath = Path.GetFullPath(string.IsNullOrEmpty(this.RepositoryRoot) ? "." : this.RepositoryRoot);
            // The stored file name is always "{id}.{version}.nupkg", so installing the same id and
            // version again replaces the earlier file, because Copy is called with overwrite set
            // to true.
            string destFileName = Path.GetFullPath(Path.Combine(rootPath, string.Format("{0}.{1}.nupkg", package.Id, package.Version)));
            string destDirectory = Path.GetDirectoryName(destFileName) ?? string.Empty;
            // Rejects an id or version that would place the copy outside the repository root, for
            // example one containing ".." or a directory separator. Trailing separators are
            // trimmed from both sides before the case-insensitive compare, so "C:\repo\" and
            // "C:\repo" count as equal.
            if (!string.Equals(
                    destDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidPackageException("Package id and version must form a file name within the repository.", null);
            }

            File.Copy(fileName, destFileName, true);
        }
        /// <summary>
        /// Returns a list of packages that match the specified filter criteria.
        /// </summary>
        /// <param name="options">OData options.</param>
        /// <returns>Packages that match the specified filter criteria.</returns>
        public IEnumerable<IPackage> Query(QueryOptions options)
        {
            // Steps are applied in the order filter, order by, skip, then top, so paging works on
            // the filtered and sorted sequence.
            IEnumerable<IPackage> results = this.AllPackages;

            if (!string.IsNullOrEmpty(options.Filter))
                results = FilterParser.ApplyODataFilter(results, options.Filter);
            if (!string.IsNullOrEmpty(options.OrderBy))
                results = OrderByParser.ApplyODataOrderBy(results, options.OrderBy);
            if (options.Skip != null)
                results = results.Skip(options.Skip.Value);
            if (options.Top != null)
                results = results.Take(options.Top.Value);

            return results;
        }
        /// <summary>
        /// Searches for packages that contain the specified search term, match the specified target framework, and if
        /// specified, include prerelease packages.
        /// </summary>
        /// <param name="options">OData options.</param>
        /// <param name="searchTerm">The string to search for.</param>
        /// <param name="targetFramework">The target framework that packages must target.</param>
        /// <param name="includePrerelease">Whether to include prerelease packages in the search results.</param>
        /// <returns>Packages that match the specified search term, target framework, and if specified prerelease.</returns>
        public IEnumerable<IPackage> Search(QueryOptions options, string searchTerm, string targetFramework, bool includePrerelease)
        {
            // A target framework string may list several frameworks joined by '|', and each one is
            // parsed separately. Duplicates are removed so each framework is checked only once per
            // package. Entries that do not parse are ignored, and with none left every package passes.
            var targetFrameworkVersions = targetFramework.Split('|').Where(s => FrameworkNameRegex.IsMatch(s)).Select(ParseFrameworkName).Distinct();

            IEnumerable<LocalPackage> results = from p in this.Packages
                                                where includePrerelease || !p.Version.Contains('-')
                                                where SearchTerm(p, searchTerm)
                                                where !targetFrameworkVersions.Any() || IsAnythingCompatible(p.TargetFrameworks, targetFrameworkVersions)
                                                select p;
    
            if (!string.IsNullOrEmpty(options.Filter))
                results = FilterParser.ApplyODataFilter(results, options.Filter);
            if (!string.IsNullOrEmpty(options.OrderBy))
                results = OrderByParser.ApplyODataOrderBy(results, options.OrderBy);
            if (options.Skip != null)
                results = results.Skip(options.Skip.Value);
            if (options.Top != null)
                results = results.Take(options.Top.Value);

            return results;
        }
        /// <summary>
        /// Returns the count of packages that match the specified filter criteria.
        /// </summary>
        /// <param name="options">OData options.</param>
        /// <returns>The count of packages that match the specified filter criteria.</returns>
        public int QueryCount(QueryOptions options)
        {
            return this.Query(options).Count();
        }
        /// <summary>
        /// Returns the count of packages that contain the specified search term, match the specified
        /// target framework, and if specified, include prerelease packages.
        /// </summary>
        /// <param name="options">OData options.</param>
        /// <param name="searchTerm">The string to search for.</param>
        /// <param name="targetFramework">The target framework that packages must target.</param>
        /// <param name="includePrerelease">Whether to include prerelease packages in the search results.</param>
        /// <returns>The count of packages that match the specified search term, target framework, and if specified prerelease.</returns>
        public int SearchCount(QueryOptions options, string searchTerm, string targetFramework, bool includePrerelease)
        {
            return this.Search(options, searchTerm, targetFramework, includePrerelease).Count();
        }
        /// <summary>
        /// Cleans up resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            this.fileSystemWatcher.Dispose();
        }

        /// <summary>
        /// Matches when the term appears in the title or the tags, ignoring case. The description
        /// is not searched. An empty or null term matches every package; otherwise a null title or
        /// null tags simply don't match.
        /// </summary>
        private static bool SearchTerm(IPackage p, string searchTerm)
        {
            if (string.IsNullOrEmpty(searchTerm))
                return true;
            if (p.Title != null && p.Title.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            else if (p.Tags != null && p.Tags.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            else
                return false;
        }

        private List<LocalPackage> GetAllPackages()
        {
            var results = new List<LocalPackage>();
            var sha = new SHA512Managed();

            // The extra EndsWith check keeps only names that truly end in ".nupkg". A search
            // pattern with a three-letter extension can also match longer extensions.
            var files = Directory.EnumerateFiles(this.RepositoryRoot, "*.nupkg", SearchOption.TopDirectoryOnly).Where(n => n.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase));

            foreach (var fileName in files)
            {
                try
                {
                var nuspec = ReadPackageMetadata(fileName);
                XElement package = nuspec.Element("package");
                XElement metadata = package.Element("metadata");

                // Each package holds a reference to the shared results list, so IsLatestVersion
                // can compare it with its siblings after the list is complete.
                results.Add(
                    new LocalPackage(results)
                    {
                        Id = (string)metadata.Element("id"),
                        Version = (string)metadata.Element("version"),
                        Title = (string)metadata.Element("title"),
                        Authors = (string)metadata.Element("authors"),
                        RequireLicenseAcceptance = (bool?)metadata.Element("requireLicenseAcceptance") ?? false,
                        Description = (string)metadata.Element("description"),
                        ReleaseNotes = (string)metadata.Element("releaseNotes"),
                        Summary = (string)metadata.Element("summary"),
                        ProjectUrl = (string)metadata.Element("projectUrl"),
                        IconUrl = (string)metadata.Element("iconUrl"),
                        LicenseUrl = (string)metadata.Element("licenseUrl"),
                        Copyright = (string)metadata.Element("copyright"),
                        Tags = (string)metadata.Element("tags"),
                        TargetFrameworks = GetTargetFrameworks(fileName),
                        Published = File.GetLastWriteTimeUtc(fileName),
                        PackageSize = new FileInfo(fileName).Length,
                        PackageHash = Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(fileName))),
                        DownloadUrl = string.Format("/api/v2/package/{0}/{1}", metadata.Element("id").Value, metadata.Element("version").Value)
                    }
                );
                }
                catch (Exception)
                {
                    // A file that cannot be read, for example one still being copied in, is skipped.
                }
            }

            return results;
        }

        private static XDocument ReadPackageMetadata(string fileName)
        {
            using (var zip = new ZipFile(fileName))
            {
                // Only a .nuspec at the archive root counts. Entries with a '/' in their name sit
                // in subfolders and are skipped. If several root .nuspec files exist, the first
                // one in archive order wins.
                var nuspec = zip.Cast<ZipEntry>().Where(e => e.Name.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase) && !e.Name.Contains('/')).FirstOrDefault();
                if (nuspec == null)
                    throw new InvalidDataException(string.Format("Invalid package: {0}", fileName));

                using (var stream = zip.GetInputStream(nuspec))
                using (var reader = new XmlNoNamespaceReader(stream))
                    return XDocument.Load(reader);
            }
        }

        private static FrameworkName[] GetTargetFrameworks(string fileName)
        {
            using (var zip = new ZipFile(fileName))
            {
                return zip.Cast<ZipEntry>()
                    .Select(e => FrameworkPathRegex.Match(e.Name))
                    .Where(m => m.Success && FrameworkNameRegex.IsMatch(m.Groups["n"].Value))
                    .Select(m => ParseFrameworkName(m.Groups["n"].Value))
                    .Distinct()
                    .ToArray();
            }
        }
        /// <summary>
        /// Turns a short folder name into a FrameworkName. "40-client" gives version 4.0 with
        /// profile "client", and "4" gives 4.0 with no profile. The identifier used is the
        /// lower-cased non-digit prefix, or "net" when there is none.
        /// </summary>
        private static FrameworkName ParseFrameworkName(string s)
        {
            var f = FrameworkNameRegex.Match(s);
            string identifier = f.Groups["fw"].Success ? f.Groups["fw"].Value.ToLowerInvariant() : "net";
            Version v;
            // When only one digit is present, the minor version is 0, so "4" and "40" both map to
            // 4.0.
            if (f.Groups["v2"].Success)
                v = new Version(int.Parse(f.Groups["v1"].Value), int.Parse(f.Groups["v2"].Value));
            else
                v = new Version(int.Parse(f.Groups["v1"].Value), 0);

            if (f.Groups["p"].Success)
                return new FrameworkName(identifier, v, f.Groups["p"].Value);
            else
                return new FrameworkName(identifier, v);
        }

        private static Version ParseVersion(string s)
        {
            string core = (s ?? string.Empty).Split('-', '+')[0];
            Version v;
            if (!Version.TryParse(core, out v) && !Version.TryParse(core + ".0", out v))
                v = new Version(0, 0);
            return v;
        }

        /// <summary>
        /// A package framework fits a request only when the identifiers match and the package
        /// version is no higher than the requested one. A request for a "client" profile also needs
        /// a package built for "client". A request with no profile accepts any package profile.
        /// </summary>
        private static bool IsCompatible(FrameworkName version, FrameworkName requestedVersion)
        {
            if (version.Identifier != requestedVersion.Identifier)
                return false;
            else if (requestedVersion.Version < version.Version)
                return false;
            else if (string.IsNullOrEmpty(requestedVersion.Profile))
                return true;
            else if (requestedVersion.Profile == "client" && version.Profile != "client")
                return false;
            else
                return true;
        }

        private static bool IsAnythingCompatible(IEnumerable<FrameworkName> versions, IEnumerable<FrameworkName> requestedVersions)
        {
            // A package with no lib/ framework folders is treated as fitting every requested
            // framework.
            if (versions.Count() == 0)
                return true;

            foreach (var version in versions)
                if (requestedVersions.Any(r => IsCompatible(version, r)))
                    return true;

            return false;
        }

        /// <summary>
        /// Any create, change, delete or rename of a top-level .nupkg drops the cache, and the next
        /// read of Packages rebuilds it. This runs on a watcher thread, which is why it takes the
        /// same lock as the reader.
        /// </summary>
        private void HandlePackageFileChange(object sender, FileSystemEventArgs e)
        {
            lock (this.cacheLock)
                this.packageCache = null;
        }

        /// <summary>
        /// Reads XML as if it had no namespaces, so one set of element names works across nuspec
        /// schema versions.
        /// </summary>
        private sealed class XmlNoNamespaceReader : XmlTextReader
        {
            public XmlNoNamespaceReader(Stream stream)
                : base(stream)
            {
                // DTDs are ignored and no resolver is set, so loading a nuspec never fetches
                // external entities or schemas.
                this.DtdProcessing = DtdProcessing.Ignore;
                this.XmlResolver = null;
            }

            /// <summary>
            /// Reporting every node with an empty namespace lets callers look up elements by local
            /// name, such as "package" and "metadata", whatever xmlns the nuspec declares.
            /// </summary>
            public override string NamespaceURI
            {
                get { return ""; }
            }
        }

        /// <summary>
        /// An in-memory view of one package file. LastUpdated mirrors Published, and
        /// VersionDownloadCount mirrors DownloadCount.
        /// </summary>
        private sealed class LocalPackage : IPackage
        {
            private IEnumerable<IPackage> container;

            public LocalPackage()
            {
                this.container = Enumerable.Empty<IPackage>();
            }
            public LocalPackage(IEnumerable<IPackage> container)
            {
                this.container = container;
            }

            public string Id { get; set; }
            public string Version { get; set; }
            public string Title { get; set; }
            public string Authors { get; set; }
            public string IconUrl { get; set; }
            public string LicenseUrl { get; set; }
            public string ProjectUrl { get; set; }
            public int DownloadCount { get; set; }
            public int VersionDownloadCount { get { return this.DownloadCount; } }
            public bool RequireLicenseAcceptance { get; set; }
            public string Description { get; set; }
            public string Summary { get; set; }
            public string ReleaseNotes { get; set; }
            public DateTime Published { get; set; }
            public DateTime LastUpdated { get { return this.Published; } }
            public string Dependencies { get; set; }
            public string PackageHash { get; set; }
            public long PackageSize { get; set; }
            public string Copyright { get; set; }
            public string Tags { get; set; }
            public bool IsAbsoluteLatestVersion { get { return this.IsLatestVersion; } }
            /// <summary>
            /// True only when this exact instance is the highest version among packages in the same
            /// container with the same id. The numeric parts of the versions are compared as
            /// System.Version, for example 1.10 ranks above 1.9, and a release ranks above a
            /// prerelease of the same number. A package built with the parameterless constructor has an
            /// empty container and is never the latest.
            /// </summary>
            public bool IsLatestVersion
            {
                get
                {
                    var latest = this.container
                        .Where(p => p.Id == this.Id)
                        .OrderByDescending(p => ParseVersion(p.Version))
                        .ThenBy(p => p.Version != null && p.Version.Contains('-'))
                        .FirstOrDefault();

                    return ReferenceEquals(this, latest);
                }
            }
            public bool Listed { get; set; }
            public string DownloadUrl { get; set; }
            public FrameworkName[] TargetFrameworks { get; set; }
            public bool IsProGetHosted { get { return true; } }
            public string PackageSource { get { return ""; } }

            public override string ToString()
            {
                return string.Format("Id='{0}',Version='{1}'", this.Id, this.Version);
            }
        }
    }
}
