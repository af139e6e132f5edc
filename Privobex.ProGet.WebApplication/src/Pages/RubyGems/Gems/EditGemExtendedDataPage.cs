/*
 * Lets a user with package-manage rights edit the seven extended-data links of one gem in a feed.
 * The gem is loaded by feed id and name from the query string, and the text boxes are filled with
 * its current values. Save writes all seven values back in one call keyed by the gem's
 * package-name id, then closes the modal.
 */
using System;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls.Layout;
using Privobex.ProGet.Data;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Gems
{
    [CanonicalUrl("/gems/edit")]
    [PageTitle("Edit Extended Data")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    [SecuredTaskRequired(ProGetSecuredTask.FeedPackageManage)]
    internal sealed class EditGemExtendedDataPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        [QueryStringArgument]
        public string GemName { get; set; }

        int? IScopedByFeed.FeedId => FeedId;

        protected override void CreateChildControls()
        {
            // If the feed has no gem with this name, the request ends with a 404 before any form
            // is built.
            var gem = DB.RubyGems_GetGem(FeedId, this.GemName) ?? throw new HttpException(404, "Gem not found.");
            var txtProjectUrl = new AhTextInput { Value = gem.Project_Url };
            var txtHomepageUrl = new AhTextInput { Value = gem.Homepage_Url };
            var txtWikiUrl = new AhTextInput { Value = gem.Wiki_Url };
            var txtDocumentationUrl = new AhTextInput { Value = gem.Documentation_Url };
            var txtMailingListUrl = new AhTextInput { Value = gem.MailingList_Url };
            var txtSourceCodeUrl = new AhTextInput { Value = gem.SourceCode_Url };
            var txtBugTrackerUrl = new AhTextInput { Value = gem.BugTracker_Url };
            // The save handler captures gem and the text boxes, so it writes against the
            // package-name id loaded on this request, not against the name.
            var b = new PostBackButtonLink("Save", () =>
            {
                // Each value is trimmed, and an empty result becomes null, so a cleared box or one
                // holding only spaces stores null rather than an empty string; for example "  "
                // trims to "" and is saved as null. The arguments are positional, so their order
                // must match the order of the parameters in the DB method.
                DB.RubyGems_CreateOrUpdatePackage(
                    FeedId,
                    gem.PackageName_Id,
                    txtProjectUrl.Value.Trim().NullIf(string.Empty),
                    txtHomepageUrl.Value.Trim().NullIf(string.Empty),
                    txtWikiUrl.Value.Trim().NullIf(string.Empty),
                    txtDocumentationUrl.Value.Trim().NullIf(string.Empty),
                    txtMailingListUrl.Value.Trim().NullIf(string.Empty),
                    txtSourceCodeUrl.Value.Trim().NullIf(string.Empty),
                    txtBugTrackerUrl.Value.Trim().NullIf(string.Empty)
                );

                CloseModalWindow(true);
            });

            this.MainContent.Add(
                new SlimFormField("Project URL:", txtProjectUrl),
                new SlimFormField("Homepage URL:", txtHomepageUrl),
                new SlimFormField("Wiki URL:", txtWikiUrl),
                new SlimFormField("Documentation URL:", txtDocumentationUrl),
                new SlimFormField("Mailing list URL:", txtMailingListUrl),
                new SlimFormField("Source code URL:", txtSourceCodeUrl),
                new SlimFormField("Bug tracker URL:", txtBugTrackerUrl),
                new ActionButtonContainer(
                    b,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Both the feed id and the gem name go into the query string, each matched to its property
        /// by name.
        /// </summary>
        public static string BuildUrl(int feedId, string gemName) => HttpArgumentProvider.BuildUrl<EditGemExtendedDataPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(GemName), gemName)
        );
    }
}
