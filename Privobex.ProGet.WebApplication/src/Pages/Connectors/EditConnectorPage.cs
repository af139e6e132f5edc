/*
 * Shows a modal form that creates or edits a package-feed connector of one feed type, then saves
 * its settings and feed links. The query string picks the mode: with no ConnectorId it creates,
 * checking privileges against AddToFeedId, and with one it loads the stored connector and its
 * linked feeds. The form is filled from a single ConnectorConfig, and FeedType decides which
 * controls are visible. The Save callback writes control values back into that same config, stores
 * it as XML with the connector row and feed links in one transaction, then starts the job
 * dispatcher, queues an index update and closes the modal.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Privobex.AH;
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.AuditLogging;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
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
using Option = Privobex.Web.Controls.SimpleHtml.Option;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[PageTitle("Create Connector")]
[CanonicalUrl("/connectors/create")]
[ModalPage]
internal sealed class EditConnectorPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Null means create mode; a value means the connector with this id is edited.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ConnectorId { get; set; }
    [QueryStringArgument]
    [NotNull]
    public string FeedType { get; set; }
    /// <summary>
    /// When set, this feed is preselected in the picker, Save links only this feed and skips
    /// reconciling the picker, and the Change Feed Type button is hidden.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? AddToFeedId { get; set; }

    /// <summary>
    /// Builds the edit-mode URL.
    /// </summary>
    public static string BuildUrl(int connectorId, string feedType) => HttpArgumentProvider.BuildUrl<EditConnectorPage>(Arg("ConnectorId", connectorId), Arg("FeedType", feedType));
    /// <summary>
    /// Builds the create-mode URL, optionally tied to one feed.
    /// </summary>
    public static string BuildUrl(string feedType, int? addToFeedId = null) => HttpArgumentProvider.BuildUrl<EditConnectorPage>(Arg("FeedType", feedType), Arg("AddToFeedId", addToFeedId));

    protected override void CreateChildControls()
    {
        // The default endpoint is the URL for new connectors and an auto-complete suggestion; the
        // default name is offered only if it is still free.
        var (defaultEndpoint, defaultName) = Connector.GetConnectorDefaults(this.FeedType);
        Connectors existingConnector = null;
        // Starts empty so that in create mode every later check against existing links finds none.
        IList<FeedConnectors_Extended> associatedFeeds = new List<FeedConnectors_Extended>();
        ConnectorConfig config;
        string defaultConnectorName = null;

        if (this.ConnectorId == null)
        {
            // Create mode checks the task against AddToFeedId, which may be null when no feed is
            // given.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageConnectors, this.AddToFeedId);
            config = new ConnectorConfig
            {
                FilterMode = ConnectorFilterMode.AllowSelected
            };

            // Other feed types keep the timeout that ConnectorConfig starts with.
            if (this.FeedType == "RPM" || this.FeedType == DebianConnectorProvider.FeedType)
                config.Timeout = 60; // these may need longer

            // The default name is prefilled only when no connector of this feed type already uses
            // it; otherwise the name box starts empty.
            if (!DB.Connectors_GetConnectors().Any(c => c.Connector_Name == defaultName && c.FeedType_Name == this.FeedType))
                defaultConnectorName = defaultName;
        }
        else
        {
            this.Title = "Edit Connector";
            existingConnector = DB.Connectors_GetConnector(this.ConnectorId);
            if (existingConnector == null)
            {
                // The connector no longer exists, so the modal closes and refreshes its parent
                // before any control is built.
                this.CloseModalWindow(refreshParent: true);
                return;
            }

            associatedFeeds = DB.Connectors_GetFeeds(existingConnector.Connector_Id);

            // needs to either have connectors permission OR connectors permission on at least 1 feed the connector is associated with
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors) &&
                !associatedFeeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, f.Feed_Id)))
            {
                throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageConnectors, WebUserContext.UserInfo.Name);
            }

            // Save changes this same parsed instance, so stored settings that have no control on
            // this page are written back unchanged.
            config = ConnectorConfig.FromXml(existingConnector.ConnectorConfiguration_Xml);
        }

        // The name must be unique within the feed type, excluding this connector; in create mode
        // ConnectorId is null, so no existing row is excluded.
        var txtConnectorName = new AhTextInput
        {
            Required = true,
            MaxLength = 100,
            ServerValidate = val => DB.Connectors_GetConnectors().Any(
                    c => c.Connector_Name == val && c.FeedType_Name == this.FeedType && c.Connector_Id != this.ConnectorId)
                ? new ValidationResults(false, "A connector with this feed type and name already exists.")
                : true,
            Value = existingConnector?.Connector_Name ?? defaultConnectorName
        };
        // The pattern accepts http or https in any letter case, followed by at least one host
        // character that isn't a slash.
        var txtConnectorUrl = new AhTextInput
        {
            Required = true,
            MaxLength = 250,
            Pattern = "^[hH][tT][tT][pP][sS]?://[^/]+.*",
            ValueValidationMessage = "URL must start with http:// or https://",
            Value = existingConnector?.Connector_Url ?? defaultEndpoint,
            GetAutoCompleteValues = (_, _) =>
            {
                // Docker and Debian get fixed suggestion lists; any other type suggests only its
                // default endpoint.
                string[] defaults = this.FeedType switch
                {
                    DockerConnectorProvider.FeedType => ["https://registry.hub.docker.com", "https://mcr.microsoft.com" , "https://gcr.io", "https://k8s.gcr.io"],
                    DebianConnectorProvider.FeedType => ["http://archive.ubuntu.com/ubuntu", "http://ftp.debian.org/debian/"],
                    _ => [Connector.GetConnectorDefaults(this.FeedType).Item1]
                };
                // Nulls are dropped because the default endpoint for a feed type may be null.
                return defaults.Where(s => s != null).ToAsyncEnumerable();
            }
        };

        // Basic is preselected when bearer is explicitly off or a user name is stored, and Bearer
        // when bearer is on; otherwise the first option, Anonymous, applies. Bearer is offered
        // only for npm.
        var ddlAuthMode = new Select(
            new Option("Anonymous", "anonymous"),
            new Option("Basic", "basic", config.UseBearerAuth == false || !string.IsNullOrWhiteSpace(config.UserName)),
            new Option("Bearer", "bearer", config.UseBearerAuth == true) { Visible = this.FeedType == NpmConnectorProvider.FeedType }
        );
        var txtUserName = new AhTextInput
        {
            Placeholder = "not required",
            Value = config.UserName
        };
        // The stored password is loaded into the input and the placeholder reads "unchanged", so
        // saving without typing keeps the existing password.
        var txtPassword = new AhPasswordInput
        {
            Placeholder = config.Password != null ? "unchanged" : "not required",
            Password = config.Password.CreateSecureString()
        };

        // Number validation is what lets Save call int.Parse on this value.
        var txtTimeout = new AhTextInput
        {
            Required = true,
            Type = ValidationType.Number,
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

        // A null stored value shows as unchecked, matching Save, which stores unchecked as null.
        var chkAllowDockerRepositoryListing = new AhCheckboxInput
        {
            LabelText = "Attempt to search the container registry (this is not supported by most third-party registries including Docker Hub, GitLab Container Registry,  Google Cloud Registry, etc..)",
            Checked = config.AllowDockerRepositoryListing ?? false
        };

        // A null stored value shows as checked, because Save stores the checked state as null.
        var chkNoLibraryPrefix = new AhCheckboxInput
        {
            LabelText = "Do not use library/ prefix for repositories without namespaces (this may be required for some container registries like  Microsoft Container Registry)",
            Checked = config.NoLibraryPrefix ?? true
        };
        chkNoLibraryPrefix.LabelAttributes.Add("title",
            "Some container registries, including Microsoft Container Registry, do not automatically add library/ to requests for containers that don't specify a namespace.");

        var chkExactMatchOnly = new AhCheckboxInput
        {
            LabelText = "Exact package name match only (use this when the npm search API is not supported. Azure DevOps and GitLab currently do not support the npm search API)",
            Checked = config.ExactMatchOnly ?? false
        };

        var pnlPypi = new InfoBox(
            InfoBoxType.Information,
            "When connecting to another PyPI feed in ProGet, be sure to remove \"/Simple\" from the end of the API URL when inputting it into the ", new I("Connector URL"), " field.")
        { Visible = this.FeedType == Data.Domains.FeedTypes.PyPI };

        var txtPypiSimpleApiUrl = new AhTextInput
        {
            Placeholder = "simple/ (unless connector URL ends with simple/)",
            Value = config.PypiSimpleApi,
        };

        var chkMavenExactMatchOnly = new AhCheckboxInput
        {
            LabelText = "Exact package name match only (use this when the Maven Nexus Index is not supported).",
            Checked = config.ExactMatchOnly ?? false
        };

        // A null stored period shows as an empty box, meaning the default.
        var txtCondaCachePeriod = new AhTextInput
        {
            Placeholder = "default",
            Value = config.CondaMinCachePeriod?.ToString() ?? string.Empty,
            Type = ValidationType.Number
        };
        var fldCondaCachePeriod = new SlimFormField("Minimum cache period (minutes):", txtCondaCachePeriod)
        {
            Visible = this.FeedType == CondaConnectorProvider.FeedType,
            Category = "Advanced",
            HelpText = "The minimum number of minutes to wait before ProGet checks the remote server to see if the local cache needs to be updated. When set to default, this will currently be 60 minutes for the public repository and 10 minutes for any other repository."
        };

        // The stored value is nullable; only an explicit true checks the box.
        var chkOmitInvalidPackages = new AhCheckboxInput
        {
            LabelText = "Skip packages that have invalid metadata instead of displaying an error",
            Checked = config.OmitInvalidPackages == true
        };

        // A distribution is required only for Debian connectors, the only type that shows this
        // field.
        var txtDistro = new AhTextInput
        {
            MaxLength = 50,
            Required = this.FeedType == DebianConnectorProvider.FeedType,
            Value = config.Distro,
            Placeholder = "e.g. jammy, buster, bullseye-backports, etc."
        };

        var txtComponents = new AhTextInput
        {
            MaxLength = 1000,
            Placeholder = "all",
            Value = config.Components
        };

        // Lists feeds of the same feed type that the user may manage connectors for, by name,
        // preselecting AddToFeedId and any feed already linked.
        var ddlFeeds = new Select2(
            DB.Feeds_GetFeeds(YNIndicator.No).Where(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, f.Feed_Id) && f.FeedType_Name == this.FeedType).OrderBy(f => f.Feed_Name).Select(
                f => new Option(f.Feed_Name, f.Feed_Id.ToString(), selected: f.Feed_Id == this.AddToFeedId || associatedFeeds.Any(feed => feed.Feed_Id == f.Feed_Id))
            )
        )
        {
            // Several feeds can be linked at once.
            AllowMultiple = true,
            SelectedValues = associatedFeeds.Select(f => f.Feed_Id.ToString()).ToArray()
        };

        var btnSubmit = new PostBackButtonLink(
            "Save",
            () =>
            {
                // The connector row and all link changes share one context and transaction,
                // committed only after the last write.
                using var context = new DB.Context();
                context.BeginTransaction();
                // Credentials and the bearer flag are stored only for Basic or Bearer; choosing
                // Anonymous clears all three.
                if (ddlAuthMode.SelectedValue != "anonymous")
                {
                    config.UserName = txtUserName.Value;
                    config.Password = txtPassword.Password.Unprotect();
                    config.UseBearerAuth = ddlAuthMode.SelectedValue == "bearer";
                }
                else
                {
                    config.UserName = config.Password = null;
                    config.UseBearerAuth = null;
                }

                // Relies on the required Number validation on the timeout box.
                config.Timeout = int.Parse(txtTimeout.Value);
                config.StripSymbols = chkStripSymbolsFromConnectorPackages.Checked;
                config.OmitInvalidVersions = chkOmitInvalidVersions.Checked;
                // The Helm checkbox loads from and saves to OmitInvalidPackages, separately from
                // the NuGet OmitInvalidVersions setting.
                config.OmitInvalidPackages = chkOmitInvalidPackages.Checked;
                // NullIf keeps defaults as null: checked listing stores true and unchecked stores
                // null, while for the prefix option checked stores null and unchecked stores
                // false.
                config.AllowDockerRepositoryListing = chkAllowDockerRepositoryListing.Checked.NullIf(false);
                config.NoLibraryPrefix = chkNoLibraryPrefix.Checked.NullIf(true);
                // The npm and Maven checkboxes share one ExactMatchOnly setting; only the checkbox
                // for the current feed type is visible, so only that one is read.
                config.ExactMatchOnly = (this.FeedType == MavenConnectorProvider.FeedType ? chkMavenExactMatchOnly.Checked : chkExactMatchOnly.Checked).NullIf(false);
                // Converts the Conda box back into the nullable cache period, the reverse of how
                // the box was filled.
                config.CondaMinCachePeriod = txtCondaCachePeriod.Value.ParseInt();
                // Whitespace-only input becomes null after trimming; the PyPI value below isn't
                // trimmed, so only an exactly empty box becomes null.
                config.Distro = txtDistro.Value.Trim().NullIf(string.Empty);
                config.Components = txtComponents.Value.Trim().NullIf(string.Empty);
                config.PypiSimpleApi = txtPypiSimpleApiUrl.Value.NullIf(string.Empty);

                // A null ConnectorId creates a row and a set one updates it; the returned id is
                // used for every feed link below.
                var newConnectorId = context.Connectors_CreateOrUpdateConnector(
                    this.FeedType,
                    txtConnectorName.Value,
                    txtConnectorUrl.Value,
                    config.ToXml(),
                    this.ConnectorId
                );

                // A connector opened from one feed is linked to that feed only, leaving any other
                // links untouched.
                if (this.AddToFeedId != null)
                {
                    context.Feeds_AddFeedConnector(this.AddToFeedId, newConnectorId);
                }
                else
                {
                    // Adds links only for selected feeds not yet linked; for example, with feeds 1
                    // and 2 linked and 2 and 3 selected, feed 3 is added and feed 1 is removed
                    // below.
                    var feedIds = ddlFeeds.SelectedValues.Select(int.Parse).ToArray();
                    foreach (var feedId in feedIds)
                    {
                        if (!associatedFeeds.Any(f => f.Feed_Id == feedId))
                            context.Feeds_AddFeedConnector(feedId, newConnectorId);
                    }

                    // associatedFeeds may include feeds the user cannot manage and so cannot see
                    // in the picker; those are absent from the selection and are left linked.
                    foreach (var feed in associatedFeeds)
                    {
                        // A link is removed only if the feed was deselected and the user may
                        // manage connectors for that feed.
                        if (!feedIds.Any(f => f == feed.Feed_Id) && WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, feed.Feed_Id))
                            context.Feeds_DeleteFeedConnector(feed.Feed_Id, newConnectorId);
                    }
                }

                context.CommitTransaction();
                // Runs after the commit, so the dispatcher and the index update see the saved
                // connector.
                ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatcher");
                CachedIndexFileMan.QueueBackgroundUpdate(newConnectorId.GetValueOrDefault());

                this.CloseModalWindow(refreshParent: true);
            }
        );

        // The credential fields hide whenever the authentication selection is Anonymous.
        var hdnCredentials = new Hideable(new Div(new SlimFormField("User name:", txtUserName), new SlimFormField("Password:", txtPassword)));
        hdnCredentials.Add(Hideable.HideIf(ddlAuthMode, "anonymous"));

        // Builds the form in display order; the Debian download warning appears only when
        // creating, and the timeout moves to the General category only for Debian.
        this.MainContent.Add(
            pnlPypi,
            new InfoBox(InfoBoxType.Warning, "When connecting to an official distro repository, ProGet will periodically download the index file. This can take 30-60+ seconds, and the page will only report \"Loading Packages...\"; you may get a database lock error if you refresh, but it should eventually work. We will improve this experience in a future version of ProGet!")
            {
                Visible = this.FeedType == DebianConnectorProvider.FeedType && this.ConnectorId == null
            },
            new SlimFormField("Feed type:", FeedTypes.GetName(this.FeedType)) { Category = "General" },
            new SlimFormField("Connector name:", txtConnectorName),
            new SlimFormField("Connector URL:", txtConnectorUrl)
            {
                HelpText = "The connector URL is the endpoint of a remote feed. For new connectors, selecting a feed type will automatically set the connector URL to the default endpoint for that feed type."
            },
            new SlimFormField("Distribution:", txtDistro) { Visible = this.FeedType == DebianConnectorProvider.FeedType },
            new SlimFormField("Components:", txtComponents) { Visible = this.FeedType == DebianConnectorProvider.FeedType },
            new SlimFormField("Authentication:", ddlAuthMode),
            hdnCredentials,
            new SlimFormField("Timeout (seconds):", txtTimeout) { Category = this.FeedType == DebianConnectorProvider.FeedType ? null : "Advanced" },
            fldCondaCachePeriod,
            new SlimFormField("Advanced options:",
                new Div(chkOmitInvalidPackages) { Visible = this.FeedType == HelmConnectorProvider.FeedType},
                new Div(new Div(chkStripSymbolsFromConnectorPackages), new Div(chkOmitInvalidVersions)) { Visible = this.FeedType == NuGetConnectorProvider.FeedType},
                new Div(new Div(chkAllowDockerRepositoryListing), new Div(chkNoLibraryPrefix)) { Visible = this.FeedType == DockerConnectorProvider.FeedType},
                new Div(new Div(chkExactMatchOnly)) { Visible = this.FeedType == NpmConnectorProvider.FeedType},
                new Div(new Div(txtPypiSimpleApiUrl)) { Visible = this.FeedType == PyPIConnectorProvider.FeedType},
                new Div(new Div(chkMavenExactMatchOnly)) { Visible = this.FeedType == MavenConnectorProvider.FeedType}
            )
            {
                // The field is shown only for feed types that have an options Div above.
                Category = "Advanced",
                Visible = this.FeedType == NuGetConnectorProvider.FeedType ||
                    this.FeedType == MavenConnectorProvider.FeedType ||
                    this.FeedType == DockerConnectorProvider.FeedType ||
                    this.FeedType == NpmConnectorProvider.FeedType ||
                    this.FeedType == PyPIConnectorProvider.FeedType ||
                    this.FeedType == HelmConnectorProvider.FeedType
            },
            new SlimFormField("Associated feeds:", ddlFeeds),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(SelectNewConnectorTypePage.BuildUrl(null), "Change Feed Type") { Visible = this.AddToFeedId == null, Color = ButtonColor.Warning }),
                btnSubmit,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Does nothing; this page checks privileges in CreateChildControls, where it knows whether it
    /// is creating or editing.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }

    /// <summary>
    /// Adds this page's own stylesheet.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        // no base call
        this.IncludeClientResource(new StylesheetResource("/pages/connectors/editconnectorpage.cs.css"));
    }
}
