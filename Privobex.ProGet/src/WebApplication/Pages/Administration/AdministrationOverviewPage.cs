/*
 * Builds the administration landing page. Users who lack Admin_ConfigureProGet are sent to login
 * if anonymous, or shown a warning if signed in. Everyone else gets edition and license notices,
 * then a left column of link blocks and a right column with notifications, service status and
 * cluster health. Each Create helper returns a self-contained control whose visibility comes from
 * the user's tasks, the licensing edition and configuration at build time. Querying service status
 * is the only awaited step; cluster health is worked out from database node rows compared against
 * a staleness cutoff.
 */
using System.Collections.Immutable;
using Privobex.Data;
using Privobex.ExecutionEngine.Executer;
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Pages.Administration.Assessments;
using Privobex.ProGet.WebApplication.Pages.Administration.Database;
using Privobex.ProGet.WebApplication.Pages.Administration.Extensions;
using Privobex.ProGet.WebApplication.Pages.Administration.Localization;
using Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.ProGet.WebApplication.Pages.Administration.Storage;
using Privobex.ProGet.WebApplication.Pages.Administration.WebServer;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Notifications;
using Privobex.ProGet.WebApplication.Pages.Policies;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration;

[LicenseNotRequired]
[CanonicalUrl("/administration")]
[PageTitle("Administration Overview")]
internal sealed partial class AdministrationOverviewPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Builds this page's URL through the shared argument provider from the page type, so callers
    /// can link here without spelling out the path.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AdministrationOverviewPage>();

    /// <summary>
    /// Performs no check of its own; access to this page is decided at the start of
    /// CreateChildControlsAsync instead, which either redirects or shows a warning.
    /// </summary>
    public void ValidatePrivileges()
    {
    }

    /// <summary>
    /// Builds the page in one pass: an authorization gate, then notices, then a two-column layout.
    /// The whole tree goes into a single AhControls.Add call, so every helper runs while that
    /// call's arguments are evaluated, in the order they appear.
    /// </summary>
    protected override async Task CreateChildControlsAsync()
    {
        // Users without Admin_ConfigureProGet never reach the layout below; they are split into
        // anonymous visitors and signed-in users who lack the task.
        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet))
        {
            if (WebUserContext.IsAnonymous)
            {
                // Anonymous visitors are sent to the login page, and nothing is added to the page
                // body for them.
                this.Context.Response.Redirect(LogInPage.BuildUrl(true));
            }
            else
            {
                // A signed-in user without the task sees only the title banner and a warning
                // naming the missing task.
                AhControls.Add(
                    this.MainContent,
                    new Banner(this.Title),
                    new ContentContainer(
                        InfoBox.Warning(
                            new P("Your user account does not have the Admin_ConfigureProGet task.")
                        )
                    )
                );
            }

            // Returning here in both unauthorized cases means no administration links are built
            // and no service or database status is queried.
            return;
        }

        // From here on the user holds Admin_ConfigureProGet, so every helper check of that task
        // below evaluates true on this path. The two notices above the columns appear only when
        // the edge-node setting or the Sandbox edition flag is set.
        AhControls.Add(
            this.MainContent,
            new Banner(this.Title),
            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Warning,
                    new H2("ProGet is Configured as an Edge Node"),
                    new P("This instance of ProGet is configured as an Edge Node, which means that feeds are intended to be \"read only\" and may only pull packages from a ProGet Hub instance with replication. While you may be able to configure some settings, other usage is not supported or permitted by the license agreement, and may result in errors.")
                )
                {
                    Visible = ProGetConfig.Licensing.EdgeNode
                },
                new InfoBox(
                    InfoBoxType.Info,
                    new P("Some settings are unavailable in Sandbox editions of ProGet.")
                )
                {
                    Visible = LicensingInformation.IsSandboxEdition
                },
                CreateLicensingWarningsControl(),
                new Div(
                    new Div(
                        CreateUsersSecurityContainer(),
                        CreateComponentsContainer(),
                        CreateEnterpriseFeaturesContainer(),
                        CreateSoftwareConfigurationContainer(),
                        CreateSystemContainer()
                    )
                    {
                        Classes =
                        {
                            "left"
                        }
                    },
                    new Div(
                        new NotificationsBlock(),
                        await CreateProGetServiceContainerAsync(),
                        CreateProGetClusterContainer(),
                        CreateLogAndEventsContainer()
                    )
                    {
                        Classes =
                        {
                            "right"
                        }
                    }
                )
                {
                    // The outer div's "admin-overview" class wraps both the "left" and "right"
                    // column divs.
                    Classes =
                    {
                        "admin-overview"
                    }
                }
            )
        );
    }

    /// <summary>
    /// Adds this page's stylesheet as a client resource; the stylesheet path mirrors this source
    /// file's name.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(
            new StylesheetResource("/pages/administration/administrationoverviewpage.cs.css")
        );
    }

    /// <summary>
    /// Returns a warning box that starts hidden and becomes visible only when a licensing problem
    /// is found, so the caller can always place it in the layout. An expired key is tested first,
    /// so a key that is both expired and invalid shows only the expiry message. A valid, unexpired
    /// key yields the empty hidden box.
    /// </summary>
    private static ISimpleControl CreateLicensingWarningsControl()
    {
        var container = InfoBox.Warning();
        container.Visible = false;

        if (LicensingInformation.Current.IsLicenseKeyExpired)
        {
            container.Controls.Add(new H2("Your license has expired!"));
            container.Controls.Add(
                new P(
                    "A valid license key is required to use ProGet.  See our guide on ",
                    PrivobexDotComLinks.LicenseSelfServiceKb1810("self-service licensing and renewals"),
                    " for assistance with renewing your license.  If this is an emergency, please generate a trial key at ",
                    new A("my.privobex.com")
                    {
                        Href = "https://my.privobex.com/?utm_source=proget&utm_medium=product&utm_campaign=proget26"
                    },
                    " and contact Privobex support with any questions."
                )
            );

            // Visibility is switched on only after content is added, so the box stays hidden when
            // neither branch runs.
            container.Visible = true;
        }
        else if (!LicensingInformation.Current.IsValid)
        {
            container.Controls.Add(new H2("Your license is invalid"));
            container.Controls.Add(
                new P(
                    "A valid license key is required to use ProGet.  See our guide on ",
                    PrivobexDotComLinks.LicenseSelfServiceKb1810("self-service licensing and renewals"),
                    " for assistance with creating your license."
                )
            );

            container.Visible = true;
        }

        return container;
    }

    /// <summary>
    /// Each AdminBlock is one heading plus a bulleted list of links, and its visibility is computed
    /// for the current request when the block is constructed.
    /// </summary>
    private static ISimpleControl CreateUsersSecurityContainer()
    {
        return new AdminBlock(
            "Security & Authentication",
            new Li(new A(ManageUserDirectoriesPage.BuildUrl(), "Manage Security")),
            new Li(
                new A(
                    Feeds.Groups.ManageFeedAndProjectGroupsPage.BuildUrl(),
                    "Manage Feed & Project Groups"
                )
            ),
            new Li(new A(ListApiKeysPage.BuildUrl(), "API Keys & Access Logs"))
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
        };
    }

    /// <summary>
    /// Links to the shared policy, notifier and assessment-type lists, shown under the same task
    /// check as the security block.
    /// </summary>
    private static ISimpleControl CreateComponentsContainer()
    {
        return new AdminBlock(
            "Global Components",
            new Li(new A(ListPoliciesPage.BuildUrl(), "Package Policies & Rules")),
            new Li(new A(ListNotifiersPage.BuildUrl(), "Notifiers & Webhooks")),
            new Li(
                new A(
                    ListAssessmentTypesPage.BuildUrl(),
                    "Vulnerabilities & Assessment Types"
                )
            )
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
        };
    }

    /// <summary>
    /// Items and the block carry separate Visible flags. Hiding the block hides every item, and the
    /// cluster configuration link has no flag of its own, so it simply follows the block.
    /// </summary>
    private static ISimpleControl CreateEnterpriseFeaturesContainer()
    {
        return new AdminBlock(
            "Enterprise Features",
            new Li(
                new A(
                    ClusterManagement.ClusterManagementPage.BuildUrl(),
                    "Server Cluster Configuration"
                )
            ),
            new Li(new A(ReplicationOverviewPage.BuildUrl(), "Feed Replication Overview"))
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(
                new A(
                    RMetadata.OssMetadataCachePage.BuildUrl(),
                    "OSS Metadata Updating & Caching"
                )
            )
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            }
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
        };
    }

    /// <summary>
    /// The whole block is hidden in Sandbox editions whatever the per-item flags say, because those
    /// item flags test only the task.
    /// </summary>
    private static ISimpleControl CreateSoftwareConfigurationContainer()
    {
        return new AdminBlock(
            "Software Configuration",
            new Li(
                new A(Licensing.LicensingOverviewPage.BuildUrl(), "License Key & Activation"),
                " | ",
                new A(SoftwareInfoPage.BuildUrl(), "Software Info").ToModalLink()
            )
            {
                Visible =
                    WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(new A(DatabaseOverviewPage.BuildUrl(), "Database Overview"))
            {
                Visible =
                    WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(new ModalHyperLink(UpdatesOverviewPage.BuildUrl(), "ProGet Updates"))
            {
                Visible =
                    WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            }
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
                      && !LicensingInformation.IsSandboxEdition
        };
    }

    /// <summary>
    /// The block shows for either Admin_Ssdk or Admin_ConfigureProGet, but every item also requires
    /// Admin_ConfigureProGet. Some items add edition conditions: HTTP/S, proxy and advanced
    /// settings drop out in Sandbox editions, and White Labeling also needs
    /// IsWhitelabelingInclused.
    /// </summary>
    private static ISimpleControl CreateSystemContainer()
    {
        return new AdminBlock(
            "System Configuration",
            new Li(new A(HttpSettingsPage.BuildUrl(), "HTTP/S & Certificate Settings"))
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
                          && !LicensingInformation.IsSandboxEdition
            },
            new Li(new ModalHyperLink(ProxyConfigurationPage.BuildUrl(), "Proxy Configuration"))
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
                          && !LicensingInformation.IsSandboxEdition
            },
            new Li(new ModalHyperLink(SmtpConfigurationPage.BuildUrl(), "SMTP Settings"))
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(new A(ListLanguagesPage.BuildUrl(), "Custom Languages"))
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(new A(WhiteLabelPage.BuildUrl(), "White Labeling"))
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
                          && LicensingInformation.IsWhitelabelingInclused
            },
            new Li(
                new A(
                    ConfigureAnnouncementBannerPage.BuildUrl(),
                    "Announcement Banner"
                ).ToModalLink()
            )
            {
                Visible =
                    WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(new A(ExtensionsOverviewPage.BuildUrl(), "Extensions"))
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(new A(StorageOverviewPage.BuildUrl(), "Storage Overview"))
            {
                Visible =
                    WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(new A(AdvancedSettingsPage.BuildUrl(), "Advanced Settings"))
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
                          && !LicensingInformation.IsSandboxEdition
            }
        )
        {
            // Reached only from CreateChildControlsAsync, whose caller already holds
            // Admin_ConfigureProGet, so on this page the condition evaluates true.
            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_Ssdk)
                      || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
        };
    }

    /// <summary>
    /// Task checks differ per item: Scheduled Jobs depends on Admin_Ssdk, while the other links
    /// depend on Admin_ConfigureProGet.
    /// </summary>
    private static ISimpleControl CreateLogAndEventsContainer()
    {
        return new AdminBlock(
            "Additional Logs & Events",
            new Li(
                new A(
                    Administration.ErrorLogs.DiagnosticCenterPage.BuildUrl(),
                    "Diagnostic Center"
                )
            )
            {
                Visible =
                    WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(new A(Administration.ScheduledJobs.ScheduledJobsOverviewPage.BuildUrl(), "Scheduled Jobs"))
            {
                Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_Ssdk)
            },
            new Li(new A(Administration.EventLog.EventLogPage.BuildUrl(), "Event Log"))
            {
                Visible =
                    WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(
                new A(ExecutionsListPage.BuildUrl(), "Executions")
            )
            {
                Visible =
                    WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            },
            new Li(new A(ApiKeyLogsPage.BuildUrl(), "API Key Access Logs"))
            {
                Visible =
                    WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
            }
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_Ssdk)
                      || WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_ConfigureProGet)
        };
    }

    /// <summary>
    /// Asks the service messenger for current status and renders an icon, heading and message. The
    /// icon gets "success" only for Running. Any other state shows ErrorText, or a generic
    /// not-running message when ErrorText is null. The Manage Service button appears only for users
    /// holding Admin_ConfigureProGet.
    /// </summary>
    private static async Task<ISimpleControl> CreateProGetServiceContainerAsync()
    {
        var status = await ProGetServiceMessenger.GetStatusAsync();
        return new Div(
            new H2("ProGet Service Status"),
            new Div(
                new Div { Classes = { "service-status-icon", status.Status == ExtendedServiceStatus.Running ? "success" : "error" } },
                new Div(
                    new H3(status.Status.ToString()),
                    status.Status != ExtendedServiceStatus.Running
                        ? status.ErrorText ?? "Service is not currently running"
                        : "Service appears to be OK"
                ),
                new ButtonLink(ServiceMonitorPage.BuildUrl(), "Manage Service")
                {
                    Classes = { "button", "solid", "grey" },
                    Visible = WebUserContext.IsAuthorizedForTask(
                        ProGetSecuredTask.Admin_ConfigureProGet
                    )
                }
            )
            {
                Classes = { "details" }
            }
        )
        {
            Class = "service-status"
        };
    }

    /// <summary>
    /// Summarizes cluster health from the node rows. Nodes with code "S" decide primary and
    /// secondary health against the stale cutoff, and nodes with code "W" updated within the last
    /// day count toward load balancing. The high-availability checks run first, and the
    /// load-balancing step then either sets the result or downgrades it, so the final status
    /// depends on both.
    /// </summary>
    private static ISimpleControl CreateProGetClusterContainer()
    {
        var container = new SimplePageControl();

        var allNodes = DB.ClusterNodes_GetNodes();
        // FailoverStaleTimer is used as minutes, with hours and seconds zero. For example, with a
        // value of 5, an S node last updated six minutes ago counts as down.
        DateTime staleTime = DateTime.UtcNow - new TimeSpan(0, ProGetConfig.Service.FailoverStaleTimer, 0); // lastUpdated older than this is stale
        int serverCount = allNodes.Count(s => s.NodeType_Code == "S");
        int downServerCount = allNodes.Count(s => s.NodeType_Code == "S" && s.LastUpdated_Date < staleTime);
        // True only when exactly one S node is marked primary and there are at least two S nodes,
        // so a lone S node never counts as a healthy primary even if it is flagged primary.
        bool primaryServiceUp = allNodes.Count(s => s.NodeType_Code == "S" && s.Primary_Indicator) == 1 && serverCount > 1;
        // Web nodes use a fixed one-day window rather than the stale timer, so a W node that has
        // been silent for several hours still counts.
        int webNodeCount = allNodes.Count(s => s.NodeType_Code == "W" && s.LastUpdated_Date > DateTime.UtcNow.AddDays(-1));
        bool allDown = downServerCount == serverCount;
        bool anyStale = downServerCount > 0;

        string statusCss;
        string status;
        string message;

        // Cluster evaluation runs when high availability is on or the edition is
        // load-balanced-only, and never in Sandbox editions; otherwise the else branch reports Not
        // Configured.
        if ((ProGetConfig.Service.HighAvailabilityMode || LicensingInformation.IsLoadBalancedOnlyEdition)
            && !LicensingInformation.IsSandboxEdition)
        {
            // Starts as Unknown with an info style and an empty message. Without high availability
            // these stay unless the web-node step below changes them.
            message = "";
            status = "Unknown";
            statusCss = "info";

            if (ProGetConfig.Service.HighAvailabilityMode)
            {
                if (!primaryServiceUp)
                {
                    statusCss = "error";
                    status = "Unhealthy";
                    // With one S node the problem is reported as missing secondaries, otherwise as
                    // no primary; zero S nodes also produce the no-primary text.
                    message = serverCount == 1 ? "No secondary service nodes available." : "No primary service node available.";
                }
                else if (anyStale)
                {
                    // Reached only with a healthy primary; any S node older than staleTime
                    // downgrades the result to At Risk.
                    statusCss = "warning";
                    status = "At Risk";
                    message = "Some service nodes are not available.";
                }
                else
                {
                    statusCss = "success";
                    status = "Healthy";
                    message = "All service nodes are available.";
                }
            }

            // Two or more recent W nodes count as load balancing. Example: high availability off,
            // load-balanced-only edition, three W nodes; the status moves from Unknown to Healthy,
            // and the message becomes " Load balancing across 3 servers." with a leading space
            // because it started empty.
            if (webNodeCount >= 2)
            {
                if (!ProGetConfig.Service.HighAvailabilityMode)
                {
                    // If we're not requiring the service to be up, then it's OK if we've got a variety of web servers and such
                    // if this is set, then we're relying on the service down handling to inform us of outages
                    statusCss = "success";
                    status = "Healthy";
                }

                // The text is appended rather than assigned, so any high-availability message
                // stays in front of it.
                message += $" Load balancing across {webNodeCount} servers.";
            }
            else
            {
                if (statusCss is "success" or "info") // svc up statusCss is error or warning and we don't want to degrade that to an info box
                {
                    // Example: high availability on, a healthy primary, no stale nodes, and one W
                    // node. The result changes from Healthy to At Risk, with the message "All
                    // service nodes are available. Load balancing appears inactive."
                    statusCss = "warning";
                    status = "At Risk";
                }

                // either way report that there isn't load balancing, regardless if it's critical or not
                message += " Load balancing appears inactive.";
            }
        }
        else
        {
            // Used when neither high availability nor the load-balanced-only edition applies, and
            // for every Sandbox edition.
            statusCss = "info";
            status = "Not Configured";
            message = "ProGet is not configured as a cluster.";
        }


        // The computed CSS class colors the status icon, and the More Info button links to cluster
        // management without any task check of its own.
        container.Controls.Add(
            new Div(
                new H2("ProGet Cluster Overview"),
                new Div(
                    new Div { Classes = { "service-status-icon", statusCss } },
                    new Div(new H3(status), message),
                    new ButtonLink(
                        ClusterManagement.ClusterManagementPage.BuildUrl(),
                        "More Info"
                    )
                    {
                        Class = "button solid grey"
                    }
                )
                {
                    Classes = { "details" }
                }
            )
            {
                Classes = { "service-status" }
            }
        );

        return container;
    }

    /// <summary>
    /// Shared layout for the link lists: an H2 heading followed by a Ul of the given Li items,
    /// tagged with the "admin-block" class that NotificationsBlock also uses.
    /// </summary>
    private sealed class AdminBlock : Div
    {
        public AdminBlock(string heading, params Li[] content)
            : base(
                new H2(heading),
                new Ul(content)
            )
        {
            this.Classes.Add("admin-block");
        }
    }

    /// <summary>
    /// Shows recent notifications in the right column. The database query runs in the constructor,
    /// so it happens while the page assembles its control tree.
    /// </summary>
    private sealed class NotificationsBlock : Div
    {
        public NotificationsBlock()
        {
            this.Classes.Add("admin-block");

            // The returned count decides which parts show: the table and the View All button when
            // there is at least one notification, and the info block only when there are none.
            var notifs = DB.Notifications_GetNotifications(5, true);

            // Each row links to its notification as a modal and shows the creation time in
            // relative form. Subjects over 100 characters are cut to 97 plus "...", so a
            // 150-character subject shows as exactly 100 characters, while one of exactly 100 is
            // left whole.
            AhControls.Add(
                this.Controls,
                new H2("Notifications"),
                new AhTable(
                    notifs.Select(
                        l => new AhTableRow(
                            new A(
                                ViewNotificationPage.BuildUrl(l.Notification_Id),
                                l.Subject_Text.Length > 100
                                    ? $"{l.Subject_Text[..97]}..."
                                    : l.Subject_Text
                            ).ToModalLink(),
                            new AhTableCell(WUtil.FormatUtcDateTime(l.Created_Date, DateTimeFormat.Relative))
                            {
                                Style = "text-align: right;"
                            }
                        )
                    )
                )
                {
                    Visible = notifs.Count > 0
                },
                new InfoBlock("There are no notifications.")
                {
                    BlockType = InfoBlockType.Info,
                    Solid = false,
                    Visible = notifs.Count == 0
                },
                new ActionButtonContainer(
                    new ButtonLink(NotificationsOverviewPage.BuildUrl(), "View All") { Classes = { "grey" } }
                )
                {
                    // View All links to the full notifications list and, like the table, is hidden
                    // when nothing was returned.
                    Visible = notifs.Count > 0
                }
            );
        }
    }
}
