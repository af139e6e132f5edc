/*
 * Collects a source repository URL and an overwrite choice, then queues an RPM repository import
 * as an execution rather than doing the work during the request. The Import button builds an
 * ImportRpmFeedExecution from the form and stores it serialized as a new execution record. It then
 * closes the modal using the progress page URL for that execution id.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Rpm.Packages;

[ModalPage]
[PageTitle("Import from Repository")]
[CanonicalUrl("/rpm-packages/repo-import")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ImportRepositoryPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ImportRepositoryPage>(
       Arg(nameof(FeedId), feedId)
   );

    protected override void CreateChildControls()
    {
        var txtRepositoryUrl = new AhTextInput() { Required = true };
        var chkOverwrite = new AhCheckboxInput { LabelText = "Overwrite packages" };
        this.MainContent.Add(
            InfoBox.Warning(new P("This is an experimental feature that is primarily intended for testing. Use at your own risk.")),
            new SlimFormField("Feed:", new FeedId(this.FeedId).Name),
            new SlimFormField("Source path:", txtRepositoryUrl),
            new SlimFormField("Options:", chkOverwrite),
            new ActionButtonContainer(
                new PostBackButtonLink("Import", () =>
                {
                    // Surrounding whitespace is trimmed from the source URL, so a pasted value
                    // with stray spaces is stored without them. The overwrite flag comes straight
                    // from the checkbox.
                    var exec = new ImportRpmFeedExecution
                    {
                        FeedId = this.FeedId,
                        Overwrite = chkOverwrite.Checked,
                        SourceUrl = txtRepositoryUrl.Value.Trim()
                    };

                    // The execution record is stamped with the current UTC time and holds the
                    // execution settings as persisted XML. The Value of the returned id is what
                    // the progress page is built from.
                    var executionId = DB.Executions_CreateExecution(
                        DateTime.UtcNow,
                        "O",
                        null,
                        "Import RPM Repository",
                        Persistence.SerializeToPersistedObjectXml(exec)).Value;

                    // The modal closes with the progress page URL for the new execution id, rather
                    // than with the plain success flag the upload pages use.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
