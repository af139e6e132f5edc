/*
 * Declares the query-string argument types shared by pages, and the Browse Packages page. The page
 * is a static shell: it includes the browse CSS and script and registers a document-ready call to
 * proget_browse(). It then lays out a search box, navigation links, a title, a loading indicator
 * and an empty package-list container, each marked with a CSS class. The server writes no package
 * rows; the list div is empty and the title text is fixed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.ClientResources;
using Privobex.ProGet.WebApplication.Resources.ClientResources;
using Privobex.Icons;

namespace Privobex.ProGet.WebApplication.Pages
{
    /// <summary>
    /// Each nested class names one query-string value and its parsed type. Pages list these types
    /// in GetArgumentTypes and read them through Arguments.GetArgument, as CreateOrEditUserPage
    /// does with UserName.
    /// </summary>
    internal static class ARGS
    {
        public sealed class UserName : QueryStringArgument<string> { }
        public sealed class ConnectorId : QueryStringArgument<int> { }
        public sealed class PackageId : QueryStringArgument<string> { }
        public sealed class PackageVersion : QueryStringArgument<string> { }

        public sealed class OPTIONAL
        {
            /// <summary>
            /// The optional variant sets Required to false. It sets ArgumentName explicitly to
            /// "ConnectorId" so that it reads the same query key as the required ConnectorId.
            /// </summary>
            public sealed class ConnectorId : QueryStringArgument<int> { public ConnectorId() { this.Required = false; this.ArgumentName = "ConnectorId"; } }
        }
    }

    [CanonicalUrl("/browse-packages")]
    internal sealed class BrowsePackagesPage : ProGetPageBase
    {
        public BrowsePackagesPage()
        {
            this.Title = "Browse Packages";
        }

        public static string BuildUrl()
        {
            return BuildBaseUrl<BrowsePackagesPage>();
        }

        public override ResourceVersion TargetClientScriptVersion
        {
            get { return Privobex.Web.ClientResources.PrivobexLibCR.Versions.jq171; }
        }
        public override ApplicationNavigationLinkRefs ApplicationNavigationLink
        {
            get { return ApplicationNavigationLinkRefs.BrowsePackages; }
        }

        public override IEnumerable<Type> GetArgumentTypes()
        {
            // This page takes no query-string arguments, so BuildUrl produces only the base URL.
            return Type.EmptyTypes;
        }

        /// <summary>
        /// The search input has no id or name, so it is not posted as a named form field. Its only
        /// handle is the package-search class on the wrapping div.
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
                this.Controls.Add(
                    new IconImage { Icon = PrivobexLibIcons.F3Silk.Magnifier, IconDimensions = IconDimensions.d16x16 }
                );
            }
        }
        /// <summary>
        /// This indicator is a div with the "loading" class that shows a fixed spinner image
        /// followed by text.
        /// </summary>
        private sealed class LoadingBox : System.Web.UI.WebControls.WebControl
        {
            public LoadingBox()
                : base(System.Web.UI.HtmlTextWriterTag.Div)
            {
                this.CssClass = "loading";
            }

            protected override void CreateChildControls()
            {
                this.Controls.Add(
                    new System.Web.UI.WebControls.Image { ImageUrl = "/resources/images/layout/loading.gif", AlternateText = "Loading..." },
                    new System.Web.UI.LiteralControl(" Loading...")
                );
            }
        }
        /// <summary>
        /// This is an empty div with the "packageList" class. The server adds no children to it.
        /// </summary>
        private sealed class PackageList : System.Web.UI.WebControls.WebControl
        {
            public PackageList()
                : base(System.Web.UI.HtmlTextWriterTag.Div)
            {
                this.CssClass = "packageList";
            }
        }
        private sealed class NavLinks : System.Web.UI.WebControls.WebControl
        {
            public NavLinks()
                : base(System.Web.UI.HtmlTextWriterTag.Div)
            {
                this.CssClass = "packageNavLinks";
            }

            protected override void CreateChildControls()
            {
                // Both links point to "#", so the server attaches no navigation to them.
                var prev = new System.Web.UI.HtmlControls.HtmlGenericControl("a") { InnerText = "Previous" };
                prev.Attributes.Add("href", "#");
                var next = new System.Web.UI.HtmlControls.HtmlGenericControl("a") { InnerText = "Next" };
                next.Attributes.Add("href", "#");

                this.Controls.Add(
                    prev, new System.Web.UI.LiteralControl(" | "), next
                );
            }
        }
        private sealed class PackageListTitle : System.Web.UI.HtmlControls.HtmlGenericControl
        {
            public PackageListTitle()
                : base("div")
            {
                // The range text is fixed at 1-20 whatever packages exist.
                this.InnerText = "Displaying packages 1-20";
                this.Attributes.Add("class", "packageListTitle");
            }
        }
        private sealed class ClearingElement : System.Web.UI.HtmlControls.HtmlGenericControl
        {
            public ClearingElement()
                : base("div")
            {
                // It clears right-floated content so later elements start below it.
                this.Style.Add("clear", "right");
            }
        }

        protected override void CreateChildControls()
        {
            // The CSS and script are included here, ahead of the inline block that calls
            // proget_browse.
            this.IncludeScript(proget.proget_browse_css);
            this.IncludeScript(proget.proget_browse_js);
            // jQuery's $(function…) defers the call until the DOM is ready, so the elements added
            // below exist when proget_browse runs.
            this.AdditionalHeadContent.Add(
                new JavascriptBlock("$(function() { proget_browse(); });")
            );

            // NavLinks and ClearingElement are each added twice, above and below the list. Each
            // use is a separate instance with identical markup.
            this.MainContent.Add(
                new PageHeading
                {
                    Title = this.Title,
                    Description = "Displays a list of all packages in this ProGet instance, and additional packages from any connectors."
                },
                new SearchBox(),
                new NavLinks(),
                new PackageListTitle(),
                new ClearingElement(),
                new LoadingBox(),
                new PackageList(),
                new NavLinks(),
                new ClearingElement()
            );
        }
    }
}
