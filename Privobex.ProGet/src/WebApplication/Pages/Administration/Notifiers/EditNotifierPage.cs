/*
 * Renders a modal form for creating or editing a notifier and saves it on postback.
 * CreateChildControls loads the notifier named by NotifierId, if any, and checks the user's
 * privileges for it. It then fills dropdowns and grouped input tuples from the stored
 * configuration. The action and condition dropdowns decide which groups are visible and which
 * inputs the server validators require. The local Save function reads the same captured controls
 * and builds a new notifier object whose class comes from the event type. It copies only the
 * fields of the chosen action and condition, serializes the object and writes it along with the
 * feed, the active flag and the id.
 */
using System.Globalization;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.WebApplication.Controls;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;

[CanonicalUrl("/administration/notifiers/edit")]
[ModalPage]
[PageTitle("Create New Notifier")]
internal sealed class EditNotifierPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Null means the page creates a new notifier. After a save it holds the id returned by the
    /// database call.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? NotifierId { get; set; }

    /// <summary>
    /// Called without an id, this gives the create URL; with an id, it gives the edit URL for that
    /// notifier.
    /// </summary>
    public static string BuildUrl(int? notifierId = null)
    {
        return HttpArgumentProvider.BuildUrl<EditNotifierPage>(
            Arg("NotifierId", notifierId)
        );
    }

    protected override void CreateChildControls()
    {
        // The title depends only on whether an id was passed, not on whether a row was found for
        // it.
        this.Title = this.NotifierId != null ? "Edit Notifier" : "Create New Notifier";

        // When no row comes back, notifier and n stay null, and every n?. access below falls back
        // to an empty or default value.
        var notifier = DB.Notifiers_GetNotifier(this.NotifierId);

        // A new notifier gets no check here; access is limited by the feed list and the check
        // after it.
        if (notifier != null)
        {
            // A notifier with no feed needs server-level admin rights. A feed-bound notifier needs
            // manage rights on that feed only.
            if (notifier.Feed_Id == null)
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.Administrator_Manage_ServerLevel);
            else
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Manage_FeedLevel, notifier.Feed_Id);
        }

        // Every control below is filled from this configuration object. n is null when creating.
        var n = notifier?.Notifier_Configuration.Value;

        // Lists only feeds the user may manage, sorted by name, with the feed id as the option
        // value that Save later parses.
        var ddlFeed = new Select(
            from f in FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.Feeds_Manage_FeedLevel, false)
            orderby f.Feed_Name
            select new Option(f.Feed_Name, f.Feed_Id.ToString())
        );
        // Only server-level admins get the empty-valued all-feeds option. It is inserted at index
        // 0 so it appears first.
        if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Administrator_Manage_ServerLevel))
            ddlFeed.Items.Insert(0, new Option("always run / all feeds", string.Empty));

        // A feed-bound notifier preselects its own feed id.
        ddlFeed.SelectedValue = notifier?.Feed_Id?.ToString();

        // An empty list means the user can manage no feed and was not offered the all-feeds
        // option. The server-level check then decides access instead of showing a form with
        // nothing to pick.
        if (ddlFeed.Items.Count == 0)
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.Administrator_Manage_ServerLevel);

        // The blank first option together with Required forces a choice. Package events use their
        // event code as the value, and the other events use single letters that Save maps back to
        // notifier classes.
        var ddlNotificationType = new Select(
            [
                new Option("", ""),
                from v in NotifierPackageEventTypes.GetValues()
                let a = new
                {
                    v,
                    n = NotifierPackageEventTypes.GetName(v)
                }
                select new Option("Package " + a.n, a.v)
                {
                    // Options are grouped in the dropdown by OptGroup label: package, SCA and
                    // administration events.
                    OptGroup = "Package Events"
                },
                new Option("Noncompliant Package Discovered", "N")
                {
                    OptGroup = "SCA Events"
                },
                new Option("New Vulnerability Detected in Package(s)", "V")
                {
                    OptGroup = "SCA Events"
                },
                new Option("Issues Opened on Build", "B")
                {
                    OptGroup = "SCA Events"
                },
                new Option("API Key Expiring", "K")
                {
                    OptGroup = "Administration Events"
                },
            ]
        )
        {
            // Maps the loaded notifier's class back to the same code that Save uses. A package
            // notifier shows its stored EventCode, and a null n gives null, which leaves the blank
            // option selected.
            Required = true,
            SelectedValue = n switch
            {
                NonCompliantPackageNotifier => "N",
                NewVulnerabilityNotifier => "V",
                BuildIssueNotifier => "B",
                ApiKeyExpiringNotifier => "K",
                PackageEventNotifier pn => pn.EventCode,
                _ => null
            }
        };

        // A template of exactly teams is not among the action values offered below, which use
        // teams-workflow. Such a notifier is turned into its rendered webhook so it can still be
        // edited.
        if (!string.IsNullOrEmpty(n?.WebhookTemplate) && n.WebhookTemplate == "teams")
        {
            // Builds the webhook from the current configuration before the template is cleared,
            // because the content depends on it.
            var convertedAction = n.CreateWebhook();
            // With the template cleared, the action dropdown falls through to the webhook URL test
            // and shows the custom webhook option.
            n.WebhookTemplate = null;
            // The rendered content and headers fill the custom webhook fields. Nothing is stored
            // until Save runs.
            n.WebhookContent = convertedAction?.Content;
            n.WebhookHeaders = convertedAction?.Headers;
        }

        //
        // GENERAL/ACTION
        //

        var ddlActionType = new Select(
            [
                new Option("", ""),
                new Option("Send an email", "email"),
                new Option("Slack message", "slack"),
                new Option("Teams message", "teams-workflow"),
                new Option("Custom webhook", "webhook"),
            ]
        )
        {
            Required = true,
            SelectedValue = !string.IsNullOrEmpty(n?.WebhookTemplate) ? n.WebhookTemplate
                : !string.IsNullOrEmpty(n?.EmailTo) ? "email"
                : !string.IsNullOrEmpty(n?.WebhookUrl) ? "webhook"
                : null
        };

        //
        // EMAIL
        //

        var ctlEmail = (
            new AhTextInput
            {
                Value = n?.EmailTo,
                Placeholder = "comma-separated email addresses",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v => ddlActionType.SelectedValue == "email" && string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required") : true
            }, new AhTextInput()
            {
                Value = n?.EmailSubject,
                MaxLength = 100,
                Placeholder = "use default"
            }, new AhTextArea()
            {
                Rows = 5,
                Value = n?.EmailBody,
                Placeholder = "use default"
            }, new AhCheckboxInput("Add notification in ProGet")
            {
                Checked = n?.DispatchNotification ?? false
            });

        //
        // WEBHOOK
        //
        var ctlWebhook = (
            new AhTextInput
            {
                Value = n?.WebhookUrl,
                MaxLength = 500,
                Placeholder = "e.g. https://service.corp.local:9091/myService/receive.jaml",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v => ddlActionType.SelectedValue == "webhook" && string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required") : true
            }, new Select(from v in HttpMethods.GetValues() select new Option(v, v))
            {
                SelectedValue = n?.WebhookMethod ?? "POST"
            }, new AhTextArea()
            {
                Rows = 3,
                Value = n?.WebhookHeaders,
                Placeholder = "Content-Type: application/json"
            }, new AhTextArea()
            {
                Rows = 4,
                Value = n?.WebhookContent,
                Placeholder = "use default"
            });

        //
        // TEAMS
        //

        var ctlTeams = (
            new AhTextInput
            {
                Value = n?.WebhookUrl,
                MaxLength = 500,
                Placeholder = "e.g. https://corp.webhook.office.com/webhookb2/.......",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v => ddlActionType.SelectedValue == "teams-workflow" && string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required") : true
            }, new AhTextInput()
            {
                Value = n?.TeamsTitle,
                MaxLength = 100,
                Placeholder = "use default"
            }, new AhTextArea()
            {
                Rows = 5,
                Value = n?.TeamsText,
                Placeholder = "use default"
            });

        // Item1 is the URL, Item2 the message text and Item3 the checkbox. In the layout, Item3
        // sits under the Slack message label and Item2 under Message text.
        var ctlSlack = (
            new AhTextInput
            {
                Value = n?.WebhookUrl,
                MaxLength = 500,
                Placeholder = "e.g. https://hooks.slack.com/services/.......",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v => ddlActionType.SelectedValue == "slack" && string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required") : true
            }, new AhTextArea()
            {
                Rows = 5,
                Value = n?.SlackText,
                Placeholder = "use default"
            }, new AhCheckboxInput("Specify custom text")
        );

        //
        // API KEY
        //
        var ctlApiKey = (
            new AhTextInput
            {
                Value = (n as ApiKeyExpiringNotifier)?.DaysBefore?.ToString(),
                Placeholder = "14",
            }, new AhTextInput
            {
                Value = (n as ApiKeyExpiringNotifier)?.DaysAfter?.ToString(),
                Placeholder = "7",
            }, new AhCheckboxInput("Include personal API keys for users that do not have an email")
            {
                Checked = (n as ApiKeyExpiringNotifier)?.IncludeExpiredPersonalKeys ?? false
            }
        );

        //
        // CONDITIONAL
        //

        Select ddlConditional = null;
        // ddlConditional is declared separately because the validators inside this same tuple need
        // to refer to it. The tuple variable cannot be used inside its own initializer.
        var ctlConditional = (
            ddlConditional = new Select([
                new Option("Always run", ""),
                new Option("Never run (Disabled)", "disabled"),
                new Option("Package name matches", "package"),
                new Option("Package version matches", "version"),
                new Option("Vulnerability category", "vulncategory"),
                new Option("Vulnerability score", "vulnscore"),
                new Option("Advanced expression", "advanced")
            ])
            {
                SelectedValue = notifier?.Active_Indicator == YNIndicator.No ? "disabled"
                    : n?.ConditionVersion != null ? "version"
                    : n?.ConditionPackage != null ? "package"
                    : n?.ConditionVulnScore != null ? "vulnscore"
                    : n?.ConditionVulnCategory != null ? "vulncategory"
                    : n?.ConditionAdvanced != null ? "advanced"
                    : null
            },
            new AhTextInput
            {
                Value = n?.ConditionPackage,
                Placeholder = "e.g. Microsoft.*",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v => ddlConditional.SelectedValue is "package" or "version" && string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required") : true
            },
            new AhTextInput
            {
                Value = n?.ConditionVersion,
                Placeholder = "e.g. 3.2.*",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v => ddlConditional.SelectedValue is "version" && string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required") : true
            },
            new AhTextInput
            {
                Value = n?.ConditionVulnCategory?.ToString(),
                Placeholder = "e.g. 3",
                Pattern = "\\d",
                ValueValidationMessage = "invalid value (enter from 1 to 5)",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v => ddlConditional.SelectedValue is "vulncategory" && string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required") : true
            },
            new AhTextInput
            {
                Value = n?.ConditionVulnScore?.ToString("0.0", CultureInfo.InvariantCulture),
                Placeholder = "e.g. 7.0",
                Pattern = "\\d\\d?(\\.\\d)",
                ValueValidationMessage = "invalid value (enter from 0 to 10.0)",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v => ddlConditional.SelectedValue is "vulnscore" && string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required") : true
            },
            new AhTextArea
            {
                Value = n?.ConditionAdvanced,
                Placeholder = "e.g. $FeedType == NuGet",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v => ddlConditional.SelectedValue is "advanced" && string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required") : true
            }
        );

        // The edition warnings are informational only. The form stays usable and saves normally.
        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            // Shown for the free edition, edge nodes and invalid licenses: notifiers saved here
            // are kept but ignored.
            this.MainContent.Add(
                InfoBox.Warning("ProGet Free does not support notifiers; you can create them, but they will be ignored. To explore this feature, you can ", PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at trial-portal.example"), ". ")
            );
        }
        else if (!LicensingInformation.IsEnterpriseEdition)
        {
            // Any edition that is neither free nor enterprise gets this note that only custom
            // webhooks take effect.
            this.MainContent.Add(
                InfoBox.Warning("ProGet Basic only supports custom webhook actions. You can create other notifiers, but they will be ignored.")
            );
        }

        // Each Hideable is shown or hidden by the listed dropdown values. Inputs in hidden groups
        // still exist, but their validators pass unless their mode is selected.
        this.MainContent.Add(
            new SlimFormField("Event type:", ddlNotificationType),
            new SlimFormField("Action:", ddlActionType),
            new SlimFormField("Run on feed:", ddlFeed) { Category = "Conditions" },
            new SlimFormField("Run conditionally:", ctlConditional.Item1) { Category = "Conditions" },
            new Hideable(
                new Div(
                    new SlimFormField("Days Before:", ctlApiKey.Item1) { Category = "Conditions" },
                    new SlimFormField("Days After:", ctlApiKey.Item2) { Category = "Conditions" },
                    new SlimFormField("Personal API Keys:", ctlApiKey.Item3) { Category = "Conditions" }
                )
            )
            {
                // The API key fields apply only to the K event type, and Save reads them only for
                // it.
                Hideable.ShowIf(ddlNotificationType, "K")
            },
            new Hideable(
                new SlimFormField("Package name:", ctlConditional.Item2) { Category = "Conditions" }
            )
            {
                // Listed for both values, because version mode also stores a package name.
                Hideable.ShowIf(ctlConditional.Item1, "package"),
                Hideable.ShowIf(ctlConditional.Item1, "version")
            },
            new Hideable(
                new SlimFormField("Package version:", ctlConditional.Item3) { Category = "Conditions" }
            )
            {
                // The version field appears only in version mode. The package field above is
                // required there too.
                Hideable.ShowIf(ctlConditional.Item1, "version")
            },
            new Hideable(
                new SlimFormField("Category is atleast:", ctlConditional.Item4) { Category = "Conditions" }
            )
            {
                // The input pattern takes a single digit, so a value like 12 is rejected in the
                // browser.
                Hideable.ShowIf(ctlConditional.Item1, "vulncategory")
            },
            new Hideable(
                new SlimFormField("Score is atleast:", ctlConditional.Item5) { Category = "Conditions" }
            )
            {
                // The pattern requires one decimal digit after the point: 7.0 and 10.0 match, but
                // 7 does not.
                Hideable.ShowIf(ctlConditional.Item1, "vulnscore")
            },
            new Hideable(
                new SlimFormField("Advanced expression:", ctlConditional.Item6) { Category = "Conditions" }
            )
            {
                // The expression text is stored as entered apart from trimming. This form does not
                // check its syntax.
                Hideable.ShowIf(ctlConditional.Item1, "advanced")
            },
            new Hideable("Customize Email")
            {
                Hideable.ShowIf(ddlActionType, "email")
            },
            new Hideable(
                new Div(
                    new SlimFormField("To addresses:",
                        ctlEmail.Item1,
                        new InfoBox(InfoBoxType.Warn, new B("SMTP settings is not currently configured. "),"Email notifications will not be sent until SMTP settings are configured on the Administration page.")
                        {
                            Visible = !ProGetConfig.Smtp.IsConfigured()
                        }
                    ),
                    new SlimFormField("Options:", ctlEmail.Item4),
                    new SlimFormField("Subject:", ctlEmail.Item2) { Category = "Customize Email" },
                    new SlimFormField("Body:", ctlEmail.Item3) { Category = "Customize Email" }
                )
            )
            {
                // The SMTP warning inside this group appears only while SMTP is not configured.
                // The address field itself is still required for the email action.
                Hideable.ShowIf(ddlActionType, "email")
            },
            new Hideable("Customize Webhook")
            {
                Hideable.ShowIf(ddlActionType, "webhook")
            },
            new Hideable(
                new Div(
                    new SlimFormField("Webhook Url:", ctlWebhook.Item1),
                    new SlimFormField("Method:", ctlWebhook.Item2) { Category = "Customize Webhook" },
                    new SlimFormField("Headers:", ctlWebhook.Item3) { Category = "Customize Webhook" },
                    new SlimFormField("Content:", ctlWebhook.Item4) { Category = "Customize Webhook" }
                )
            )
            {
                // Method defaults to POST for new notifiers.
                Hideable.ShowIf(ddlActionType, "webhook")
            },
            new Hideable("Customize Teams")
            {
                Hideable.ShowIf(ddlActionType, "teams-workflow")
            },
            new Hideable(
                new Div(
                    new SlimFormField("Teams webhook Url:", ctlTeams.Item1),
                    new SlimFormField("Card title:", ctlTeams.Item2) { Category = "Customize Teams" },
                    new SlimFormField("Card text:", ctlTeams.Item3) { Category = "Customize Teams" }
                )
            )
            {
                // The Teams URL, title and text are stored as plain fields with the teams-workflow
                // template, not as rendered webhook content.
                Hideable.ShowIf(ddlActionType, "teams-workflow")
            },
            new Hideable("Slack Message")
            {
                Hideable.ShowIf(ddlActionType, "slack")
            },
            new Hideable(
                new Div(
                    new SlimFormField("Slack webhook Url:", ctlSlack.Item1),
                    new SlimFormField("Slack message:", ctlSlack.Item3) { Category = "Slack Message" },
                    new SlimFormField("Message text:", ctlSlack.Item2) { Category = "Slack Message" }
                )
            )
            {
                // The Slack group is shown only when slack is the selected action.
                Hideable.ShowIf(ddlActionType, "slack")
            },
            new ActionButtonContainer(
                new PostBackButtonLink("Save", Save),
                new CloseModalButtonLink()
            )
        );

        // Runs on the Save postback and uses the controls captured above, so it depends on
        // CreateChildControls having built them first. It always builds a new notifier object, so
        // fields of an action or condition not chosen now are dropped, not carried over.
        void Save()
        {
            // The class chosen below decides which event triggers the notifier. All action and
            // condition fields live on this shared base type.
            Privobex.ProGet.Notifiers.Notifier persisted;

            // Any value starting with PKG is treated as a package event code and stored unchanged
            // as EventCode.
            if (ddlNotificationType?.SelectedValue?.StartsWith("PKG") == true)
            {
                persisted = new PackageEventNotifier
                {
                    EventCode = ddlNotificationType.SelectedValue
                };
            }
            else if (ddlNotificationType?.SelectedValue is "N")
            {
                // N is the noncompliant package event.
                persisted = new NonCompliantPackageNotifier();
            }
            else if (ddlNotificationType?.SelectedValue is "V")
            {
                // V is the new vulnerability event.
                persisted = new NewVulnerabilityNotifier();
            }
            else if (ddlNotificationType?.SelectedValue is "B")
            {
                // B is the build issue event.
                persisted = new BuildIssueNotifier();
            }
            else if (ddlNotificationType?.SelectedValue is "K")
            {
                // Placeholders 14 and 7 are only hints, so the typed text is what gets parsed
                // here. The checkbox is stored as given.
                persisted = new ApiKeyExpiringNotifier
                {
                    DaysBefore = AH.ParseInt(ctlApiKey.Item1.Value),
                    DaysAfter = AH.ParseInt(ctlApiKey.Item2.Value),
                    IncludeExpiredPersonalKeys = ctlApiKey.Item3.Checked
                };
            }
            else
            {
                // Reached when the blank option is posted. Required normally stops this in the
                // form.
                throw new InvalidOperationException("Unknown notification type");
            }

            // A custom webhook leaves WebhookTemplate null. On reload, a null template with a URL
            // selects webhook again.
            if (ddlActionType.SelectedValue == "webhook")
            {
                // Blank or whitespace-only fields are saved as null, not as empty strings.
                persisted.WebhookHeaders = AH.NullIf(ctlWebhook.Item3.Value?.Trim(), string.Empty);
                // The method comes from the dropdown of HTTP methods, so its value is not trimmed.
                persisted.WebhookMethod = AH.NullIf(ctlWebhook.Item2.SelectedValue, string.Empty);
                persisted.WebhookUrl = AH.NullIf(ctlWebhook.Item1.Value?.Trim(), string.Empty);
                persisted.WebhookContent = AH.NullIf(ctlWebhook.Item4.Value?.Trim(), string.Empty);
            }
            else if (ddlActionType.SelectedValue == "teams-workflow")
            {
                // Matches the action option value, so reopening the notifier reselects Teams
                // through the template test.
                persisted.WebhookTemplate = "teams-workflow";
                // Teams, Slack and custom webhooks all store their address in WebhookUrl; the
                // template is what tells them apart.
                persisted.WebhookUrl = AH.NullIf(ctlTeams.Item1.Value?.Trim(), string.Empty);
                persisted.TeamsText = AH.NullIf(ctlTeams.Item3.Value?.Trim(), string.Empty);
                persisted.TeamsTitle = AH.NullIf(ctlTeams.Item2.Value?.Trim(), string.Empty);
            }
            else if (ddlActionType.SelectedValue == "slack")
            {
                // Matches the slack action value, so reopening reselects it.
                persisted.WebhookTemplate = "slack";
                // The Slack URL goes into the same WebhookUrl field as the other webhook actions.
                persisted.WebhookUrl = AH.NullIf(ctlSlack.Item1.Value?.Trim(), string.Empty);
                persisted.SlackText = AH.NullIf(ctlSlack.Item2.Value?.Trim(), string.Empty);
            }
            else if (ddlActionType.SelectedValue == "email")
            {
                // A non-empty EmailTo is what makes reopening select email, provided no template
                // is set.
                persisted.EmailTo = AH.NullIf(ctlEmail.Item1.Value?.Trim(), string.Empty);
                persisted.EmailSubject = AH.NullIf(ctlEmail.Item2.Value?.Trim(), string.Empty);
                persisted.EmailBody = AH.NullIf(ctlEmail.Item3.Value?.Trim(), string.Empty);
                // DispatchNotification is set only for the email action. It is left at its default
                // otherwise.
                persisted.DispatchNotification = ctlEmail.Item4.Checked;
            }

            // Disabled and always-run store no condition fields. Disabling therefore drops any
            // earlier condition.
            if (ctlConditional.Item1.SelectedValue == "package")
            {
                persisted.ConditionPackage = AH.NullIf(ctlConditional.Item2.Value?.Trim(), string.Empty);
            }
            else if (ctlConditional.Item1.SelectedValue == "version")
            {
                // Version mode saves both fields. That is why the form tests ConditionVersion
                // before ConditionPackage when choosing the mode to show.
                persisted.ConditionPackage = AH.NullIf(ctlConditional.Item2.Value?.Trim(), string.Empty);
                persisted.ConditionVersion = AH.NullIf(ctlConditional.Item3.Value?.Trim(), string.Empty);
            }
            else if (ctlConditional.Item1.SelectedValue == "vulnscore")
            {
                // Invariant culture makes 7.5 parse the same on any server locale. If parsing
                // fails, no score condition is saved.
                if (decimal.TryParse(ctlConditional.Item5.Value?.Trim(), CultureInfo.InvariantCulture, out var score))
                    persisted.ConditionVulnScore = score;
            }
            else if (ctlConditional.Item1.SelectedValue == "vulncategory")
            {
                // If the text does not parse, the category condition is left unset.
                if (int.TryParse(ctlConditional.Item4.Value?.Trim(), out var category))
                    persisted.ConditionVulnCategory = category;
            }
            else if (ctlConditional.Item1.SelectedValue == "advanced")
            {
                // Blank text becomes null, which on reload would show always run.
                persisted.ConditionAdvanced = AH.NullIf(ctlConditional.Item6.Value?.Trim(), string.Empty);
            }

            // A parsed feed id of 0 becomes null, the same as no feed. The active flag is false
            // only for the disabled choice, which the form reads back from Active_Indicator.
            this.NotifierId = DB.Notifiers_CreateOrUpdateNotifier(
                Persistence.SerializeToPersistedObjectXml(persisted),
                AH.NullIf(AH.ParseInt(ddlFeed.SelectedValue), 0),
                ctlConditional.Item1.SelectedValue != "disabled",
                this.NotifierId
            );

            // Runs only after the database write, so anything reloaded afterwards sees the saved
            // notifier.
            NotifierMan.InvalidateCache();
            // Closes the modal, passing true.
            this.CloseModalWindow(true);
        }
    }

    /// <summary>
    /// Privilege checks for this page are made in CreateChildControls, where the loaded notifier's
    /// feed decides which task is required. This implementation adds none.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
