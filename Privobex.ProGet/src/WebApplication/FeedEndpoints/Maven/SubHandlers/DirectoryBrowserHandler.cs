/*
 * Renders an HTML page that imitates an Apache-style directory listing of a Maven2 feed, built
 * from feed queries rather than files on disk. ParsedMavenDirectory splits the request path into a
 * dotted group prefix, a possible artifact name and a possible version. ProcessRequestAsync uses
 * that split to choose what to list: the files of one version, or the sub-groups and artifacts
 * under a prefix plus, when the last segment could be an artifact, that artifact's versions. Each
 * lister yields anchors, deduplicated case-insensitively, which become lines of a pre block; if
 * nothing is yielded, a 404 page is written.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers
{
    internal sealed class DirectoryBrowserHandler : MavenRequestSubHandler
    {
        /// <summary>
        /// Holds the request path split three ways, because a Maven path does not mark where the
        /// group ends and the artifact begins.
        /// </summary>
        private sealed class ParsedMavenDirectory
        {
            public ParsedMavenDirectory(string originalPath)
            {
                this.OriginalPath = originalPath;

                // Segments go onto a stack so the last URL segment is on top. For
                // "org/example/lib/1.0/" the top is "1.0".
                var path = new Stack<string>(
                    originalPath.Trim('/')
                        .Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                        .Select(Uri.UnescapeDataString)
                );

                // An empty path leaves every property null, which lists the root of the feed.
                if (path.Count == 0)
                    return;
                // A single segment can only be a top-level group, so no artifact name is set.
                if (path.Count == 1)
                {
                    this.MaybeGroupId = path.Pop();
                    return;
                }

                // A version is taken only when there are more than two segments and the top one
                // starts with a digit, so "org/1.0" treats "1.0" as an artifact name. For
                // "org/example/lib/1.0" this gives Version "1.0", name "lib", group "org.example"
                // and MaybeGroupId "org.example.lib".
                if (path.Count > 2 && path.TryPeek(out var maybeVersion) && char.IsNumber(maybeVersion, 0))
                {
                    this.Version = maybeVersion;
                    path.Pop();
                }

                var nameId = path.Pop();
                // A stack enumerates from the top, so Reverse restores URL order before the
                // segments are joined with dots.
                var groupId= string.Join('.', path.Reverse());

                this.MaybeNameId = new PackageNameId(FeedType.Maven2, nameId, groupId);
                this.MaybeGroupId = groupId + "." + nameId;
            }

            public string OriginalPath { get; }
            public string? MaybeGroupId { get; }
            [MemberNotNull(nameof(MaybeGroupId))]
            public PackageNameId? MaybeNameId { [MemberNotNull(nameof(MaybeGroupId))] get; }

            /// <summary>
            /// Version is set only on the branch that also sets MaybeNameId and MaybeGroupId, so a
            /// caller that sees a non-null Version can use the name without a null check.
            /// </summary>
            [MemberNotNull(nameof(MaybeGroupId)), MemberNotNull(nameof(MaybeNameId))]
            public string? Version { [MemberNotNull(nameof(MaybeGroupId), nameof(MaybeNameId))] get; }
        }

        /// <summary>
        /// Returns false for methods other than GET and HEAD without writing anything to the
        /// response.
        /// </summary>
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedPath)
        {
            if (context.Request.HttpMethod is not("GET" or "HEAD"))
                return false;

            // Redirects to the trailing-slash form because the page's relative links ("../",
            // "name/") resolve against the directory only when the URL ends in a slash.
            if (!context.Request.RawUrl.EndsWith('/'))
            {
                context.Response.Redirect(context.Request.RawUrl + "/");
                return true;
            }

            // The view privilege is checked before any feed data is read.
            apiContext.ValidatePrivileges(ProGetSecuredTask.View, feed.FeedId);

            var parsedUrl = new ParsedMavenDirectory(parsedPath.OriginalPath);

            IAsyncEnumerable<A> list;
            // A version path lists only files. Otherwise both listings are joined, because a path
            // such as "org/example" may be the group org.example or the artifact example in group
            // org.
            if (parsedUrl.Version != null)
            {
                list = ListArtifactFilesAsync(
                    feed,
                    new PackageVersionId(parsedUrl.MaybeNameId, parsedUrl.Version),
                    context.CancellationToken
                );
            }
            else
            {
                list = ListGroupsAndArtifacts(feed, parsedUrl.MaybeGroupId, context.CancellationToken).ToAsyncEnumerable();
                if(parsedUrl.MaybeNameId != null)
                    list = list.Concat(ListArtifactVersions(feed, parsedUrl.MaybeNameId, context.CancellationToken));
            }

            // The root path is empty after trimming, so the title falls back to "/".
            var headerTitle = AH.CoalesceString(parsedUrl.OriginalPath, "/");

            Element? contents = null;
            // The pre block is created on the first item, so a null value afterward means nothing
            // was listed. The listers yield "../" first for any non-root path, so in practice
            // contents stays null only at the root.
            await foreach (var item in list)
            {
                (contents ??= new Pre(new LiteralHtml("\n", false)) { ID = "contents" }).Controls.Add(item, new LiteralHtml("\n", false));
            }

            if (contents == null)
            {
                headerTitle = "404 Error: Not Found";
                context.Response.StatusCode = 404;
                contents = new P("No artifacts found at ", new Element("code", "/" + parsedUrl.OriginalPath + "/"));
            }

            // The CSS adds a superscript R to links with class "remote". The footer notes are
            // rendered to an HTML string, JavaScript-encoded, and emitted through document.write.
            // The sentence about remote files is shown only when the feed has connectors.
            ISimpleControl pageContent = new Element(
                "html",
                [
                    new Element("head",
                        [
                            new Element("title", feed.FeedName + ": " + headerTitle),
                            new StyleBlock("a.remote::after {\n    content: 'R';\n    text-decoration: none;\n    vertical-align: super;\n    font-size: 75%;\n    color: black;\n    display: inline-block;\n    font-weight: bold;\n}")
                        ]),
                    new Element("body",
                        [
                            new Element("header", new H1(headerTitle)),
                            new Element("hr"),
                            new Element("main", contents),
                            new Element("hr"),
                            new JavascriptBlock(
                                $"document.write('{HttpUtility.JavaScriptStringEncode(
                                    new SimplePageControl(
                                        [
                                            new P(
                                                new I(
                                                    "This is a simulated, Apache-like directory listing that displays artifacts in the ", 
                                                    new Element("code", feed.FeedName),
                                                    " feed as if it were a disk-based ",  new A("https://maven.apache.org/repository/layout.html", "Maven2 Repository") { Target = "_blank" }, ". ",
                                                    new SimplePageControl(
                                                        "This listing also includes remote and cached files (denoted with a ",
                                                        new Element("sup", "R"),
                                                        "), but remote artifacts will not be listed unless they've already been cached."
                                                    ){ Visible = feed.Connectors.Count > 0 },
                                                    " Hashfiles (.md5, .sha1, .sha256, .sha512) are not displayed, but may requested for any artifact or maven-metadata.xml file."
                                                )
                                            ),
                                            new P(
                                                new I(
                                                    "Browsing this fake directory listing may be very slow, as ProGet does not store files in this manner and displaying certain \"directories\" requires resource-intensive searching. " +
                                                    "Do not rely on this listing as an API or GUI, but instead browse the ",
                                                    new A(ListPackagesPage.BuildUrl(new FeedId(feed.FeedId, feed.FeedName)), feed.FeedName + " Feed"), "."
                                                )
                                            ),
                                        ]
                                    ).ToString()
                                )}');"
                            )
                        ]
                    )
                ]
            );

            // The page is written straight to the response output; the method then reports the
            // request as handled.
            pageContent.WriteHtml(new SlimHtmlTextWriter(context.Response.Output));

            return true;
        }

        /// <summary>
        /// Lists the artifacts whose group equals searchPath, together with the next dotted segment
        /// of any deeper group names. A null or empty searchPath lists top-level segments.
        /// </summary>
        private static IEnumerable<A> ListGroupsAndArtifacts(
            Maven2Feed feed,
            string? searchPath,
            CancellationToken cancellationToken = default
        ) {
            var returned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrEmpty(searchPath))
                yield return new A("../", "../");

            // The query returns package-version rows, so a group or package repeats across rows;
            // the set keeps each entry once.
            var rows = DB.Context.Default.Maven_FindPackageVersionsByGroup(feed.FeedId, searchPath);
            foreach (var row in rows)
            {
                if (cancellationToken.IsCancellationRequested)
                    yield break;

                if (row.PackageGroup_Name == null)
                    continue;

                // A row in exactly the requested group contributes its package name as a
                // subdirectory.
                if (row.PackageGroup_Name.Equals(searchPath, StringComparison.OrdinalIgnoreCase))
                {
                    if (returned.Add(row.Package_Name))
                        yield return new A(row.Package_Name + "/", row.Package_Name + "/");
                    continue;
                }
                else
                {
                    // Skips the prefix and its following dot. With searchPath "org.example"
                    // (length 11), searchIndex is 12, and group "org.example.util.io" yields
                    // "util". At the root the index is 0, so "org.example" yields "org".
                    var searchIndex = string.IsNullOrEmpty(searchPath) ? 0 : searchPath.Length + 1;
                    // A group name no longer than the skipped prefix has no further segment, and
                    // slicing it would go out of range.
                    if (row.PackageGroup_Name.Length <= searchIndex)
                        continue;

                    var nextGroupEnd = row.PackageGroup_Name.IndexOf('.', searchIndex);
                    if (nextGroupEnd == -1)
                        nextGroupEnd = row.PackageGroup_Name.Length;

                    var nextPart = row.PackageGroup_Name[searchIndex..nextGroupEnd];
                    if (returned.Add(nextPart))
                        yield return new A(nextPart + "/", nextPart + "/");
                }
            }
        }

        /// <summary>
        /// Lists an artifact's versions, including remote and cached ones, as subdirectories, and
        /// adds a maven-metadata.xml link when at least one version was found.
        /// </summary>
        private static async IAsyncEnumerable<A> ListArtifactVersions(
            Maven2Feed feed,
            PackageNameId nameId,
            [EnumeratorCancellation] CancellationToken cancellationToken = default
        ) {
            var returned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await foreach (var item in feed.GetPackagesAsync(nameId, null, true, cancellationToken))
            {
                if (cancellationToken.IsCancellationRequested)
                    yield break;

                // Uses GetUnresolvedSnapshot of the parsed version when one exists, otherwise the
                // original string, so builds that map to the same value are listed once.
                var version = ((PackageVersion<Maven2Version>)item.Version).ParsedVersion?.GetUnresolvedSnapshot() ?? item.Version.OriginalString;
                if (!returned.Add(version))
                    continue;

                // Entries not stored locally are given the "remote" class, which the page's CSS
                // marks with R.
                yield return new A(version + "/", version + "/") { Class = item.PackageState != FeedPackageState.Local ? "remote" : null };
            }

            if (returned.Count > 0)
            {
                yield return new A("maven-metadata.xml", "maven-metadata.xml");
            }
        }

        /// <summary>
        /// Lists the files of one artifact version, always beginning with a "../" link.
        /// </summary>
        private static async IAsyncEnumerable<A> ListArtifactFilesAsync(
            Maven2Feed feed,
            PackageVersionId purl,
            [EnumeratorCancellation] CancellationToken cancellationToken = default
        ) {
            yield return new A("../", "../");

            // A version ending in "-SNAPSHOT" is not passed to the query as a filter. Every
            // version is fetched instead, and each is kept only when its GetUnresolvedSnapshot
            // value equals the requested version.
            var isSnapshot = purl.Version.EndsWith("-SNAPSHOT", StringComparison.OrdinalIgnoreCase);

            var returned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await foreach (var artifact in feed.GetPackagesAsync(purl.Name, isSnapshot ? null : purl.Version, true, cancellationToken))
            {
                if (cancellationToken.IsCancellationRequested)
                    yield break;

                // Entries without a file name are skipped. Files repeated across entries are
                // listed once, compared case-insensitively.
                if (artifact.FileName == null || !returned.Add(artifact.FileName))
                    continue;

                if (isSnapshot)
                {
                    var version = ((PackageVersion<Maven2Version>)artifact.Version).ParsedVersion;
                    if (version == null || !purl.Version.Equals(version.GetUnresolvedSnapshot(), StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                yield return new A(artifact.FileName, artifact.FileName) { Class = artifact.PackageState != FeedPackageState.Local ? "remote" : null };
            }

            // The metadata link is added only when at least one file name was recorded.
            if (returned.Count > 0)
            {
                yield return new A("maven-metadata.xml", "maven-metadata.xml");
            }
        }
    }
}
