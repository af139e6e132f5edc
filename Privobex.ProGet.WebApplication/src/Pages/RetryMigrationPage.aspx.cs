/*
 * Builds a modal form, open only to users who can manage global permissions, that queues another
 * run of the feed data migration. The checkboxes and the feed tag box are read only when the
 * post-back button fires. Their values are serialized into a new execution record, and the modal
 * then closes onto that execution's progress page. The feed field is hidden whenever the
 * migrate-all box is checked.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages
{
    internal partial class RootPage
    {
        [SecuredTaskRequired(ProGetSecuredTask.ManageGlobalPermissions)]
        [CanonicalUrl("/retry-migration")]
        [ModalPage]
        public sealed class RetryMigrationPage : ProGetSimplePage
        {
            /// <summary>
            /// Takes no arguments, because the page reads no query values.
            /// </summary>
            public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RetryMigrationPage>();

            protected override void CreateChildControls()
            {
                // The names of every feed become the choices offered by the tag box below.
                var feeds = DB.Feeds_GetFeeds(ignoreRecordCount: true).ToList();

                var txtFeeds = new TagTextBox2(feeds.Select(f => f.Feed_Name));
                // Migrate-all and verbose logging start checked, while the other two options start
                // cleared.
                var chkMigrateAllFeeds = new AhCheckboxInput("Migrate all feeds") { Checked = true };
                var chkVerboseLogging = new AhCheckboxInput("Enable verbose logging") { Checked = true };
                var chkIgnoreFailedPackages = new AhCheckboxInput("Ignore failed packages");
                var chkDeactivateFeeds = new AhCheckboxInput("Deactivate feeds prior to migration");

                var feedsField = new Hideable(
                    new SlimFormField("Feeds:", txtFeeds)
                );
                // Ties the feed field's visibility to the checkbox, so the feed list only appears
                // when a subset is to be migrated.
                feedsField.Add(Hideable.HideIfChecked(chkMigrateAllFeeds));

                this.MainContent.Add(
                    InfoBox.Warning(
                        new H2("Retry Failed Data Migration"),
                        new P("This page will attempt to migrate your ProGet 2022 package data to the new ProGet 2023 system. This will not delete any existing data, but it also may fail again."),
                        new P("Note that you can also rollback to ProGet 2022 without losing any data and ", PrivobexDocsLink.SupportOptions("contact us for help"), ".")
                    ),
                    new SlimFormField(
                        "Options:",
                        new Div(chkDeactivateFeeds),
                        new Div(chkVerboseLogging),
                        new Div(chkIgnoreFailedPackages),
                        new Div(chkMigrateAllFeeds)
                    ),
                    feedsField,
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Migrate Package Data",
                            () =>
                            {
                                // A null FeedsToMigrate stands for all feeds. Otherwise the
                                // selected tags are copied into a new collection with the spread
                                // syntax.
                                var exec = new MigrateFeedsForProGet23Execution
                                {
                                    DeactivateFeeds = chkDeactivateFeeds.Checked,
                                    FeedsToMigrate = chkMigrateAllFeeds.Checked ? null : [.. txtFeeds.SelectedTags],
                                    IgnoreFailedPackages = chkIgnoreFailedPackages.Checked,
                                    VerboseLogging = chkVerboseLogging.Checked
                                };

                                // The execution row is created with a start time and the
                                // serialized options as its parameter data. Value is read without
                                // a null check, so creation has to return an id for the progress
                                // page link on the next line.
                                var executionId = DB.Executions_CreateExecution(started_Date: DateTime.UtcNow, execution_Type: "O", executorName: "ProGet 2023 Feed Data Migration", paramData: Persistence.SerializeToPersistedObjectXml(exec)).Value;
                                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                            }
                        ),
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
