/*
 * Renders the details page for one package, chosen by the URL path /browse-packages/{id} or
 * /browse-packages/{id}/{version}. CreateChildControls turns the path into a filter string, takes
 * the first matching package from PackageContext, and builds two floated columns. The left column
 * holds the icon, dates, source actions and download info. The right column holds the not-latest
 * notice, the description, the install command, the release notes and the dependencies. The nested
 * controls get the package through object initializers and build their own children later, so the
 * values are already set when they are read.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Icons;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.OData;
using Privobex.ProGet.WebApplication.Packages;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages
{
    [RegexUrl(UrlRegex)]
    internal sealed class PackageDetailsPage : ProGetPageBase
    {
        /// <summary>
        /// The id is the first path segment after /browse-packages/ and ver is the optional second
        /// one. The pattern is not anchored at the end, so for /browse-packages/Foo/1.2/x the id is
        /// Foo, ver is 1.2 and the rest is ignored.
        /// </summary>
        private const string UrlRegex = @"^/browse-packages/(?<id>[^/]+)(/(?<ver>[^/]+))?";

        public PackageDetailsPage()
        {
        }

        public override ResourceVersion TargetClientScriptVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }
        public override ApplicationNavigationLinkRefs ApplicationNavigationLink
        {
            get { return ApplicationNavigationLinkRefs.BrowsePackages; }
        }

        /// <summary>
        /// No typed arguments are declared; everything the page needs comes from the URL path
        /// matched against UrlRegex.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<System.Type> GetArgumentTypes()
        {
            return Type.EmptyTypes;
        }

        protected override void CreateChildControls()
        {
            // Matched case-insensitively against the same pattern named in the RegexUrl attribute,
            // so the route and the groups read here agree.
            var m = Regex.Match(this.Request.Url.AbsolutePath, UrlRegex, RegexOptions.IgnoreCase);

            // Single quotes are doubled to escape them inside the quoted filter literal, so the id
            // O'Neil yields (Id eq 'O''Neil') and .
            string filter = string.Format("(Id eq '{0}') and ", m.Groups["id"].Value.Replace("'", "''"));
            // With a version in the URL the filter pins that exact version. Without one,
            // IsLatestVersion picks the latest, so /browse-packages/Foo gives (Id eq 'Foo') and
            // IsLatestVersion.
            if (m.Groups["ver"].Success)
                filter += string.Format("(Version eq '{0}')", m.Groups["ver"].Value.Replace("'", "''"));
            else
                filter += "IsLatestVersion";

            // First throws InvalidOperationException when the query returns no rows, so an
            // unmatched id or version ends the request with an exception rather than an empty
            // page.
            var package = PackageContext.Current.Query(new QueryOptions { Filter = filter }).First();

            // The same title feeds the PageHeading in the right column.
            this.Title = package.Id + " Package";

            // Visible only when the package is not the absolute latest version. Its link is the
            // id-only URL, which the filter above resolves to the latest version. The title is
            // HTML-encoded because a LiteralControl writes its text as raw markup.
            var infoBox = new InfoBox
            {
                Visible = !package.IsAbsoluteLatestVersion,
                BoxType = InfoBox.InfoBoxTypes.Warning,
                Controls =
                {
                    new LiteralControl("This is not the "),
                    new HyperLink
                    {
                        Text = "latest version",
                        NavigateUrl = "/browse-packages/" + package.Id
                    },
                    new LiteralControl(" of " + HttpUtility.HtmlEncode(package.Title) + " available.")
                }
            };

            // The left div (21%) and the right div (77%) float side by side, and the trailing
            // clear:both div keeps any later content below both floats.
            this.MainContent.Add(
                new SimpleHtml.Div
                {
                    Style = "float: left; width: 21%; border-right: 1px dotted #00A",
                    Controls =
                    {
                        new PackageIcon
                        {
                            // IconUrl may be null or blank; PackageIcon swaps in a default image
                            // at PreRender.
                            Src = package.IconUrl
                        },
                        new SimpleHtml.H2("Version"),
                        new SimpleHtml.P(package.Version),
                        new SimpleHtml.H2("Last Updated"),
                        new SimpleHtml.P(package.LastUpdated.ToLocalTime().ToString()),
                        new SimpleHtml.H2("Originally Published"),
                        new SimpleHtml.P(package.Published.ToLocalTime().ToString()),
                        new SimpleHtml.H2("Package Source"),
                        new SimpleHtml.P
                        {
                            Visible = !package.IsProGetHosted,
                            Controls =
                            {
                                new IconImage
                                {
                                    // This paragraph and the next are toggled by opposite
                                    // IsProGetHosted tests, so exactly one shows. A package that
                                    // is not hosted offers a pull into the local feed, and a
                                    // hosted one offers deletion. Both open a modal and refresh
                                    // the page when it closes.
                                    Icon = PrivobexLibIcons.Virtuallnk.Connection,
                                    IconDimensions = IconDimensions.d16x16
                                },
                                new LiteralControl(" Remote Connector"),
                                new ButtonLinks.OpenModalButtonLink
                                {
                                    Icon = PrivobexLibIcons.Virtuallnk.Download,
                                    Href = Pages.Packages.PullFromRepositoryPage.BuildUrl(package.Id, package.Version),
                                    InnerText = "Pull to ProGet",
                                    RefreshOnClose = true
                                }
                            }
                        },
                        new SimpleHtml.P
                        {
                            Visible = package.IsProGetHosted,
                            Controls =
                            {
                                new PackageIcon
                                {
                                    // An empty class replaces the nuget-icon class set in the
                                    // constructor. With no Src, the default image is shown at 16
                                    // by 16 pixels.
                                    Class = "",
                                    Style = "width:16px;height:16px;"
                                },
                                new LiteralControl(" ProGet Hosted"),
                                new ButtonLinks.OpenModalButtonLink
                                {
                                    Icon = PrivobexLibIcons.Virtuallnk.Window_Delete,
                                    Href = Pages.Packages.DeletePackagePage.BuildUrl(package.Id, package.Version),
                                    InnerText = "Delete Package",
                                    RefreshOnClose = true,
                                    ModalHeight = 275,
                                    ModalWidth = 420
                                },
                            }
                        },
                        new DownloadInfo
                        {
                            DownloadUrl = string.Format("/api/v2/package/{0}/{1}", package.Id, package.Version),
                            DownloadCount = !package.IsProGetHosted ? (int?)package.DownloadCount : null
                        }
                    },
                },
                new SimpleHtml.Div
                {
                    Style =	"float: right; width: 77%;",
                    Controls =
                    {
                        infoBox,
                        new PageHeading {
                            Title = this.Title,
                            Description = package.Summary
                        },
                        new SimpleHtml.P(package.Description),
                        new SimpleHtml.P(
                            "To install {0}, run the following command in the Package Manager Console:",
                            package.Id
                        ),
                        new SimpleHtml.Element("code")
                        {
                            Class = "console",
                            InnerText = string.Format(
                                "PM> Install-Package {0} {1}",
                                package.Id,
                                package.IsAbsoluteLatestVersion ? "" : "-Version " + package.Version
                            )
                        },
                        new SimpleHtml.H2("Release Notes"),
                        new ReleaseNotes { Package = package },
                        new SimpleHtml.H2("Dependencies"),
                        new Dependencies { Package = package }
                    }
                },
                new SimpleHtml.Div { Style = "clear: both;" }
            );
        }
        
        /// <summary>
        /// An Img with the nuget-icon class. The default image is filled in at PreRender, not in
        /// the constructor, because object initializers such as Src = package.IconUrl run after the
        /// constructor. Checking later sees the final value, so a null or whitespace URL becomes
        /// the default image.
        /// </summary>
        private sealed class PackageIcon : SimpleHtml.Img
        {
            private const string DefaultImageUrl = "/resources/images/layout/default-package-icon.png";

            public PackageIcon()
            {
                this.Class = "nuget-icon";

                this.PreRender += delegate(object s, EventArgs e)
                {
                    if (string.IsNullOrWhiteSpace(this.Src))
                        this.Src = DefaultImageUrl;
                };
            }
        }

        /// <summary>
        /// Adds a Download Count heading and value, then a Download button unless DownloadUrl is
        /// null. The page passes a count only for packages that are not hosted, so hosted packages
        /// get null and show N/A. The page always sets DownloadUrl to
        /// /api/v2/package/{id}/{version}, so the button appears there.
        /// </summary>
        private sealed class DownloadInfo : SimpleHtml.Div
        {
            public string DownloadUrl { get; set; }
            public int? DownloadCount { get; set; }

            protected override void CreateChildControls()
            {
                this.Controls.Add(
                    new SimpleHtml.H2("Download Count"),
                    new SimpleHtml.P(DownloadCount.HasValue ? DownloadCount.ToString() : "N/A")
                );

                if (DownloadUrl == null)
                    return;

                this.Controls.Add(
                    new ButtonLinks.ButtonLink
                    {
                        Href = DownloadUrl,
                        InnerText = "Download",
                        Icon = PrivobexLibIcons.F3Silk.Disk
                    }
                );
            }
        }

        /// <summary>
        /// Package must be set before child controls are created. Blank or missing notes give a
        /// fixed italic message, with id and version HTML-encoded because they are placed into
        /// literal markup. Otherwise each line of the notes becomes its own paragraph.
        /// </summary>
        private sealed class ReleaseNotes : SimpleHtml.Div
        {
            public IPackage Package { get; set; }

            protected override void CreateChildControls()
            {
                if (string.IsNullOrWhiteSpace(this.Package.ReleaseNotes))
                {
                    this.Controls.AddLiteral(
                        "<p><em>{0} {1} does not have any release notes.</em></p>",
                        HttpUtility.HtmlEncode(this.Package.Id),
                        HttpUtility.HtmlEncode(this.Package.Version)
                    );
                    return;
                }

                // Splits on LF or CRLF, so a blank line in the notes produces an empty paragraph.
                string[] notes = Regex.Split(this.Package.ReleaseNotes, @"\r?\n");

                this.Controls.AddRange(
                    notes.Select(note => new SimpleHtml.P(note))
                );
            }
        }

        /// <summary>
        /// Package.Dependencies is read as entries separated by '|', and each entry is split into
        /// an id and a range at its first colon only. For example, Foo:[1.0,2.0)|Bar: gives the
        /// rows Foo (1.0 ≤ x &lt; 2.0) and Bar (Latest Version). Blank dependencies give a fixed
        /// message instead of a table.
        /// </summary>
        private sealed class Dependencies : SimpleHtml.Div
        {
            public IPackage Package { get; set; }

            protected override void CreateChildControls()
            {
                if (string.IsNullOrWhiteSpace(this.Package.Dependencies))
                {
                    this.Controls.AddLiteral(
                        "<p><em>{0} {1} does not have any dependencies.</em></p>",
                        HttpUtility.HtmlEncode(this.Package.Id),
                        HttpUtility.HtmlEncode(this.Package.Version)
                    );
                    return;
                }

                string[] deps = this.Package.Dependencies.Split('|');
                // The query is lazy: the splitting and the NuGetVersionRange construction happen
                // as the foreach below walks it.
                var zipped = from dep in deps.Select(d => d.Split(new[] { ':' }, 2))
                             select new { PackageId = dep[0], VersionRange = new NuGetVersionRange(dep[1]) };

                var depTable = new StyledTable();

                depTable
                    .AddHeaderRow()
                        .AddHeaderCell("Package Id")
                        .AddHeaderCell("Version Range");

                foreach (var packageDep in zipped)
                {
                    // Each id links to that package's details page, which opens its latest
                    // version. The readable range is wrapped in parentheses.
                    depTable
                        .AddRow()
                            .AddCell(new HyperLink { NavigateUrl = "/browse-packages/" + packageDep.PackageId, Text = packageDep.PackageId })
                            .AddCell(string.Format("({0})", packageDep.VersionRange));
                }

                this.Controls.Add(
                    depTable
                );
            }
        }

        /// <summary>
        /// Holds a dependency's version range and turns it once, in the constructor, into a
        /// readable relation that ToString returns. ToString reads only transformedRange.
        /// </summary>
        private sealed class NuGetVersionRange
        {
            private string range;
            private string transformedRange;

            public NuGetVersionRange(string versionRange)
            {
                this.range = versionRange.Replace(" ", "");
                this.transformedRange = TransformRange(versionRange);
            }

            /// <summary>
            /// The cases are tried in order. A blank range gives Latest Version. A range with no
            /// brackets is a minimum, so 1.0 gives ≥ 1.0. Brackets without a comma mean an exact
            /// version, where any parenthesis gives Invalid Range. More than one comma gives
            /// Invalid Range.
            /// </summary>
            private static string TransformRange(string versionRange)
            {
                if (string.IsNullOrWhiteSpace(versionRange))
                    return "Latest Version";

                if (versionRange.IndexOfAny(new[] { '(', ')', '[', ']' }) == -1)
                    return "≥ " + versionRange;

                if (!versionRange.Contains(","))
                {
                    if (versionRange.StartsWith("(") || versionRange.EndsWith(")"))
                        return "Invalid Range";
                        
                    // Trim strips brackets from both ends only, so [1.0] becomes = 1.0.
                    return "= " + versionRange.Trim('[', ']');
                }

                string[] halves = versionRange.Split(',');
                if (halves.Length != 2)
                    return "Invalid Range";

                string leftHalf = halves[0];
                string rightHalf = halves[1];

                // With both bounds, [1.0,2.0) splits into [1.0 and 2.0), whose brackets map to ≤
                // and <, giving 1.0 ≤ x < 2.0. A half with no text while the other is longer than
                // one character, as in ,2.0], matches no branch and gives Invalid Range.
                if (leftHalf.Length > 1 && rightHalf.Length > 1)
                {
                    var leftBoundType = SeparateBoundaryChar(ref leftHalf);
                    var rightBoundType = SeparateBoundaryChar(ref rightHalf);

                    return string.Format(
                        "{0} {1} x {2} {3}",
                        leftHalf,
                        BoundCharToRelation(leftBoundType),
                        BoundCharToRelation(rightBoundType),
                        rightHalf
                    );
                }
                else if (leftHalf.Length == 1)
                {
                    // A left half of one character is only its bracket, so there is no lower
                    // bound: (,2.0] gives ≤ 2.0.
                    var rightBoundType = SeparateBoundaryChar(ref rightHalf);

                    return string.Format(
                        "{0} {1}",
                        BoundCharToRelation(rightBoundType),
                        rightHalf
                    );
                }
                else if (rightHalf.Length == 1)
                {
                    // A right half of one character means no upper bound. The relation is flipped
                    // because the version now stands to the right of it, so [1.0,) gives ≥ 1.0 and
                    // (1.0,) gives > 1.0.
                    var leftBoundType = SeparateBoundaryChar(ref leftHalf);

                    return string.Format(
                        "{0} {1}",
                        FlipRelation(BoundCharToRelation(leftBoundType)),
                        leftHalf
                    );
                }
                else
                    return "Invalid Range";
            }

            /// <summary>
            /// Finds the first bracket in the half and strips one character: the first if the
            /// bracket is at index 0, otherwise the last. So [1.0 becomes 1.0 with '[', and 2.0)
            /// becomes 2.0 with ')'. The stripped text goes back through the ref parameter.
            /// </summary>
            private static char SeparateBoundaryChar(ref string boundVersionHalf)
            {
                int boundCharIndex = boundVersionHalf.IndexOfAny(new[] { '(', ')', '[', ']' });
                char boundChar = boundVersionHalf[boundCharIndex];

                if (boundCharIndex == 0)
                    boundVersionHalf = boundVersionHalf.Substring(1);
                else 
                    boundVersionHalf = boundVersionHalf.Substring(0, boundVersionHalf.Length - 1);

                return boundChar;
            }

            /// <summary>
            /// Mirrors a relation so it reads correctly when the version moves to the right of the
            /// operator. Only the four relations listed are accepted; any other character throws.
            /// </summary>
            private static char FlipRelation(char relation)
            {
                switch (relation)
                {
                    case '<': return '>';
                    case '>': return '<';
                    case '≤': return '≥';
                    case '≥': return '≤';

                    default: throw new InvalidOperationException();
                }
            }

            /// <summary>
            /// Parentheses mark exclusive bounds and map to &lt;, square brackets inclusive bounds
            /// and map to ≤. The same symbol serves both sides because the output reads lower, x,
            /// upper from left to right.
            /// </summary>
            private static char BoundCharToRelation(char boundChar)
            {
                switch (boundChar)
                {
                    case '(': case ')': return '<';
                    case '[': case ']': return '≤';

                    default: throw new InvalidOperationException();
                }
            }

            public override string ToString()
            {
                return this.transformedRange;
            }
        }
    }
}
