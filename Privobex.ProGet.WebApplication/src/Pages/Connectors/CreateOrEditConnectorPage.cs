/*
 * Shows a modal form that creates a new connector or edits an existing one, chosen by whether
 * ConnectorId is present in the query string. CreateChildControls checks privileges, loads the
 * stored connector and its ConnectorConfig, and builds one input per setting. It shows or hides
 * the per-feed-type panels according to the resolved feed type. Changing the feed-type dropdown
 * posts back and resets the URL, name and panel visibility. The Save button rebuilds the config,
 * writes the connector inside a transaction, updates its feed association and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    /// <summary>
    /// Page for both modes: a null ConnectorId means create, a value means edit, and the title
    /// changes to match.
    /// </summary>
    [PageTitle("Create Connector")]
    [CanonicalUrl("/connectors/edit")]
    [ModalPage]
    internal sealed class CreateOrEditConnectorPage : ProGetSimplePageBase, IPrivilegesValidator
    {
        /// <summary>
        /// When set, the page edits that connector; when null, it creates one.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ConnectorId { get; set; }
        /// <summary>
        /// When given, the feed type is fixed and shown as plain text instead of the dropdown.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string FeedType { get; set; }
        /// <summary>
        /// Feed to link a newly created connector to after saving; it also scopes the
        /// create-privilege check.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? AddToFeedId { get; set; }
        /// <summary>
        /// Only true shows the general advanced panel, and only for NuGet.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool? ShowAdvanced { get; set; }

        /// <summary>
        /// Builds this page's URL from the optional query arguments; showAdvanced defaults to false
        /// rather than null.
        /// </summary>
        public static string BuildUrl(
            int? connectorId = null,
            string feedType = default,
            int? addToFeedId = null,
            bool? showAdvanced = false)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditConnectorPage>(
                Arg(nameof(ConnectorId), connectorId),
                Arg(nameof(FeedType), feedType),
                Arg(nameof(AddToFeedId), addToFeedId),
                Arg(nameof(ShowAdvanced), showAdvanced)
            );
        }

        /// <summary>
        /// Maps a feed type to its public default endpoint and display name. Types without an
        /// entry, such as Docker, get (null, null), which leaves the URL and name empty.
        /// </summary>
        private static (string url, string name) GetConnectorDefaults(string feedType)
        {
            switch (feedType)
            {
                case "NuGet":
                    return ("https://api.nuget.org/v3/index.json","nuget.org");
                case "Maven":
                    return ("https://repo1.maven.org/maven2","maven.org");
                case "Bower":
                    return ("https://registry.bower.io/packages","bower.io");
                case "npm":
                    return ("https://registry.npmjs.org","registry.npmjs.org");
                case "Chocolatey":
                    return ("https://chocolatey.org/api/v2","chocolatey.org");
                case "PowerShell":
                    return ("https://www.powershellgallery.com/api/v2","PowerShellGallery.com");
                case "RubyGems":
                    return ("https://api.rubygems.org/","rubygems.org");
                case "PyPI":
                    return ("https://pypi.org/","pypi.org");
                case "Helm":
                    return ("https://charts.helm.sh/stable/","hub.helm.sh");
                case "Conda":
                    return ("https://repo.anaconda.com/pkgs/main/","repo.anaconda.com");
                default:
                    return ((string)null, (string)null);
            }
        }

        /// <summary>
        /// Builds every control once per request. Any connector-dependent value must be read after
        /// the load and privilege checks below.
        /// </summary>
        protected override void CreateChildControls()
        {
            const string DefaultFeedType = "NuGet";
            // With no FeedType argument the form starts as NuGet, matching the dropdown's initial
            // selection.
            var (defaultUrl, defaultName) = GetConnectorDefaults(this.FeedType ?? DefaultFeedType);

            Data.Tables.Connectors connector = null;
            ConnectorConfig config = null;
            if (this.ConnectorId != null)
            {
                this.Title = "Edit Connector";
                connector = DB.Connectors_GetConnector(this.ConnectorId, null);
                // A connector id that no longer exists closes the modal and builds no controls.
                if (connector == null)
                {
                    this.CloseModalWindow();
                    return;
                }

                var associatedFeeds = DB.Connectors_GetFeeds(connector.Connector_Id);
                // An edit is allowed if the user holds the task globally (null feed) or for at
                // least one feed using this connector; otherwise it throws.
                if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConfigureFeedConnectors, null) && !associatedFeeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConfigureFeedConnectors, f.Feed_Id)))
                    throw new SecuredTaskDeniedException(ProGetSecuredTask.ConfigureFeedConnectors, WebUserContext.UserInfo.Name);

                config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);
            }
            else
            {
                // A create needs the task for AddToFeedId, or globally when that is null.
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.ConfigureFeedConnectors, this.AddToFeedId);
                // A new connector starts from default config values, which fill the inputs below.
                config = new();
            }

            // Offers every feed type except the three excluded here.
            var ddlFeedTypes = new SelectList(
                from v in FeedTypes.GetValues()
                where
                    v != "Debian"
                    && v != "Asset"
                    && v != "RPM"
                select new SelectListItem(FeedTypes.GetName(v), v)
            ) { 
                // AutoPostBack makes a selection change post back and run
                // SelectedValueChangedAsync below.
                AutoPostBack = true,
                SelectedValue = this.FeedType ?? DefaultFeedType
            };

            // The name must be unique within its feed type.
            var txtConnectorName = new AhTextInput {
                Required = true,
                MaxLength = 100,
                ServerValidate = val => {
                    // Excludes the connector being edited, so saving it under its own name passes.
                    // On create, ConnectorId is null and no id equals it, so every connector is
                    // checked.
                    if (DB.Connectors_GetConnectors().Any(c => c.Connector_Id != this.ConnectorId && c.Connector_Name == val && c.FeedType_Name == ddlFeedTypes.SelectedValue))
                        return new Privobex.Web.ValidationResults(false, "A connector with this feed type and name already exists.");
                    else
                        return true;
                },
                Value = connector?.Connector_Name ?? defaultName
            };

            var txtConnectorUrl = new AhTextInput {
                Required = true,
                MaxLength = 250,
                Pattern = @"^[hH][tT][tT][pP][sS]?://[^/]+.*",
                ValueValidationMessage = "URL must start with http:// or https://",
                Value = connector?.Connector_Url ?? defaultUrl,
                GetAutoCompleteValues = (input, ctx) => Task.FromResult(
                    from cu in ddlFeedTypes.SelectedValue == "Docker" ? new[] {
                        "https://registry.hub.docker.com",
                        "https://mcr.microsoft.com",
                        "https://gcr.io",
                        "https://k8s.gcr.io"
                    } : new[] {GetConnectorDefaults(ddlFeedTypes.SelectedValue).url }
                    where cu is not null && (string.IsNullOrWhiteSpace(input) || cu.Contains(input, StringComparison.OrdinalIgnoreCase))
                    select cu
                )
            };
            
            // Integer validation here is what lets Save call int.Parse on this value.
            var txtTimeout = new AhTextInput {
                Required = true,
                Type = ValidationType.Integer,
                Value = config.Timeout.ToString()
            };

            var txtUserName = new AhTextInput {
                Placeholder = "not required",
                Value = config.UserName
            };

            // The placeholder reads "unchanged" only when a password is already stored.
            var txtPassword = new AhPasswordInput {
                Placeholder = config.Password != null ? "unchanged" : "not required",
                PasswordValue = config.Password
            };

            // The empty "Default" value makes bool.TryParse fail on save, which stores null;
            // "false" and "true" map to Basic and Bearer.
            var ddlAuthMode = new Select(
                new Option("Default", "", (config.UseBearerAuth == null)),
                new Option("Basic", "false", (config.UseBearerAuth == false)),
                new Option("Bearer", "true", (config.UseBearerAuth == true))
            );
            
            var chkStripSymbolsFromConnectorPackages = new AhCheckboxInput() {
                LabelText = "Strip symbol files from packages as they are downloaded (this may reduce performance)",
                Checked = config.StripSymbols
            };

            var chkOmitInvalidVersions = new AhCheckboxInput() {
                LabelText = "Skip package versions that have invalid version numbers (this may lead to missing packages on restore)",
                Checked = config.OmitInvalidVersions
            };

            // Null config values show as unchecked.
            var chkAllowDockerRepositoryListing = new AhCheckboxInput() {
                LabelText = "Attempt to search the container registry (this is not supported by most third-party registries including Docker Hub, GitLab Container Registry,  Google Cloud Registry, etc..)",
                Checked = config.AllowDockerRepositoryListing ?? false
            };
            var chkNoLibraryPrefix = new AhCheckboxInput() {
                LabelText = "Do not use library/ prefix for repositories without namespaces (this may be required for some container registries like  Microsoft Container Registry)",
                Checked = config.NoLibraryPrefix ?? false
            };
            // Visible only when the resolved feed type is Docker. The resolved type is the stored
            // connector's type, then the FeedType argument, then the dropdown selection.
            var dockerAdvancedOptions = new SlimFormField("Advanced options:", new Div(chkAllowDockerRepositoryListing), new Div(chkNoLibraryPrefix)) {
                Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "Docker",
                HelpText = "Some container registries, including Microsoft Container Registry, do not automatically add library/ to requests for containers that don't specify a namespace."
            };
            var chkExactMatchOnly = new AhCheckboxInput() {
                LabelText = "Exact package name match only (use this when the npm search API is not supported. Azure DevOps and GitLab currently do not support the npm search API)",
                Checked = config.ExactMatchOnly ?? false
            };
            var npmAdvancedOptions = new SlimFormField("Advanced options:", new Div(chkExactMatchOnly)) {
                Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "npm",
            };

            // Unlike the npm and Maven boxes, the PyPI box is checked when the stored flag is
            // null.
            var chkPypiExactMatchOnly = new AhCheckboxInput() {
                LabelText = "Exact package name match only (use this when the pypi search API is not supported. PyPi.org currently does not support the search API)",
                Checked = config.ExactMatchOnly ?? true
            };
            var pypiAdvancedOptions = new SlimFormField("Advanced options:", new Div(chkPypiExactMatchOnly)) {
                Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "PyPI"
            };

            var chkMavenExactMatchOnly = new AhCheckboxInput() {
                LabelText = "Exact package name match only (use this when the Maven Nexus Index is not supported).",
                Checked = config.ExactMatchOnly ?? false
            };
            var mavenAdvancedOptions = new SlimFormField("Advanced options:", new Div(chkMavenExactMatchOnly)) {
                Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "Maven"
            };

            // An unset period shows as an empty box under the "default" placeholder.
            var txtCondaCachePeriod = new AhTextInput { Placeholder = "default", Value = config.CondaMinCachePeriod?.ToString() ?? string.Empty, Type = ValidationType.Integer };
            var condaAdvancedOptions = new SlimFormField("Minimum cache period (minutes):", txtCondaCachePeriod) {
                Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "Conda",
                HelpText = "The minimum number of minutes to wait before ProGet checks the remote server to see if the local cache needs to be updated. When set to default, this will currently be 60 minutes for the public repository and 10 minutes for any other repository."
            };

            // A null stored value shows as unchecked.
            var chkOmitInvalidPackages = new AhCheckboxInput { LabelText = "Skip packages that have invalid metadata instead of displaying an error", Checked = config.OmitInvalidPackages == true };
            
            var chkSkipHealthCheck = new AhCheckboxInput { LabelText = "Do not perform health check (not recommended).", Checked = config.SkipHealthCheck };

            // Shown only for PyPI feeds.
            var pyPiMessage = new InfoBox(
                default(InfoBoxType),
                "When connecting to another PyPI feed in ProGet, be sure to remove \"/Simple\" from the end of the API URL when inputing it into the ",
                new I("Connector URL")," field."
            ) { Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "PyPI" };

            // Runs on postback after a new dropdown selection. It overwrites any typed URL and
            // name with that type's defaults, which are empty for types without an entry.
            ddlFeedTypes.SelectedValueChangedAsync = () => {
                var defaults = GetConnectorDefaults(ddlFeedTypes.SelectedValue);
                var defaultUrl = defaults.url;
                var defaultName = defaults.name;
                txtConnectorUrl.Value = defaultUrl;
                txtConnectorName.Value = defaultName;
                // In pure create mode the connector and FeedType are null, so these checks fall
                // through to the new dropdown value.
                dockerAdvancedOptions.Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "Docker";
                npmAdvancedOptions.Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "npm";
                pypiAdvancedOptions.Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "PyPI";
                pyPiMessage.Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "PyPI";
                mavenAdvancedOptions.Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "Maven";
                return PrivobexLib.NullTask;
            };

            // Feeds already linked to the connector. A new connector has none.
            var feeds = (this.ConnectorId != null) ? DB.Connectors_GetFeeds(this.ConnectorId) : new List<Data.Tables.FeedConnectors_Extended>();
            // A single linked feed is the current association; zero or several give 0, the "(do
            // not associate a feed)" value.
            var currentFeedId = (feeds.Count == 1) ? feeds[0].Feed_Id : 0;

            // Item "0" lets the user clear the association.
            var ddlFeeds = new SelectList(
                new SelectListItem("(do not associate a feed)", "0")
            );
            // Lists only feeds of the connector's type on which the user may configure connectors,
            // sorted by name, with the current feed preselected.
            ddlFeeds.Items.AddRange(
                from f in DB.Feeds_GetFeeds(false)
                where WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ConfigureFeedConnectors, f.Feed_Id)
                    && f.FeedType_Name == (connector?.FeedType_Name ?? this.FeedType ?? ddlFeedTypes.SelectedValue)
                orderby f.Feed_Name
                select new SelectListItem(f.Feed_Name, f.Feed_Id.ToString(), f.Feed_Id == currentFeedId)
            );

            // All writes share one DB context and transaction.
            var btnSave = new PostBackButtonLink("Save", () => {
                using (var db = new DB.Context())
                {
                    db.BeginTransaction();

                    ConnectorConfig cfg;
                    if (this.ConnectorId != null)
                    {
                        // Reloading the stored config keeps settings that have no input on this
                        // form.
                        var currentCfg = db.Connectors_GetConnector(this.ConnectorId, null);
                        cfg = ConnectorConfig.FromXml(currentCfg.ConnectorConfiguration_Xml);

                        // With several linked feeds the dropdown is hidden, so associations are
                        // left alone.
                        if (feeds.Count <= 1)
                        {
                            var newFeedId = int.Parse(ddlFeeds.SelectedValue);
                            // Example: current feed 5 and selection "0" removes the link to feed 5
                            // and adds none. Current 0 and selection 7 only adds feed 7.
                            if (newFeedId != currentFeedId)
                            {
                                if (currentFeedId > 0)
                                    db.Feeds_DeleteFeedConnector(currentFeedId, this.ConnectorId.Value);
                                if (newFeedId > 0)
                                    db.Feeds_AddFeedConnector(newFeedId, this.ConnectorId.Value);
                            }
                        }
                    }
                    else
                    {
                        // Only new connectors get this filter mode; edits keep the stored one.
                        cfg = new ConnectorConfig() { FilterMode = ConnectorFilterMode.OnlyPackagesExisting };
                    }

                    cfg.UserName = txtUserName.Value;
                    cfg.Password = txtPassword.PasswordValue;
                    cfg.UseBearerAuth = bool.TryParse(ddlAuthMode.SelectedValue, out var useBearerAuth) ? useBearerAuth : null;
                    // Safe to parse only because the input enforces an integer.
                    cfg.Timeout = int.Parse(txtTimeout.Value);
                    cfg.StripSymbols = chkStripSymbolsFromConnectorPackages.Checked;
                    cfg.OmitInvalidVersions = chkOmitInvalidVersions.Checked;
                    cfg.OmitInvalidPackages = chkOmitInvalidPackages.Checked;
                    cfg.AllowDockerRepositoryListing = chkAllowDockerRepositoryListing.Checked;
                    cfg.NoLibraryPrefix = chkNoLibraryPrefix.Checked;
                    // One stored flag backs three checkboxes, one each for npm, PyPI and Maven.
                    // Only the box in the visible panel is read.
                    cfg.ExactMatchOnly = ((npmAdvancedOptions.Visible && chkExactMatchOnly.Checked) || (pypiAdvancedOptions.Visible && chkPypiExactMatchOnly.Checked) || (mavenAdvancedOptions.Visible && chkMavenExactMatchOnly.Checked));
                    cfg.CondaMinCachePeriod = AH.ParseInt(txtCondaCachePeriod.Value);
                    cfg.SkipHealthCheck = chkSkipHealthCheck.Checked;

                    // Passes null ConnectorId to create or an id to update, and returns the saved
                    // connector's id.
                    var savedConnectorId = db.Connectors_CreateOrUpdateConnector(
                        connector?.FeedType_Name ?? this.FeedType ?? ddlFeedTypes.SelectedValue,
                        txtConnectorName.Value,
                        txtConnectorUrl.Value,
                        cfg.ToXml(),
                        this.ConnectorId
                    );

                    db.CommitTransaction();

                    // Steps for new connectors only, run after the commit.
                    if (this.ConnectorId == null)
                    {
                        ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatcher");

                        // Links the new connector to the feed the page was opened from.
                        if (this.AddToFeedId != null)
                            db.Feeds_AddFeedConnector(this.AddToFeedId, savedConnectorId.Value);
                    }

                    this.CloseModalWindow();
                }
            });

            // The dropdown is shown only when creating with no fixed type; otherwise the type
            // appears as read-only text.
            this.MainContent.Add(
                pyPiMessage,
                new SlimFormField("Feed type:", ddlFeedTypes) { Visible = this.ConnectorId == null && this.FeedType == null },
                new SlimFormField("Feed type:", connector?.FeedType_Name ?? this.FeedType) { Visible = this.ConnectorId != null || this.FeedType != null },
                new SlimFormField("Connector URL:", txtConnectorUrl) { HelpText = "The connector URL is the endpoint of a remote feed. For new connectors, selecting a feed type will automatically set the connector URL to the default endpoint for that feed type." },
                new SlimFormField("Connector name:", txtConnectorName),
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new SlimFormField("Authentication:", ddlAuthMode) {
                    Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "npm"
                },
                new SlimFormField("Timeout (seconds):", txtTimeout),
                new SlimFormField("Advanced options:",
                    new Div(chkStripSymbolsFromConnectorPackages),
                    new Div(chkOmitInvalidVersions),
                    new Div(chkSkipHealthCheck)
                ) { Visible = (this.ShowAdvanced == true && AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "NuGet") },
                dockerAdvancedOptions,
                npmAdvancedOptions,
                pypiAdvancedOptions,
                mavenAdvancedOptions,
                condaAdvancedOptions,
                new SlimFormField("Advanced options:", chkOmitInvalidPackages) {
                    Visible = AH.CoalesceString(connector?.FeedType_Name, this.FeedType, ddlFeedTypes.SelectedValue) == "Helm"
                },
                new SlimFormField("Associated feed:", ddlFeeds) { Visible = (this.ConnectorId != null && (feeds.Count == 0 || feeds.Count == 1)) },
                new SlimFormField("Associated feed:", $"{feeds.Count} feeds are associated") { Visible = (this.ConnectorId != null && feeds.Count > 1) },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(AddAdditionalFeedConnectorPage.BuildUrl(this.ConnectorId.GetValueOrDefault()), "Add Additional Feed...")
                    ) { Visible = (this.ConnectorId != null && feeds.Count > 0) },
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Intentionally empty: the privilege checks run in CreateChildControls, where the
        /// connector's linked feeds are known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
