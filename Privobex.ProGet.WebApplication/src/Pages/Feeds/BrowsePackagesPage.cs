/*
 * Renders the browse page for one feed as a static shell, and a client-side script does the actual
 * package listing. A deploy-type feed is sent to its dashboard unless ShowDeployPackages is true.
 * Otherwise the page includes the browse CSS and JS and adds a startup call to proget_browse with
 * the page URL, the feed's /nuget API URL and the prerelease setting. The markup holds a heading,
 * two info boxes hidden by CSS, and a search box, nav links, a list title, a loading box and an
 * empty list container. Each of these is a nested control class that only sets a CSS class and
 * fixed children.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.ButtonLinks;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    [RegexUrl("/feeds", "/(?<FeedName>[^/]+)")]
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    [PageTitle("Browse Packages")]
    internal sealed class BrowsePackagesPage : FeedPageBase
    {
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        /// <summary>
        /// A null showDeployPackages is passed straight to Arg, so the flag can be left unset.
        /// </summary>
        public static string BuildUrl(string feedName, bool? showDeployPackages = null)
        {
            return BuildBaseUrl<BrowsePackagesPage>(
                Arg("FeedName", feedName),
                Arg("ShowDeployPackages", showDeployPackages)
            );
        }

        [YNQueryStringArgument(IsOptional = true)]
        public bool? ShowDeployPackages { get; set; }

        protected override void CreateChildControls()
        {
            // Null and false both count as not asked for. For example, a ProGetDeploy feed opened
            // without the flag redirects, but with ShowDeployPackages=true it stays here.
            if ((ShowDeployPackages != true) && (this.Feed.FeedType_Code == FeedTypes.ProGetDeploy))
            {
                Response.Redirect(DeployFeedDashboardPage.BuildUrl(this.FeedName));
                // The return stops any further controls from being added after the redirect.
                return;
            }

            this.IncludeClientResource(ClientResources.proget.proget_browse_css);
            this.IncludeClientResource(ClientResources.proget.proget_browse_js);

            // The style hides both info boxes when the page first renders.
            this.AdditionalHeadContent.Add(
                new StyleBlock(
                    ".info-box { display: none; }"
                ),
                new JavascriptBlock(
                    string.Format(
                        "$(function() {{ proget_browse({{ baseUrl: {0}, apiUrl: {1}, includePrerelease: {2} }}); }});",
                        HttpUtility.JavaScriptStringEncode(BuildUrl(this.FeedName, null), true),
                        HttpUtility.JavaScriptStringEncode("/nuget/" + Uri.EscapeDataString(this.FeedName), true),
                        WebAppConfig.ShowPrereleasePackages ? "true" : "false"
                        )
                )
            );

            // The title is set before the heading below reads it, and the heading encodes it with
            // HtmlEncodedLiteral.
            this.Title = "Browse Packages in " + this.FeedName + " Feed";

            // The Add Package link opens AddPackagePage in a resizable modal and carries no feed
            // name.
            this.MainContent.Add(
                new ModalHyperLink
                {
                    NavigateUrl = AddPackagePage.BuildUrl(),
                    Text = "Add Package",
                    CssClass = "go-back-link",
                    Resizable = true
                },
                new Element("h1")
                {
                    Controls =
                    {
                        new HtmlEncodedLiteral(this.Title), new LiteralControl(" "),
                        new HyperLink
                        {
                            ImageUrl = "/Resources/Images/Icons/rss.png",
                            ToolTip = "Feed URL",
                            NavigateUrl = "/nuget/" + Uri.EscapeDataString(this.FeedName),
                            Target = "_blank"

                        }
                    }
                },
                new Div
                {
                    InnerText = "Displays a list of all packages in this ProGet instance, and additional packages from any connectors.",
                    Class = "subH1"
                },

                new InfoBox()
                {
                    BoxType = InfoBox.InfoBoxTypes.Error,
                    Controls = { new P("An unexpected error occurred!") }
                },


                new InfoBox()
                {
                    BoxType = InfoBox.InfoBoxTypes.Warning,
                    Controls = { new P("An unexpected error occurred!") }
                },

                new WhiteBox
                (
                    new SearchBox(),
                    new NavLinks(),
                    new PackageListTitle(),
                    new ClearingElement(),
                    new LoadingBox(),
                    new PackageList(),
                    new NavLinks(),
                    new ClearingElement()
                )
            );
        }

        /// <summary>
        /// Writes a plain text input and a search icon. The input has no name or id, so the browser
        /// never submits it with the form.
        /// </summary>
        private sealed class SearchBox : Div
        {
            public SearchBox()
            {
                this.Class = "package-search";
            }

            protected override void CreateChildControls()
            {
                this.Controls.AddLiteral("<input type=\"text\" />");
                this.Controls.Add(new Img() { Src = "/Resources/Images/Icons/search.svg", Style = "width:16px; height:16px;" });
            }
        }
        /// <summary>
        /// A div with a spinner image and text, using the "loading" CSS class.
        /// </summary>
        private sealed class LoadingBox : WebControl
        {
            public LoadingBox()
                : base(HtmlTextWriterTag.Div)
            {
                this.CssClass = "loading";
            }

            protected override void CreateChildControls()
            {
                this.Controls.Add(
                    new Image
                    {
                        ImageUrl = "/resources/images/layout/loading.gif",
                        AlternateText = "Loading..."
                    },
                    new LiteralControl(" Loading...")
                );
            }
        }
        /// <summary>
        /// An empty div with the packageList class, and the server never adds rows to it.
        /// </summary>
        private sealed class PackageList : WebControl
        {
            public PackageList()
                : base(HtmlTextWriterTag.Div)
            {
                this.CssClass = "packageList";
            }
        }
        /// <summary>
        /// Adds Previous and Next anchors with href "#", separated by " | ". They have no
        /// server-side behavior.
        /// </summary>
        private sealed class NavLinks : WebControl
        {
            public NavLinks()
                : base(HtmlTextWriterTag.Div)
            {
                this.CssClass = "packageNavLinks";
            }

            protected override void CreateChildControls()
            {
                HtmlGenericControl a1 = new HtmlGenericControl("a");
                a1.InnerText = "Previous";
                a1.Attributes.Add("href", "#");

                HtmlGenericControl a2 = new HtmlGenericControl("a");
                a2.InnerText = "Next";
                a2.Attributes.Add("href", "#");

                this.Controls.Add(a1);
                this.Controls.Add(new LiteralControl(" | "));
                this.Controls.Add(a2);
            }
        }
        private sealed class PackageListTitle : HtmlGenericControl
        {
            public PackageListTitle()
                : base("div")
            {
                // This text is fixed and does not depend on how many packages the feed holds.
                this.InnerText = "Displaying packages 1-20";
                this.Attributes.Add("class", "packageListTitle");
            }
        }
        private sealed class ClearingElement : HtmlGenericControl
        {
            public ClearingElement()
                : base("div")
            {
                // clear:right moves this div below any element floated to the right before it.
                this.Style.Add("clear", "right");
            }
        }
    }
}
