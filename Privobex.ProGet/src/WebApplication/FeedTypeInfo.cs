/*
 * Holds display text and capability flags for the feed types listed in GetInfos, and indexes them
 * by FeedType in the Infos lookup. The primary constructor takes the fixed data: type, name,
 * description and default public galleries. Object initializers in GetInfos then override only the
 * flags that differ from the property defaults. GetInfos runs once, when the static Infos field is
 * initialized. Gallery pairs are written as tuples and become PublicGalleryInfo through its
 * implicit conversion.
 */
using System.Collections.Frozen;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;

#nullable enable

namespace Privobex.ProGet.WebApplication;

/// <summary>
/// Because PublicGalleries is a params parameter, entries such as Bower pass no galleries and get
/// an empty array, while Conda passes two.
/// </summary>
public sealed record FeedTypeInfo(
    FeedType Type,
    string Name,
    string Description,
    params FeedTypeInfo.PublicGalleryInfo[] PublicGalleries
)
{
    /// <summary>
    /// The defaults describe the common case: connectors, vulnerabilities and licenses on, and
    /// deprecation, unlisting and package file access off. Each GetInfos entry sets only the flags
    /// it differs on, so changing a default here changes every entry that does not override it.
    /// </summary>
    public bool SupportsConnectors { get; init; } = true;
    public bool SupportsVulnerabilities { get; init; } = true;
    public bool SupportsLicenses { get; init; } = true;
    /// <summary>
    /// Only NuGet, npm and PyPI set this to true.
    /// </summary>
    public bool SupportsDeprecation { get; init; } = false;
    /// <summary>
    /// RubyGems is the only entry that sets this to true.
    /// </summary>
    public bool SupportsUnlisting { get; init; } = false;
    public bool SupportsPackageFileAccess { get; init; } = false;
    /// <summary>
    /// Entries such as Chocolatey, Docker and Helm set this to false; npm, PyPI and Cargo keep the
    /// default.
    /// </summary>
    public bool IsDevFeedType { get; init; } = true;
    /// <summary>
    /// Built from the lower-cased enum name, so Maven2 would get "feed-maven2.svg". That is why the
    /// Maven2 and Debian2 entries override it with the icon of the older type, and Asset uses its
    /// own icon.
    /// </summary>
    public string IconUrl { get; init; } = "/Resources/Images/Icons/feed-" + Type.ToString().ToLower() + ".svg";
    /// <summary>
    /// Overridden per entry with the name of a single item, such as "Artifact", "Image", "Gem" or
    /// "Crate".
    /// </summary>
    public string PackageTypeName { get; init; } = "Package";
    /// <summary>
    /// Overridden for Docker, both Debian types and Terraform, whose entries label this value
    /// differently.
    /// </summary>
    public string ApiEndpointTitle { get; init; } = "API endpoint URL";
    /// <summary>
    /// Get-only and computed once at construction from the Type parameter, so object initializers
    /// cannot change it, unlike the init properties above.
    /// </summary>
    public string DomainTypeName { get; } = FeedTypes.FromFeedType(Type);
    /// <summary>
    /// True for exactly NuGet, Chocolatey and PowerShell. It is recomputed on each read rather than
    /// stored.
    /// </summary>
    public bool IsNuGetType => Type is FeedType.NuGet or FeedType.Chocolatey or FeedType.PowerShell;

    /// <summary>
    /// Built on first use of the type, keyed by each record's Type. A FeedType absent from GetInfos
    /// has no entry, so the indexer throws KeyNotFoundException for it; TryGetValue avoids that.
    /// Every entry evaluates DomainTypeName while this is built, so an exception from
    /// FeedTypes.FromFeedType surfaces on first use of FeedTypeInfo.
    /// </summary>
    public static readonly FrozenDictionary<FeedType, FeedTypeInfo> Infos = GetInfos().ToFrozenDictionary(k => k.Type);

    /// <summary>
    /// Creates a new array of records on each call; only the Infos initializer calls it here.
    /// </summary>
    private static IEnumerable<FeedTypeInfo> GetInfos()
    {
        // Each object initializer runs after the property initializers, so its values replace the
        // defaults. Conda, CRAN, Conan and Open VSX have no initializer and take every default,
        // including connector, vulnerability and license support. Asset and the legacy Debian type
        // are the only entries with connectors switched off.
        return
        [
            new FeedTypeInfo(FeedType.NuGet, "NuGet (.NET) Packages", "A NuGet feed contains developer libraries for .NET (C#, VB, C++, etc), helps you debug with symbol/source serving, and can connect to NuGet.org and other feeds.", ("NuGet.org", "https://api.nuget.org/v3/index.json"))
            {
                // SupportsPackageFileAccess is set on NuGet, Chocolatey, npm, Universal,
                // PowerShell, VSIX, Helm, Pub, Terraform, Cargo and Composer.
                SupportsDeprecation = true,
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.Chocolatey, "Chocolatey Packages", "Manage third-party Windows software by wrapping installers and more into Chocolatey packages, and connect to Chocolatey.org and other feeds.", ("Chocolatey.org", "https://chocolatey.org/api/v2"))
            {
                IsDevFeedType = false,
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.Npm, "npm Packages", "An npm feed contains developer libraries for JavaScript (Node.js, browsers, etc.), and can connect to npmjs.org and other feeds.", ("NpmJs.org", "https://registry.npmjs.org"))
            {
                SupportsDeprecation = true,
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.Bower, "Bower References (Deprecated)", "A bower feed contains \"pointers\" to GitHub registries that contain JavaScript code. The bower project is deprecated, so this feed is not recommended.")
            {
                PackageTypeName = "Reference",
                SupportsLicenses = false,
                SupportsVulnerabilities = false,
            },

            new FeedTypeInfo(FeedType.Maven, "Maven Artifacts (Legacy)", "A Maven (Legacy) feed contains developer libraries for Java and can connect to maven.org and other feeds. This feed is not recommended.")
            {
                PackageTypeName = "Artifact",
                SupportsLicenses = false,
                SupportsVulnerabilities = false,
            },

            new FeedTypeInfo(FeedType.Maven2, "Maven Artifacts", "A Maven feed contains developer libraries for Java and can connect to maven.org and other feeds. ", ("Maven Central", "https://repo1.maven.org/maven2"))
            {
                PackageTypeName = "Artifact",
                IconUrl = "/Resources/Images/Icons/feed-maven.svg",
            },

            new FeedTypeInfo(FeedType.Universal, "Universal Packages", "Create packages for your own applications and components with extensible metadata, package promotion, repackaging, virtual packages, and connectors to other feeds.")
            {
                IsDevFeedType = false,
                SupportsVulnerabilities = false,
                SupportsLicenses = false,
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.PowerShell, "PowerShell Modules", "A PowerShell feed contains powershell modules and can connect to PowerShellGallery.org and other feeds.", ("PowerShell Gallery", "https://www.powershellgallery.com/api/v2"))
            {
                IsDevFeedType = false,
                PackageTypeName = "Module",
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.Docker, "Container Images", "Stores container-based applications and base images for engineers to build, with optional SemVer2-compliant tags. You can also connect to other registries.")
            {
                ApiEndpointTitle = "Tag prefix",
                IsDevFeedType = false,
                SupportsLicenses = false,
                PackageTypeName = "Image",
            },

            new FeedTypeInfo(FeedType.RubyGems, "RubyGems", "A RubyGems feed contains developer libraries for Ruby and Ruby on Rails and can connect to RubyGems.org and other feeds.", ("RubyGems.org", "https://api.rubygems.org/"))
            {
                PackageTypeName = "Gem",
                SupportsUnlisting = true,
            },

            new FeedTypeInfo(FeedType.Vsix, "Visual Studio Extensions", "A VSIX feed contains extensions (plug-ins) for Microsoft Visual Studio.")
            {
                PackageTypeName = "Extension",
                IsDevFeedType = false,
                SupportsVulnerabilities = false,
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.Asset, "Asset Directory", "An asset directory can be used to publish arbitrary, unversioned files such as installers, logos, scripts, etc.")
            {
                IsDevFeedType = false,
                IconUrl = "/Resources/Images/Icons/asset-folder.svg",
                PackageTypeName = "File",
                SupportsConnectors = false,
                SupportsLicenses = false,
                SupportsVulnerabilities = false,
            },

            new FeedTypeInfo(FeedType.Debian, "Debian Packages (Legacy)", "A Debian feed contains application/program packages that can be installed on Debian with APT. This feed is not recommended.")
            {
                ApiEndpointTitle = "sources.list entry",
                IsDevFeedType = false,
                SupportsConnectors = false,
                SupportsLicenses = false,
                SupportsVulnerabilities = false,
            },

            new FeedTypeInfo(FeedType.Debian2, "Debian Packages", "A Debian feed contains application/program packages that can be installed on Debian with APT.")
            {
                ApiEndpointTitle = "sources.list entry",
                IsDevFeedType = false,
                IconUrl = "/Resources/Images/Icons/feed-debian.svg",
            },

            new FeedTypeInfo(FeedType.Pypi, "Python Packages", "A PyPi feed contains developer libraries for Python and can connect to pypi.org and other feeds.", ("PyPI.org", "https://pypi.org/"))
            {
                SupportsDeprecation = true,
            },

            new FeedTypeInfo(FeedType.Helm, "Helm Charts", "A Helm feed contains \"charts\" to describe the containers and configurations used in Kubernetes-based applications.", ("Artifact Hub", "https://artifacthub.io/api/v1/"))
            {
                IsDevFeedType = false,
                PackageTypeName = "Chart",
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.Rpm, "RPM Packages", "An RPM feed contains application/program packages that can be installed on Red Hat and CentOS with Yum.")
            {
                IsDevFeedType = false,
            },

            new FeedTypeInfo(FeedType.Conda, "Conda Packages", "A Conda feed contains Conda-formatted Python packages and can connect to anaconda.com and other feeds.", ("Anaconda Packages", "https://repo.anaconda.com/pkgs/main/"), ("Anaconda Packages", "https://conda.anaconda.org/conda-forge/")),

            new FeedTypeInfo(FeedType.Cran, "CRAN Packages", "A CRAN feed contains developer libraries for R and connect to cran.r-project.org and other similar repositories.", ("Official CRAN Repository", "https://cran.r-project.org/")),

            new FeedTypeInfo(FeedType.Apk, "Alpine Packages", "An Alpine feed contains application/program packages that can be installed on Alpine with APK.")
            {
                IsDevFeedType = false,
            },

            new FeedTypeInfo(FeedType.Pub, "Dart/Flutter Packages", "A Dart/Flutter feed contains pub packages that can be used from Dart or Flutter.", ("pub.dev", "https://pub.dev"))
            {
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.Terraform, "Terraform Modules", "A Terraform feed contains modules that can be used with Terraform.", ("registry.terraform.io", "https://registry.terraform.io/"))
            {
                ApiEndpointTitle = "Module prefix",
                IsDevFeedType = false,
                SupportsVulnerabilities = false,
                SupportsLicenses = false,
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.Cargo, "Cargo Packages", "A Cargo feed contains developer libraries and executables for Rust and can connect to crates.io and other registries.", ("crates.io", "https://index.crates.io"))
            {
                PackageTypeName = "Crate",
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.Composer, "Composer Packages", "A Composer feed contains developer libraries and executables for PHP and can connect to packagist.org and other registries.", ("packagist.org", "https://packagist.org"))
            {
                SupportsPackageFileAccess = true,
            },

            new FeedTypeInfo(FeedType.Conan, "Conan Packages", "A Conan feed contains recipes and packages for C++.", ("conan.io", "https://center2.conan.io")),

            new FeedTypeInfo(FeedType.OpenVsx, "Open VSX", "An Open VSX feeds contains extensions for Visual Studio Code and compatible IDEs.", ("open-vsx.org", "https://open-vsx.org")),
        ];
    }

    /// <summary>
    /// A value type with value equality over Name and Url; neither string is checked here.
    /// </summary>
    public readonly record struct PublicGalleryInfo(string Name, string Url)
    {
        /// <summary>
        /// Lets GetInfos write name and URL tuples directly in the params list. Conversion is by
        /// position, so tuple element names at the call site do not matter.
        /// </summary>
        public static implicit operator PublicGalleryInfo((string Name, string Url) tuple) => new(tuple.Name, tuple.Url);
    }
}
