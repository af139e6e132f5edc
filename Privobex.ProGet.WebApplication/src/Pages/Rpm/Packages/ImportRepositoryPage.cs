/*
 * Queues an import of every package in an external RPM repository into the feed given by the query
 * string. The form collects a source path and an overwrite flag. On Import, the click handler
 * packs them into an ImportRpmFeedExecution, stores it as persisted XML in a new execution record,
 * and closes the modal while sending the user to the progress page for that execution id. The page
 * does no importing itself; it only records the execution.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Entities;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Rpm.Packages
{
    [PageTitle("Import from Repository")]
    [CanonicalUrl("/rpm-packages/repo-import")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedPackageAdd)]
    [ModalPage]
    internal sealed class ImportRepositoryPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => FeedId;

        protected override void CreateChildControls()
        {
            var txtRepositoryUrl = new AhTextInput { Required = true };
            var chkOverwrite = new AhCheckboxInput { LabelText = "Overwrite packages" };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("This is an experimental feature that is primarily intended for testing. Use at your own risk.")
                ),
                new SlimFormField("Feed:", new FeedId(this.FeedId).Name),
                new SlimFormField("Source path:", txtRepositoryUrl),
                new SlimFormField("Options:", chkOverwrite),
                new ActionButtonContainer(
                    new PostBackButtonLink("Import", () =>
                    {
                        // The source is trimmed so a pasted path with stray leading or trailing
                        // spaces is stored without them; the checkbox decides whether packages
                        // that already exist are overwritten.
                        var ex = new ImportRpmFeedExecution
                        {
                            FeedId = this.FeedId,
                            Overwrite = chkOverwrite.Checked,
                            SourceUrl = txtRepositoryUrl.Value.Trim()
                        };

                        // Creates the execution with the current UTC time and the serialized
                        // import settings. The returned id is nullable and is unwrapped with
                        // Value, so a missing id throws here before the modal closes.
                        var execId = DB.Executions_CreateExecution(
                            DateTime.UtcNow,
                            "O",
                            null,
                            "Import RPM Repository",
                            Persistence.SerializeToPersistedObjectXml(ex)
                        ).Value;

                        // Closing sends the user to the progress page for the new execution id,
                        // where the import can be followed.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(execId));
                    })
                    ,
                    new CloseModalButtonLink()
                )
            );
        }

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ImportRepositoryPage>(
            Arg(nameof(FeedId), feedId)
        );
    }
}
