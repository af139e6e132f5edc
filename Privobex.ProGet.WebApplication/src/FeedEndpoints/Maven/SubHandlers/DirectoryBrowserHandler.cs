/*
 * Serves an HTML page, for GET and HEAD, that lists a Maven feed's packages as if they sat in the
 * nested directories of a disk-based repository. ParsedMavenDirectory splits the request path into
 * a group, an artifact and a version. ProcessRequest then chains up to two of three lazy listings
 * and renders each yielded link into one pre block. The async listings are drained synchronously
 * through ToEnumerable, so the page is complete before the returned task is.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Pages = Privobex.ProGet.WebApplication.Pages;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers;

/// <summary>
/// Fake directory browser that shows artifacts as if they were in the maven coordinates.
/// Intended for human browsing only, do not rely on this to work or to be performant.
/// </summary>
internal sealed class DirectoryBrowserHandler : MavenRequestSubHandler
{
    /// <summary>
    /// Returns false only when ProcessRequest declines the HTTP method. The page is written
    /// synchronously and wrapped in a completed task.
    /// </summary>
    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
    {
        return Task.FromResult(ProcessRequest(context, apiContext, feed, new ParsedMavenDirectory(parsedUrl.OriginalPath)));
    }

    private static bool ProcessRequest(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenDirectory parsedUrl)
    {
        var method = context.Request.HttpMethod;
        if (method is not "GET" and not "HEAD")
            return false;

        // Listing links such as "../" and "name/" are relative, so they resolve correctly only
        // when the URL ends in a slash. For example, "/com/example" is redirected to
        // "/com/example/".
        if (!context.Request.RawUrl.EndsWith('/'))
        {
            context.Response.Redirect(context.Request.RawUrl + "/");
            return true;
        }

        apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_ViewFeed, feed.FeedId);

        // if we know one or more of the components, list artifacts matching those; otherwise list effective groups and maybe artifacts
        IEnumerable<A?> linkElems;
        // A version is parsed only when the path has more than two segments, and in that case the
        // name is set as well, so MaybeNameId is non-null here.
        if (parsedUrl.Version is not null)
        {
            linkElems = ListArtifactFilesAsync(feed, new PackageVersionId(parsedUrl.MaybeNameId, parsedUrl.Version), context.CancellationToken).ToEnumerable();
        }
        else
        {
            // For "com/example", this lists the subgroups and artifacts of group com.example,
            // followed by the versions of artifact example in group com.
            linkElems = ListGroupsAndArtifacts(feed, parsedUrl.MaybeGroupId, context.CancellationToken);
            if (parsedUrl.MaybeNameId is not null)
                linkElems = linkElems.Concat(ListArtifactVersions(feed, parsedUrl.MaybeNameId, context.CancellationToken).ToEnumerable());
        }

        var title = AH.CoalesceString(parsedUrl.OriginalPath, "/");
        // The pre block is created on the first link, so links stays null exactly when nothing was
        // yielded, and that case produces the 404 below.
        Element? links = null;
        foreach (var link in linkElems)
        {
            links ??= new Pre(new LiteralHtml("\n")) { ID = "contents" };
            links.Controls.Add(link, new LiteralHtml("\n"));
        }

        // if none are found, then set a 404
        if (links is null)
        {
            title = "404 Error: Not Found";
            context.Response.StatusCode = 404;
            links = new P("No artifacts found at ", new Element("code", "/" + parsedUrl.OriginalPath + "/"));
        }

        // The style marks links with the remote class, which the listings set for a non-zero
        // package state, with a superscript R. The footer is rendered to HTML and escaped by
        // JavaScriptStringEncode so it fits inside the single-quoted string. The remote-files note
        // is shown only when the feed has connectors.
        ISimpleControl markup = new Element("html",
            new Element("head",
                new Element("title", $"{feed.FeedName}: {title}"),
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
                    """)
            ),
            new Element("body",
                new Element("header",
                    new H1(title)
                ),
                new Element("hr"),
                new Element("main",
                    links
                ),
                new Element("hr"),
                new JavascriptBlock("document.write('" + HttpUtility.JavaScriptStringEncode((new SimplePageControl(
                    new P(
                        new I(
                            "This is a simulated, Apache-like directory listing that displays artifacts in the ",
                            new Element("code", feed.FeedName),
                            " feed as if it were a disk-based ",
                            new A("https://maven.apache.org/repository/layout.html", "Maven2 Repository") { Target = "_blank" },
                            ". ",
                            new SimplePageControl(
                                "This listing also includes remote and cached files (denoted with a ", new Element("sup", "R"), "), but remote artifacts will not be listed unless they've already been cached."
                            ) { Visible = feed.Connectors.Count > 0 },
                            " Hashfiles (.md5, .sha1, .sha256, .sha512) are not displayed, but may requested for any artifact or maven-metadata.xml file."
                        )
                    ),
                    new P(
                        new I(
                            "Browsing this fake directory listing may be very slow, as ProGet does not store files in this manner and displaying certain \"directories\" requires resource-intensive searching. Do not rely on this listing as an API or GUI, but instead browse the ",
                            new A(Pages::Packages.ListPackagesPage.BuildUrl(new FeedId(feed.FeedId, feed.FeedName)), feed.FeedName + " Feed"),
                            "."
                        )
                    )
                )).ToString()) + "');")
            )
        );

        markup.WriteHtml(new SlimHtmlTextWriter(context.Response.Output));
        return true;
    }

    /// <summary>
    /// Rows whose group equals searchPath add their artifact names. Other rows add their next group
    /// segment after searchPath and its dot. For example, with searchPath "com", the group
    /// "com.example.util" gives start 4, the next dot at 11, and the link "example/". One
    /// case-insensitive set dedupes artifacts and segments together.
    /// </summary>
    private static IEnumerable<A?> ListGroupsAndArtifacts(Maven2Feed feed, string? searchPath, CancellationToken cancellationToken = default)
    {
        var returned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The root has no parent, so "../" is added only below it.
        if (!string.IsNullOrEmpty(searchPath))
            yield return new A("../", "../");

        foreach (var pkg in DB.Context.Default.Maven_FindPackageVersionsByGroup(feed.FeedId, searchPath))
        {
            // Cancellation ends the listing with the links produced so far instead of throwing.
            if (cancellationToken.IsCancellationRequested)
                break;

            if (pkg.PackageGroup_Name is null)
                continue;

            if (pkg.PackageGroup_Name.Equals(searchPath, StringComparison.OrdinalIgnoreCase))
            {
                if (returned.Add(pkg.Package_Name))
                    yield return new A(pkg.Package_Name + "/", pkg.Package_Name + "/");

                continue;
            }

            var start = string.IsNullOrEmpty(searchPath) ? 0 : searchPath.Length + 1;
            // Groups no longer than searchPath plus its dot have no further segment to show.
            if (pkg.PackageGroup_Name.Length <= start)
                continue;

            var dotIndex = pkg.PackageGroup_Name.IndexOf('.', start);
            if (dotIndex == -1)
                dotIndex = pkg.PackageGroup_Name.Length;

            var lowestComponent = pkg.PackageGroup_Name[start..dotIndex];
            if (returned.Add(lowestComponent))
                yield return new A(lowestComponent + "/", lowestComponent + "/");
        }
    }

    /// <summary>
    /// Lists one directory per version across all sources, since drillIn is requested. Snapshot
    /// builds are reduced to their unresolved snapshot form before deduplication, so several builds
    /// of one snapshot give a single link. Versions that don't parse fall back to their original
    /// string.
    /// </summary>
    private static async IAsyncEnumerable<A?> ListArtifactVersions(Maven2Feed feed, PackageNameId nameId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var returned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await foreach (var version in feed.GetPackagesAsync(nameId, version: null, drillIn: true, cancellationToken))
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            var value = version.Version.ParsedVersion?.GetUnresolvedSnapshot() ?? version.Version.OriginalString;
            if (!returned.Add(value))
                continue;

            yield return new A(value + "/", value + "/")
            {
                Class = version.PackageState != 0 ? "remote" : null
            };
        }
    }

    /// <summary>
    /// Lists a version's file names, then a maven-metadata.xml link once any file name has been
    /// seen. For a directory such as 1.0-SNAPSHOT, all versions are queried, and only packages
    /// whose parsed version reduces to that name are kept.
    /// </summary>
    private static async IAsyncEnumerable<A?> ListArtifactFilesAsync(Maven2Feed feed, PackageVersionId purl, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var isSnapshot = purl.Version.EndsWith("-SNAPSHOT", StringComparison.OrdinalIgnoreCase);

        var returned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await foreach (var pkg in feed.GetPackagesAsync(purl.Name, isSnapshot ? null : purl.Version, drillIn: true, cancellationToken))
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            if (pkg.FileName is null || !returned.Add(pkg.FileName))
                continue;

            if (isSnapshot)
            {
                var btVersion = pkg.Version.ParsedVersion;
                if (btVersion is null || !purl.Version.Equals(btVersion.GetUnresolvedSnapshot(), StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            yield return new A(pkg.FileName, pkg.FileName)
            {
                Class = pkg.PackageState != 0 ? "remote" : null
            };
        }

        // create a link to maven-metadata.xml
        if (returned.Count > 0)
            yield return new A("maven-metadata.xml", "maven-metadata.xml");
    }

    /// <summary>
    /// Reads the path segments as a stack: the top may be a version, the next is an artifact id,
    /// and the rest form the group.
    /// </summary>
    private sealed class ParsedMavenDirectory
    {
        private readonly PackageNameId? maybeNameId;
        private readonly string? maybeVersion;

        public string OriginalPath { get; }
        public string? MaybeGroupId { get; }

        /// <summary>
        /// These attributes tell nullable analysis that reading MaybeNameId implies MaybeGroupId,
        /// and reading Version implies both. The constructor keeps this true by setting a name only
        /// with a group, and a version only with both.
        /// </summary>
        [MemberNotNull(nameof(MaybeGroupId))]
        public PackageNameId? MaybeNameId => this.maybeNameId;

        [MemberNotNull(nameof(MaybeGroupId), nameof(MaybeNameId))]
        public string? Version => this.maybeVersion;

        public ParsedMavenDirectory(string originalPath)
        {
            this.OriginalPath = originalPath;
            // Segments are unescaped, and the last one ends up on top. For example,
            // "/com/example/lib/1.0/" stacks 1.0, lib, example, com from the top down.
            var path = new Stack<string>(originalPath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Uri.UnescapeDataString));
            if (path.Count == 0)
                return;

            // A single segment such as "com" is only a group prefix, with no artifact.
            if (path.Count == 1)
            {
                this.MaybeGroupId = path.Pop();
                return;
            }

            // A version needs at least three segments and a leading digit. A last segment that
            // isn't numeric stays the artifact id.
            if (path.Count > 2 && path.TryPeek(out var maybeVersion) && char.IsNumber(maybeVersion[0]))
            {
                this.maybeVersion = maybeVersion;
                path.Pop();
            }

            var artifactId = path.Pop();
            // The stack enumerates from the top down, so Reverse restores path order and gives the
            // group "com.example" with artifact lib. MaybeGroupId appends the artifact as a
            // further segment, giving "com.example.lib" for the subgroup listing.
            var groupId = string.Join('.', path.Reverse());
            this.maybeNameId = new PackageNameId(FeedType.Maven, artifactId, groupId);
            this.MaybeGroupId = groupId + "." + artifactId;
        }
    }
}
