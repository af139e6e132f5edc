using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;

namespace Privobex.ProGet.Feeds.Maven2;

/// <summary>
/// Parses a pom.xml file.
/// </summary>
public sealed class PomFile : IPackageManifest<PomFile>
{
    /// <summary>
    /// Kept so the explicit PUrl member of the manifest interface returns the id the object was
    /// built for, rather than one rebuilt from the parsed coordinates.
    /// </summary>
    private readonly PackageVersionId purl;
    /// <summary>
    /// Looks up a top-level element of the project by local name for TryGetProperty; it is replaced
    /// by a real lookup only when a project root was parsed.
    /// </summary>
    private readonly Func<string, string?> getProperty;

    /// <summary>
    /// Initializes an instance of PomFile.
    /// </summary>
    /// <param name="pomStream">Stream containing POM XML.</param>
    /// <param name="purl">Purl of package.</param>
    /// <exception cref="ArgumentNullException">If either param is null.</exception>
    /// <exception cref="IOException">If there is an error reading the stream.</exception>
    public PomFile(Stream pomStream, PackageVersionId purl) : this(purl)
    {
        // Chaining to the private constructor has already set the purl-derived defaults and empty
        // lists, so every early return below leaves a complete object.
        ArgumentNullException.ThrowIfNull(pomStream);

        XDocument doc;
        try
        {
            // The first attempt uses the standard loader; any exception, including errors from
            // undeclared prefixes, sends the stream to the lenient reader instead.
            try
            {
                doc = XDocument.Load(pomStream);
            }
            catch
            {
                // Some poms could be named HTML. The File extension of a pom is unimportant, only
                // the contents matter. Rather than rely on a human to do a more thorough check.
                // read that stream and if root element is project continue.
                using var reader = new RubbishXmlReader(pomStream);
                // The lenient reader makes prefixed and otherwise invalid names loadable, so a
                // root written as x:project arrives as project.
                doc = XDocument.Load(reader);
            }
        }
        catch
        {
            // If even the lenient load fails, the object keeps the purl defaults and empty lists
            // instead of throwing.
            return;
        }

        var projectElement = doc.Root;
        // Only a project root is parsed; any other root keeps the defaults.
        if (projectElement?.Name.LocalName != "project")
            return;

        // The lambda captures the root, so later TryGetProperty calls read direct children of
        // project, trimmed, with no parent fallback.
        this.getProperty = name => ReadElementString(projectElement, name, checkParent: false);

        (this.GroupId, this.ArtifactId, string versionString) = ExtractRequiredFields(doc);

        // Looked up in the root's own namespace, like every other element read here, so a
        // namespaced POM and one without a namespace both match.
        var parentEl = projectElement.Element(projectElement.Name.Namespace + "parent");
        if (parentEl != null)
        {
            string? parentGroup = ReadElementString(parentEl, "groupId");
            string? parentArtifact = ReadElementString(parentEl, "artifactId");
            string? parentVersion = ReadElementString(parentEl, "version");
            // A parent is recorded only when all three coordinates are present and non-blank; a
            // partial parent element leaves ParentArtifact null.
            if (parentGroup != null && parentArtifact != null && parentVersion != null)
            {
                this.ParentArtifact = new PackageVersionId(new(FeedType.Maven2, parentArtifact, parentGroup), parentVersion);
            }
        }

        // The version text from the POM, possibly inherited from the parent, replaces the version
        // parsed from the purl in the private constructor.
        this.Version = PackageVersion<Maven2Version>.Parse(versionString);
        this.purl = purl;

        this.Name = ReadElementString(projectElement, "name");
        this.Description = ReadElementString(projectElement, "description");
        this.Url = ReadElementString(projectElement, "url");

        var organationEl = projectElement.Element(projectElement.Name.Namespace + "organization");
        if (organationEl != null)
        {
            this.OrganizationName = ReadElementString(organationEl, "name");
            this.OrganizationUrl = ReadElementString(organationEl, "url");
        }

        // Commas in license names become spaces before the name is stored; the list is empty when
        // there is no licenses container.
        this.Licenses = gml(projectElement, "license", "licenses", e =>
            new MavenLicenseInfo(
                ReadElementString(e, "name")?.Replace(",", " "),
                ReadElementString(e, "url"),
                ReadElementString(e, "distribution"),
                ReadElementString(e, "comments")
            )
        );

        this.Developers = gml(projectElement, "developer", "developers", e =>
            new MavenContributorInfo(
                ReadElementString(e, "name"),
                ReadElementString(e, "email"),
                ReadElementString(e, "url"),
                ReadElementString(e, "organization"),
                ReadElementString(e, "organizationUrl")
            )
        );

        this.Contributors = gml(projectElement, "contributor", "contributors", e =>
            new MavenContributorInfo(
                ReadElementString(e, "name"),
                ReadElementString(e, "email"),
                ReadElementString(e, "url"),
                ReadElementString(e, "organization"),
                ReadElementString(e, "organizationUrl")
            )
        );

        // Only the text true, in any letter case, marks a dependency optional; a missing or other
        // value counts as false. Only the direct dependencies child of project is read, not
        // dependency lists nested in other sections.
        this.Dependencies = gml(projectElement, "dependency", "dependencies", e =>
            new MavenDependencyInfo(
                ReadElementString(e, "groupId"),
                ReadElementString(e, "artifactId"),
                ReadElementString(e, "version"),
                ReadElementString(e, "type"),
                ReadElementString(e, "scope"),
                string.Equals(ReadElementString(e, "optional"), "true", StringComparison.OrdinalIgnoreCase)
            )
        );
    }

