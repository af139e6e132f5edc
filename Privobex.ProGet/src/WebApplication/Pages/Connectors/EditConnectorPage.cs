/*
 * Renders a modal form that creates a new connector or edits an existing one for a single feed
 * type, and saves it together with its feed associations. CreateChildControls decides between
 * create and edit from ConnectorId, checks privileges, and then loads or builds a ConnectorConfig.
 * The input controls are seeded from that config or from the feed type's connector defaults, and
 * every feed-type-specific control is built but hidden unless it applies. The Save callback writes
 * control values back into the same config object, serializes it, and in one database transaction
 * creates or updates the connector and adds or removes its feed links. After commit it triggers
 * job dispatch and a cached index update, then closes the modal.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

/// <summary>
/// The title attribute covers create mode only; edit mode replaces it with "Edit Connector" at
/// runtime.
/// </summary>
[PageTitle("Create Connector")]
[CanonicalUrl("/connectors/create")]
[ModalPage]
internal sealed class EditConnectorPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Null selects create mode; a value selects edit mode for that connector row.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ConnectorId { get; set; }

    /// <summary>
    /// Decides which feed-type-specific controls are visible and scopes the connector name
    /// uniqueness check and the feed list.
    /// </summary>
    [QueryStringArgument]
    public string FeedType { [return: NotNull] get; set; }

    /// <summary>
    /// When set, Save links the connector to this one feed and ignores the "Associated feeds"
    /// selection entirely.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? AddToFeedId { get; set; }

    /// <summary>
    /// URL for editing an existing connector.
    /// </summary>
    public static string BuildUrl(int connectorId, string feedType) => HttpArgumentProvider.BuildUrl<EditConnectorPage>(Arg("ConnectorId", connectorId), Arg("FeedType", feedType));

    /// <summary>
    /// URL for creating a connector, optionally pre-linked to a feed.
    /// </summary>
    public static string BuildUrl(string feedType, int? addToFeedId = default) => HttpArgumentProvider.BuildUrl<EditConnectorPage>(Arg("FeedType", feedType), Arg("AddToFeedId", addToFeedId));

    protected override void CreateChildControls()
    {
        ConnectorConfig config;
        IList<Data.Tables.FeedConnectors_Extended> connectorFeeds;
        // The default URL seeds the URL box when there is no stored connector; the default feed
        // name is offered as the connector name only if it is still free.
        var (defaultConnectorUrl, defaultFeedName) = Connector.GetConnectorDefaults(this.FeedType);
        Data.Tables.Connectors? connector = null;
        string? defaultConnectorName = null;

        var connectorId = this.ConnectorId;
        if (connectorId == null)
        {
            // Create mode checks ConnectorsManage against AddToFeedId, which may be null.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ConnectorsManage, this.AddToFeedId);
            // A brand-new config starts in PreventDownloadsOnly filter mode; RPM and Debian2 also
            // get a 60-second timeout.
            config = new ConnectorConfig { FilterMode = ConnectorFilterMode.PreventDownloadsOnly };
            if (this.FeedType is "RPM" or "Debian2")
                config.Timeout = 60;
            // An empty list makes Save's diff add every selected feed and delete none.
            connectorFeeds = [];
            // The suggestion is skipped when a connector of the same feed type already has that
            // name, leaving the name box empty.
            if (!DB.Connectors_GetConnectors().Any(c => c.Connector_Name == defaultFeedName && c.FeedType_Name == this.FeedType))
            {
                defaultConnectorName = defaultFeedName;
            }
        }
        else
        {
            this.Title = "Edit Connector";
            // A connector that no longer exists closes the modal and stops rendering.
            connector = DB.Connectors_GetConnector(this.ConnectorId);
            if (connector == null)
            {
                this.CloseModalWindow();
                return;
            }

            // Only fills FeedType when the query string left it null; a supplied value wins over
            // the stored one.
            this.FeedType ??= connector.FeedType_Name;

            connectorFeeds = DB.Connectors_GetFeeds(connector.Connector_Id);

            // Access needs either the global privilege or the privilege on at least one linked
            // feed, so a connector with no feeds requires the global privilege.
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConnectorsManage))
            {
                if (!connectorFeeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConnectorsManage, f.Feed_Id)))
                    throw new SecuredTaskDeniedException(ProGetSecuredTask.ConnectorsManage, WebUserContext.UserInfo!.Name);
            }

            // Linking to a specific feed additionally requires the privilege on that feed.
            if (this.AddToFeedId != null)
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.ConnectorsManage, this.AddToFeedId);

            config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);
        }

        // Names must be unique per feed type. The check excludes this connector's own ID so saving
        // an unchanged name passes; in create mode ConnectorId is null, so no row is excluded.
        var txtConnectorName = new AhTextInput
        {
            Required = true,
            MaxLength = 100,
            ServerValidate = val => DB.Connectors_GetConnectors().Any(c => c.Connector_Name == val && c.FeedType_Name == this.FeedType && c.Connector_Id != this.ConnectorId)
                ? new ValidationResults(false, "A connector with this feed type and name already exists.")
                : (ValidationResults)true,
            Value = connector?.Connector_Name ?? defaultConnectorName
        };

        var txtConnectorUrl = new AhTextInput
        {
            Required = true,
            MaxLength = 250,
            Pattern = "^[hH][tT][tT][pP][sS]?://[^/]+.*",
            ValueValidationMessage = "URL must start with http:// or https://",
            Value = connector?.Connector_Url ?? defaultConnectorUrl,
            GetAutoCompleteValues = (_, __) => (this.FeedType switch
            {
                "Docker" => new[] { "https://registry.hub.docker.com", "https://mcr.microsoft.com", "https://gcr.io", "https://k8s.gcr.io" },
                "Debian2" => new[] { "http://archive.ubuntu.com/ubuntu", "http://ftp.debian.org/debian/" },
                _ => new[] { Connector.GetConnectorDefaults(this.FeedType).Item1 },
            }).Where(s => s != null)!.ToAsyncEnumerable<string>()
        };

        // Basic starts selected when UseBearerAuth is explicitly false or a user name is stored,
        // Bearer when it is true; the Bearer option is shown only for npm.
        var ddlAuthMode = new Select(
            new Option("Anonymous", "anonymous"),
            new Option("Basic", "basic", config.UseBearerAuth == false || !string.IsNullOrWhiteSpace(config.UserName)),
            new Option("Bearer", "bearer", config.UseBearerAuth ?? false)
            {
                Visible = this.FeedType == "npm"
            }
        );

        var txtUserName = new AhTextInput { Placeholder = "not required", Value = config.UserName };
        // The placeholder reads "unchanged" when a password is stored, and the secure field is
        // seeded with that password so Save reads it back.
        var txtPassword = new AhPasswordInput { Placeholder = config.Password != null ? "unchanged" : "not required", Password = AH.CreateSecureString(config.Password) };
        // Required and numeric, which Save relies on when it calls int.Parse.
        var txtTimeout = new AhTextInput { Required = true, Type = ValidationType.Number, Value = config.Timeout.ToString() };

        var chkStripSymbolsFromConnectorPackages = new AhCheckboxInput
        {
            LabelText = "Strip symbol files from packages as they are downloaded (this may reduce performance)",
            Checked = config.StripSymbols
        };
        
        var chkOmitInvalidVersions = new AhCheckboxInput
        {
            LabelText = "Skip package versions that have invalid version numbers (this may lead to missing packages on restore)",
            Checked = config.OmitInvalidVersions
        };

        // A stored null is shown as unchecked; Save stores false back as null.
        var chkAllowDockerRepositoryListing = new AhCheckboxInput
        {
            LabelText = "Attempt to search the container registry (this is not supported by most third-party registries including Docker Hub, GitLab Container Registry,  Google Cloud Registry, etc..)",
            Checked = config.AllowDockerRepositoryListing ?? false
        };

        // A stored null is shown as checked; Save stores true back as null, so the default never
        // appears in the XML.
        var chkNoLibraryPrefix = new AhCheckboxInput
        {
            LabelText = "Do not use library/ prefix for repositories without namespaces (this may be required for some container registries like  Microsoft Container Registry)",
            Checked = config.NoLibraryPrefix ?? true
        };
        chkNoLibraryPrefix.LabelAttributes.Add("title", "Some container registries, including Microsoft Container Registry, do not automatically add library/ to requests for containers that don't specify a namespace.");

        // The npm box for ExactMatchOnly; the Maven box below edits the same config property.
        var chkExactMatchOnly = new AhCheckboxInput
        {
            LabelText = "Exact package name match only (use this when the npm search API is not supported. Azure DevOps and GitLab currently do not support the npm search API)",
            Checked = config.ExactMatchOnly ?? false
        };

        var pypiOldSimpleApiWarning = new InfoBox(InfoBoxType.Warning, "When connecting to another PyPI feed in ProGet, be sure to remove \"/Simple\" from the end of the API URL when inputting it into the ", new I("Connector URL"), " field.")
        {
            Visible = this.FeedType == "PyPI"
        };

        var txtPypiSimpleApiUrl = new AhTextInput
        {
            Placeholder = "simple/ (unless connector URL ends with simple/)",
            Value = config.PypiSimpleApi
        };

        var chkMavenExactMatchOnly = new AhCheckboxInput
        {
            LabelText = "Exact package name match only (use this when the Maven Nexus Index is not supported).",
            Checked = config.ExactMatchOnly ?? false
        };

        // A null cache period shows as empty, meaning the default.
        var txtCondaCachePeriod = new AhTextInput
        {
            Value = config.CondaMinCachePeriod?.ToString() ?? string.Empty,
            Type = ValidationType.Number,
            Placeholder = "default"
        };

        var condaCachePeriod = new SlimFormField("Minimum cache period (minutes):", txtCondaCachePeriod)
        {
            Visible = this.FeedType == "Conda",
            Category = "Advanced",
            HelpText = new LiteralHtml("The minimum number of minutes to wait before ProGet checks the remote server to see if the local cache needs to be updated. When set to default, this will currently be 60 minutes for the public repository and 10 minutes for any other repository.")
        };

        var chkOmitInvalidPackages = new AhCheckboxInput
        {
            LabelText = "Skip packages that have invalid metadata instead of displaying an error",
            Checked = config.OmitInvalidPackages
        };

        // Distribution is mandatory only for Debian2 feeds.
        var txtDistro = new AhTextInput
        {
            MaxLength = 50,
            Required = this.FeedType == "Debian2",
            Value = config.Distro,
            Placeholder = "e.g. jammy, buster, bullseye-backports, etc."
        };

        var txtComponents = new AhTextInput
        {
            MaxLength = 1000,
            Placeholder = "all",
            Value = config.Components
        };

        // A poll rate of zero or less shows as empty ("disabled"); Save turns an empty box back
        // into 0.
        var txtIndexPollFrequency = new AhTextInput
        {
            MaxLength = 5,
            Placeholder = "disabled",
            Value = config.IndexPollRate > 0 ? config.IndexPollRate.ToString() : string.Empty
        };

        // Lists only feeds of this feed type that the user may manage connectors on, sorted by
        // name. A feed is preselected if it is AddToFeedId or is already linked.
        var ddlFeeds = new Select2(DB.Feeds_GetFeeds()
            .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConnectorsManage, f.Feed_Id) && f.FeedType_Name == this.FeedType)
            .OrderBy(f => f.Feed_Name)
            .Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString(), f.Feed_Id == this.AddToFeedId || connectorFeeds.Any(feed => feed.Feed_Id == f.Feed_Id))))
        { 
            // Also seeds the selection with the currently linked feed IDs.
            AllowMultiple = true,
            SelectedValues = [..connectorFeeds.Select(f => f.Feed_Id.ToString())]
        };
        
        var btnSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                // All connector and feed-link writes share this transaction; the context is
                // disposed by the using declaration.
                using var context = new DB.Context();
                context.BeginTransaction();

                // Anonymous clears user name, password and the bearer flag together, so switching
                // to Anonymous discards stored credentials; otherwise the bearer flag is set to
                // true or false explicitly.
                if (ddlAuthMode.SelectedValue != "anonymous")
                {
                    config.UserName = txtUserName.Value;
                    config.Password = AH.Unprotect(txtPassword.Password);
                    config.UseBearerAuth = ddlAuthMode.SelectedValue == "bearer";
                }
                else
                {
                    config.UserName = null;
                    config.Password = null;
                    config.UseBearerAuth = null;
                }

                // Timeout is parsed strictly; the control's Required and Number settings are what
                // keep this from throwing.
                config.Timeout = int.Parse(txtTimeout.Value);
                config.StripSymbols = chkStripSymbolsFromConnectorPackages.Checked;
                config.OmitInvalidVersions = chkOmitInvalidVersions.Checked;
                config.OmitInvalidPackages = chkOmitInvalidPackages.Checked;
                config.AllowDockerRepositoryListing = chkAllowDockerRepositoryListing.Checked.NullIf(false);
                config.NoLibraryPrefix = chkNoLibraryPrefix.Checked.NullIf(true);
                // npm and Maven share the ExactMatchOnly setting. Only one of the two boxes is
                // visible for a given feed type, and only that one is read.
                config.ExactMatchOnly = (this.FeedType == "Maven" ? chkMavenExactMatchOnly.Checked : chkExactMatchOnly.Checked).NullIf(false);
                // A null result from ParseInt stores no cache period, which means the default.
                config.CondaMinCachePeriod = AH.ParseInt(txtCondaCachePeriod.Value);
                // Distro and Components are trimmed and blank becomes null; the PyPI simple API
                // value is not trimmed.
                config.Distro = AH.NullIf(txtDistro.Value.Trim(), string.Empty);
                config.Components = AH.NullIf(txtComponents.Value.Trim(), string.Empty);
                config.PypiSimpleApi = AH.NullIf(txtPypiSimpleApiUrl.Value, string.Empty);
                // The ?? 0 stores 0 whenever ParseInt yields null, matching the "disabled"
                // display.
                config.IndexPollRate = AH.ParseInt(txtIndexPollFrequency.Value) ?? 0;

                // A null ConnectorId creates a row; otherwise the existing row is updated. The
                // returned ID is used for the feed links.
                var newConnectorId = context.Connectors_CreateOrUpdateConnector(
                    this.FeedType,
                    txtConnectorName.Value,
                    txtConnectorUrl.Value?.Trim(),
                    config.ToXml(),
                    this.ConnectorId
                );

                if (this.AddToFeedId != null)
                {
                    context.Feeds_AddFeedConnector(this.AddToFeedId, newConnectorId);
                }
                else
                {
                    // Diffs the selection against the links loaded at render time. Example: linked
                    // {1,2} and selected {2,3} adds feed 3 and removes feed 1. Each change also
                    // requires the privilege on that feed, so links to feeds the user cannot
                    // manage stay as they are.
                    var newSelectedFeeds = ddlFeeds.SelectedValues.Select(int.Parse).ToArray();
                    foreach (var feedId in newSelectedFeeds)
                    {
                        if (!connectorFeeds.Any(f => f.Feed_Id == feedId) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConnectorsManage, feedId))
                            context.Feeds_AddFeedConnector(feedId, newConnectorId);
                    }
                    foreach (var feed in connectorFeeds)
                    {
                        if (!newSelectedFeeds.Any(f => f == feed.Feed_Id) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConnectorsManage, feed.Feed_Id))
                            context.Feeds_DeleteFeedConnector(feed.Feed_Id, newConnectorId);
                    }
                }

                // Commit happens before the background work below, so it runs against the saved
                // rows.
                context.CommitTransaction();

                ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatch");

                // GetValueOrDefault passes 0 if the create/update call returned null.
                CachedIndexFileMan.QueueBackgroundUpdate(newConnectorId.GetValueOrDefault());

                this.CloseModalWindow();
            }
        );

        var credentials = new Hideable(
            new Div(
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword)
            )
        );
        // Hides the user name and password fields while the auth mode is "anonymous".
        credentials.Add(Hideable.HideIf(ddlAuthMode, "anonymous"));

        // Adds every control to the page; each feed-specific field is shown or hidden through its
        // Visible setting.
        this.MainContent.Add(
            // general
            pypiOldSimpleApiWarning,
            new InfoBox(InfoBoxType.Information, "When connecting to an official distro repository, ProGet will periodically download the index file. This can take 30-60+ seconds, and the page will only report \"Loading Packages...\"; you may get a database lock error if you refresh, but it should eventually work. We will improve this experience in a future version of ProGet!")
            {
                Visible = this.FeedType == "Debian2" && this.ConnectorId == null
            },
            new SlimFormField("Feed type:", FeedTypes.GetName(this.FeedType)) { Category = "General" },
            new SlimFormField("Connector name:", txtConnectorName),
            new SlimFormField("Connector URL:", txtConnectorUrl)
            {
                HelpText = new LiteralHtml("The connector URL is the endpoint of a remote feed. For new connectors, selecting a feed type will automatically set the connector URL to the default endpoint for that feed type.")
            },
            new SlimFormField("Distribution:", txtDistro) { Visible = this.FeedType == "Debian2" },
            new SlimFormField("Components:", txtComponents) { Visible = this.FeedType == "Debian2" },
            new SlimFormField("Index poll frequency:", txtIndexPollFrequency)
            {
                Visible = this.FeedType == "Debian2",
                HelpText = new LiteralHtml("When specified, the remote is polled for changes after the specified number of minutes. When not specified, the local index is updated on demand only.")
            },
            new SlimFormField("Authentication:", ddlAuthMode),
            credentials,
            new SlimFormField("Timeout (seconds):", txtTimeout)
            {
                Category = this.FeedType == "Debian2" ? null : "Advanced"
            },
            condaCachePeriod,

            // advanced
            new SlimFormField(
                "Advanced options:",
                new Div(chkOmitInvalidPackages)
                {
                    Visible = this.FeedType == "Helm"
                },
                new Div(
                    new Div(chkStripSymbolsFromConnectorPackages),
                    new Div(chkOmitInvalidVersions)
                ) { Visible = this.FeedType == "NuGet" },
                new Div(
                    new Div(chkAllowDockerRepositoryListing),
                    new Div(chkNoLibraryPrefix)
                ) { Visible = this.FeedType == "Docker" },
                new Div(
                    new Div(chkExactMatchOnly)
                )
                {
                    Visible = this.FeedType == "npm",
                },
                new Div(
                    new Div(txtPypiSimpleApiUrl)
                )
                {
                    Visible = this.FeedType == "PyPI",
                },
                new Div(
                    new Div(chkMavenExactMatchOnly)
                )
                {
                    Visible = this.FeedType == "Maven",
                }
            )
            {
                // Shown only for feed types that have an advanced block; Conda's cache period is a
                // separate field.
                Category = "Advanced",
                Visible = this.FeedType is "NuGet" or "Docker" or "npm" or "PyPI" or "Helm" or "Maven"
            },

            new SlimFormField("Associated feeds:", ddlFeeds),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(
                        SelectNewConnectorTypePage.BuildUrl(),
                        "Change Feed Type"
                    ) { Visible = this.AddToFeedId == null, Color = ButtonColor.Gray }
                ),
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Left empty because CreateChildControls performs its own privilege checks, which differ
    /// between create and edit mode.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    protected override void AddSideBySideResources()
    {
        // Adds the page stylesheet before the base class adds its shared resources.
        this.IncludeClientResource(new StylesheetResource("editconnectorpage.cs.css"));

        base.AddSideBySideResources();
    }
}
