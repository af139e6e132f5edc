/*
 * Moves a feed in either direction between the "Maven" and "Maven2" type names from a modal. An
 * unknown id, or a feed of any other type, gets an error. For a "Maven2" feed with at least one
 * artifact returned by MavenArtifacts_GetArtifacts, the page offers a revert that runs directly in
 * the postback: it deletes the feed's connectors and sets the type back to "Maven". For a "Maven"
 * feed, the page lists the migration steps and, on confirmation, queues a
 * MigrateLegacyMavenFeedExecution and hands off to the execution progress page.
 */
using Privobex.ProGet.Data;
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

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

[ModalPage]
[PageTitle("Migrate Maven Artifacts")]
[CanonicalUrl("/feed/manage/migrate-maven-legacy")]
[SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.Feeds_ManageProperties)]
internal sealed class MigrateMavenLegacyFeedPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(FeedId feedId)
    {
        return HttpArgumentProvider.BuildUrl<MigrateMavenLegacyFeedPage>(Arg("FeedId", feedId));
    }

    protected override void CreateChildControls()
    {
        var feed = DB.Feeds_GetFeed(this.FeedId);

        // A null result means there is no feed with this id. In that case the interpolated
        // feed?.Feed_Name is empty, and the message shows only the id.
        if (feed is null || feed.FeedType_Name is not ("Maven" or "Maven2"))
        {
            this.MainContent.Add(
                InfoBox.Error(new P($"Feed {feed?.Feed_Name} (ID={this.FeedId}) is not a Maven feed.")),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            return;
        }

        if (feed.FeedType_Name == "Maven2")
        {
            // Reverting is offered only when this query returns at least one artifact. Otherwise
            // the page shows an error and returns.
            bool hasArtifacts = DB.Context.Default.MavenArtifacts_GetArtifacts(feed.Feed_Id).Any();

            if (!hasArtifacts)
            {
                this.MainContent.Add(
                    InfoBox.Error(new P($"Feed {feed.Feed_Name} cannot be converted back to a legacy feed because there are no legacy artifacts.")),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );

                return;
            }

            // Connectors are read once, at render time. The same list decides whether the extra
            // warning paragraph is visible and which connectors the postback deletes.
            var connectors = DB.Connectors_GetConnectors(feed.Feed_Id);

            var infoBox = InfoBox.Warning(
                new H2("Are you sure you want to revert to a Maven (Legacy) Feed?"),
                new P("Any artifacts you've uploaded to the feed since migrating will not appear."),
                new P("You will also need to re-add connectors to this feed after conversion."){ Visible = connectors.Count > 0 }
            );

            this.MainContent.Add(
                infoBox,
                new ActionButtonContainer(
                    new CloseModalButtonLink(),
                    new PostBackButtonLink("Revert to Maven (Legacy) Feed", () =>
                    {
                        // Each connector loaded at render time is removed from the feed before the
                        // type name is changed.
                        foreach (var connector in connectors)
                        {
                            DB.Feeds_DeleteFeedConnector(feed.Feed_Id, connector.Connector_Id);
                        }

                        // Passes "Maven", the legacy type name tested above, with every other
                        // argument null. The modal then closes with no progress page, because no
                        // execution is queued on this path.
                        DB.Feeds_SetFeedProperty(this.FeedId, null, null, null, null, "Maven", null, null, null, null, null, null, null, null);
                        this.CloseModalWindow();
                    })
                )
            );
        }
        else
        {
            // This box only describes the steps; the work itself happens in the queued execution.
            var infoBox = InfoBox.Info(
                new H2("Migrate Maven Artifact Metadata"),
                new P("This migration will automatically convert this Maven (Legacy) feed to a Maven feed by performing the following steps:"),
                new Ol(
                    new Li("Disable the Feed and change type to the new Maven type"),
                    new Li("If applicable, replace connectors with new Maven connectors"),
                    new Li("Read all files in the package store and add to new Maven feed index"),
                    new Li("Reenable the Feed")
                ),
                new P("If there are any errors during migration, the feed will be changed back to Maven (Legacy)")
            );

            this.MainContent.Add(
                infoBox,
                new ActionButtonContainer(
                    new PostBackButtonLink("Migrate to Maven Feed", () =>
                    {
                        // The execution carries only the feed id and is stored as serialized XML
                        // in the new execution record, which is created before the executer is
                        // signaled.
                        var execution = new MigrateLegacyMavenFeedExecution { FeedId = this.FeedId };

                        var executionId = DB.Executions_CreateExecution(
                            started: DateTime.UtcNow,
                            ExecutionMode: "O",
                            plan: null,
                            ExecutionName: "Feed Migration",
                            Execution_Xml: Persistence.SerializeToPersistedObjectXml(execution),
                            NotifyUserId: null,
                            NotifyWhen: null,
                            feedId: null,
                            RetryCount: null
                        ).Value;

                        ProGetServiceMessenger.RunExecuter("Execution Dispatch", null);
                        // The progress page URL also carries this feed's properties page URL,
                        // alongside the new execution id.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, ManageFeedPropertiesPage.BuildUrl(this.FeedId)));
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
