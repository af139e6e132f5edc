/*
 * Serves a browsable, Apache-style HTML directory listing of a Maven2 feed, built from stored
 * artifact data rather than files on disk. ProcessRequestAsync parses the request path with
 * ParsedMavenDirectory, then picks a listing by how deep the path goes. With a version segment it
 * lists that version's files. Otherwise it lists group and artifact paths, followed by artifact
 * versions when a name could be parsed. Each listing method yields anchor elements lazily; the
 * request method gathers them into one preformatted block and answers 404 when nothing is yielded.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven;

/// <summary>
/// Allows listing the Maven2 repository like Apache's directory listing but from the database.
/// </summary>
internal sealed class TheApacheishMavenRepositoryEndpoint
{
    /// <summary>
    /// Returns false for any method other than GET or HEAD. Returns true once it has redirected or
    /// written a page.
    /// </summary>
    public static async Task<bool> ProcessRequestAsync(
        AhHttpContext context,
        WebApiContext apiContext,
        MavenFeed feed,
        ParsedMavenPath parsedPath
    )
    {
        if (context.Request.HttpMethod is not ("GET" or "HEAD"))
            return false;

        // Links are relative, such as "../" or "org/lib/", so the URL must end in a slash for them
        // to resolve under the current directory.
        if (!context.Request.RawUrl.EndsWith('/'))
        {
            context.Response.Redirect(context.Request.RawUrl + "/");
            return true;
        }

        // Privileges are checked after the redirect, but before any feed data is read.
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedsViewGlobal, feed.FeedId);

        var parsedUrl = new ParsedMavenDirectory(parsedPath.OriginalPath);

        IAsyncEnumerable<A> list;

        // A parsed version implies a parsed name and group, since the parser sets all three
        // together.
        if (parsedUrl.Version is not null)
        {
            list = ListArtifactFilesAsync(feed, new PackageVersionId(parsedUrl.MaybeNameId, parsedUrl.Version), context.CancellationToken);
        }
        else
        {
            // The synchronous database listing is wrapped so that it can be concatenated with the
            // asynchronous version listing.
            list = ListGroupsAndArtifacts(feed, parsedUrl.MaybeGroupId, context.CancellationToken).ToAsyncEnumerable();

            if (parsedUrl.MaybeNameId is not null)
                list = list.Concat(ListArtifactVersions(feed, parsedUrl.MaybeNameId, context.CancellationToken));
        }

        // The feed root parses to an empty path, so it is titled "/".
        string headerTitle = AH.CoalesceString(parsedUrl.OriginalPath, "/");
        Element? contents = null;

        await foreach (var link in list)
        {
            // The block is created only on the first link, so contents stays null when the listing
            // is empty. That null is how the 404 case is detected.
            contents ??= new Pre(new LiteralHtml("\n", false)) { ID = "contents" };
            contents.Controls.Add(link, new LiteralHtml("\n", false));
        }

        // Only reachable from the group branch. ListArtifactFilesAsync always yields "../" first,
        // so a version directory never produces a 404.
        if (contents is null)
        {
            headerTitle = "404 Error: Not Found";
            context.Response.StatusCode = 404;

            contents = new P(
                "No artifacts found at ",
                new Element("code", "/" + parsedUrl.OriginalPath + "/")
            );
        }

        // The footer note is rendered to a string, encoded as a JavaScript string literal and
        // emitted through document.write. The sentence about remote files is hidden when the feed
        // has no connectors. The a.remote style adds the superscript R to links that
        // ListArtifactFilesAsync marks as remote.
        var doc = new Element("html",
            new Element("head",
                new Element("title", feed.FeedName + ": " + headerTitle),
                new StyleBlock("""
                    a.remote::after {
                        content: 'R';
                        text-decoration: none;
                        vertical-align: super;
                        font-size: 75%;
                        color: black;
                        display: inline-block;
                        font-weight: bold;
                    }
                    """
                )
            ),
            new Element("body",
                new Element("header", new H1(headerTitle)),
                new Element("hr"),
                new Element("main", contents),
                new Element("hr"),
                new JavascriptBlock(
                    "document.write('" +
                    HttpUtility.JavaScriptStringEncode(
                        new SimplePageControl(
                            new P(
                                new I(
                                    "This is a simulated, Apache-like directory listing that displays artifacts in the ",
                                    new Element("code", feed.FeedName),
                                    " feed as if it were a disk-based ",
                                    new A("https://maven.apache.org/repository/layout.html", "Maven2 Repository") { Target = "_blank" },
                                    ". ",
                                    new SimplePageControl(
                                        "This listing also includes remote and cached files (denoted with a ",
                                        new Element("sup", "R"),
                                        "), but remote artifacts will not be listed unless they've already been cached."
                                    )
                                    {
                                        Visible = feed.Connectors.Count > 0
                                    },
                                    " Hashfiles (.md5, .sha1, .sha256, .sha512) are not displayed, but may requested for any artifact or maven-metadata.xml file."
                                )
                            ),
                            new P(
                                new I(
                                    "Browsing this fake directory listing may be very slow, as ProGet does not store " +
                                    "files in this manner and displaying certain \"directories\" " +
                                    "requires resource-intensive searching. Do not rely on this listing as an API."
                                )
                            )
                        ).ToString()
                    ) + "');"
                )
            )
        );

        // The page is written straight to the response output. Under HEAD it is built and written
        // the same way as under GET.
        doc.WriteHtml(new SlimHtmlTextWriter(context.Response.Output));
        return true;
    }

    /// <summary>
    /// Lists distinct "group/artifact/" paths returned by the database for searchPath. An empty or
    /// null searchPath means the feed root, which gets no "../" entry.
    /// </summary>
    private static IEnumerable<A> ListGroupsAndArtifacts(MavenFeed feed, string? searchPath, CancellationToken cancellationToken = default)
    {
        // Case-insensitive, so rows that differ only in letter case produce a single link.
        var returned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(searchPath))
            yield return new A("../", "../");

        foreach (var artifact in DB.Context.Default.MavenArtifacts_GetArtifacts(feed.FeedId, searchPath, null))
        {
            // Cancellation ends the listing quietly, with no exception, so a partial page is still
            // written.
            if (cancellationToken.IsCancellationRequested)
                break;
            // Rows without a group text cannot form a path and are skipped.
            if (artifact.GroupId_Text is not null)
            {
                string path = artifact.GroupId_Text + "/" + artifact.ArtifactId_Text;
                if (returned.Add(path))
                    yield return new A(path + "/", path + "/");
            }
        }
    }

    /// <summary>
    /// Yields one link per distinct version of the artifact, and then a metadata link if any
    /// version was found.
    /// </summary>
    private static async IAsyncEnumerable<A> ListArtifactVersions(MavenFeed feed, PackageNameId nameId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var returned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var versions = await feed.GetAllArtifactVersionsAsync(nameId.Group, nameId.Name);

        foreach (var version in versions.Versions)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            var v = PackageVersion<Maven2Version>.Parse(version.OriginalString);
            // Versions that map to the same unresolved snapshot string collapse into a single
            // directory link. A version whose parse gives no ParsedVersion is listed by its
            // original string.
            var unresolvedVersionString = v.ParsedVersion?.GetUnresolvedSnapshot() ?? v.OriginalString;

            if (returned.Add(unresolvedVersionString))
                yield return new A(unresolvedVersionString + "/", unresolvedVersionString + "/");
        }

        // The metadata link is offered only for an artifact that has at least one version.
        if (returned.Count > 0)
            yield return new A("maven-metadata.xml", "maven-metadata.xml");
    }

    /// <summary>
    /// Lists the files of one artifact version. "../" always comes first, and a metadata link comes
    /// last when any file was listed.
    /// </summary>
    private static async IAsyncEnumerable<A> ListArtifactFilesAsync(MavenFeed feed, PackageVersionId purl, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        yield return new A("../", "../");

        // Compared case-insensitively, so "1.0-snapshot" also counts as a snapshot.
        bool isSnapshot = purl.Version.EndsWith("-SNAPSHOT", StringComparison.OrdinalIgnoreCase);

        var returned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var data = await feed.GetArtifactVersionAsync(purl.Name.Group, purl.Name.Name, purl.Version);

        foreach (var artifact in data.Packages)
        {
            // Joins the file name with the type to form the displayed file name, which is also the
            // key used to drop duplicates.
            string name = artifact.FileName + artifact.Type;
            if (cancellationToken.IsCancellationRequested)
                break;
            if (name is null || !returned.Add(name))
                continue;

            // For a snapshot directory, every file is skipped unless the requested version string
            // equals its own unresolved snapshot form.
            if (isSnapshot)
            {
                var parsedVersion = PackageVersion<Maven2Version>.Parse(purl.Version).ParsedVersion;
                if (parsedVersion is null || !purl.Version.Equals(parsedVersion.GetUnresolvedSnapshot(), StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            // Files that came through a connector get the "remote" class, which the page
            // stylesheet marks with a superscript R.
            yield return new A(name, name) { Class = artifact.FromConnector ? "remote": null };
        }

        if (returned.Count > 0)
            yield return new A("maven-metadata.xml", "maven-metadata.xml");
    }

    /// <summary>
    /// Splits a request path into group, artifact name and version. The last segment is treated as
    /// a version when there are more than two segments and it starts with a digit.
    /// </summary>
    private sealed class ParsedMavenDirectory
    {
        private readonly PackageNameId? maybeNameId;
        private readonly string? version;

        /// <summary>
        /// The name is set only together with MaybeGroupId, so a non-null name means the group
        /// string is present too.
        /// </summary>
        [MemberNotNull(nameof(MaybeGroupId))]
        public PackageNameId? MaybeNameId
        {
            [MemberNotNull(nameof(MaybeGroupId))]
            get => this.maybeNameId;
        }
        /// <summary>
        /// The version is set only on the path that also sets the name and group.
        /// </summary>
        [MemberNotNull(nameof(MaybeGroupId))]
        [MemberNotNull(nameof(MaybeNameId))]
        public string? Version
        {
            [MemberNotNull(nameof(MaybeGroupId))]
            [MemberNotNull(nameof(MaybeNameId))]
            get => this.version;
        }
        public string OriginalPath { get; }
        public string? MaybeGroupId { get; }

        public ParsedMavenDirectory(string originalPath)
        {
            this.OriginalPath = originalPath;

            // The Stack is filled in path order, so its top is the last segment. Segments are
            // trimmed and URL-unescaped, and empty ones are dropped.
            var parts = new Stack<string>(originalPath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Uri.UnescapeDataString));
            if (parts.Count == 0)
                return;

            // A single segment, such as "org", becomes only a group search path. No name is parsed
            // from it.
            if (parts.Count == 1)
            {
                this.MaybeGroupId = parts.Pop();
                return;
            }

            // For "org/apache/maven/maven-core/3.9.6", the top is "3.9.6", which starts with a
            // digit and is taken as the version. With only two segments, a digit-leading last
            // segment is kept as the name.
            if (parts.Count > 2 && parts.TryPeek(out var maybeVersion) && char.IsNumber(maybeVersion, 0))
            {
                this.version = maybeVersion;
                parts.Pop();
            }

            // it's now org/apache/maven/maven-core
            // or org, apache/maven/maven-core
            var name = parts.Pop();
            // Stack enumeration runs top-first, so Reverse restores the path order, giving group
            // "org.apache.maven" and name "maven-core".
            string group = string.Join('.', parts.Reverse());

            this.maybeNameId = new PackageNameId(FeedType.Maven2, name, group);
            // For the same example, this gives "org.apache.maven.maven-core", which is used as the
            // database search path for the group listing.
            this.MaybeGroupId = group + "." + name;
        }
    }
}