    /// <summary>
    /// Builds metadata purely from the purl: coordinates come from its name and group, the version
    /// is parsed from its text, and all lists are empty.
    /// </summary>
    private PomFile(PackageVersionId purl)
    {
        // getProperty isn't used but can't be null.
        this.getProperty = v => null;

        this.GroupId = purl.Name.Group;
        this.ArtifactId = purl.Name.Name;
        this.Version = PackageVersion<Maven2Version>.Parse(purl.Version);
        this.purl = purl;

        this.Licenses = new List<MavenLicenseInfo>().AsReadOnly();
        this.Developers = new List<MavenContributorInfo>().AsReadOnly();
        this.Contributors = new List<MavenContributorInfo>().AsReadOnly();
        this.Dependencies = new List<MavenDependencyInfo>().AsReadOnly();
    }

    /// <summary>
    /// Gets the POM group id.
    /// </summary>
    public string GroupId { get; }
    /// <summary>
    /// Gets the POM artifact id.
    /// </summary>
    public string ArtifactId { get; }
    /// <summary>
    /// Gets the POM version.
    /// </summary>
    public PackageVersion<Maven2Version> Version { get; }
    /// <summary>
    /// Gets the POM name.
    /// </summary>
    public string? Name { get; }
    /// <summary>
    /// Gets the POM description.
    /// </summary>
    public string? Description { get; }
    /// <summary>
    /// Gets the POM URL.
    /// </summary>
    public string? Url { get; }
    /// <summary>
    /// Gets the POM organization name.
    /// </summary>
    public string? OrganizationName { get; }
    /// <summary>
    /// Gets the POM organization URL.
    /// </summary>
    public string? OrganizationUrl { get; }
    /// <summary>
    /// Gets the parent POM Artifact id.
    /// </summary>
    public PackageVersionId? ParentArtifact { get; }
    /// <summary>
    /// Gets a read-only collection of license information.
    /// </summary>
    public ReadOnlyCollection<MavenLicenseInfo> Licenses { get; }
    /// <summary>
    /// Gets a read-only collection of developers.
    /// </summary>
    public ReadOnlyCollection<MavenContributorInfo> Developers { get; }
    /// <summary>
    /// Gets a read-only collection of contributors.
    /// </summary>
    public ReadOnlyCollection<MavenContributorInfo> Contributors { get; }
    /// <summary>
    /// Gets a read-only collection of dependencies.
    /// </summary>
    public ReadOnlyCollection<MavenDependencyInfo> Dependencies { get; }

