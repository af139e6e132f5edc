/*
 * Shows the status of system replication, which here covers vulnerability assessments, and
 * provides a modal form that edits the same settings. The two pages share state only through
 * ProGetConfig.Replication. The overview page reads those settings to choose one of three info
 * boxes: disabled, outgoing client or incoming server. The nested configuration page prefills its
 * controls from the settings and validates them on the server. Its Save handler writes the values
 * back and closes the modal.
 */
using System;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Replication;

using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

[CanonicalUrl("/replication/system")]
[SecuredTaskRequired(ProGetSecuredTask.ManageConfiguration)]
[PageTitle("System Replication")]
internal sealed class SystemReplicationOverviewPage : ProGetSimplePage
{
    /// <summary>
    /// Used by the breadcrumb, by the selected tab on this page and by other pages that link here.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SystemReplicationOverviewPage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb { { "System Replication", BuildUrl() } },
                    new H1(this.Title)
                )
            ),
            new ContentContainer(
                new HollowTabs(
                    new Tab(new A(ReplicationOverviewPage.BuildUrl(), "Replication Overview")),
                    new Tab(new A(EdgeNodesOverviewPage.BuildUrl(), "Edge Nodes"))
                    {
                        // The Edge Nodes tab is hidden when the license allows zero edge nodes.
                        // Hiding the tab does not stop its page from being opened directly.
                        Visible =  LicensingInformation.MaxEdgeNodes > 0,
                    },
                    new Tab(new A(BuildUrl(), "System Replication Overview"), true)
                ),
                this.getReplicationStatusBlock()
            )
        );
    }

    /// <summary>
    /// The settings pick the box. If replication is off or no communication type is set, the
    /// disabled box is shown. A type of false gives the outgoing box and a type of true gives the
    /// incoming box.
    /// </summary>
    private InfoBox getReplicationStatusBlock()
    {
        // IncomingReplication is a nullable bool, and null means no communication type was chosen.
        // With the checkbox ticked, the type select's validator requires a value, but saving with
        // it unticked sets the type to null.
        if (!ProGetConfig.Replication.VulnAssessmentReplicationEnabled || ProGetConfig.Replication.IncomingReplication == null)
        {
            // The trial paragraph is shown only when the license does not include replication. The
            // box is a Warning when replication is licensed and a Key box when it is not.
            return new InfoBox(
                new H2("System Replication Disabled"),
                new P(
                    "System replication is only available on ProGet Enterprise Edition. However, you can still configure this instance and run replications in \"dry mode\" if you'd like to play around with the feature. You can also ",
                    new A(PrivobexDotComLinks.EnterpriseTrial("inquire about an enterprise trial").Href, "request an Enterprise Trial license") { Target = "_blank"},
                    " if you'd like to fully explore the feature."
                ) { Visible = !LicensingInformation.IsReplicationInclused },
                new P(
                    "System replication requires at least two instances of ProGet Enterprise Edition. To learn more about how to configure this feature for the above scenarios and others, see our ",
                    PrivobexDocsLink.SystemReplication("System Replication"),
                    " documentation."
                ),
                new ActionButtonContainer(new ButtonLink(ConfigureSystemReplicationPage.BuildUrl(), "Configure System Replication").ToModalLink())
            )
            { BoxType = LicensingInformation.IsReplicationInclused ? InfoBoxType.Warning : InfoBoxType.Key };
        }

        // Outgoing client: this instance connects to RemoteUrl and its own sync status is shown.
        if (ProGetConfig.Replication.IncomingReplication == false)
        {
            // Box colour comes from the status text. "Success" gives Good and "Error: timeout"
            // gives Error. "Executing", any other text and null give Warning, because a null
            // status makes StartsWith yield null and the ?? turns it into false.
            var type = (ProGetConfig.Replication.LastSyncStatus == "Success") ? InfoBoxType.Good : (ProGetConfig.Replication.LastSyncStatus?.StartsWith("Error: ") ?? false) ? InfoBoxType.Error : InfoBoxType.Warning;
            // PushChanges is tested with == true, so a null mode reads as "pull ... from". The
            // status pill mapping differs from the box colour: "Success" gives Success,
            // "Executing" gives Link, and everything else, including "Error: ..." text, gives
            // Error.
            return new InfoBox(
                type,
                new H2("System Replication Enabled"),
                new P("This instance is configured as a Outgoing Client and will ", ProGetConfig.Replication.PushChanges == true ? "push" : "pull", " changes ", ProGetConfig.Replication.PushChanges == true ? "to " : "from ", new A(ProGetConfig.Replication.RemoteUrl + "/replication/system", ProGetConfig.Replication.RemoteUrl) { Target = "_blank" }),
                new P(
                    new InfoBlock(InfoBlockType.Warning, "System replication is configured in dry run mode, and no content will be pulled or deleted.") { Solid = false}
                )
                {
                    // Only a note: dry-run behaviour itself is not handled on this page.
                    Visible = ProGetConfig.Replication.DryRun
                },
                new P(new Div("Last Replication: ", new B(
                    new A(ExecutionDetailsPage.BuildUrl(ProGetConfig.Replication.LastExecutionId ?? 0), WUtil.FormatUtcDateTime(ProGetConfig.Replication.LastSyncDate, DateTimeFormat.Full))
                )), new Div("Status: ", new InfoBlock(ProGetConfig.Replication.LastSyncStatus) { Solid = false, BlockType = (ProGetConfig.Replication.LastSyncStatus == "Success") ? InfoBlockType.Success : (ProGetConfig.Replication.LastSyncStatus == "Executing") ? InfoBlockType.Link : InfoBlockType.Error }))
                {
                      // Last-run details need both a recorded date and a non-blank status. When
                      // LastExecutionId is null, the link points to execution 0.
                      Visible = ProGetConfig.Replication.LastSyncDate != DateTime.MinValue && !string.IsNullOrWhiteSpace(ProGetConfig.Replication.LastSyncStatus),

                },
                new P("System replication has not ran.") { Visible = string.IsNullOrWhiteSpace(ProGetConfig.Replication.LastSyncStatus), },
                new ActionButtonContainer(new ButtonLink(ConfigureSystemReplicationPage.BuildUrl(), "Configure System Replication").ToModalLink())
            );
        }
        else
        {

            // Incoming server: clients connect to this instance, so no remote link or status pill
            // is shown. The box is a Warning whatever the last status was, and last-run visibility
            // depends only on the date.
            return new InfoBox(
                InfoBoxType.Warning,
                new H2("System Replication Enabled"),
                new P("This instance is configured as an Incoming Server and will ", ProGetConfig.Replication.PushChanges == true ? "push" : "pull", " changes ", ProGetConfig.Replication.PushChanges == true ? "to " : "from ", "outgoing clients."),
                new P("Last Replication: ", WUtil.FormatUtcDateTime(ProGetConfig.Replication.LastSyncDate, DateTimeFormat.Full)) { Visible = ProGetConfig.Replication.LastSyncDate != DateTime.MinValue },
                new P("System replication has not ran.") { Visible = ProGetConfig.Replication.LastSyncDate == DateTime.MinValue, },
                new ActionButtonContainer(new ButtonLink(ConfigureSystemReplicationPage.BuildUrl(), "Configure System Replication").ToModalLink())
            );
        }
    }


    /// <summary>
    /// Modal form that writes ProGetConfig.Replication. It needs the same ManageConfiguration task
    /// as the overview page.
    /// </summary>
    [CanonicalUrl("/replication/system/configure")]
    [PageTitle("Configure System Replication")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageConfiguration)]
    [ModalPage]
    public sealed class ConfigureSystemReplicationPage : ProGetSimplePage
    {

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureSystemReplicationPage>();

        protected override void CreateChildControls()
        {
            // Ticking this checkbox is what makes the type and mode selects required in their
            // validators.
            var chkVulnAss = new AhCheckboxInput("Vulnerability Assessments")
            {
                Checked = ProGetConfig.Replication.VulnAssessmentReplicationEnabled,

            };

            // Option values are bool.ToString() text: "True" means Incoming and "False" means
            // Outgoing. The blank first option stands for unset, and Save turns it into null
            // through bool.TryParse.
            var ddlType = new Select(new Option(), new Option("Incoming  (allow other ProGet instance to connect to this instance)", true.ToString()), new Option("Outgoing (routinely connect to another ProGet instance)", false.ToString()))
            {
                // A null setting gives a null SelectedValue, so the blank option is preselected.
                SelectedValue = ProGetConfig.Replication.IncomingReplication?.ToString(),
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = (val) => (chkVulnAss.Checked && string.IsNullOrWhiteSpace(val)) ? new ValidationResults(false, "A communication type is required") : true


            };


            var chkDryRun = new AhCheckboxInput("Dry Run, do not make changes")
            {
                Checked = ProGetConfig.Replication.DryRun,
            };

            // Value order is the reverse of ddlType: Pull is "False" and Push is "True".
            // PushChanges == true therefore means push.
            var ddlMode = new Select(new Option(), new Option("Pull Content from Other Instance", false.ToString()), new Option("Push Content to Other Instance", true.ToString()))
            {
                SelectedValue = ProGetConfig.Replication.PushChanges?.ToString(),
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = (val) => (chkVulnAss.Checked && string.IsNullOrWhiteSpace(val)) ? new ValidationResults(false, "A replication mode is required") : true
            };

            // URL and API key are required only when the type is Outgoing ("False"). The
            // validators read ddlType.SelectedValue when they run, so they follow the posted
            // selection.
            var txtUrl = new AhTextInput()
            {
                Placeholder = "e.g., https://other-proget.corp.local/",
                Value = ProGetConfig.Replication.RemoteUrl,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = (val) => (ddlType.SelectedValue == false.ToString() && string.IsNullOrWhiteSpace(val)) ? new ValidationResults(false, "A URL is required") : true

            };
            var txtApiKey = new AhTextInput()
            {
                Placeholder = "API Key from other instance",
                Value = ProGetConfig.Replication.ApiKey,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = (val) => (ddlType.SelectedValue == false.ToString() && string.IsNullOrWhiteSpace(val)) ? new ValidationResults(false, "An API Key is required") : true

            };


            // The Policies checkbox is disabled and is never read by Save.
            this.MainContent.Add(
                new SlimFormField("Items to replication:", new Div(chkVulnAss), new Div(new AhCheckboxInput("Policies") { Disabled = true }, new I(" (coming soon...)"))),
                new SlimFormField("Communication type:", ddlType),
                new Hideable(new Div(
                    new SlimFormField("Other instance base url:", txtUrl),
                    new SlimFormField("API Key:", txtApiKey),
                    new SlimFormField("Dry Run:", chkDryRun)
                )){
                   // Connection fields and the dry-run option appear only for the Outgoing type.
                   // Save also discards them for any other type.
                   Hideable.ShowIf(ddlType, false.ToString()),
                },
                new SlimFormField("Replication Mode:", ddlMode,
                    new Hideable(new Div(
                      new P("Download missing content from the other instance and delete content that was deleted from that instance."),
                      new InfoBlock(InfoBlockType.Key, "The other instance should be configured to ", new I("Push Content.")){ Solid = false },
                      new InfoBox(InfoBoxType.Key, "This will override all assessments and assessment types and will prevent editing.")
                    )){
                        // Pull text shown for mode "False". It warns that pulling overrides local
                        // assessments.
                        Hideable.ShowIf(ddlMode, false.ToString()),
                    },
                    new Hideable(new Div(
                      new P("Upload missing content to the other instance and delete content on that instance that was deleted on this instance."),
                      new InfoBlock(InfoBlockType.Key, "The other instance should be configured to ", new I("Pull Content.")){ Solid = false }
                    ))
                    {
                        // Push text shown for mode "True".
                        Hideable.ShowIf(ddlMode, true.ToString()),
                    }
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () => {

                        // Runs on postback after the form's values are bound. Every branch below
                        // rewrites every replication field, so no stale value survives a save.
                        ProGetConfig.Replication.VulnAssessmentReplicationEnabled = chkVulnAss.Checked;
                        // Unticking clears every setting and turns dry run off. The overview page
                        // then shows the disabled box.
                        if (!ProGetConfig.Replication.VulnAssessmentReplicationEnabled)
                        {
                            ProGetConfig.Replication.IncomingReplication = null;
                            ProGetConfig.Replication.PushChanges = null;
                            ProGetConfig.Replication.RemoteUrl = null;
                            ProGetConfig.Replication.ApiKey = null;
                            ProGetConfig.Replication.DryRun = false;
                        }
                        else
                        {
                            // TryParse turns the blank option (or any non-bool text) into null
                            // rather than false. This keeps "unset" distinct from Outgoing.
                            ProGetConfig.Replication.IncomingReplication = bool.TryParse(ddlType.SelectedValue, out var incoming) ? incoming : null;
                            ProGetConfig.Replication.PushChanges = bool.TryParse(ddlMode.SelectedValue, out var push) ? push : null;
                            // Remote fields are kept only for Outgoing. For example, Incoming
                            // ("True") stores null for the URL and key and false for dry run, even
                            // if the hidden inputs still hold values.
                            ProGetConfig.Replication.RemoteUrl = ProGetConfig.Replication.IncomingReplication == false ? txtUrl.Value : null;
                            ProGetConfig.Replication.ApiKey = ProGetConfig.Replication.IncomingReplication == false ? txtApiKey.Value : null;
                            ProGetConfig.Replication.DryRun = ProGetConfig.Replication.IncomingReplication == false ? chkDryRun.Checked : false;

                        }
                        // Closes the modal only after all fields are written. It passes true, as
                        // every successful save here does.
                        this.CloseModalWindow(true);

                    }),
                    new CloseModalButtonLink()
                )

            );
        }
    }
}
