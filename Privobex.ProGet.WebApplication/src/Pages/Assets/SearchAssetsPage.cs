/*
 * Provides a modal search box that finds asset items in a feed, optionally limited to a path. The
 * page renders only the input, an empty results div and a script call. That call passes both
 * element ids and an AJAX URL carrying feedId and path. The script sends the typed text to
 * GetSearchResultsHtml, which returns an HTML fragment of prompt text or result links for the
 * results div.
 */
using System;
using System.Web;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [CanonicalUrl("/asset-properties/search")]
    [ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
    [PageTitle("Search Items")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedView)]
    internal sealed class SearchAssetsPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;
        [QueryStringArgument(IsOptional = true)]
        public string Path { get; set; }

        public static string BuildUrl(int feedId, string path = null)
        {
            return HttpArgumentProvider.BuildUrl<SearchAssetsPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(Path), path)
            );
        }

        protected override void CreateChildControls()
        {
            // With Path "docs", the title becomes "Search Items under docs".
            if (!string.IsNullOrEmpty(this.Path))
                this.Title += " under " + Path;

            // IsIdRequired makes the element render an id, which the initializer script needs in
            // order to find it.
            var txtSearchText = new Element("input")
            {
                Attributes = { { "type", "text" }, { "placeholder", "Search for a file..." } },
                Style = "width: 400px",
                IsIdRequired = true
            };

            var divResults = new Div { IsIdRequired = true };

            // The path is URL-encoded into the AJAX query string, while the integer feed id is
            // written into it directly.
            AhControls.Add(
                this.MainContent,
                txtSearchText,
                new Element("hr"),
                divResults,
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                ),
                new RenderClientScriptDelegator(w => w.Write($"SearchAssetsPage_Initialize('{txtSearchText.ID}','{divResults.ID}','{Ajax.GetUrl(GetSearchResultsHtml)}?feedId={this.FeedId}&path={HttpUtility.UrlEncode(this.Path)}');"))
            );
        }

        /// <summary>
        /// Reads feedId and path from the query string and the search text from the raw request
        /// body, then writes either a prompt or at most 10 result links.
        /// </summary>
        [AjaxMethod]
        private static async Task GetSearchResultsHtml(AhHttpContext context)
        {
            // int.Parse throws when feedId is missing or not numeric.
            int feedId = int.Parse(context.Request.QueryString["feedId"]);
            // The feed id comes from the request itself, so FeedView is checked against that feed
            // here.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feedId);
            // TrimStart drops leading slashes, so "/docs" is searched as "docs".
            string path = context.Request.QueryString["path"]?.TrimStart('/').NullIf("");

            using var input = new System.IO.StreamReader(context.Request.InputStream);
            using var output = new SlimHtmlTextWriter(context.Response.Output);

            var searchText = await input.ReadToEndAsync();

            ISimpleControl cntrls()
            {
                // With the text "ab", the prompt reads "Please enter 1 more characters...", and
                // nothing is queried until there are at least three characters.
                if (searchText.Length < 3)
                    return new Privobex.Web.Controls.SimpleHtml.I($"Please enter {3 - searchText.Length} more characters...");

                
                var data = DB.Assets_SearchItems(feedId, searchText, path, 10);
                var results = data.Select(ass =>
                {
                    var fid = new FeedId(feedId);

                    // Target "_top" loads each result link in the top-level window.
                    return new Div(new A(ViewAssetPage.BuildUrl(fid.Name, ass.Canonical_AssetItem_Path), ass.Canonical_AssetItem_Path) { Target = "_top"});
                });
                return new Div(results);
            }


            cntrls().WriteHtml(output);
        }

        /// <summary>
        /// Includes the page's script, which the initializer call rendered above depends on.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new JavascriptResource("/pages/assets/searchassetspage.cs.js"));
        }
    }
}