    public PackageLicenseDeclaration LicenseDeclaration
    {
        get
        {
            // Only the first declared license is used; with none, the declaration is explicitly
            // None.
            if (this.Licenses.Count == 0)
                return new PackageLicenseDeclaration.None();

            return this.Licenses[0].ToDeclaration();
        }
    }
    /// <summary>
    /// Reports success only when the lookup yields a non-empty string, so for an object without a
    /// parsed project it is always false. Whitespace-only values already come back null from
    /// ReadElementString.
    /// </summary>
    public bool TryGetProperty(string name, [MaybeNullWhen(false)] out object? value)
    {
        value = this.getProperty(name);
        return !string.IsNullOrEmpty(value as string);
    }

    /// <summary>
    /// Attempts to extract a Maven Purl from a POM XML document.
    /// </summary>
    /// <param name="xmlDocument">XML document.</param>
    /// <param name="purl">POM purl.</param>
    /// <param name="error">Error if any occured.</param>
    /// <returns>True if purl was restored else false.</returns>
    public static bool TryExtractPurl(XDocument xmlDocument, [NotNullWhen(true)] out PackageVersionId? purl, [NotNullWhen(false)] out string? error)
    {
        // Any failure becomes a false return with the exception message as the error, whether it
        // is a wrong or missing root, a null document or a missing required element.
        try
        {
            var (group, artifact, version) = ExtractRequiredFields(xmlDocument);
            purl = new PackageVersionId(new PackageNameId(FeedType.Maven2, artifact, group), version);
            error = null;
            return true;
        }
        catch(Exception ex)
        {
            purl = null;
            error = ex.Message;
            return false;
        }
    }

    PackageVersionId? IPackageManifest.PUrl => this.purl;

    /// <summary>
    /// Prefers the row's general manifest bytes, then the Maven extended table's POM bytes; with
    /// neither, the metadata comes from the purl alone.
    /// </summary>
    static PomFile IPackageManifest<PomFile>.ReadMetadataFromDataRow(IFeedPackageVersionTable row)
    {
        var purl = row.GetPUrl();

        var manifest_bytes = row.Manifest_Bytes;
        if (manifest_bytes == null)
            manifest_bytes = (row as Data.Tables.MavenFeedPackageVersions_Extended)?.PomFile_Manifest_Bytes;

        if (manifest_bytes == null)
            return new PomFile(purl);

        // The memory stream is needed only for the constructor call, which reads it fully and
        // keeps only the parsed XML elements.
        using var ms = new MemoryStream(manifest_bytes);
        return new PomFile(ms, purl);
    }

    static (PomFile, byte[]?) IPackageManifest<PomFile>.ReadAndParseMetadataFromPackage(Stream packageStream, PackageInstallMetadata installMetadata)
    {
        ArgumentNullException.ThrowIfNull(packageStream);

        // A purl is required because the constructor falls back to it for coordinates when parsing
        // fails.
        if (installMetadata.PUrl == null)
            throw new InvalidPackageException("A valid Purl must be specified.");
        // A qualified purl names a file inside a package rather than a POM, so nothing is parsed
        // and no manifest bytes are returned.
        if (!installMetadata.PUrl.Qualifier.IsEmpty) // file urls (group:name#path@version)
            return (new PomFile(installMetadata.PUrl), null);
        
        try
        {
            // A caller's MemoryStream is reused as it is; any other stream is copied into a new
            // one so its bytes can be both parsed and returned.
            var pomMs = (packageStream as MemoryStream) ?? new MemoryStream();
            if (pomMs != packageStream)
                packageStream.CopyTo(pomMs);

            // Rewinding makes parsing start at the beginning even when the copy or the caller left
            // the position at the end.
            pomMs.Position = 0;
            var pomFile = new PomFile(pomMs, installMetadata.PUrl);

            pomMs.Position = 0;
            // ToArray returns the whole buffer regardless of position, so the returned bytes are
            // the full POM as received.
            return (pomFile, pomMs.ToArray());
        }
        catch(Exception ex)
        {
            // Errors that escape the constructor, such as a missing groupId, artifactId or
            // version, surface as one invalid-package error with the cause attached.
            throw new InvalidPackageException("File is not a valid pom file.", ex);
        }
    }

