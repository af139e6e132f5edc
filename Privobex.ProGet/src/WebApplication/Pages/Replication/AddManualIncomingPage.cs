/*
 * Renders a modal form for entering a replication client record by hand and writes it on
 * post-back. Feeds are listed in a dropdown grouped by feed group. Sections of the form are shown
 * or hidden based on the chosen record type and the state of the checkboxes. The post-back handler
 * returns early unless a feed and a record type are chosen. Otherwise it turns blank inputs into
 * placeholders or nulls, saves the entry through a single create-or-update call, and closes the
 * modal.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.ProGet.WebApplication.Pages.Replication;

[PageTitle("Add Manual Connection Record")]
[CanonicalUrl("/replication/add-manual-connection")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[ModalPage]
internal sealed class AddManualIncomingPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AddManualIncomingPage>();

    protected override void CreateChildControls()
    {
        var feedGroups = DB.FeedGroups_GetGroups().ToDictionary(g => g.FeedGroup_Id, g => g.FeedGroup_Name);
        // Feeds with no group resolve to key 0 through GetValueOrDefault, so that key needs an
        // entry. When no groups exist it maps to null, so no group label is applied.
        // Dictionary.Add requires that no real group already uses id 0.
        feedGroups.Add(0, feedGroups.Count == 0 ? null : "«no group»");

        // Every feed's FeedGroup_Id must be a key in feedGroups, or the indexer throws. For
        // example, a feed with a null group gets "«no group»" when other groups exist.
        var ddlFeed = new Select(FeedCache.GetFeeds(false).Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()) { OptGroup = feedGroups[f.FeedGroup_Id.GetValueOrDefault()] }))
        {
        };
        // The empty option leaves the feed unselected by default. The handler stops unless the
        // selected value parses as an integer.
        ddlFeed.Items.Insert(0, new Option());
        var txtInstanceName = new AhTextInput()
        {
            Placeholder = "fake.local",
        };
        var txtIPAddress = new AhTextInput()
        {
            Placeholder = "127.0.0.1",
        };
        var txtUserAgent = new AhTextInput
        {
            Placeholder = $"ProGet/{typeof(ProGetConfig).Assembly.GetName().Version} ({Environment.OSVersion})",
        };
        var chkComplete = new AhCheckboxInput
        {
            LabelText = "Replication is complete",
            Checked = true,
        };
        var chkEdge = new AhCheckboxInput
        {
            LabelText = "Incoming instance is an Edge Node",
        };
        var txtCategory = new AhTextInput
        {
            Placeholder = "not set (only used for Edge Nodes)",
        };
        var txtSubcategory = new AhTextInput
        {
            Placeholder = "not set (only used for Edge Nodes)",
        };
        var chkError = new AhCheckboxInput
        {
            LabelText = "Incoming instance reported an error",
        };
        var txtErrorText = new AhTextInput();

        var txtLastEvent = new AhTextInput
        {
            Placeholder = "e.g. GET MyPackage.1.2.3",
        };

        var txtExecutionUrl = new AhTextInput();

        // The empty first option keeps the record type unset, and the handler refuses to save
        // while it is. The values "all" and "edge" control which sections below are visible.
        var ddlConnectionType = new Select(
        [
            new Option(),
            new Option("Standard incoming replication", "basic"),
            new Option("Edge node incoming replication", "edge"),
            new Option("Show all incoming options", "all"),
        ]);

        this.MainContent.Add(
            InfoBox.Warning("The only reason to enter a manual connection record is to test the feature/UI. This will overwrite a replication record with the same IP or Instance Name."),
            new SlimFormField("Feed replicated:", ddlFeed),
            new SlimFormField("Record type:", [ddlConnectionType, new Div(chkError)]),
            new Hideable(new SlimFormField("Error text:", txtErrorText)) { Hideable.ShowIfChecked(chkError) },
            new Hideable(new Div(
                new SlimFormField("Options:", [new Div(chkComplete), new Div(chkEdge)]),
                new SlimFormField("Instance name:", txtInstanceName),
                new SlimFormField("Incoming IP Address:", new Div(txtIPAddress)),
                new SlimFormField("User agent:", txtUserAgent),
                new SlimFormField("Last event:", new Div(txtLastEvent)),
                new SlimFormField("Execution url:", txtExecutionUrl)
                ))
                {
                    // General instance fields appear only for "Show all incoming options". Their
                    // values are still read on save whatever type is chosen.
                    Hideable.ShowIf(ddlConnectionType, "all")
                },
            new Hideable(new Div(
                new SlimFormField("Instance category:", txtCategory),
                new SlimFormField("Instance subcategory:", txtSubcategory)
                ))
                {
                    // Two show conditions are attached here: the Edge Node checkbox and the "edge"
                    // record type.
                    Hideable.ShowIfChecked(chkEdge),
                    Hideable.ShowIf(ddlConnectionType, "edge")
                },
            new ActionButtonContainer(
                new CloseModalButtonLink(),
                new PostBackButtonLink("Add Manual Record", () =>
                {
                    // Returns without closing the modal, so the user can complete the form.
                    if (AH.ParseInt(ddlFeed.SelectedValue) == null || string.IsNullOrEmpty(ddlConnectionType.SelectedValue))
                        return;

                    DB.ReplicationClients_CreateOrUpdateEntry(
                        feedId: AH.ParseInt(ddlFeed.SelectedValue),
                        clientAddress: AH.CoalesceString(txtIPAddress.Value.Trim(), txtIPAddress.Placeholder),
                        instanceName: AH.CoalesceString(txtInstanceName.Value.Trim(), txtInstanceName.Placeholder),
                        clientUserAgent: AH.CoalesceString(txtUserAgent.Value.Trim(), txtUserAgent.Placeholder),
                        edgeNode_ind: ddlConnectionType.SelectedValue == "edge" || chkEdge.Checked ? YNIndicator.Yes : YNIndicator.No,
                        instanceCategoryName: AH.NullIf(txtCategory.Value.Trim(), string.Empty),
                        instanceSubcategoryName: AH.NullIf(txtSubcategory.Value.Trim(), string.Empty),
                        isError: chkError.Checked ? YNIndicator.Yes : YNIndicator.No,
                        lastError: AH.NullIf(txtErrorText.Value.Trim(), string.Empty),
                        eventText: AH.NullIf(txtLastEvent.Value.Trim(), string.Empty),
                        Complete: chkComplete.Checked ? YNIndicator.Yes : YNIndicator.No,
                        executionLogUrl: null
                    );
                    // The modal closes only after the write call returns.
                    this.CloseModalWindow(true, null, null);
                })
            )
        );
    }
}
