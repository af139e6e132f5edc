/*
 * Shows a modal that migrates one NuGet feed, named by the FeedId query argument, off legacy
 * versioning. CreateChildControls opens the feed only to read its name and versioning flag. It
 * returns a 404 when the feed is missing and shows a success note when no migration is needed.
 * Otherwise it renders two option checkboxes and a button. The button's postback handler stores a
 * migration execution in the database and closes the modal toward that execution's progress page.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Feeds
{
    [PageTitle("Migrate NuGet Feed")]
    [CanonicalUrl("/administration/nuget/migrate")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageAllFeeds)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    internal sealed class MigrateLegacyNuGetFeedPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<MigrateLegacyNuGetFeedPage>(Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            // Copied out of the feed so the title, the info text and the later click handler can
            // still use it after the feed is disposed.
            string feedName;
            using (var feed = NuGetFeed.GetNuGetFeed(this.FeedId))
            {
                if (feed == null)
                    throw new HttpException(404, "Feed not found.");

                this.Title = $"Migrate {feed.FeedName} Feed";
                feedName = feed.FeedName;

                // A feed without legacy versioning needs no migration, so only a success note and
                // a close button are shown.
                if (!feed.UseLegacyVersioning)
                {
                    this.MainContent.Add(
                        InfoBox.Success(new P("This feed has already been migrated.")),
                        new Layout.ActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    );
                    return;
                }
            }

            // Both options default to checked; their Checked values are read inside the click
            // handler when the button is pressed, not when the form is built.
            var chkUseTransaction = new SimpleCheckBox
            {
                Text = "Use database transaction",
                Checked = true
            };
            var chkLogEveryPackage = new SimpleCheckBox
            {
                Text = "Log every package",
                Checked = true
            };

            this.MainContent.Add(
                InfoBox.Info(
                    new P("Migrating the ", new B(feedName), " feed will allow ProGet to use ", new A("http://semver.org/spec/v2.0.0.html", "Semantic Versioning 2.0.0") { Target = "_blank" }, " for all packages in the feed.")
                ),
                new SlimFormField("Transaction mode:", chkUseTransaction)
                    { HelpText = "When checked, the entire migration is performed as a reversible database transaction. If an error occurs during migration, this allows the entire operation to be rolled back. However, if there is a large number of packages, transaction logs could grow too large. In that case, it may be preferable just to take a database backup instead." },
                new SlimFormField("Verbosity:", chkLogEveryPackage)
                    { HelpText = "When checked, every individual package (and version) will be logged as it is migrated. If the feed contains a large number of packages, this may create a very large execution log." },
                new Layout.ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Migrate Feed",
                        ClickAsync = async () =>
                        {
                            // The execution carries the chosen options and always deletes legacy
                            // metadata; the page does not run it, but serializes it to
                            // persisted-object XML and stores it as the new execution's data.
                            var exec = new MigrateNuGetFeedExecution
                            {
                                FeedId = this.FeedId,
                                UseTransaction = chkUseTransaction.Checked,
                                DeleteLegacyMetadata = true,
                                LogEveryPackage = chkLogEveryPackage.Checked
                            };

                            // The record is stamped with the current UTC time and tied to this
                            // feed, and the returned id selects the progress page opened next.
                            int execId = (await new Data.DB.Context(false).Executions_CreateExecutionAsync(DateTime.UtcNow, Data.Domains.ExecutionMode.Other, null, "Migrate " + feedName + " feed", Persistence.SerializeToPersistedObjectXml(exec), feedId: this.FeedId)).Value;

                            this.CloseModalWindow(Pages.Executions.ExecutionInProgressPage.BuildUrl(execId));
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
