/*
 * Builds the administration landing page. CreateChildControlsAsync first applies a permission
 * gate, then adds a two-column grid of link blocks, status panels and a recent-log table to
 * MainContent. Each static Create* helper returns a self-contained control, and its Visible flag
 * comes from WebUserContext task checks or licensing state, so sections are built and then hidden
 * rather than skipped. Three parts read live state while the tree is built: the service panel
 * awaits a status query from ProGetServiceMessenger, and the cluster panel and RecentErrors each
 * query the DB. The nested AdminBlock and RecentErrors classes are Div subclasses that pair a
 * heading with a list or a table.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Licensing;
using Privobex.Licensing.Models;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Pages.Administration.Assessments;
using Privobex.ProGet.WebApplication.Pages.Administration.Database;
using Privobex.ProGet.WebApplication.Pages.Administration.EventLog;
using Privobex.ProGet.WebApplication.Pages.Administration.ClusterManagement;
using Privobex.ProGet.WebApplication.Pages.Administration.Extensions;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Groups;
using Privobex.ProGet.WebApplication.Pages.Administration.Licensing;
using Privobex.ProGet.WebApplication.Pages.Administration.Localization;
using Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;
using Privobex.ProGet.WebApplication.Pages.Administration.PackageContainerScanners;
using Privobex.ProGet.WebApplication.Pages.Administration.RMetadata;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.ProGet.WebApplication.Pages.Administration.WebServer;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Policies;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.Javascript;
using Privobex.Web.PageFree;


namespace Privobex.ProGet.WebApplication.Pages.Administration;

/// <summary>
/// Marked LicenseNotRequired; the expired and invalid license cases are handled on the page itself
/// by CreateLicensingWarningsControl.
/// </summary>
[CanonicalUrl( "/administration" )]
[LicenseNotRequired]
[PageTitle( "Administration Overview" )]
internal sealed class AdministrationOverviewPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Builds this page's URL from its type through HttpArgumentProvider, so callers need not
    /// hard-code the path.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AdministrationOverviewPage>();

    /// <summary>
    /// Because this check never rejects anyone, the gate at the top of CreateChildControlsAsync is
    /// the only place the page enforces Admin_ConfigureProGet; removing that gate would expose the
    /// full overview to every user.
    /// </summary>
    public void ValidatePrivileges()
    {
        // everyone can get here, and CreateChildControlsAsync will redirect if necessary
    }

    protected override async Task CreateChildControlsAsync()
    {
        // Gate for the whole page: a user without Admin_ConfigureProGet gets either a login
        // redirect or a warning, never the overview.
        if( !WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ) )
        {
            // Anonymous visitors are redirected to the login page with requireLogIn set. A
            // signed-in user who lacks the task instead sees a banner and a warning that names the
            // missing task.
            if( WebUserContext.IsAnonymous )
            {
                this.Context.Response.Redirect( LogInPage.BuildUrl( requireLogIn: true ) );
            }
            else
            {
                this.MainContent.Add(
                    new Banner( this.Title ),
                    new ContentContainer(
                        InfoBox.Warning( new P( "Your user account does not have the Admin_ConfigureProGet task." ) )
                    )
                );
            }

            // This return keeps the rest of the page from being added after a redirect or after
            // the warning.
            return;
        }

        // Past the gate, the user has just passed the Admin_ConfigureProGet check, and the helpers
        // repeat it; the Admin_WebServer alternatives only widen visibility. Children are added in
        // order: an edge-node notice shown only when ProGetConfig.Licensing.EdgeNode is set, the
        // licensing warnings, the left column of link blocks, then the right column of status
        // panels.
        this.MainContent.Add(
            new Banner( this.Title ),
            new ContentContainer(
                new InfoBox( InfoBoxType.Warning, new H2( "ProGet is Configured as an Edge Node" ),
                    new P( "This instance of ProGet is configured as an Edge Node, which means that feeds are intended to be \"read only\" and may only pull packages from a ProGet Hub instance with replication. While you may be able to configure some settings, other usage is not supported or permitted by the license agreement, and may result in errors." )
                )
                {
                    Visible = ProGetConfig.Licensing.EdgeNode,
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
                        Class = "left",
                    },
                    new Div(
                        await CreateProGetServiceContainerAsync(),
                        CreateProGetClusterContainer(),
                        new RecentErrors(),
                        CreateLogAndEventsContainer()
                    )
                    {
                        Class = "right",
                    }
                )
                {
                    // admin-overview, left and right are the class names that place the two
                    // columns; the stylesheet is registered in AddSideBySideResources.
                    Class = "admin-overview",
                }
            )
        );
    }

    /// <summary>
    /// Returns a warning box that starts hidden and is shown only when the license needs attention,
    /// so the caller can always add it to the tree.
    /// </summary>
    private static ISimpleControl CreateLicensingWarningsControl()
    {
        var container = InfoBox.Warning();
        container.Visible = false;

        // Expiry is checked first. Because the invalid branch is an else-if, an expired key shows
        // only the expiry message, even if the license is also invalid.
        if( LicensingInformation.Current.IsLicenseKeyExpired )
        {
            container.Controls.Add( new H2( "Your license has expired!" ) );
            container.Controls.Add( new P(
                "A valid license key is required to use ProGet.  See our guide on ",
                PrivobexDotComLinks.LicenseSelfServiceKb1810( "self-service licensing and renewals" ),
                " for assistance with renewing your license.  If this is an emergency, please generate a trial key at ",
                new A( "my.northwind.example" )
                {
                    Href = "https://my.northwind.example/?utm_source=proget&utm_medium=product&utm_campaign=proget5"
                },
                " and contact Northwind support with any questions."
            ) );
            // Only the two branches unhide the box, so a valid, unexpired license returns it empty
            // and hidden.
            container.Visible = true;
        }
        else if( !LicensingInformation.Current.IsValid )
        {
            container.Controls.Add( new H2( "Your license is invalid" ) );
            container.Controls.Add( new P(
                "A valid license key is required to use ProGet.  See our guide on ",
                PrivobexDotComLinks.LicenseSelfServiceKb1810( "self-service licensing and renewals" ),
                " for assistance with creating your license."
            ) );

            container.Visible = true;
        }

        return container;
    }


    /// <summary>
    /// Security links. The block as a whole is shown only to Admin_ConfigureProGet holders, and its
    /// items carry no checks of their own.
    /// </summary>
    private static ISimpleControl CreateUsersSecurityContainer()
    {
        return new AdminBlock(
            "Security & Authentication",
            new Li( new A( ManageUserDirectoriesPage.BuildUrl(), "Manage Security" ) ),
            new Li( new A( ManageFeedGroupsPage.BuildUrl(), "Manage Feed Groups" ) ),
            new Li( new A( ListApiKeysPage.BuildUrl(), "API Keys & Access Logs" ) )
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
        };
    }

    /// <summary>
    /// Uses the same single block-level check as the security block, so the policy, notifier,
    /// assessment and scanner links appear together or not at all.
    /// </summary>
    private static ISimpleControl CreateComponentsContainer()
    {
        return new AdminBlock(
            "Global Components",
            new Li( new A( ListPoliciesPage.BuildUrl(), "Package Policies & Rules" ) ),
            new Li( new A( ListNotifiersPage.BuildUrl(), "Notifiers & Webhooks" ) ),
            new Li( new A( ListAssessmentTypesPage.BuildUrl(), "Vulnerability Assessment Types" ) ),
            new Li( new A( PackageContainerScannersOverviewPage.BuildUrl(), "Package/Container Scanner Sources" ) )
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
        };
    }


    /// <summary>
    /// Each item repeats the block's Admin_ConfigureProGet check except the cluster link, which
    /// relies on the block check alone. An item's Visible flag matters only when the block itself
    /// is shown.
    /// </summary>
    private static ISimpleControl CreateEnterpriseFeaturesContainer()
    {
        return new AdminBlock(
            "Enterprise Features",
            new Li( new A( ClusterManagementPage.BuildUrl(), "Server Cluster Configuration" ) ),
            new Li( new A( ReplicationOverviewPage.BuildUrl(), "Feed Replication Overview" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
            },
            new Li( new A( OssMetadataCachePage.BuildUrl(), "OSS Metadata Updating & Caching" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
            }
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
        };
    }

    /// <summary>
    /// The first list entry pairs a normal license link with a modal Software Info link, separated
    /// by a pipe. All items and the block share the Admin_ConfigureProGet check.
    /// </summary>
    private static ISimpleControl CreateSoftwareConfigurationContainer()
    {
        return new AdminBlock(
            "Software Configuration",
            new Li(
                new A( LicensingOverviewPage.BuildUrl(), "License Key & Activation" ),
                " | ",
                new A( SoftwareInfoPage.BuildUrl(), "Software Info" ).ToModalLink()
            )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
            },
            new Li( new A( DatabaseOverviewPage.BuildUrl(), "Database Overview" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
            },
            new Li( new A( UpdatesOverviewPage.BuildUrl(), "ProGet Updates" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
            }
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
        };
    }


    /// <summary>
    /// Visibility is layered here: the block shows for Admin_WebServer or Admin_ConfigureProGet,
    /// while each item inside requires Admin_ConfigureProGet.
    /// </summary>
    private static ISimpleControl CreateSystemContainer()
    {
        return new AdminBlock(
            "System Configuration",
            new Li( new A( HttpSettingsPage.BuildUrl(), "HTTP/S & Certificate Settings" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
            },
            new Li( new ModalHyperLink( ProxyConfigurationPage.BuildUrl(), "Proxy Configuration" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
            },
            new Li( new ModalHyperLink( SmtpConfigurationPage.BuildUrl(), "SMTP Settings" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
            },
            new Li( new A( ListLanguagesPage.BuildUrl(), "Custom Languages" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
            },
            new Li( new A( WhiteLabelPage.BuildUrl(), "White Labeling" ) )
            {
                // White labeling also requires LicensingInformation.IsWhitelabelingInclused, so it
                // stays hidden on a license without that feature even for administrators.
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
                    && LicensingInformation.IsWhitelabelingInclused,
            },
            new Li( new A( ConfigureAnnouncementBannerPage.BuildUrl(), "Announcement Banner" ).ToModalLink() )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
            },
            new Li( new A( ExtensionsOverviewPage.BuildUrl(), "Extensions" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
            },
            new Li( new A( AdvancedSettingsPage.BuildUrl(), "Advanced Settings" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
            }
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_WebServer )
                || WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
        };
    }

    /// <summary>
    /// Task checks differ per item: Scheduled Jobs follows Admin_WebServer, while the event log,
    /// executions and API key logs follow Admin_ConfigureProGet. The block shows if either task is
    /// held.
    /// </summary>
    private static ISimpleControl CreateLogAndEventsContainer()
    {
        return new AdminBlock(
            "Additional Logs & Events",
            new Li( new A( ScheduledJobsOverviewPage.BuildUrl(), "Scheduled Jobs" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_WebServer ),
            },
            new Li( new A( EventLogPage.BuildUrl(), "Event Log" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
            },
            new Li( new A( ExecutionsListPage.BuildUrl() ,"Executions" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
            },
            new Li( new A( ApiKeyLogsPage.BuildUrl(), "API Key Access Logs" ) )
            {
                Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
            }
        )
        {
            Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_WebServer )
                || WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet ),
        };
    }

    /// <summary>
    /// Awaits one status query and renders it as an icon, a heading with the status name and a
    /// detail line. Running maps to the success icon and an OK message. Any other status maps to
    /// error and shows ErrorText, falling back to a fixed message when ErrorText is null. The
    /// Manage Service button is shown only to Admin_ConfigureProGet holders.
    /// </summary>
    private static async Task<ISimpleControl> CreateProGetServiceContainerAsync()
    {
        var statusTest = await ProGetServiceMessenger.GetStatusAsync();
        var container = new Div(
            new H2( "ProGet Service Status" ),
            new Div(
                new Div
                {
                    Class = $"service-status-icon {( statusTest.Status == ExtendedServiceStatus.Running ? "success" : "error" )}"
                },
                new Div(
                    new H3( statusTest.Status.ToString() ),
                    ( statusTest.Status != ExtendedServiceStatus.Running ? statusTest.ErrorText ?? "Service is not currently running" : "Service appears to be OK" )
                ),
                new ButtonLink( ServiceMonitorPage.BuildUrl(), "Manage Service" )
                {
                    Class = "button solid grey",
                    Visible = WebUserContext.IsAuthorizedForTask( ProGetSecuredTask.Admin_ConfigureProGet )
                }
            )
            {
                Class = "details"
            }
        )
        {
            Class = "service-status"
        };

        return container;
    }

    /// <summary>
    /// Reduces node rows and configuration to one health verdict: className picks the icon style,
    /// text is the heading and details is the sentence under it.
    /// </summary>
    private static ISimpleControl CreateProGetClusterContainer()
    {
        var container = new SimplePageControl();

        var nodes = DB.ClusterNodes_GetNodes();

        // Service nodes whose LastUpdated_Date is older than FailoverStaleTimer minutes count as
        // stale. TimeSpan takes hours, minutes and seconds, so a timer of 5 puts the cutoff five
        // minutes before now.
        var staleTime = DateTime.UtcNow - new TimeSpan( 0, ProGetConfig.Service.FailoverStaleTimer, 0 );
        // Rows coded S feed all three service-node figures.
        var serviceNodeCount = nodes.Count( s => s.NodeType_Code == "S" );
        var staleServiceNodeCount = nodes.Count( s => s.NodeType_Code == "S" && s.LastUpdated_Date < staleTime );
        // A primary counts only when exactly one S node is flagged primary and there are at least
        // two S nodes. With a single S node this is false even if that node is flagged, and the
        // unhealthy branch then reports missing secondaries.
        bool hasPrimaryService = nodes.Count( s => s.NodeType_Code == "S" && s.Primary_Indicator ) == 1 && serviceNodeCount > 1;

        // Rows coded W count toward load balancing only if they were updated within the last 24
        // hours.
        var lbServerCount = nodes.Count( s => s.NodeType_Code == "W" && s.LastUpdated_Date > DateTime.UtcNow.AddDays( -1 ) );


        bool anyStale = staleServiceNodeCount > 0;


        string className, text, details;
        // Cluster health is evaluated only in high-availability mode or on a load-balanced-only
        // edition; otherwise the else branch reports Not Configured. The info/Unknown defaults
        // survive only when high availability is off.
        if( ProGetConfig.Service.HighAvailabilityMode || LicensingInformation.IsLoadBalancedOnlyEdition )
        {
            details = "";
            text = "Unknown";
            className = "info";
            if( ProGetConfig.Service.HighAvailabilityMode )
            {
                // The checks run in order, so a missing primary outranks stale nodes. For example,
                // three S nodes with no primary flag and one stale node give error/Unhealthy with
                // "No primary service node available."
                if( !hasPrimaryService )
                {
                    className = "error";
                    text = "Unhealthy";
                    details = serviceNodeCount == 1
                        ? "No secondary service nodes available."
                        : "No primary service node available.";
                }
                else if( anyStale )
                {
                    className = "warning";
                    text = "At Risk";
                    details = "Some service nodes are not available.";
                }
                else
                {
                    className = "success";
                    text = "Healthy";
                    details = "All service nodes are available.";
                }
            }

            // Load-balancing status is applied on top of the service-node verdict. Fewer than two
            // recent W rows downgrade success or info to warning/At Risk but leave error
            // untouched, and a sentence is appended to details. For example, HA mode with healthy
            // service nodes and one W row gives At Risk with "All service nodes are available.
            // Load balancing appears inactive."
            if( lbServerCount < 2 )
            {
                if( className == "success" || className == "info" )
                {
                    className = "warning";
                    text = "At Risk";
                }
                details += " Load balancing appears inactive.";
            }
            else
            {
                // Without high availability, className is still info from the defaults, so two or
                // more recent W rows promote it to success; in HA mode the service-node verdict
                // stands. For example, a non-HA edition with 3 W rows yields Healthy and " Load
                // balancing across 3 servers."
                if( !ProGetConfig.Service.HighAvailabilityMode )
                {
                    className = "success";
                    text = "Healthy";
                }
                details += $" Load balancing across {lbServerCount} servers.";
            }
        }
        else
        {
            className = "info";
            text = "Not Configured";
            details = "ProGet is not configured as a cluster.";
        }

        // Uses the same service-status, details and service-status-icon markup as the service
        // panel. The More Info button links to cluster management with no task check of its own.
        container.Controls.Add(
            new Div(
                new H2( "ProGet Cluster Overview" ),
                new Div(
                    new Div { Class = $"service-status-icon {className}" },
                    new Div(
                        new H3( text ),
                        details
                    ),
                    new ButtonLink( ClusterManagementPage.BuildUrl(), "More Info" )
                    {
                        Class = "button solid grey"
                    }
                )
                {
                    Class = "details"
                }
            )
            {
                Class = "service-status"
            }
        );

        return container;
    }

    /// <summary>
    /// Registers one stylesheet, addressed by a path that mirrors this source file's location.
    /// </summary>
    protected override void AddSideBySideResources()
    {

        IncludeClientResource(
            new StylesheetResource(
                "/pages/administration/administrationoverviewpage.cs.css"
            )
        );
    }

    /// <summary>
    /// A list section: the heading becomes an H2 and the items go into one Ul, with admin-block
    /// added to the classes. Because content is params, callers pass Li items directly, and a call
    /// with no items yields a heading over an empty list.
    /// </summary>
    private sealed class AdminBlock : Div
    {
        public AdminBlock( string heading, params Li[] content )
            : base(
                new H2( heading ),
                new Ul( content )
            )
        {
            this.Classes.Add( "admin-block" );
        }
    }


    /// <summary>
    /// Diagnostic Center panel. It queries the DB in its constructor, so the query runs as soon as
    /// CreateChildControlsAsync creates the instance.
    /// </summary>
    private sealed class RecentErrors : Div
    {
        public RecentErrors()
        {
            this.Classes.Add( "recent-errors" );

            // Passes 5 and YNIndicator.No unchanged to the query, with a row limit of 20; the
            // table shows whatever rows come back.
            var logs = DB.LogMessages_GetMessages( 5, YNIndicator.No, limitRows: 20 );


            // Each log row has three cells: a level icon, a relative timestamp and a modal link to
            // the message. Texts longer than 100 characters are cut to 97 plus an ellipsis, so a
            // 150-character message shows as exactly 100 characters; texts of 100 or fewer pass
            // unchanged.
            this.Controls.Add(
                new H2( "Diagnostic Center" ),
                new StyledTable(
                    logs.Select( l =>
                        new StyledTableRow(
                            new StyledTableCell( GetLevelIcon( ( MessageLevel )l.Message_Level ) ),
                            new StyledTableCell( WUtil.FormatUtcDateTime( l.Logged_Date, DateTimeFormat.Relative ) ),
                            new StyledTableCell( new ModalHyperLink( ViewLogMessagePage.BuildUrl( l.LogMessage_Id ), l.Message_Text.Length > 100 ? l.Message_Text.Substring( 0, 97 ) + "..." : l.Message_Text ) )
                        )
                    ),
                    new StyledTableRow(
                        new StyledTableCell( new InfoBlock( "There are no recent log messages." ) { BlockType = InfoBlockType.Information, Solid = false } )
                        {
                            // colspan 3 lets the placeholder span the three cells of a log row.
                            Attributes =
                            {
                                { "colspan", "3" }
                            }
                        }
                    )
                    {
                        // The placeholder row is always built, but it is shown only when the query
                        // returned no rows.
                        Visible = !logs.Any(),
                    }
                ),
                new ActionButtonContainer()
                {
                    new ButtonLink( DiagnosticCenterPage.BuildUrl(), "View Messages" ){ Classes = { "grey" } },
                }
            );
        }

        /// <summary>
        /// Maps a level to CSS classes. Every span gets icon and clean, plus one of debug, info,
        /// warning or error. Any other value, including an integer cast from Message_Level that
        /// matches no member, gets unknown.
        /// </summary>
        private static Span GetLevelIcon( MessageLevel m )
        {
            var span = new Span
            {
                Classes = { "icon" }
            };

            switch( m )
            {
                case MessageLevel.Debug:
                    span.Classes.Add( "debug" );
                    break;
                case MessageLevel.Information:
                    span.Classes.Add( "info" );
                    break;
                case MessageLevel.Warning:
                    span.Classes.Add( "warning" );
                    break;
                case MessageLevel.Error:
                    span.Classes.Add( "error" );
                    break;
                default:
                    span.Classes.Add( "unknown" );
                    break;
            }

            span.Classes.Add( "clean" );
            return span;
        }
    }


}
