/*
 * Renders a modal form for creating or editing one notifier and stores the result when the user
 * saves. CreateChildControls loads the stored record when NotifierId is set, checks privileges
 * against its feed, and fills dropdowns and input groups for event type, action, feed and run
 * condition from the stored configuration. Client-side Hideable wrappers show only the inputs for
 * the chosen action, condition and event. The Save handler captures those same local controls,
 * builds a new Notifier subtype from the posted values, serializes it and passes it to
 * DB.Notifiers_CreateOrUpdateNotifier. It then invalidates the notifier cache and closes the modal
 * so the parent page refreshes.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers
{
    [CanonicalUrl("/administration/notifiers/edit")]
    [PageTitle("Create New Notifier")]
    [ModalPage]
    internal sealed class EditNotifierPage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Optional query-string id. Null means the form creates a new notifier. The Save handler
        /// overwrites it with the id returned from the store.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? NotifierId { get; set; }

        /// <summary>
        /// Passing null for notifierId builds the URL for a new notifier. Passing an id builds the
        /// URL that opens that notifier for editing.
        /// </summary>
        public static string BuildUrl(int? notifierId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditNotifierPage>(
                Arg(nameof(NotifierId), notifierId)
            );
        }

        /// <summary>
        /// Every control is a local, and the Save lambda closes over them. Validation lambdas and
        /// the save logic therefore read the posted values of the same instances built here.
        /// </summary>
        protected override void CreateChildControls()
        {
            // The title set here replaces the PageTitle attribute text whenever an id is present.
            this.Title = this.NotifierId == null ? "Create New Notifier" : "Edit Notifier";

            // If no record comes back, there is no privilege check here, and every control below
            // starts empty through the null-conditional accesses. A notifier with no feed needs
            // Admin_ConfigureProGet. A feed-bound one needs ManageNotifiers on that feed.
            var dbNotifier = DB.Notifiers_GetNotifier(this.NotifierId);
            if (dbNotifier != null)
            {
                if (dbNotifier.Feed_Id == null)
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ConfigureProGet);
                else
                    WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageNotifiers, dbNotifier.Feed_Id);
            }

            // Stays null when there is no stored record, so each later `notifier?.` read yields
            // null or the stated default.
            var notifier = dbNotifier?.Notifier_Configuration.Value;

            // Only feeds the user may manage notifiers on are listed, sorted by name, each with
            // its Feed_Id as the option value. Admins also get a leading "all feeds" option whose
            // value is the empty string.
            var ddlFeed = new Select(FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ManageNotifiers).OrderBy(f => f.Feed_Name).Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString())));
            if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet))
                ddlFeed.Items.Insert(0, new Option("always run / all feeds", string.Empty));

            // A stored Feed_Id is selected by its string form. A notifier without a feed selects
            // nothing.
            ddlFeed.SelectedValue = dbNotifier?.Feed_Id?.ToString();
            // The list is empty only when the user has no feed with ManageNotifiers and lacks
            // Admin_ConfigureProGet, since admins always get the extra option. In that case the
            // page demands Admin_ConfigureProGet.
            if (ddlFeed.Items.Count == 0)
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.Admin_ConfigureProGet);

            // Package event options take their values from NotifierPackageEventTypes, with labels
            // like "Package {name}". SCA and administration events use the single-letter codes
            // that the Save handler maps back to notifier types.
            var ddlNotificationType = new Select(
                new Option("", ""),
                NotifierPackageEventTypes.GetValues().Select(v => new { v, n = NotifierPackageEventTypes.GetName(v)}).Select(a => new Option($"Package {a.n}", a.v) { OptGroup = "Package Events" }),
                
                new Option("Noncompliant Package Discovered", "N") { OptGroup = "SCA Events" },
                new Option("New Vulnerability Detected in Package(s)", "V") { OptGroup = "SCA Events" },
                new Option("Issues Opened on Build", "B") { OptGroup = "SCA Events" },
                new Option("API Key Expiring", "K") { OptGroup = "Administration Events" }
            )
            {
                // Switch arms are tried top to bottom, so the four specific notifier types are
                // matched before PackageEventNotifier, whose stored EventCode becomes the selected
                // value. Anything else leaves the selection empty.
                Required = true,
                SelectedValue = notifier switch {
                    NonCompliantPackageNotifier _ => "N",
                    NewVulnerabilityNotifier _ => "V",
                    BuildIssueNotifier _ => "B",
                    ApiKeyExpiringNotifier _ => "K",
                    PackageEventNotifier n => n.EventCode,
                    _ => null 
                }
            };

            // A stored notifier whose template is "teams" is turned into a plain webhook before
            // display. CreateWebhook's content and headers are copied into the webhook fields, and
            // the template is cleared. Because the template is now null, the action picker below
            // falls through to "webhook" when EmailTo is empty and WebhookUrl is set.
            if (!string.IsNullOrEmpty(notifier?.WebhookTemplate) && notifier.WebhookTemplate == "teams")
            {
                var result = notifier.CreateWebhook();
                notifier.WebhookTemplate = null;
                notifier.WebhookContent = result?.content;
                notifier.WebhookHeaders = result?.headers;
            }
            // The action is chosen from stored fields in this order: a non-empty WebhookTemplate
            // ("slack" or "teams-workflow" as saved below), then EmailTo ("email"), then
            // WebhookUrl ("webhook"). A stored notifier with both EmailTo and WebhookUrl shows as
            // "email".
            var ddlActionType = new Select(
                new Option("", ""),
                new Option("Send an email", "email"),
                new Option("Slack message", "slack"),
                new Option("Teams message", "teams-workflow"),
                new Option("Custom webhook", "webhook")
            )
            {
                Required = true,
                SelectedValue = !string.IsNullOrEmpty(notifier?.WebhookTemplate) ? notifier.WebhookTemplate
                : !string.IsNullOrEmpty(notifier?.EmailTo) ? "email"
                : !string.IsNullOrEmpty(notifier?.WebhookUrl) ? "webhook"
                : null
            };

            //email
            var ctlEmail = (
                to: new AhTextInput
                {
                    Value = notifier?.EmailTo,
                    Placeholder = "comma-separated email addresses",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = v => (ddlActionType.SelectedValue == "email") && string.IsNullOrEmpty(v) ? new(false, "Required") : true
                },
                subjects: new AhTextInput
                {
                    Value = notifier?.EmailSubject,
                    MaxLength = 100,
                    Placeholder = "use default"
                },
                body: new AhTextArea
                {
                    Rows = 5,
                    Value = notifier?.EmailBody,
                    Placeholder = "use default"
                }
            );

            //webhook
            var ctlWebhook = (
                url: new AhTextInput
                {
                    Value = notifier?.WebhookUrl,
                    MaxLength = 500,
                    Placeholder = "e.g. https://service.corp.local:9091/myService/receive.jaml",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = v => (ddlActionType.SelectedValue == "webhook") && string.IsNullOrEmpty(v) ? new(false, "Required") : true
                },
                method: new Select(HttpMethods.GetValues()
                    .Select(v => new Option(v, v)))
                {
                    // Falls back to "POST" when no method was stored.
                    SelectedValue = notifier?.WebhookMethod ?? "POST"
                },
                headers: new AhTextArea
                {
                    Rows = 3,
                    Value = notifier?.WebhookHeaders,
                    Placeholder = "Content-Type: application/json"
                },
                content: new AhTextArea
                {
                    Rows = 4,
                    Value = notifier?.WebhookContent,
                    Placeholder = "use default"
                }
            );

            //teams
            var ctlTeams = (
                url: new AhTextInput
                {
                    Value = notifier?.WebhookUrl,
                    MaxLength = 500,
                    Placeholder = "e.g. https://corp.webhook.office.com/webhookb2/.......",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = v => (ddlActionType.SelectedValue == "teams-workflow") && string.IsNullOrEmpty(v) ? new(false, "Required") : true
                },
                title: new AhTextInput
                {
                    Value = notifier?.TeamsTitle,
                    MaxLength = 100,
                    Placeholder = "use default"
                },
                text: new AhTextArea
                {
                    Rows = 5,
                    Value = notifier?.TeamsText,
                    Placeholder = "use default"
                }
            );

            //slack
            var ctlSlack = (
                url: new AhTextInput
                {
                    Value = notifier?.WebhookUrl,
                    MaxLength = 500,
                    Placeholder = "e.g. https://hooks.slack.com/services/.......",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = v => (ddlActionType.SelectedValue == "slack") && string.IsNullOrEmpty(v) ? new(false, "Required") : true
                },
                text: new AhTextArea
                {
                    Rows = 5,
                    Value = notifier?.SlackText,
                    Placeholder = "use default"
                },
                hasText: new AhCheckboxInput("Specify custom text")
            );
            
            //api key
            var ctlApiKey = (
                days_before: new AhTextInput
                {
                    Value = (notifier as ApiKeyExpiringNotifier)?.DaysBefore?.ToString(),
                    Placeholder = "14",
                },
                days_after: new AhTextInput
                {
                    Value = (notifier as ApiKeyExpiringNotifier)?.DaysAfter?.ToString(),
                    Placeholder = "7",
                },
                personal: new AhCheckboxInput("Include personal API keys for users that do not have an email")
                {
                    Checked = (notifier as ApiKeyExpiringNotifier)?.IncludeExpiredPersonalKeys ?? false
                }
            );

            //conditional
            Select ddlConditionType = null;
            // ddlConditionType is assigned inside the tuple so the ServerValidate lambdas of the
            // sibling inputs can read it. Those lambdas run at validation time and see the posted
            // condition type. The selection checks Active_Indicator first, so an inactive notifier
            // shows "disabled" whatever its conditions are. Version is tested before package
            // because a version condition also stores ConditionPackage. For example, package
            // "Microsoft.*" with version "3.2.*" selects "version".
            var ctlConditional = (
                type: ddlConditionType = new Select([
                    new Option("Always run", ""),
                    new Option("Never run (Disabled)", "disabled"),
                    new Option("Package name matches", "package"),
                    new Option("Package version matches", "version"),
                    new Option("Vulnerability score", "vulnscore"),
                    new Option("Advanced expression", "advanced")
                ])
                {
                    SelectedValue = dbNotifier?.Active_Indicator == false ? "disabled"
                        : notifier?.ConditionVersion != null ? "version"
                        : notifier?.ConditionPackage != null ? "package"
                        : notifier?.ConditionVulnScore is not null ? "vulnscore"
                        : notifier?.ConditionAdvanced != null ? "advanced"
                        : null
                },
                package: new AhTextInput
                {
                    Value = notifier?.ConditionPackage,
                    Placeholder = "e.g. Microsoft.*",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = v => ddlConditionType.SelectedValue is "package" or "version" && string.IsNullOrEmpty(v) ? new(false, "Required") : true
                },
                version: new AhTextInput
                {
                    Value = notifier?.ConditionVersion,
                    Placeholder = "e.g. 3.2.*",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = v => ddlConditionType.SelectedValue is "version" && string.IsNullOrEmpty(v) ? new(false, "Required") : true
                },
                vuln_score: new AhTextInput
                {
                    Value = notifier?.ConditionVulnScore is decimal d ? d.ToString() : null,
                    Placeholder = "e.g. 7.0",
                    Pattern = @"\d\d?(\.\d)",
                    ValueValidationMessage = "invalid value (enter from 0 to 10.0)",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = v => ddlConditionType.SelectedValue is "vulnscore" && string.IsNullOrEmpty(v) ? new(false, "Required") : true
                },
                advanced: new AhTextArea
                {
                    Value = notifier?.ConditionAdvanced,
                    Placeholder = "e.g. $FeedType == NuGet",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = v => ddlConditionType.SelectedValue is "advanced" && string.IsNullOrEmpty(v) ? new(false, "Required") : true
                }
            );

            // Only a warning is added. The form stays fully usable on Free and on non-Enterprise
            // editions, and saving proceeds the same way.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                this.MainContent.Add(InfoBox.Warning("ProGet Free does not support notifiers; you can create them, but they will be ignored. To explore this feature, you can ", PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at My.Privobex.com"), ". "));
            else if (!LicensingInformation.IsEnterpriseEdition)
                this.MainContent.Add(InfoBox.Warning("ProGet Basic only supports custom webhook actions. You can create other notifiers, but they will be ignored."));

            // Fields are added in display order. Each Hideable pairs with the dropdown value that
            // shows it, so the visible inputs match the branches the Save handler reads.
            this.MainContent.Add(
                new SlimFormField("Event type:", ddlNotificationType),
                new SlimFormField("Action:", ddlActionType),
                new SlimFormField("Run on feed:", ddlFeed) { Category = "Conditions" },
                new SlimFormField("Run conditionally:", ctlConditional.type) { Category = "Conditions" },
                new Hideable(
                    new Div(
                        new SlimFormField("Days Before:", ctlApiKey.days_before) { Category = "Conditions" },
                        new SlimFormField("Days After:", ctlApiKey.days_after) { Category = "Conditions" },
                        new SlimFormField("Personal API Keys:", ctlApiKey.personal) { Category = "Conditions" })
                    ) { Hideable.ShowIf(ddlNotificationType, "K") },
                new Hideable(new SlimFormField("Package name:", ctlConditional.package) { Category = "Conditions" })
                {
                    // The package name input is shown for both "package" and "version" because
                    // saving a version condition also stores the package pattern, and its
                    // validator requires it in both cases.
                    Hideable.ShowIf(ctlConditional.type, "package"),
                    Hideable.ShowIf(ctlConditional.type, "version")
                },
                new Hideable(new SlimFormField("Package version:", ctlConditional.version) { Category = "Conditions" })
                    { Hideable.ShowIf(ctlConditional.type, "version") },
                new Hideable(new SlimFormField("Score is atleast:", ctlConditional.vuln_score) { Category = "Conditions" })
                    { Hideable.ShowIf(ctlConditional.type, "vulnscore") },
                new Hideable(new SlimFormField("Advanced expression:", ctlConditional.advanced) { Category = "Conditions" })
                    { Hideable.ShowIf(ctlConditional.type, "advanced") },
                
                new Hideable("Customize Email") { Hideable.ShowIf(ddlActionType, "email") },
                new Hideable(
                    new Div(
                        new SlimFormField("To addresses:", ctlEmail.to, new InfoBox(InfoBoxType.Warning, new B("SMTP settings is not currently configured. "), "Email notifications will not be sent until SMTP settings are configured on the Administration page.") { Visible = !ProGetConfig.Smtp.IsConfigured() }),
                        new SlimFormField("Subject:", ctlEmail.subjects) { Category = "Customize Email" },
                        new SlimFormField("Body:", ctlEmail.body) { Category = "Customize Email" })
                    ) { Hideable.ShowIf(ddlActionType, "email") },
                
                new Hideable("Customize Webhook") { Hideable.ShowIf(ddlActionType, "webhook") },
                new Hideable(
                    new Div(
                        new SlimFormField("Webhook Url:", ctlWebhook.url),
                        new SlimFormField("Method:", ctlWebhook.method) { Category = "Customize Webhook" },
                        new SlimFormField("Headers:", ctlWebhook.headers) { Category = "Customize Webhook" },
                        new SlimFormField("Content:", ctlWebhook.content) { Category = "Customize Webhook" })
                    ) { Hideable.ShowIf(ddlActionType, "webhook") },
                
                new Hideable("Customize Teams") { Hideable.ShowIf(ddlActionType, "teams-workflow") },
                new Hideable(
                    new Div(
                        new SlimFormField("Teams webhook Url:", ctlTeams.url),
                        new SlimFormField("Card title:", ctlTeams.title) { Category = "Customize Teams" },
                        new SlimFormField("Card text:", ctlTeams.text) { Category = "Customize Teams" })
                    ) { Hideable.ShowIf(ddlActionType, "teams-workflow") },
                
                new Hideable("Slack Message") { Hideable.ShowIf(ddlActionType, "slack") },
                new Hideable(
                    new Div(
                        new SlimFormField("Slack webhook Url:", ctlSlack.url),
                        new SlimFormField("Slack message:", ctlSlack.hasText) { Category = "Slack Message" },
                        new SlimFormField("Message text:", ctlSlack.text) { Category = "Slack Message" })
                    ) { Hideable.ShowIf(ddlActionType, "slack") },

                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // The concrete type comes from the event dropdown. Action and condition
                        // fields are then set on whichever instance was built, so every save
                        // produces a fresh object rather than changing the loaded one.
                        Notifier newNotifier;

                        // Any event value starting with "PKG" becomes a PackageEventNotifier that
                        // keeps the raw value as its EventCode. All other values go to the switch
                        // below.
                        if (ddlNotificationType?.SelectedValue?.StartsWith("PKG") == true)
                            newNotifier = new PackageEventNotifier
                            {
                                EventCode = ddlNotificationType.SelectedValue
                            };
                        else
                        {
                            // "N", "V", "B" and "K" map to their notifier types. Only "K" reads
                            // extra inputs: the day counts go through AH.ParseInt, and the
                            // checkbox supplies IncludeExpiredPersonalKeys. An empty or
                            // unrecognized value reaches the default arm, which throws
                            // InvalidOperationException.
                            newNotifier = ddlNotificationType?.SelectedValue switch {
                                "N" => new NonCompliantPackageNotifier { },
                                "V" => new NewVulnerabilityNotifier { },
                                "B" => new BuildIssueNotifier { },
                                "K" => new ApiKeyExpiringNotifier
                                {
                                    DaysBefore = AH.ParseInt(ctlApiKey.days_before.Value),
                                    DaysAfter = AH.ParseInt(ctlApiKey.days_after.Value),
                                    IncludeExpiredPersonalKeys = ctlApiKey.personal.Checked
                                },
                                _ => throw new InvalidOperationException("Unknown notification type")
                            };
                        }

                        // Only the chosen action's fields are written to the new object. Fields
                        // from other actions, even if filled in or previously stored, are not
                        // carried over, so switching the action discards them.
                        if (ddlActionType.SelectedValue == "webhook")
                        {
                            // Each text value is trimmed and passed through AH.NullIf with
                            // string.Empty before being stored. WebhookTemplate is not set in this
                            // branch, which is how a custom webhook is later recognised on reload.
                            newNotifier.WebhookHeaders = AH.NullIf(ctlWebhook.headers.Value?.Trim(), string.Empty);
                            newNotifier.WebhookMethod = AH.NullIf(ctlWebhook.method.SelectedValue, string.Empty);
                            newNotifier.WebhookUrl = AH.NullIf(ctlWebhook.url.Value?.Trim(), string.Empty);
                            newNotifier.WebhookContent = AH.NullIf(ctlWebhook.content.Value?.Trim(), string.Empty);
                        }
                        else if (ddlActionType.SelectedValue == "teams-workflow")
                        {
                            // Storing the "teams-workflow" template is what makes the action
                            // picker reselect Teams when the notifier is opened again.
                            newNotifier.WebhookTemplate = "teams-workflow";
                            newNotifier.WebhookUrl = AH.NullIf(ctlTeams.url.Value?.Trim(), string.Empty);
                            newNotifier.TeamsText = AH.NullIf(ctlTeams.text.Value?.Trim(), string.Empty);
                            newNotifier.TeamsTitle = AH.NullIf(ctlTeams.title.Value?.Trim(), string.Empty);
                        }
                        else if (ddlActionType.SelectedValue == "slack")
                        {
                            // The "slack" template plays the same round-trip role for Slack. The
                            // hasText checkbox is not read here; only the text area's value is
                            // stored.
                            newNotifier.WebhookTemplate = "slack";
                            newNotifier.WebhookUrl = AH.NullIf(ctlSlack.url.Value?.Trim(), string.Empty);
                            newNotifier.SlackText = AH.NullIf(ctlSlack.text.Value?.Trim(), string.Empty);
                        }
                        else if (ddlActionType.SelectedValue == "email")
                        {
                            // Email subject and body are kept only when non-empty after trimming,
                            // and the email placeholders suggest defaults are used otherwise.
                            newNotifier.EmailTo = AH.NullIf(ctlEmail.to.Value?.Trim(), string.Empty);
                            newNotifier.EmailSubject = AH.NullIf(ctlEmail.subjects.Value?.Trim(), string.Empty);
                            newNotifier.EmailBody = AH.NullIf(ctlEmail.body.Value?.Trim(), string.Empty);
                        }

                        // Only the selected condition's fields are set. "Always run" and
                        // "disabled" set no condition fields; "disabled" is expressed through the
                        // active flag passed to the store instead.
                        if (ctlConditional.type.SelectedValue == "package")
                            newNotifier.ConditionPackage = AH.NullIf(ctlConditional.package.Value?.Trim(), string.Empty);
                        else if (ctlConditional.type.SelectedValue == "version")
                        {
                            // Stores both the package and the version pattern, matching the reload
                            // order that checks ConditionVersion before ConditionPackage.
                            newNotifier.ConditionPackage = AH.NullIf(ctlConditional.package.Value?.Trim(), string.Empty);
                            newNotifier.ConditionVersion = AH.NullIf(ctlConditional.version.Value?.Trim(), string.Empty);
                        }
                        else if (ctlConditional.type.SelectedValue == "vulnscore")
                        {
                            // The client pattern asks for one or two digits, a dot and one digit
                            // (for example 7.0). If server-side parsing still fails,
                            // ConditionVulnScore stays unset and no score condition is saved.
                            if (decimal.TryParse(ctlConditional.vuln_score.Value?.Trim(), out var score))
                            {
                                newNotifier.ConditionVulnScore = score;
                            }
                        }
                        else if (ctlConditional.type.SelectedValue == "advanced")
                            newNotifier.ConditionAdvanced = AH.NullIf(ctlConditional.advanced.Value?.Trim(), string.Empty);

                        // Arguments are the serialized notifier XML, the feed id parsed from the
                        // dropdown and passed through AH.NullIf against 0, an active flag that is
                        // false only for "disabled", and the current NotifierId (null when
                        // creating). The returned id is stored back into NotifierId.
                        this.NotifierId = DB.Notifiers_CreateOrUpdateNotifier(
                            Persistence.SerializeToPersistedObjectXml(newNotifier),
                            AH.NullIf(AH.ParseInt(ddlFeed.SelectedValue), 0),
                            ctlConditional.type.SelectedValue != "disabled" ? true : false,
                            this.NotifierId
                        );
                        // The cache is invalidated after the write, so later reads through
                        // NotifierMan can pick up the saved configuration.
                        NotifierMan.InvalidateCache();
                        // Closes the modal and asks the parent page to refresh so its notifier
                        // list reflects the change.
                        this.CloseModalWindow(refreshParent: true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
        /// <summary>
        /// Empty body. The privilege checks for this page are the WebUserContext calls made inside
        /// CreateChildControls, based on the loaded notifier's feed and the feed list.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() { }
    }
}
