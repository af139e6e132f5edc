/*
 * Builds the package details pages for package feeds. GetPackagePage matches a URL of feed,
 * package id and optional version, then picks a concrete page type from the feed type and the
 * package's project flag. On Init, a page with no version in its URL redirects to a specific
 * version. Subclasses fill LeftContent and RightContent, which CreateChildControls wraps in a
 * two-column box. The nested Div controls render each section. OtherVersions and
 * NotLatestVersionInfo emit jQuery scripts that post to the static handlers
 * GetOtherPackageVersions and GetAbsoluteLatestPackageVersion, which check view-feed permission
 * and write HTML fragments that the script appends into a container div.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.PrivobexLib;
using Privobex.NuGet;
using Privobex.NuGet.Linq;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls.RenderDelegator;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details
{
    /// <summary>
    /// PackageId and PackageVersion carry DeployFeedUrlArgument positions 1 and 2, after the feed
    /// name; the version is optional, and its absence triggers the redirect set up in the
    /// constructor.
    /// </summary>
    internal abstract class DetailsPageBase : DeployFeedPageBase
    {
        protected sealed class PackageIcon : Div
        {
            public enum PackageIconOverlay
            {
                None, Remote, Deploy, Project
            }

            PackageIconOverlay Overlay { get; set; }

            /// <summary>
            /// A null or empty iconUrl leaves Style unset, so only the CSS class set in
            /// CreateChildControls controls the icon's look.
            /// </summary>
            public PackageIcon(string iconUrl, PackageIconOverlay packageIconOverlay)
            {
                if (!string.IsNullOrEmpty(iconUrl))
                    this.Style = string.Concat("background-image: url('", iconUrl, "');");

                this.Overlay = packageIconOverlay;
            }

            protected override void CreateChildControls()
            {
                // The class is "package-icon" plus the lowercased overlay name, so Remote gives
                // "package-icon remote" and None gives "package-icon none".
                base.Class = "package-icon " + this.Overlay.ToString().ToLower();
            }
        }
        protected sealed class PackageVersionInfo : Div
        {
            Privobex.ProGet.Packages.ProGetFeedPackage Package { get; set; }

            public PackageVersionInfo(Privobex.ProGet.Packages.ProGetFeedPackage package)
            {
                this.Package = package;
            }

            protected override void CreateChildControls()
            {
                // LastUpdated is read as a nullable DateTime and converted to local time before it
                // is formatted.
                this.Controls.Add(
                    new H2("Version"),
                    new P(Package.Version.ToString()),
                    new H2("Last Updated"),
                    new P(Package.GetPropertyValueOrDefault<DateTime?>("LastUpdated").GetValueOrDefault().ToLocalTime().ToString())
                );
            }
        }
        protected sealed class DownloadInfo : Div
        {
            string DownloadUrl { get; set; }
            int? DownloadCount { get; set; }

            public DownloadInfo(string feedName, string packageId, SemanticVersion packageVersion, int? downloadCount)
            {
                this.DownloadCount = downloadCount;
                // Each segment is URL-encoded on its own, so a value containing "/" stays within
                // one path segment; feed Main, package Foo and version 1.0.0 give
                // /api/v2/package/Main/Foo/1.0.0.
                this.DownloadUrl = string.Format("/api/v2/package/{0}/{1}/{2}", HttpUtility.UrlEncode(feedName), HttpUtility.UrlEncode(packageId), HttpUtility.UrlEncode(packageVersion.ToString()));
            }

            protected override void CreateChildControls()
            {
                // The count uses the current culture's group separator, so 1234567 shows as
                // "1,234,567" under an English culture; a null count shows "N/A".
                this.Controls.Add(
                    new H2("Download Count"),
                    new P(this.DownloadCount.HasValue ? this.DownloadCount.Value.ToString("#,##0") : "N/A")
                );

                if (this.DownloadUrl == null)
                    return;

                this.Controls.Add(
                    new ButtonLink { Href = this.DownloadUrl, InnerText = "Download" }
                );
            }
        }

        protected sealed class ReleaseNotes : Div
        {
            public Privobex.ProGet.Packages.ProGetFeedPackage Package { get; set; }

            protected override void CreateChildControls()
            {
                this.Controls.Add(new H2("Release Notes"));

                // Package must be set before child controls are created; null or whitespace-only
                // notes produce a placeholder paragraph instead of an empty section.
                if (string.IsNullOrWhiteSpace(this.Package.ReleaseNotes))
                {
                    this.Controls.AddLiteral("<p><em>{0} {1} does not have any release notes.</em></p>", this.Package.Id, this.Package.Version);
                    return;
                }

                // Splitting on LF with an optional preceding CR handles both line-ending styles,
                // and each line becomes its own paragraph; "a\r\n\r\nb" yields three paragraphs,
                // the middle one empty.
                var noteLines = Regex.Split(this.Package.ReleaseNotes, @"\r?\n");

                this.Controls.AddRange(
                    from note in noteLines select ((Control)new P(note))
                );
            }
        }

        protected sealed class Dependencies : Div
        {
            public Privobex.NuGet.Packages.NuGetPackage Package { get; set; }
            public string FeedName { get; set; }

            protected override void CreateChildControls()
            {
                this.Controls.Add(new H2("Dependencies"));

                // Package must be set before child controls are created; a package with no
                // dependencies gets a placeholder paragraph and no table.
                if (!this.Package.Dependencies.Any())
                {
                    this.Controls.AddLiteral("<p><em>{0} {1} does not have any dependencies.</em></p>", this.Package.Id, this.Package.Version);
                    return;
                }

                var table = new StyledTable();
                table.AddHeaderRow()
                    .AddHeaderCell("Package Id")
                    .AddHeaderCell("Version Range")
                    .AddHeaderCell("Framework");

                foreach (var dep in this.Package.Dependencies)
                {
                    // Each dependency links to its id's details page in the same feed with no
                    // version, so following the link redirects to a concrete version.
                    table
                        .AddRow()
                        .AddCell(new HyperLink { NavigateUrl = DetailsPageBase.BuildUrl(FeedName, dep.PackageId), Text = dep.PackageId })
                        .AddCell("(" + dep.VersionRange + ")")
                        .AddCell(PrivobexLib.Util.CoalesceStr(dep.TargetFramework, "any"));
                }

                this.Controls.Add(table);
            }
        }

        /// <summary>
        /// Renders a heading and an empty container, then a document-ready script that fetches the
        /// version list from GetOtherPackageVersions and appends it into that container.
        /// </summary>
        protected sealed class OtherVersions : Div
        {
            string FeedName { get; set; }
            string PackageId { get; set; }
            SemanticVersion PackageVersion { get; set; }

            /// <summary>
            /// With this constructor PackageVersion stays null, so the query omits packageVersion
            /// and no entry in the list is shown as the current one.
            /// </summary>
            public OtherVersions(string packageId, string feedName)
            {
                this.FeedName = feedName;
                this.PackageId = packageId;
            }
            public OtherVersions(Privobex.NuGet.Packages.NuGetPackage package, string feedName)
            {
                // The package constructor requires a package, because its id and version seed the
                // query string.
                if (package == null) throw new ArgumentNullException("package");

                this.PackageId = package.Id;
                this.PackageVersion = package.Version;
                this.FeedName = feedName;
            }

            protected override void CreateChildControls()
            {
                var ctlOtherVersionsContainer = new Div { ID = "ctlOtherVersionsContainer" };

                this.Controls.Add(
                    new H2("All Versions"),
                    ctlOtherVersionsContainer,
                    new RenderJQueryDocReadyDelegator(delegate(HtmlTextWriter w)
                {
                    // A null version leaves versionArg null, and string.Format writes a null
                    // argument as empty text, so the parameter is dropped; version 1.2.0 gives
                    // "&packageVersion=1.2.0".
                    string versionArg = this.PackageVersion == null ? null : "&packageVersion=" + Uri.EscapeDataString(this.PackageVersion.ToString());

                    // The doubled braces are escapes that produce literal JavaScript braces in the
                    // formatted output; the handler URL is obtained from DynamicHttpHandling for
                    // the static method.
                    w.WriteLine("$.post('{0}?feedName={1}&packageId={2}{3}', function(data) {{", DynamicHttpHandling.GetProcessRequestDelegateUrl(DetailsPageBase.GetOtherPackageVersions), Uri.EscapeDataString(this.FeedName), Uri.EscapeDataString(this.PackageId), versionArg);
                    // ClientID is used because the rendered id of the container can differ from
                    // its server ID once naming containers prefix it.
                    w.WriteLine("$('#{0}').append(data);", ctlOtherVersionsContainer.ClientID);
                    w.WriteLine("});");
                })
                );
            }
        }

        protected sealed class InstallationInfo : Div
        {
            public Privobex.ProGet.Packages.ProGetFeedPackage Package { get; set; }
            public Data.Tables.NuGetFeeds_Extended Feed { get; set; }

            private string GetPackageInstallArgs()
            {

                var sb = new StringBuilder();
                sb.Append(this.Package.Id);
                sb.Append(' ');

                sb.Append("-Version ");
                sb.Append(this.Package.Version);
                sb.Append(' ');

                string url = ProGetConfig.ODataBaseUrl;
                // When ODataBaseUrl is empty, the source falls back to the current request's
                // scheme, host and port plus "/nuget/", so this needs a live request context.
                if (string.IsNullOrEmpty(url))
                    url = Context.Request.Url.GetLeftPart(UriPartial.Authority) + "/nuget/";

                sb.Append("-Source ");
                sb.Append(url);
                // The base URL is appended as is, so a configured ODataBaseUrl must end with a
                // slash for the feed name to form its own path segment.
                sb.Append(Uri.EscapeUriString(this.Feed.Feed_Name));

                return sb.ToString();
            }

            protected override void CreateChildControls()
            {
                // install info
                var installArgs = GetPackageInstallArgs();
                // NuGet feeds get a nuget.exe command; any other feed type gets a cinst command.
                // The Package Manager Console block is rendered only for NuGet feeds.
                this.Controls.Add(

                    new P(string.Format("To install {0} from the command line, run the following command:", this.Package.Id)),
                    new Element("code") { Class = "console", InnerText = (this.Feed.FeedType_Code == Data.Domains.FeedTypes.NuGet ? "nuget.exe install " : "cinst ") + installArgs },

                    new Div
                    {
                        Visible = this.Feed.FeedType_Code == Data.Domains.FeedTypes.NuGet,
                        Controls =
                    {
                        new P(string.Format("To install {0} from the Package Manager Console, run the following command:", this.Package.Id)),
                        new Element("code") { Class = "console", InnerText = "PM> Install-Package " + installArgs }
                    }
                    }
                );
            }
        }
        protected class NotLatestVersionInfo : Div
        {
            public Privobex.ProGet.Packages.ProGetFeedPackage Package { get; set; }
            public string FeedName { get; set; }

            protected override void CreateChildControls()
            {

                // The server-side warning is visible only when the package is neither the latest
                // nor the absolute latest version.
                var groupOtherVersionsWarning = new Privobex.ProGet.WebApplication.Controls.InfoBox
                {
                    Visible = !this.Package.IsLatestVersion && !this.Package.IsAbsoluteLatestVersion,
                    BoxType = Privobex.ProGet.WebApplication.Controls.InfoBox.InfoBoxTypes.Warning,
                    Controls =
                {
                    new LiteralControl("This is not the "),
                    new HyperLink { Text = "latest version", NavigateUrl = DetailsPageBase.BuildUrl(this.FeedName, this.Package.Id) },
                    new HtmlEncodedLiteral(" of " + this.Package.Id +  " available.")
                }
                };
                var ctlNotLatestVersionContainer = new Div { ID = "ctlNotLatestVersionContainer" };
                this.Controls.Add(groupOtherVersionsWarning, ctlNotLatestVersionContainer);

                // For a package flagged as latest, the page asks GetAbsoluteLatestPackageVersion
                // whether a higher version exists and appends any warning it returns into the
                // container.
                if (this.Package.IsLatestVersion)
                {
                    this.Controls.Add(new RenderJQueryDocReadyDelegator(delegate(HtmlTextWriter w)
                    {
                        w.WriteLine("$.post('{0}?feedName={1}&packageId={2}&packageVersion={3}', function(data) {{", DynamicHttpHandling.GetProcessRequestDelegateUrl(DetailsPageBase.GetAbsoluteLatestPackageVersion), Uri.EscapeDataString(this.FeedName), Uri.EscapeDataString(this.Package.Id), Uri.EscapeDataString(this.Package.Version.ToString()));
                        w.WriteLine("$('#{0}').append(data);", ctlNotLatestVersionContainer.ClientID);
                        w.WriteLine("});");
                    }));
                }
            }
        }

        /// <summary>
        /// Captures feed name, package id and an optional version, each a run of non-slash
        /// characters; the pattern has no anchors, so it matches wherever it occurs in the URL.
        /// </summary>
        private const string UrlRegex = "/(?<FeedName>[^/]+)/(?<PackageId>[^/]+)(/(?<PackageVersion>[^/]+))?";

        internal static bool IsPackagePage(GetHandlerParams args)
        {
            string url = args.Url;

            // The trailing slash is trimmed from RootUrl so that it does not double the leading
            // slash of the pattern.
            return Regex.IsMatch(url, RootUrl.TrimEnd('/') + UrlRegex);
        }
        internal static System.Web.IHttpHandler GetPackagePage(GetHandlerParams args)
        {
            string url = args.Url;
            var match = Regex.Match(url, RootUrl.TrimEnd('/') + UrlRegex);

            // The URL's feed name is decoded and compared case-insensitively with the feeds
            // fetched for YN.Yes; First throws InvalidOperationException when no feed matches.
            var feed = Data.StoredProcs.Feeds_GetFeeds(Data.Domains.YN.Yes).Execute().Where(f => string.Equals(f.Feed_Name, HttpUtility.UrlDecode(match.Groups["FeedName"].Value), StringComparison.OrdinalIgnoreCase)).First();

            // Chocolatey and NuGet feeds share one page; ProGetDeploy feeds continue to the checks
            // below; any other feed type throws.
            if(FeedTypes.Chocolatey == feed.FeedType_Code || FeedTypes.NuGet == feed.FeedType_Code)
                return new NuGetPackageDetailsPage();
            else if (FeedTypes.ProGetDeploy != feed.FeedType_Code)
                throw new InvalidOperationException("Invalid Feed Type");

            // On a deploy feed, a version segment that is literally "template" selects the
            // template page before any package lookup.
            if (match.Groups["PackageVersion"].Value == "template")
                return new ProjectTemplateDetailsPage();

            // The version group is an empty string when the URL has no version; only a found
            // package whose Project_Indicator is Yes gets the project page, and everything else
            // gets the deployment page.
            var pkg = Data.StoredProcs.NuGetPackages_GetPackage(feed.Feed_Id, match.Groups["PackageId"].Value, match.Groups["PackageVersion"].Value)
                .Execute()
                .NuGetPackages_Extended
                .FirstOrDefault();
            if (pkg != null && pkg.Project_Indicator == YN.Yes)
                return new ProjectPackageDetailsPage();
            else
                return new DeploymentPackageDetailsPage();
        }

        public static string BuildUrl(string feedName, string packageId, string packageVersion = null)
        {
            // string.Join treats a null version as empty, so with RootUrl "/feeds/" a call of
            // BuildUrl("Main", "Foo") gives "/feeds/Main/Foo/"; the segments are not encoded here.
            return string.Join("/", new[] { RootUrl.TrimEnd('/'), feedName, packageId, packageVersion });
        }

        [DeployFeedUrlArgument(1)]
        public string PackageId { get; set; }
        [DeployFeedUrlArgument(2, IsOptional = true)]
        public string PackageVersion { get; set; }
        /// <summary>
        /// Subclasses add their sections to these collections; the base CreateChildControls places
        /// both columns inside the details box.
        /// </summary>
        protected System.Web.UI.ControlCollection LeftContent { get { return divLeftContent.Controls; } }
        protected System.Web.UI.ControlCollection RightContent { get { return divRightContent.Controls; } }

        private Div divLeftContent = new Div { Class = "left" };
        private Div divRightContent = new Div { Class = "right" };

        public DetailsPageBase()
        {
            // A URL without a version never renders; on Init it redirects to a concrete version
            // found in the feed's package context.
            this.Init += delegate
            {
                if (string.IsNullOrEmpty(this.PackageVersion))
                    RedirectToSpecificVersion(Privobex.ProGet.Packages.PackageContext.GetFeedPackageContext(this.FeedName));
            };

            this.PreInit += delegate
            {
                // The stylesheet is registered in PreInit so that it is included before any
                // control renders.
                this.IncludeClientResourceInPage(new StylesheetResource { ResourcePath = "~/Resources/Styles/PackageDetails.css", CompatibleVersions = { Web.ClientResources.PrivobexLibCR.Versions.jq171 } });
            };
        }

        protected override void CreateChildControls()
        {
            // The breadcrumb links back to the feed's browse page and ends with the page title,
            // which has no link.
            this.MainContent.Add(
                new Breadcrumb(Tuple.Create<string, string>(this.FeedName + " Feed", Feeds.BrowseFeedPage.BuildUrl(this.FeedName)), Tuple.Create<string, string>(base.Title, string.Empty)),
                new Div(divLeftContent, divRightContent, new Div { Class = "clear" }) { Class = "white-box padded-box package-details" }
            );
        }
        protected void RedirectToSpecificVersion(Privobex.ProGet.Packages.PackageContext packageContext)
        {
            // The lookup tries IsLatestVersion first and then IsAbsoluteLatestVersion; if both
            // find nothing it throws, otherwise the redirect completes the request.
            var pkg = packageContext.FindPackagesById(new Privobex.NuGet.Packages.PackageQueryOptions { Filter = BuildFilter("IsLatestVersion") }, this.PackageId).FirstOrDefault();
            if (pkg == null)
                pkg = packageContext.FindPackagesById(new Privobex.NuGet.Packages.PackageQueryOptions { Filter = BuildFilter("IsAbsoluteLatestVersion") }, this.PackageId).FirstOrDefault();


            if (pkg == null)
                throw new InvalidOperationException("Package does not exist: " + this.PackageId);

            this.RedirectAndCompleteRequest(BuildUrl(this.FeedName, this.PackageId, pkg.Version.ToString()));
        }
        protected string BuildFilter(string latestVersionPropertyName)
        {
            // With PackageId O'Neil and no version, the filter is "(Id eq 'O''Neil') and
            // IsLatestVersion".
            var filter = string.Format("(Id eq '{0}') and ", EscapeFilterValue(this.PackageId));
            // When a version is present, the version clause replaces the latest-version flag, so
            // the argument has no effect.
            if (!string.IsNullOrEmpty(this.PackageVersion))
            {
                filter += string.Format("(Version eq '{0}')", EscapeFilterValue(this.PackageVersion));
            }
            else
            {
                filter += latestVersionPropertyName;
            }

            return filter;
        }
        private static string EscapeFilterValue(string value)
        {
            // Doubles each single quote, the usual way to escape a quote inside an OData string
            // literal; a null value stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        [WriteExceptionsAsText]
        protected static void GetAbsoluteLatestPackageVersion(System.Web.HttpContext context)
        {

            // All three query parameters are required, and a missing or empty one throws
            // ArgumentException before any feed access.
            var feedName = context.Request.QueryString["feedName"];
            var packageId = context.Request.QueryString["packageId"];
            var packageVersion = context.Request.QueryString["packageVersion"];
            if (string.IsNullOrEmpty(feedName)) throw new ArgumentException("Feed name is required.");
            if (string.IsNullOrEmpty(packageId)) throw new ArgumentException("Package ID is required.");
            if (string.IsNullOrEmpty(packageVersion)) throw new ArgumentException("Current package version is required.");

            var packageContext = Privobex.ProGet.Packages.PackageContext.GetFeedPackageContext(feedName);

            // The view-feed permission is checked against the feed's id before any package is
            // queried.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, packageContext.FeedId))
                throw new System.Security.SecurityException();

            var currentParsedVersion = new SemanticVersion(packageVersion);
            var filter = string.Format("IsAbsoluteLatestVersion", packageId);
            var pkg = packageContext.FindPackagesById(
                new Privobex.NuGet.Packages.PackageQueryOptions
                {
                    Filter = filter
                },
                packageId);

            // Picks the highest version strictly above the current one; with current 1.0.0 and
            // results 1.1.0 and 0.9.0 it returns 1.1.0. If nothing is higher, the response body
            // stays empty and the container shows nothing.
            var latestVersion = (from p in pkg
                                 let v = p.Version
                                 where v > currentParsedVersion
                                 orderby v descending
                                 select v)
                         .FirstOrDefault();

            context.Response.ContentType = "text/html";

            if (latestVersion != null)
            {
                new InfoBox
                {
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls = 
                    {
                        new LiteralControl("This is not the "),
                        new HyperLink { Text = "latest version", NavigateUrl = BuildUrl(feedName, packageId, latestVersion.ToString()) },
                        new Privobex.Web.Controls.HtmlEncodedLiteral(" of " + packageId +  " available.")
                    }
                }.RenderControl(new System.Web.UI.HtmlTextWriter(context.Response.Output));
            }
        }

        [WriteExceptionsAsText]
        protected static void GetOtherPackageVersions(System.Web.HttpContext context)
        {
            var feedName = context.Request.QueryString["feedName"];
            var packageId = context.Request.QueryString["packageId"];
            var packageVersion = context.Request.QueryString["packageVersion"];
            if (string.IsNullOrEmpty(feedName)) throw new ArgumentException("Feed name is required.");
            if (string.IsNullOrEmpty(packageId)) throw new ArgumentException("Package ID is required.");

            var packageContext = Privobex.ProGet.Packages.PackageContext.GetFeedPackageContext(feedName);

            // The view-feed permission is checked against the feed's id before any package is
            // listed.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, packageContext.FeedId))
                throw new System.Security.SecurityException();

            // The parsed version is compared with each listed version to choose between bold text
            // and a link.
            var currentParsedVersion = SemanticVersion.TryParse(packageVersion);
            // The list is ordered by Version descending once more in memory after the query.
            var packages = packageContext.FindPackagesById(new Privobex.NuGet.Packages.PackageQueryOptions { OrderBy = "Version desc" }, packageId).OrderByDescending(p => p.Version).ToList();

            context.Response.ContentType = "text/html";

            var writer = new System.Web.UI.HtmlTextWriter(context.Response.Output);
            if (packages.Any())
            {
                Func<Privobex.ProGet.Packages.ProGetFeedPackage, bool, string> renderPackage = (pkg, hidden) =>
                {
                    // The current version is rendered bold with no link, and other versions link
                    // to their own page; version text and URLs are HTML-encoded.
                    if (pkg.Version == currentParsedVersion)
                        return string.Format("<li{0}><b>{1}</b></li>", hidden ? " style=\"display: none\"" : "", System.Web.HttpUtility.HtmlEncode(pkg.Version.ToString()));
                    else
                        return string.Format("<li{0}><a href=\"{1}\">{2}</a></li>", hidden ? " style=\"display: none\"" : "", System.Web.HttpUtility.HtmlAttributeEncode(BuildUrl(feedName, packageId, pkg.Version.ToString())), System.Web.HttpUtility.HtmlEncode(pkg.Version.ToString()));
                };

                writer.Write("<ul id=\"other-versions\">");
                // The first five versions are visible. With eight versions, five are shown, then a
                // "[show more]" item, then three hidden items.
                foreach (var p in packages.Take(5))
                    writer.Write(renderPackage(p, false));

                if (packages.Count > 5)
                {
                    writer.Write("<li><em><a id=\"show-more-versions\" href=\"#\">[show more]</a></em></li>");
                    foreach (var p in packages.Skip(5))
                        writer.Write(renderPackage(p, true));
                }

                writer.Write("</ul>");

                if (packages.Count > 5)
                {
                    writer.Write("<script type=\"text/javascript\">");
                    // The click handler first shows every item, including the link's own item,
                    // then hides that item through parent().parent() (from a to em to li);
                    // returning false stops navigation to "#".
                    writer.Write("$('#show-more-versions').click(function() { $('#other-versions li').show(); $(this).parent().parent().hide(); return false; });");
                    writer.Write("</script>");
                }
            }
            else
            {
                // This message appears only when the feed returns no versions at all for the id.
                writer.Write("<p><em>There are no other versions.</em></p>");
            }
        }
    }
}