    /// <summary>
    /// Reads the coordinates that identify a Maven package. groupId and version may be inherited
    /// from the parent element, but artifactId may not. For example, a POM with parent groupId
    /// com.ex and its own artifactId lib and version 1.0 yields (com.ex, lib, 1.0).
    /// </summary>
    private static (string GroupId, string ArtifactId, string VersionString) ExtractRequiredFields(XDocument xmlDocument)
    {
        var projectElement = xmlDocument?.Root;

        if (projectElement?.Name.LocalName != "project")
            throw new InvalidDataException("Invalid root element (expected \"project\").");

        string groupId = ReadElementString(xmlDocument!.Root!, "groupId", checkParent: true)
            ?? throw new InvalidPackageException("Missing required element: groupId");

        string artifactId = ReadElementString(xmlDocument.Root!, "artifactId")
            ?? throw new InvalidPackageException("Missing required element: artifactId");

        string versionString = ReadElementString(xmlDocument.Root!, "version", checkParent: true)
            ?? throw new InvalidPackageException("Missing required element: version");
        return (groupId, artifactId, versionString);
    }

    /// <summary>
    /// Returns the trimmed text of the first direct child with that local name in the element's
    /// namespace, or null when it is absent or blank. With checkParent, a blank or missing value
    /// falls back to the same child under parent. For example, an empty groupId with a parent
    /// groupId of " org.ex " gives "org.ex".
    /// </summary>
    private static string? ReadElementString(XElement el, string localName, bool checkParent = false)
    {
        string? node = (string?)el.Element(el.Name.Namespace + localName);
        if (string.IsNullOrWhiteSpace(node))
        {
            if (!checkParent)
                return null;

            var parent = el.Element(el.Name.Namespace + "parent");
            if (parent == null)
                return null;

            node = (string?)parent.Element(parent.Name.Namespace + localName);
            if (string.IsNullOrWhiteSpace(node))
                return null;
        }

        return node.Trim();
    }

    /// <summary>
    /// Generate a read-only collection of the results of converting each value of the <paramref name="factory"/> to he
    /// specified type. Returns an empty read-only collection if there are no child elements matching containerLocalName.
    /// </summary>
    /// <param name="el">XML element.</param>
    /// <param name="localName">Name to match.</param>
    /// <param name="containerLocalName">Container name to match.</param>
    /// <param name="factory">Factory function to invoke on element that matches.</param>
    /// <typeparam name="T">Type result of factory.</typeparam>
    internal static ReadOnlyCollection<T> gml<T>(XElement el, string localName, string containerLocalName, Func<XElement, T> factory)
    {
        // The container and its items are both looked up in the outer element's namespace and only
        // as direct children, so entries nested deeper are ignored.
        XNamespace ns = el.Name.Namespace;
        XElement? container = el.Element(ns + containerLocalName);
        if (container != null)
            return container.Elements(ns + localName).Select(factory).ToList().AsReadOnly();

        return new List<T>().AsReadOnly();
    }

