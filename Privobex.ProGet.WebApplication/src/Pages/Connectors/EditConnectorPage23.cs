/*
 * Renders and saves a modal form that creates or edits a package connector for one feed type.
 * CreateChildControls reads the query-string arguments. It loads either defaults or the stored
 * connector and its linked feeds, checks privileges itself, and builds inputs prefilled from a
 * ConnectorConfig. The URL field's server validator probes the remote using the credentials
 * currently typed into the form. The Save button assembles a fresh ConnectorConfig, writes the
 * connector and the feed-link changes in one transaction, then starts the scheduled job dispatcher
 * and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    /// <summary>
    /// One page serves both create and edit: the attribute title applies to creation, and
    /// CreateChildControls switches it to "Edit Connector" when ConnectorId is supplied.
    /// </summary>
    [PageTitle("Create Connector")]
    [CanonicalUrl("/connectors/create")]
    [ModalPage]
    internal sealed class EditConnectorPage23 : ProGetSimplePageBase, IPrivilegesValidator
    {
        /// <summary>
        /// Null selects create mode; a value selects edit mode and is also excluded from the
        /// name-uniqueness check.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ConnectorId { get; set; }
        /// <summary>
        /// Required; it picks the defaults, the visible advanced options, the offered feeds, and
        /// the scope in which connector names must be unique.
        /// </summary>
        [QueryStringArgument]
        public string FeedType { get; set; }
        /// <summary>
        /// When set, saving links the connector only to this feed and the "Change Feed Type" button
        /// is hidden; in create mode it is also passed as the scope of the privilege check.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? AddToFeedId { get; set; }

        /// <summary>
        /// Edit-mode link: carries the connector id and feed type but no AddToFeedId.
        /// </summary>
        public static string BuildUrl(int connectorId, string feedType)
        {
            return HttpArgumentProvider.BuildUrl<EditConnectorPage23>(SimplePageBase.Arg(nameof(ConnectorId), connectorId), SimplePageBase.Arg(nameof(FeedType), feedType));
        }
        /// <summary>
        /// Create-mode link; addToFeedId stays optional so the page can be opened from a feed or on
        /// its own.
        /// </summary>
        public static string BuildUrl(string feedType, int? addToFeedId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditConnectorPage23>(SimplePageBase.Arg(nameof(FeedType), feedType), SimplePageBase.Arg(nameof(AddToFeedId), addToFeedId));
        }
        protected override void CreateChildControls()
        {
            // Looked up before branching because both the suggested name and the initial URL come
            // from these defaults.
            var defaultFeedValues = Connector.GetConnectorDefaults(this.FeedType);
            ConnectorConfig config = null;
            Data.Tables.Connectors connector = null;
            string initialName = null;
            IList<Data.Tables.FeedConnectors_Extended> connectorFeeds;

            if (this.ConnectorId == null)
            {
                // Create mode checks CreateEditConnectors up front, passing AddToFeedId as the
                // scope.
                WebUserContext.ValidatePrivileges(ProGetSecuredTask.CreateEditConnectors, this.AddToFeedId);

                config = new ConnectorConfig();
                connectorFeeds = new List<Data.Tables.FeedConnectors_Extended>();

                // The default name is suggested only if no connector of this feed type already
                // uses it. Otherwise the prefilled value would fail the name validator at once, so
                // the box starts empty.
                if (!DB.Connectors_GetConnectors(null).Any(c => c.Connector_Name == defaultFeedValues.Name && c.FeedType_Name == this.FeedType))
                {
                    initialName = defaultFeedValues.Name;
                }
            }
            else
            {
                this.Title = "Edit Connector";
                connector = DB.Connectors_GetConnector(this.ConnectorId, null);

                // An unknown id closes the modal, and the return skips building the form.
                if (connector == null)
                {
                    this.CloseModalWindow();
                    return;
                }

                // Loaded before the privilege check because rights on any linked feed are enough.
                // The list is reused for preselecting feeds and for diffing links on save.
                connectorFeeds = DB.Connectors_GetFeeds(connector.Connector_Id);

                // A global CreateEditConnectors grant passes directly; otherwise at least one
                // linked feed must grant it, or the request is denied with an exception.
                if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.CreateEditConnectors))
                {
                    if (!connectorFeeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.CreateEditConnectors, f.Feed_Id)))
                        throw new SecuredTaskDeniedException(ProGetSecuredTask.CreateEditConnectors, WebUserContext.UserInfo.Name);
                }

                config = ConnectorConfig.FromXml(connector.ConnectorConfiguration_Xml);
            }

            // The duplicate check ignores this connector's own id so an edit can keep its name. In
            // create mode ConnectorId is null, and the lifted `!=` against a non-null id is true
            // for every row.
            var txtConnectorName = new AhTextInput
            {
                Required = true,
                MaxLength = 100,
                ServerValidate = val => DB.Connectors_GetConnectors(null).Any(c => c.Connector_Name == val && c.FeedType_Name == this.FeedType && c.Connector_Id != this.ConnectorId)
                    ? new ValidationResults(false, "A connector with this feed type and name already exists.")
                    : true,
                Value = connector?.Connector_Name ?? initialName
            };
            var txtConnectorUrl = new AhTextInput
            {
                Required = true,
                MaxLength = 250,
                Pattern = "^[hH][tT][tT][pP][sS]?://[^/]+.*",
                ValueValidationMessage = "URL must start with http:// or https://",
                Value = connector?.Connector_Url ?? defaultFeedValues.InitialUrl,
                GetAutoCompleteValues = (input, context) =>
                {
                    // Autocomplete suggestions are rebuilt on each request from the feed type's
                    // default URL.
                    var defaultUrl = Connector.GetConnectorDefaults(this.FeedType).InitialUrl;
                    List<string> datasource;

                    // Docker offers a fixed list of registries instead of the single default.
                    if (this.FeedType == "Docker")
                    {
                        // special case, insert a few common registries
                        datasource = new List<string> { "https://registry.hub.docker.com", "https://mcr.microsoft.com", "https://gcr.io", "https://k8s.gcr.io" };
                    }
                    else
                    {
                        datasource = new List<string> {defaultUrl};
                    }

                    // Null entries are dropped. A blank input returns every suggestion; otherwise
                    // a case-insensitive substring match applies, so "GCR" yields gcr.io and
                    // k8s.gcr.io.
                    return Task.FromResult(datasource.Where(i => i != null && (string.IsNullOrWhiteSpace(input) || i.Contains(input, StringComparison.OrdinalIgnoreCase))));
                }
            };

            // Basic is preselected when UseBearerAuth is explicitly false or a user name is
            // stored, and Bearer when it is true. With neither, Anonymous shows first. The Bearer
            // option is visible only for npm.
            var ddlAuthMode = new Select(new Option("Anonymous", "anonymous"), new Option("Basic", "basic", config.UseBearerAuth == false || !string.IsNullOrWhiteSpace(config.UserName)), new Option("Bearer", "bearer", config.UseBearerAuth == true) {Visible = this.FeedType == "npm"});
            var txtUserName = new AhTextInput
            {
                Placeholder = "not required",
                Value = config.UserName
            };
            // A stored password is placed in the control, and the placeholder reads "unchanged" to
            // signal that it will be kept if left alone.
            var txtPassword = new AhPasswordInput
            {
                Placeholder = config.Password != null ? "unchanged" : "not required",
                Password = config.Password
            };

            // needs to happen after the credential fields are defined	
            txtConnectorUrl.ServerValidateAsync = async val =>
            {
                // Probing the remote with a throwaway connector built from the values currently in
                // the form lets the address check reflect whatever credentials were just entered,
                // not the saved ones. An empty user name is sent as null; a blank password field
                // keeps the stored password, as it does on save.
                var connector = Connector.CreateConnector(FeedTypes.ToFeedType(this.FeedType).Value, txtConnectorUrl.Value, AH.NullIf(txtUserName.Value, ""), AH.NullIf(AH.Unprotect(txtPassword.Password), ""));
                // Collects errors logged during the probe so they can be shown as the validation
                // message.
                var logger = new CreateNewFeedModalPage23.ErrorCatcherLogSink();
                var status = await connector.GetHealthInfoAsync(logger);

                // Only status code "E" fails validation, with the collected log text as the
                // message; any other status is accepted.
                if (status.StatusCode == "E")
                    return new ValidationResults(false, logger.ToString());

                return true;
            };

            // Declared as an integer input because Save parses it with int.Parse, which would
            // throw on non-numeric text.
            var txtTimeout = new AhTextInput
            {
                Required = true,
                Type = ValidationType.Integer,
                Value = config.Timeout.ToString()
            };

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

            var chkSkipHealthCheck = new AhCheckboxInput
            {
                LabelText = "Do not perform health check (not recommended).",
                Checked = config.SkipHealthCheck
            };

            // A null stored value shows as unchecked; the same applies to the next two checkboxes.
            var chkAllowDockerRepositoryListing = new AhCheckboxInput
            {
                LabelText = "Attempt to search the container registry (this is not supported by most third-party registries including Docker Hub, GitLab Container Registry,  Google Cloud Registry, etc..)",
                Checked = config.AllowDockerRepositoryListing ?? false
            };

            var chkNoLibraryPrefix = new AhCheckboxInput
            {
                LabelText = "Do not use library/ prefix for repositories without namespaces (this may be required for some container registries like  Microsoft Container Registry)",
                Checked = config.NoLibraryPrefix ?? false
            };
            // Adds a hover tooltip on the label explaining when the option is needed.
            chkNoLibraryPrefix.LabelAttributes.Add("title", "Some container registries, including Microsoft Container Registry, do not automatically add library/ to requests for containers that don't specify a namespace.");

            var chkExactMatchOnly = new AhCheckboxInput
            {
                LabelText = "Exact package name match only (use this when the npm search API is not supported. Azure DevOps and GitLab currently do not support the npm search API)",
                Checked = config.ExactMatchOnly ?? false
            };

            var infoBoxPypi = new InfoBox(Privobex.Web.Controls.InfoBoxType.Information, "When connecting to another PyPI feed in ProGet, be sure to remove \"/Simple\" from the end of the API URL when inputing it into the ", new I("Connector URL"), " field.")
            {
                Visible = this.FeedType == "PyPI"
            };

            // Unlike the npm and Maven variants, the PyPI checkbox defaults to checked when the
            // stored value is null.
            var chkPypiExactMatchOnly = new AhCheckboxInput
            {
                LabelText = "Exact package name match only (use this when the pypi search API is not supported. PyPi.org currently does not support the search API)",
                Checked = config.ExactMatchOnly ?? true
            };

            var chkMavenExactMatchOnly = new AhCheckboxInput
            {
                LabelText = "Exact package name match only (use this when the Maven Nexus Index is not supported).",
                Checked = config.ExactMatchOnly ?? false
            };

            // An empty value stands for the default period, which is also shown when the stored
            // value is null.
            var txtCondaCachePeriod = new AhTextInput
            {
                Placeholder = "default",
                Value = config.CondaMinCachePeriod?.ToString() ?? string.Empty,
                Type = ValidationType.Integer
            };
            // Visible only for Conda feeds, under the Advanced category.
            var privateCondaCachePeriodField = new SlimFormField("Minimum cache period (minutes):", txtCondaCachePeriod)
            {
                Visible = this.FeedType == "Conda",
                Category = "Advanced",
                HelpText = "The minimum number of minutes to wait before ProGet checks the remote server to see if the local cache needs to be updated. When set to default, this will currently be 60 minutes for the public repository and 10 minutes for any other repository."
            };

            var chkOmitInvalidPackages = new AhCheckboxInput
            {
                LabelText = "Skip packages that have invalid metadata instead of displaying an error",
                Checked = config.OmitInvalidPackages
            };
            
            // Offers only feeds of this feed type that the user may edit, sorted by name. A feed
            // is preselected if it is AddToFeedId or is already linked.
            var sel2 = new Select2(DB.Feeds_GetFeeds(false)
                .Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.CreateEditConnectors, f.Feed_Id))
                .Where(f => f.FeedType_Name == this.FeedType)
                .OrderBy(f => f.Feed_Name)
                .Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString(), f.Feed_Id == this.AddToFeedId || connectorFeeds.Any(feed => feed.Feed_Id == f.Feed_Id))))
            {
                // Multiple feeds may be associated; current links are also set as the selected
                // values.
                AllowMultiple = true,
                SelectedValues = connectorFeeds.Select(f => f.Feed_Id.ToString()).ToArray(),

            };

            var saveBtn = new PostBackButtonLink("Save", () =>
                {
                    // An invalid form does nothing here, which leaves the modal open with its
                    // validation messages.
                    if (this.IsValid)
                    {
                        using (var st = new DB.Context())
                        {
                            // The connector row and all link changes commit together or not at
                            // all.
                            st.BeginTransaction();
                    
                            // The configuration is rebuilt from the form's controls, always with
                            // FilterMode set to Exclude.
                            var cLink = new ConnectorConfig
                            {
                                FilterMode = ConnectorFilterMode.Exclude,
                            };

                            // For anonymous, user name, password and bearer flag keep the new
                            // object's defaults, so stored credentials are not written back.
                            if (ddlAuthMode.SelectedValue != "anonymous")
                            {
                                cLink.UserName = txtUserName.Value;
                                cLink.Password = txtPassword.Password;
                                cLink.UseBearerAuth = ddlAuthMode.SelectedValue == "bearer";
                            }

                            // Every option is written whatever the feed type; hidden checkboxes
                            // simply return the values they were loaded with.
                            cLink.Timeout = int.Parse(txtTimeout.Value);
                            cLink.StripSymbols = chkStripSymbolsFromConnectorPackages.Checked;
                            cLink.OmitInvalidVersions = chkOmitInvalidVersions.Checked;
                            cLink.OmitInvalidPackages = chkOmitInvalidPackages.Checked;
                            cLink.AllowDockerRepositoryListing = chkAllowDockerRepositoryListing.Checked;
                            cLink.NoLibraryPrefix = chkNoLibraryPrefix.Checked;
                            // Only the checkbox matching the feed type is shown, and only that
                            // one feeds this setting.
                            cLink.ExactMatchOnly = this.FeedType == "PyPI" ? chkPypiExactMatchOnly.Checked : this.FeedType == "Maven" ? chkMavenExactMatchOnly.Checked : chkExactMatchOnly.Checked;
                            cLink.CondaMinCachePeriod = AH.ParseInt(txtCondaCachePeriod.Value);
                            cLink.SkipHealthCheck = chkSkipHealthCheck.Checked;

                            // Returns the connector id used for linking; ConnectorId is passed and
                            // is null in create mode.
                            var connectorId = st.Connectors_CreateOrUpdateConnector(this.FeedType, txtConnectorName.Value, txtConnectorUrl.Value, cLink.ToXml(), this.ConnectorId);
                            
                            // When opened from a feed, only that feed is linked; otherwise the
                            // associated-feeds list is diffed against the feeds loaded above.
                            if (this.AddToFeedId != null)
                            {
                                // if adding to feed, add connector to that feed only
                                st.Feeds_AddFeedConnector(this.AddToFeedId, connectorId);
                            }
                            else
                            {
                                // Values are feed ids produced by the option list above, so
                                // int.Parse is applied to numeric strings.
                                var selectedFeedIds = sel2.SelectedValues.Select(int.Parse).ToArray();
                                foreach (var feedId in selectedFeedIds)
                                {
                                    // Adds a link only for newly selected feeds, rechecking edit
                                    // rights for each one.
                                    if (!connectorFeeds.Any(f => f.Feed_Id == feedId) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.CreateEditConnectors, feedId))
                                        st.Feeds_AddFeedConnector(feedId, connectorId);
                                }
                                // Removes links the user deselected. Feeds the user cannot edit
                                // never appear in the list, so they look deselected; the
                                // authorization check keeps their links. For example, if linked
                                // feeds 3 and 7 exist and only 3 is editable, clearing the list
                                // removes only 3.
                                foreach (var feed in connectorFeeds)
                                {
                                    if (!selectedFeedIds.Contains(feed.Feed_Id) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.CreateEditConnectors, feed.Feed_Id))
                                        st.Feeds_DeleteFeedConnector(feed.Feed_Id, connectorId);
                                }
                            }
                            
                            // Committed before the dispatcher runs, so it sees the saved
                            // connector.
                            st.CommitTransaction();
                        
                            ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatcher");
                            this.CloseModalWindow();
                        }
                    }
                }
            );
            
            // Controls are added in display order. The credential fields sit in a Hideable that
            // hides them while Authentication is "anonymous".
            this.MainContent.Add(infoBoxPypi,

                new SlimFormField("Feed type:", FeedTypes.GetName(this.FeedType)) {Category = "General"},
                new SlimFormField("Connector name:", txtConnectorName),
                new SlimFormField("Connector URL:", txtConnectorUrl)
                {
                    HelpText = "The connector URL is the endpoint of a remote feed. For new connectors, selecting a feed type will automatically set the connector URL to the default endpoint for that feed type."
                },
                
                new SlimFormField("Authentication:", ddlAuthMode),
                new Hideable(new Div(new SlimFormField("User name:", txtUserName), new SlimFormField("Password:", txtPassword))).Add(Hideable.HideIf(ddlAuthMode, "anonymous")),
                
                new SlimFormField("Timeout (seconds):", txtTimeout) {Category = "Advanced"},
                privateCondaCachePeriodField,
                
                new SlimFormField("Advanced options:", 
                        new Div(chkOmitInvalidPackages) {Visible = this.FeedType == "Helm"},
                        new Div(
                            new Div(chkStripSymbolsFromConnectorPackages),
                            new Div(chkOmitInvalidVersions),
                            new Div(chkSkipHealthCheck)
                        ) {Visible = this.FeedType == "NuGet"},
                        new Div(
                            new Div(chkAllowDockerRepositoryListing),
                            new Div(chkNoLibraryPrefix)
                        ) {Visible = this.FeedType == "Docker"},
                        new Div(new Div(chkExactMatchOnly)) {Visible = this.FeedType == "npm"},
                        new Div(new Div(chkPypiExactMatchOnly)){Visible = this.FeedType == "PyPI"},
                        new Div(new Div(chkMavenExactMatchOnly)){Visible = this.FeedType == "Maven"})
                    {
                        // The whole advanced block shows only for feed types that have at least
                        // one option inside it.
                        Category = "Advanced",
                        Visible = this.FeedType == "NuGet" || this.FeedType == "Docker" || this.FeedType == "npm" || this.FeedType == "PyPI" || this.FeedType == "Helm" || this.FeedType == "Maven"
                    },
                new SlimFormField("Associated feeds:", sel2),
                new P("This is a preview of ProGet 2023's connector creation UI. You can ", new A(CreateOrEditConnectorPage.BuildUrl(this.ConnectorId, this.FeedType, this.AddToFeedId, this.ConnectorId != null), "use the old page"), " if you'd prefer."){Class = "preview-feature"},
                
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(SelectNewConnectorTypePage23.BuildUrl(), "Change Feed Type")
                        {
                            Visible = this.AddToFeedId == null,
                            Color = ButtonColor.Light
                        }),
                    saveBtn,
                    new CloseModalButtonLink()
                )
            );
        }
        
        // tell the framework that we manually validate permissions in the page (above)
        void IPrivilegesValidator.ValidatePrivileges() { }
        /// <summary>
        /// Loads the page-specific stylesheet alongside the page.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/connectors/editconnectorpage23.cs.css"));
        }
    }
}
