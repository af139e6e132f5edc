/*
 * Shows a modal confirmation for removing one Bower package from a feed, with the feed id and
 * package name taken from the query string. CreateChildControls builds a warning and two buttons.
 * Only the confirm button's postback runs the delete stored procedure, after which the modal
 * closes. BuildUrl produces the address other pages use to open this one, and the explicit
 * IScopedByFeed member exposes the same feed id.
 */
namespace Privobex.ProGet.WebApplication.Pages.BowerPackages
{
    [Privobex.Web.PageFree.CanonicalUrlAttribute("/bower-packages/delete-package")]
    [Privobex.Web.PageFree.ModalPageAttribute(Height = 250, Width = 640)]
    [Privobex.ProGet.WebApplication.Security.SecuredTaskRequired(Privobex.ProGet.WebApplication.Security.SecuredTask.Feeds_DeletePackage)]
    internal sealed class DeleteBowerPackagePage : Privobex.ProGet.WebApplication.ProGetPageBase, Privobex.ProGet.WebApplication.Security.IScopedByFeed
    {
        [Privobex.Web.HttpArgs.QueryStringArgumentAttribute]
        public int FeedId { get; set; }

        [Privobex.Web.HttpArgs.QueryStringArgumentAttribute]
        public string PackageName { get; set; }

        protected override void CreateChildControls()
        {
            this.Title = "Delete " + this.PackageName;

            var delete = new Privobex.Web.Controls.ButtonLinks.PostBackButtonLink { InnerText = "Yes, Delete " + this.PackageName };
            // Nothing is deleted when the page merely opens; the stored procedure runs only when
            // this handler fires on postback.
            delete.Click += (s, e) =>
            {
                Privobex.ProGet.Data.StoredProcs.BowerPackages_DeletePackage(this.FeedId, this.PackageName).Execute();
                this.CloseModalWindow(true);
            };

            this.MainContent.Add(
                new Privobex.ProGet.WebApplication.Controls.InfoBox(
                    Privobex.ProGet.WebApplication.Controls.InfoBox.InfoBoxTypes.Warning,
                    new Privobex.Web.Controls.SimpleHtml.P("Are you sure you want to delete the ", new Privobex.Web.Controls.SimpleHtml.B(this.PackageName), " package? This cannot be undone.") { IsIdRequired = false }
                ),
                new Privobex.ProGet.WebApplication.Controls.ActionButtonContainer(delete, new Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Widens the query-string FeedId to int? for the IScopedByFeed contract, so it is never
        /// null here.
        /// </summary>
        int? Privobex.ProGet.WebApplication.Security.IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string packageName)
        {
            // The key names must match the FeedId and PackageName properties, which are filled
            // from these query-string arguments.
            return Privobex.Web.Controls.PageBase.BuildBaseUrl<Privobex.ProGet.WebApplication.Pages.BowerPackages.DeleteBowerPackagePage>(new System.Collections.Generic.KeyValuePair<string, object>("FeedId", feedId), new System.Collections.Generic.KeyValuePair<string, object>("PackageName", packageName));
        }
    }
}
