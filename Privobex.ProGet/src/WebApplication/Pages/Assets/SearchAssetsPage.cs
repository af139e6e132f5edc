/*
 * Serves a modal search box for items in an asset feed, optionally under a path, and answers its
 * queries through an Ajax method. The page renders a text input and an empty results div. A script
 * call then passes their IDs and the Ajax URL, with feedId and path in its query string, to the
 * client initializer. The Ajax method checks privileges again for that feed and reads the search
 * text from the request body. It then writes either a prompt for more characters or a list of
 * links to matching items.
 */
using System.Web;
using Privobex.Extensions;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [CanonicalUrl("/asset-properties/search")]
    [SecuredTaskRequired(ProGetSecuredTask.CreateQuickReport)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
    [PageTitle("Search Items")]
    internal sealed class SearchAssetsPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Path { get; set; }

        int? IScopedByFeed.FeedId => FeedId;

        public static string BuildUrl(int feedId, string path = null) => HttpArgumentProvider.BuildUrl<SearchAssetsPage>(
            Arg("FeedId", feedId),
            Arg("Path", path)
        );

        protected override void CreateChildControls()
        {
            // Extends the attribute title, e.g. path "docs" gives "Search Items under docs".
            if (!string.IsNullOrEmpty(this.Path))
                this.Title += " under " + this.Path;

            // IsIdRequired gives both elements IDs, which the initializer call below passes to the
            // client script.
            var txtSearchText = new Element("input") { Attributes = { { "type", "text" }, { "placeholder", "Search for a file..." } }, Style = "width: 400px", IsIdRequired = true };
            var divResults = new Div { IsIdRequired = true };

            this.MainContent.Add(
                txtSearchText,
                new Element("hr"),
                divResults,
                new ActionButtonContainer(new CloseModalButtonLink()),
                new RenderClientScriptDelegator(w => w.Write($"SearchAssetsPage_Initialize('{txtSearchText.ID}','{divResults.ID}','{Ajax.GetUrl(GetSearchResultsHtml)}?feedId={this.FeedId}&path={HttpUtility.UrlEncode(this.Path)}');"))
            );
        }

        [AjaxMethod]
        private static async Task GetSearchResultsHtml(AhHttpContext context)
        {
            // Being static, the method takes the feed id from the query string rather than from
            // page properties, and the privilege check is repeated here for that feed. A missing
            // or non-numeric feedId makes int.Parse throw.
            var feedId = int.Parse(context.Request.QueryString["feedId"]);
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.CreateQuickReport, feedId);
            // Leading slashes are stripped, and an empty result is passed on as null, so "/"
            // searches the same scope as no path.
            var path = context.Request.QueryString["path"]?.TrimStart('/').NullIf("");

            using (var input = new StreamReader(context.Request.InputStream))
            using (var output = new SlimHtmlTextWriter(context.Response.Output))
            {
                var searchString = await input.ReadToEndAsync();
                // A shorter query gets a prompt instead of a search, e.g. "ab" gives "Please enter
                // 1 more characters...".
                if (searchString.Length < 3)
                    new I($"Please enter {3 - searchString.Length} more characters...").WriteHtml(output);
                else
                {
                    var results = DB.Assets_SearchItems(feedId, searchString, path, 10)
                        .Select(
                            ass =>
                            {
                                var feed = new FeedId(feedId);

                                // Each match links to its view page by feed name and canonical
                                // path; Target "_top" opens the link outside the modal frame.
                                return new Div(
                                   new A(ViewAssetPage.BuildUrl(feed.Name, ass.Canonical_AssetItem_Path), ass.Canonical_AssetItem_Path)
                                   {
                                       Target = "_top"
                                   }
                                );
                            }
                        );

                    // With no matches, the output is an empty div.
                    new Div(results).WriteHtml(output);
                }
            }
        }

        /// <summary>
        /// Adds this page's JavaScript resource from its own path.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new JavascriptResource("~/pages/assets/searchassetspage.cs.js"));
    }
}
