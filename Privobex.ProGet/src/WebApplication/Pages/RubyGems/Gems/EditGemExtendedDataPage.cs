/*
 * Edits the seven link URLs stored for one gem in a feed, using a modal form. The gem is looked up
 * by the feed id and gem name from the query string, and its URL fields prefill the text inputs.
 * Save writes all seven values back in one database call, keyed by the gem's package name id, and
 * then closes the modal. This page requires tier-one package rights rather than feed management.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Gems;

[ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
[PageTitle("Edit Extended Data")]
[CanonicalUrl("/gems/edit")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedTier1Packages)]
internal sealed class EditGemExtendedDataPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    [QueryStringArgument]
    public string GemName { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string gemName) => HttpArgumentProvider.BuildUrl<EditGemExtendedDataPage>(
        Arg(nameof(FeedId), feedId),
        Arg(nameof(GemName), gemName)
    );

    protected override void CreateChildControls()
    {
        // A missing gem ends the request with a 404 before any controls are built.
        var gem = DB.RubyGems_GetGem(this.FeedId, this.GemName) ?? throw new HttpException(404, "Gem not found.");

        var txtProjectUrl = new AhTextInput { Value = gem.Project_Url };
        var txtHomepageUrl = new AhTextInput { Value = gem.Homepage_Url };
        var txtWikiUrl = new AhTextInput { Value = gem.Wiki_Url };
        var txtDocumentationUrl = new AhTextInput { Value = gem.Documentation_Url };
        var txtMailingListUrl = new AhTextInput { Value = gem.MailingList_Url };
        var txtSourceCodeUrl = new AhTextInput { Value = gem.SourceCode_Url };
        var txtBugTrackerUrl = new AhTextInput { Value = gem.BugTracker_Url };

        var btnSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                // Every field is written on each save, whether or not it changed, using the
                // package name id captured from the lookup above.
                DB.RubyGems_CreateOrUpdatePackage(
                    this.FeedId,
                    gem.PackageName_Id,
                    txtProjectUrl.Value.Trim().NullIf(string.Empty),
                    txtHomepageUrl.Value.Trim().NullIf(string.Empty),
                    txtWikiUrl.Value.Trim().NullIf(string.Empty),
                    txtDocumentationUrl.Value.Trim().NullIf(string.Empty),
                    txtMailingListUrl.Value.Trim().NullIf(string.Empty),
                    txtSourceCodeUrl.Value.Trim().NullIf(string.Empty),
                    txtBugTrackerUrl.Value.Trim().NullIf(string.Empty)
                );
                // Closes the modal once the save call has returned.
                this.CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            new SlimFormField("Project URL:", txtProjectUrl),
            new SlimFormField("Homepage URL:", txtHomepageUrl),
            new SlimFormField("Wiki URL:", txtWikiUrl),
            new SlimFormField("Documentation URL:", txtDocumentationUrl),
            new SlimFormField("Mailing list URL:", txtMailingListUrl),
            new SlimFormField("Source code URL:", txtSourceCodeUrl),
            new SlimFormField("Bug tracker URL:", txtBugTrackerUrl),
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );
    }
}