    /// <summary>
    /// Defines a license.
    /// </summary>
    /// <param name="Name">Name.</param>
    /// <param name="Url">Url.</param>
    /// <param name="Distribution">distribution</param>
    /// <param name="Comments">Comments.</param>
    public sealed record MavenLicenseInfo(string? Name, string? Url, string? Distribution, string? Comments)
    {
        /// <summary>
        /// Converts the Maven license to a license decleration.
        /// </summary>
        public PackageLicenseDeclaration ToDeclaration()
        {
            if (this.Url != null)
                return new PackageLicenseDeclaration.Url(this.Url);

            if (this.Name != null)
                return new PackageLicenseDeclaration.Spdx([FixUpSPDXIDIfPossible(this.Name) ?? this.Name]);

            return new PackageLicenseDeclaration.None();
        }

        /// <summary>
        /// Compares the whole string exactly and case-sensitively with the lower-case spellings
        /// listed; anything else returns null, and the caller then keeps the original name.
        /// </summary>
        internal static string? FixUpSPDXIDIfPossible(string name)
        {
            switch (name)
            {
                case "agpl":
                    return "AGPL-1.0-only";
                case "apache license":
                    return "Apache-1.0";
                // Many spellings of version 2.0 of this license map to the same identifier.
                case "apache 2" or
                     "apache 2.0" or
                     "apache-2.0" or
                     "apache 2.0 license" or
                     "apache license 2.0" or
                     "apache licence version 2" or
                     "apache license v2.0, january 2004" or
                     "apache license version 2.0" or
                     "apache license, version2.0" or
                     "asl 2.0" or
                     "asl20" or
                     "the apache license, version 2.0" or
                     "the apache software license, version 2.0":
                    return "Apache-2.0";
                case "bsd":
                    return "BSD-1-Clause";
                case "bsd-2-clause":
                    return "BSD-2-Clause";
                case "bsd-3-clause":
                    return "BSD-3-Clause";
                case "cddl-1.0":
                    return "CDDL-1.0";
                case "creative commons zero":
                    return "CC0-1.0";
                case "eclipse public license 1.0" or
                    "epl-1.0" or
                    "eclipse public license - v 1.0" or
                    "eclipse public license" or
                    "eclipse public license, version 1.0" or
                    "eclipse public license v1.0":
                    return "EPL-1.0";
                case "eclipse public license 2.0" or
                    "epl-2.0" or
                    "eclipse public license - v 2.0" or
                    "eclipse public license, version 2.0" or
                    "eclipse public license - v2.0" or
                    "eclipse public license - version 2.0" or
                    "eclipse public license v2.0" or
                    "the eclipse public license, version 2.0":
                    return "EPL-2.0";
                case "fair source license, version 0.9":
                    return "Fair";
                case "gnu agplv3":
                    return "AGPL-3.0-only";
                case "gnu general public license v2.0 or later":
                    return "GPL-2.0-or-later";
                case "gnu general public license, version 2, with the classpath exception":
                    return "GPL-2.0-only";
                case "gnu general public license, version 3 (gpl-3.0)" or
                    "gpl v3":
                    return "GPL-3.0-only";
                case "lgpl" or
                    "gnu lgpl" or
                     "gnu lesser general public license":
                    return "LGPL-2.0-only";
                case "lgpl-2.1" or
                    "lgpl-2.1-only":
                    return "LGPL-2.1-only";
                case "gnu lesser general public license version 3" or
                     "gnu lesser general public license, version 3":
                    return "LGPL-3.0-only";
                case "http//www.mozilla.org/mpl/":
                    return "MPL-1.0";
                case "isc" or
                    "isc license":
                    return "ISC";
                // These stacked case labels behave the same as the or patterns used above.
                case "mit license":
                case "the mit license (mit)":
                case "mit":
                case "mit no attribution":
                case "spdx-license-identifier: mit":
                    return "MIT";
                case "the unlicense":
                    return "Unlicense";
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// Defines a contributor.
    /// </summary>
    /// <param name="Name">Full name.</param>
    /// <param name="Email">Email address.</param>
    /// <param name="Url">Url.</param>
    /// <param name="Organization">Organization.</param>
    /// <param name="OrganizationUrl">Organization url.</param>
    public sealed record MavenContributorInfo(string? Name, string? Email, string? Url, string? Organization, string? OrganizationUrl);

    /// <summary>
    /// Defines a dependency.
    /// </summary>
    /// <param name="GroupId">Group Id.</param>
    /// <param name="ArtifactId">Artifact id.</param>
    /// <param name="Version">Version.</param>
    /// <param name="Type">Type.</param>
    /// <param name="Scope">Scope.</param>
    /// <param name="Optional">Is this an optional dependency.</param>
    public sealed record MavenDependencyInfo(string? GroupId, string? ArtifactId, string? Version, string? Type, string? Scope, bool Optional)
    {
        /// <summary>
        /// Convert a dependency to a browsable dependency.
        /// </summary>
        public IDisplayableDependency ToBrowsablePackageDependency()
        {
            // Wraps the record without copying, so the display object reflects this dependency's
            // own values.
            return new Dependency(this);
        }
        private sealed class Dependency : IDisplayableDependency
        {
            private readonly MavenDependencyInfo info;

            public Dependency(MavenDependencyInfo mdi)
            {
                this.info = mdi;
            }
            /// <summary>
            /// A null group or artifact id contributes an empty string, so the name can start or
            /// end with a slash.
            /// </summary>
            public string DisplayName => this.info.GroupId + "/" + this.info.ArtifactId;

            /// <summary>
            /// A missing version is shown as placeholder text rather than left blank.
            /// </summary>
            public string DisplayVersion => this.info.Version ?? "(unspecified)";

            PackageVersionId? IDisplayableDependency.PackageVersionId
            {
                get
                {
                    // The placeholder text is also parsed when the version is missing. An id is
                    // produced only for a valid parsed version and a known artifact id, and a null
                    // group id is passed through.
                    var version = PackageVersion<Maven2Version>.Parse(this.DisplayVersion);
                    if (version.Valid && this.info.ArtifactId != null)
                        return new PackageVersionId(new PackageNameId(FeedType.Maven2, this.info.ArtifactId, this.info.GroupId), this.DisplayVersion);
                    else
                        return null;
                }
            }
        }
    }

    /// <summary>
    /// A forgiving XmlTextReader used only as the fallback for POMs the standard loader rejects; it
    /// turns off namespace handling so every element arrives as a plain local name.
    /// </summary>
    private sealed class RubbishXmlReader : XmlTextReader
    {
        public RubbishXmlReader(Stream stream)
            : base(stream)
        {
            // Turning off namespace processing lets undeclared prefixes parse, and the null
            // resolver stops external resources such as DTDs from being fetched.
            this.Namespaces = false;
            this.XmlResolver = null;
        }

        /// <summary>
        /// Does nothing, so disposing the reader in the constructor's using statement does not
        /// close the POM stream that the caller owns.
        /// </summary>
        public override void Close()
        {
        }

        /// <summary>
        /// Reporting the cleaned local name as the full name makes XDocument build unprefixed
        /// element names.
        /// </summary>
        public override string Name => this.LocalName;

        public override string LocalName
        {
            get
            {
                try
                {
                    // Keeps only the text after the last colon and checks that it is a valid
                    // NCName. For example, x:project becomes project, while a name such as 1abc
                    // fails the check and is replaced by rubbish so that loading can go on.
                    int colonIndex = base.LocalName.LastIndexOf(':');
                    if (colonIndex == -1)
                        return XmlConvert.VerifyNCName(base.LocalName);
                    else
                        return XmlConvert.VerifyNCName(base.LocalName[(colonIndex + 1)..]);
                }
                catch (XmlException)
                {
                    return "rubbish";
                }
            }
        }

        /// <summary>
        /// With an empty prefix and namespace, every element lands in no namespace, which the
        /// namespace-relative lookups in the constructor then match directly.
        /// </summary>
        public override string Prefix => "";

        public override string NamespaceURI => "";
    }
}
