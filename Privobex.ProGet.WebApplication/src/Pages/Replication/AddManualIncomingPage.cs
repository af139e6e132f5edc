/*
 * Renders a modal form that writes a hand-made incoming replication connection record for a chosen
 * feed, then closes the modal. Feed options come from the feed cache, each labelled with its feed
 * group name. A record-type dropdown and two checkboxes drive Hideable sections that reveal the
 * error, full-option and edge-node fields. On submit, blank IP, instance name and user agent boxes
 * fall back to their placeholder text, other blank text fields become null, and nothing is saved
 * unless both a feed and a record type are chosen.
 */
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.Layout;
using Privobex.Security;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Replication
{
    [PageTitle("Add Manual Connection Record")]
    [CanonicalUrl("/replication/add-manual-connection")]
    [SecuredTaskRequired(ProGetSecuredTask.AdministerReplication)]
    [ModalPage]
    internal sealed class AddManualIncomingPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AddManualIncomingPage>();

        protected override void CreateChildControls()
        {
            // Maps each feed group id to its name so every feed option can be placed under its
            // group's optgroup label.
            var dropdownLookup = DB.FeedGroups_GetGroups().ToDictionary(g => g.FeedGroup_Id, g => g.FeedGroup_Name);
            // Ungrouped feeds have a null FeedGroup_Id, which GetValueOrDefault turns into 0, so
            // key 0 must exist or the lookup below throws. Count is read before the Add, so with
            // no groups at all key 0 maps to null instead of the "«no group»" label.
            dropdownLookup.Add(0, dropdownLookup.Count == 0 ? null : "«no group»");

            var ddlFeed = new SimpleHtml.Select(
                FeedCache.GetFeeds(false)
                    .Select(f => new SimpleHtml.Option(f.Feed_Name, f.Feed_Id.ToString()) { OptGroup = dropdownLookup[f.FeedGroup_Id.GetValueOrDefault()] })
            );
            // A leading empty option means no feed is chosen until the user picks one, which the
            // guard in the click handler checks.
            ddlFeed.Items.Insert(0, new SimpleHtml.Option());
            // The placeholders on the instance name, IP and user agent boxes also serve as the
            // values saved when the box is left blank.
            var txtInstanceName = new AhTextInput { Placeholder = "fake.local" };
            var txtIPAddress = new AhTextInput { Placeholder = "127.0.0.1" };
            // The placeholder shows the ProGet assembly version and the host OS, so a blank box
            // saves a user agent that looks like this server's own.
            var txtUserAgent = new AhTextInput { Placeholder = $"ProGet/{typeof(ProGetConfig).Assembly.GetName().Version} ({Environment.OSVersion})" };
            var chkComplete = new AhCheckboxInput { LabelText = "Replication is complete", Checked = true };
            var chkEdge = new AhCheckboxInput { LabelText = "Incoming instance is an Edge Node"};
            var txtCategory = new AhTextInput { Placeholder = "not set (only used for Edge Nodes)" };
            var txtSubcategory = new AhTextInput { Placeholder = "not set (only used for Edge Nodes)" };
            var chkError = new AhCheckboxInput { LabelText = "Incoming instance reported an error" };
            var txtErrorText = new AhTextInput();
            var txtLastEvent = new AhTextInput { Placeholder = "e.g. GET MyPackage.1.2.3" };
            var txtExecutionUrl = new AhTextInput();
            // The option values "basic", "edge" and "all" are matched as literal strings by the
            // Hideable conditions and by the isEdge test on save.
            var ddlConnectionType = new SimpleHtml.Select(
                new SimpleHtml.Option(),
                new SimpleHtml.Option("Standard incoming replication", "basic"),
                new SimpleHtml.Option("Edge node incoming replication", "edge"),
                new SimpleHtml.Option("Show all incoming options", "all")
            );
            
            this.MainContent.AhControls(
                InfoBox.Warning("The only reason to enter a manual connection record is to test the feature/UI. This will overwrite a replication record with the same IP or Instance Name."),

                new SlimFormField("Feed replicated:", ddlFeed),

                new SlimFormField("Record type:",
                    ddlConnectionType,
                    new Div(chkError)
                ),

                new Hideable(new SlimFormField("Error text:", txtErrorText))
                {
                    Hideable.ShowIfChecked(chkError)
                },

                new Hideable(
                    new Div(
                        new SlimFormField("Options:",
                            new Div(chkComplete),
                            new Div(chkEdge)
                        ),

                        new SlimFormField("Instance name:", txtInstanceName),
                        new SlimFormField("Incoming IP Address:", new Div(txtIPAddress)),
                        new SlimFormField("User agent:", txtUserAgent),
                        new SlimFormField("Last event:", new Div(txtLastEvent)),
                        new SlimFormField("Execution url:", txtExecutionUrl)
                    )
                )
                {
                    // This section appears only for "all". With "basic" its fields stay hidden,
                    // but their placeholders and checkbox defaults are still saved, e.g. the
                    // record is marked complete.
                    Hideable.ShowIf(ddlConnectionType, "all")
                },

                new Hideable(                    
                    new Div(
                        new SlimFormField("Instance category:", txtCategory),
                        new SlimFormField("Instance subcategory:", txtSubcategory)
                    )
                )
                {
                    // The category fields are tied to both the edge checkbox and the "edge" record
                    // type, the same two inputs that set isEdge on save.
                    Hideable.ShowIfChecked(chkEdge),
                    Hideable.ShowIf(ddlConnectionType, "edge")
                },
                
                new ActionButtonContainer(
                    new CloseModalButtonLink(),
                    new PostBackButtonLink(
                        "Add Manual Record",
                        () =>
                        {
                            // Without a parsable feed id or a chosen record type the handler
                            // returns silently, leaving the modal open with no message.
                            if (AH.ParseInt(ddlFeed.SelectedValue) == null || string.IsNullOrEmpty(ddlConnectionType.SelectedValue))
                                return;

                            DB.ReplicationClients_CreateOrUpdateEntry(
                                AH.ParseInt(ddlFeed.SelectedValue),
                                AH.CoalesceString(txtIPAddress.Value.Trim(), txtIPAddress.Placeholder),
                                AH.CoalesceString(txtInstanceName.Value.Trim(), txtInstanceName.Placeholder),
                                AH.CoalesceString(txtUserAgent.Value.Trim(), txtUserAgent.Placeholder),
                                isEdge: ddlConnectionType.SelectedValue == "edge" || chkEdge.Checked,
                                category: AH.NullIf(txtCategory.Value.Trim(), string.Empty),
                                subCategory: AH.NullIf(txtSubcategory.Value.Trim(), string.Empty),
                                incomingError: chkError.Checked,
                                errorText: AH.NullIf(txtErrorText.Value.Trim(), string.Empty),
                                lastEvent: AH.NullIf(txtLastEvent.Value.Trim(), string.Empty),
                                lastError: AH.NullIf(txtErrorText.Value.Trim(), string.Empty),
                                isComplete: chkComplete.Checked
                            );

                            // Runs only after the record has been written.
                            CloseModalWindow(true);
                        }
                    )
                )
            );
        }
    }
}
