/*
 * Runs a multi-step modal wizard that creates a feed, keeping all of its state in the query
 * string. FeedType, Step and ConnectToFeed are the only values carried between requests, and
 * BuildUrl copies forward whichever of them a link does not set. CreateChildControls picks one
 * local page builder by Step. The choice pages only link onward; the other-server page saves a
 * connector before moving on, and the naming page creates the feed or feeds, the group assignment
 * and the connector link inside one database transaction. Afterwards the user reaches the nested
 * FeedCreatedPage to set scanning features, or the modal closes onto the package list or the
 * replication overview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Replication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Diagnostics;
using Privobex.Packaging.VersionStrings;
using Privobex.Extensibility.UserDirectories;
using Privobex.UPack.Packaging;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Feeds.PhpComposer;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.Feeds.Conda;
using Privobex.UPack.Feeds;
using Privobex.ProGet.Feeds.AssetDirectories;
using Privobex.ProGet.Feeds.NuGet.Providers;
using Privobex.Net.Dns;
using ProGetWebApp.Localization.Views.Feeds.CreateNewFeedPage;
using static ProGetWebApp.Localization.Views.Feeds.CreateNewFeedPage.ConfigurePage;
#nullable enable
namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    /// <summary>
    /// Access is checked through IPrivilegesValidator rather than a SecuredTaskRequired attribute,
    /// because the right to create a feed depends on the group, and the group is chosen only on the
    /// naming step.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/feed/new/configure23")]
    internal sealed class CreateNewFeedModalPage23 : ProGetSimplePageBase, IPrivilegesValidator
    {
        /// <summary>
        /// Required on every step. CreateChildControls looks up the matching type info with First,
        /// so a value with no entry in GetFeedTypes throws instead of rendering a page.
        /// </summary>
        [QueryStringArgument]
        public ProGetFeedType FeedType { get; set; }
        /// <summary>
        /// When the query string leaves it out, it keeps the enum default Initial, which falls
        /// through the dispatch to the main choice page.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public NavigationStep Step { get; set; }
        /// <summary>
        /// What this id means depends on Step: after ProGetSelfSelect it is the id of the chosen
        /// source feed, and after AnotherFeed it is the id of the connector just created. Both
        /// naming branches read it with the null-forgiving operator.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ConnectToFeed { get; set; }

        /// <summary>
        /// Sets only FeedType, so the wizard opens with Step at Initial and ConnectToFeed null.
        /// </summary>
        public static string BuildUrl(ProGetFeedType type) => HttpArgumentProvider.BuildUrl<CreateNewFeedModalPage23>(Arg(nameof(FeedType), type));

        /// <summary>
        /// Arguments left null keep the current page's values, so each step carries FeedType and
        /// ConnectToFeed forward.
        /// </summary>
        private string BuildUrl(NavigationStep? step = null, int? connectToFeed = null)
            => HttpArgumentProvider.BuildUrl<CreateNewFeedModalPage23>(
                Arg(nameof(this.FeedType), this.FeedType),
                Arg(nameof(this.ConnectToFeed), connectToFeed ?? this.ConnectToFeed),
                Arg(nameof(this.Step), step ?? this.Step)
            );

        /// <summary>
        /// The local page builders below capture feedInfo, the wording variables and skipGuidance.
        /// Their postback handlers therefore use the values computed on the request that handles
        /// the postback, not values held from an earlier render.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Only the enum value is compared here. Later checks rely on DomainTypeName, Name,
            // GalleryName and IsNuGetType from the same entry.
            var feedInfo = FeedTypeInfo.GetFeedTypes().First(t => t.Type == this.FeedType);
            // These feed types skip the guided connector steps and go straight to naming, whatever
            // Step says.
            var skipGuidance = feedInfo.Type == ProGetFeedType.AssetDirectory || feedInfo.Type == ProGetFeedType.Generic || feedInfo.Type == ProGetFeedType.PackageStore || feedInfo.Type == ProGetFeedType.Debian;

            // Lower-case plural noun placed inside sentences, so a Maven feed reads "cache and
            // filter free/open-source artifacts" while most types read "packages".
            string w_packages;
            switch (feedInfo.Type)
            {
                case ProGetFeedType.Maven:
                    w_packages = "artifacts";
                    break;
                case ProGetFeedType.Docker:
                    w_packages = "container images";
                    break;
                default:
                    w_packages = "packages";
                    break;
            }

            // Capitalised singular noun used in titles, for example "Create a Container Image
            // Approval Workflow?" for the Docker type.
            string w_Package;
            switch (feedInfo.Type)
            {
                case ProGetFeedType.Maven:
                    w_Package = "Artifact";
                    break;
                case ProGetFeedType.Docker:
                    w_Package = "Container Image";
                    break;
                default:
                    w_Package = "Package";
                    break;
            }

            // Dispatch by step; any value not matched, including Initial, shows the main choice
            // page.
            if (skipGuidance)
            {
                // For these types Step is ignored, so the naming page renders with whatever Step
                // the URL holds, usually Initial. The feed is then created without a connector,
                // and skipGuidance sends the user straight to its package list.
                this.CreateFeedNamePage();
            }
            else if (this.Step == NavigationStep.GallerySelect)
            {
                // Asks whether to create one feed or an unapproved/approved pair. Both answers
                // lead to the naming page, and from there the public gallery connector is
                // attached.
                this.CreateGalleryConnectorPage();
            }
            else if (this.Step == NavigationStep.Gallery1FeedName)
            {
                // The one-feed and two-feed gallery steps share the naming page. Step later
                // decides whether a second name input, a second feed and the promotion link are
                // added.
                this.CreateFeedNamePage();
            }
            else if (this.Step == NavigationStep.Gallery2FeedNames)
            {
                this.CreateFeedNamePage();
            }
            else if (this.Step == NavigationStep.ProGetSelect)
            {
                // Second-level choice among a feed on this server, a different server, or
                // replication.
                this.CreateFromProGetPage();
            }
            else if (this.Step == NavigationStep.ProGetSelfSelect)
            {
                // Lists this server's feeds of the same type so that one of them can become the
                // connector source.
                this.CreateFromProGetSelfPage();
            }
            else if (this.Step == NavigationStep.ProGetSelfNameFeed)
            {
                // Reached with ConnectToFeed holding the chosen source feed id. The naming
                // postback turns that id into a connector URL.
                this.CreateFeedNamePage();
            }
            else if (this.Step == NavigationStep.ProGetReplNameFeed)
            {
                // No connector is made for replication. After naming, the modal closes onto the
                // replication overview.
                this.CreateFeedNamePage();
            }
            else if (this.Step == NavigationStep.AnotherFeed)
            {
                // Collects the endpoint URL and credentials, probes the endpoint during
                // validation, then saves a connector before naming.
                this.CreateConnectFromOtherServerPage();
            }
            else if (this.Step == NavigationStep.AnotherFeedName)
            {
                // Reached with ConnectToFeed holding the new connector id, which is attached to
                // the created feed.
                this.CreateFeedNamePage();
            }
            else if (this.Step == NavigationStep.None)
            {
                // The "No Connectors" choice produces an empty feed. Because this step is not one
                // of the gallery or other-feed steps, vulnerability and license scanning stay at
                // their config defaults.
                this.CreateFeedNamePage();
            }
            else
            {
                this.CreateMainChoicePage();
            }

            // Entry page of the guided flow. Each option is a plain link that sets Step, and
            // nothing is saved here.
            void CreateMainChoicePage()
            {
                // The small note links to the older creation page with the same FeedType, so a
                // user can switch flows without choosing the type again.
                this.MainContent.Add(
                    new CuteInfoBox($"Let's Create a {feedInfo.Type} Feed", $"First, select the primary source for {w_packages} in this feed. This will create a \"connector\" on the feed that you can change later. After that, you'll name the feed and select features to use. ", feedInfo.Type == ProGetFeedType.NuGet ? "create-feed-nuget.svg" : "create-feed-generic.svg"),
                    new PickList2(CreateChoicePickList()),
                    new P { Style = "font-size:12px" }.AddRange(new I("This is a preview of ProGet 2023's feed creation UI. You can ", new A(CreateNewFeedModalPage.BuildUrl(this.FeedType), "use the old page"), " if you'd prefer.")),
                    new ActionButtonContainer(new CloseModalButtonLink("Cancel"))
                );

                // An iterator, so the options are produced lazily when PickList2 enumerates them.
                IEnumerable<PickListItem2> CreateChoicePickList()
                {
                    // Types without a public gallery get three options instead of four.
                    if (feedInfo.HasPublicGallery)
                    {
                        yield return new PickListItem2(this.BuildUrl(NavigationStep.GallerySelect), $"Connect to {feedInfo.GalleryName}", $"Connect to {feedInfo.GalleryName} to cache and filter free/open-source {w_packages}.");
                    }

                    // Leads to the second-level page, which can in turn reach AnotherFeed as well.
                    yield return new PickListItem2(this.BuildUrl(NavigationStep.ProGetSelect), "Connect to a ProGet Feed", $"Aggregate or promote {w_packages} across feeds, or connect to another ProGet server to replicate or migrate {w_packages}.");

                    // Goes straight to the connection form, skipping the choice among kinds of
                    // sources.
                    yield return new PickListItem2(this.BuildUrl(NavigationStep.AnotherFeed), "Connect to Another Feed", $"Connect to a different public or private {feedInfo.Type} feed to import or cache {w_packages}.");

                    // Step None sends the user directly to naming, with no connector to set up.
                    yield return new PickListItem2(this.BuildUrl(NavigationStep.None), $"No Connectors (private {w_packages} only)", $"This will create an empty {feedInfo.Type} feed where you can upload/publish {w_packages}. You add connectors later.");
                }
            }

            // The Back link sets Step to Initial and still carries FeedType forward through
            // BuildUrl.
            void CreateGalleryConnectorPage()
            {
                this.MainContent.Add(
                    new CuteInfoBox($"Do you want to create a {w_Package} Approval Workflow?", $"A package approval process is like code review, but for free and open-source {w_packages}. This will give you full control over the packages you're using, but requires that you promote packages from an \"unapproved\" feed to an \"approved\" feed.", "package-approval.svg"),
                    new PickList2(
                        new PickListItem2(this.BuildUrl(NavigationStep.Gallery1FeedName), "No, Create One Feed", $"Recommended for first-time ProGet users, this will create a single {feedInfo.Type} feed. " + $"You can create an approval workflow later."),
                        new PickListItem2(this.BuildUrl(NavigationStep.Gallery2FeedNames), "Yes, Create Two Feeds", $"This will create an \"unapproved\" and \"approved\" feed that you can promote packages to.")
                    ),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(this.BuildUrl(NavigationStep.Initial), "« Back") { Color = ButtonColor.Secondary, Solid = false }
                        ),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }

            // Its second option leads to the same AnotherFeed form as the main page's third
            // option, and its third option skips connector setup entirely.
            void CreateFromProGetPage()
            {
                this.MainContent.Add(
                    new CuteInfoBox("Connect to a ProGet Feed", $"You can connect to a ProGet feed on this server, or another server. ", "connect-proget.svg"),
                    new PickList2(
                        new PickListItem2(this.BuildUrl(NavigationStep.ProGetSelfSelect), "Connect to Feed on this server", $"Promote {w_packages} across feeds or aggregate multiple {w_packages} into a single feed."),
                        new PickListItem2(this.BuildUrl(NavigationStep.AnotherFeed), $"Connect to a different ProGet server", $"Migrate {w_packages} from another instance or aggregate packages from multiple ProGet servers. "),
                        new PickListItem2(this.BuildUrl(NavigationStep.ProGetReplNameFeed), "Replicate Feed from another Server", $"Synchronize {w_packages} with another ProGet instance. This requires a ProGet Enterprise license.")
                    ),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(this.BuildUrl(NavigationStep.Initial), "« Back") { Color = ButtonColor.Secondary, Solid = false }),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }

            void CreateFromProGetSelfPage()
            {
                // Each option's value is the feed id as a string. Only feeds the user may view and
                // whose type name matches this feed type are listed, after a leading blank option.
                var ddlOtherFeeds = new Select(
                    new Option(),
                    FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.Feeds_View).Where(f => f.FeedType_Name == feedInfo.DomainTypeName)
                        .Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()))
                );

                // The list always begins with one blank option, so a count of 1 means no other
                // feeds of this type are visible to the user; the selection form is still added
                // below the notice.
                if (ddlOtherFeeds.Items.Count == 1)
                {
                    // The Back link returns to Initial rather than to ProGetSelect, the page that
                    // linked here.
                    this.MainContent.Add(
                        new CuteInfoBox($"No Other {feedInfo.Name} Feeds", $"There are no other {feedInfo.Name} Feeds configured on this server. ", "shrug.svg"),
                        new ActionButtonContainer(
                            new LeftAlignedButtonContainer(new ButtonLink(this.BuildUrl(NavigationStep.Initial), "« Back") { Color = ButtonColor.Secondary, Solid = false }),
                            new CloseModalButtonLink("Cancel")
                        )
                    );
                }

                this.MainContent.Add(
                    new CuteInfoBox("Connect to a ProGet Feed", $"Select the {feedInfo.Name} feed you'd like to create a connector for. You can edit or add additional connectors later.", "create-connection.svg"),
                    new SlimFormField("Connect to feed:", ddlOtherFeeds),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(this.BuildUrl(NavigationStep.Initial), "« Back") { Color = ButtonColor.Secondary, Solid = false }),
                        new PostBackButtonLink(
                            "Name Feed »",
                            () =>
                            {
                                // The selected value is the feed id text from the dropdown. The
                                // redirect keeps FeedType and puts that id into ConnectToFeed.
                                var otherFeedId = AH.ParseInt(ddlOtherFeeds.SelectedValue);

                                // A blank choice parses to null and the postback does nothing,
                                // leaving the user on this page.
                                if (otherFeedId != null)
                                    this.RedirectAndCompleteRequest(this.BuildUrl(NavigationStep.ProGetSelfNameFeed, otherFeedId));
                            }
                        ),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }

            void CreateConnectFromOtherServerPage()
            {
                // The connector name is required and limited to 100 characters. The placeholder
                // suggests a host-and-path style name ending in the lower-cased domain type name.
                var txtConnectorName = new AhTextInput
                {
                    Required = true,
                    Placeholder = "e.g. other.server.corp/" + feedInfo.DomainTypeName.ToLower(),
                    MaxLength = 100,
                    ServerValidate = val =>
                    {
                        // Connector names only need to be unique within a feed type, so the same
                        // name can exist for another type.
                        if (Data.DB.Connectors_GetConnectors().Any(c => c.Connector_Name == val && c.FeedType_Name == feedInfo.DomainTypeName))
                            return new ValidationResults(false, "A connector with this feed type and name already exists.");
                        // Any name not already used by a connector of this domain type passes, for
                        // example a name that exists only under another type.
                        return true;
                    } 
                };

                var txtConnectorUrl = new AhTextInput
                {
                    Required = true,
                    MaxLength = 250,
                    Pattern = @"^[hH][tT][tT][pP][sS]?://[^/]+.*",
                    ValueValidationMessage = "URL must start with http:// or https://",
                    GetAutoCompleteValues = (input, context) =>
                    {
                        // Read on each autocomplete request. For types that fill the list below
                        // with fixed URLs, this value is read but not used.
                        var defaultUrl = Connector.GetConnectorDefaults(feedInfo.Type).EndpointUrl;
                        List<string> items;
                        // Only this type offers a fixed list of several registry URLs. Every other
                        // type suggests just its single default endpoint.
                        if (feedInfo.Type == ProGetFeedType.Docker)
                        {
                            items = new List<string>();
                            items.Add("https://registry.hub.docker.com");
                            items.Add("https://mcr.microsoft.com");
                            items.Add("https://gcr.io");
                            items.Add("https://k8s.gcr.io");
                        }
                        else
                        {
                            items = new List<string>();
                            items.Add(defaultUrl);
                        }

                        // Null entries are dropped because a feed type may have no default
                        // endpoint; an empty input lists every suggestion.
                        return Task.FromResult(items.Where(i => i != null && (string.IsNullOrWhiteSpace(input) || i.Contains(input, StringComparison.OrdinalIgnoreCase))));
                    }
                };

                // The option values "none", "basic" and "bearer" are compared later: "none" hides
                // the credential fields, and "bearer" sets UseBearerAuth.
                var ddlAuthMode = new Select(
                    new Option("None (Anonymous Access)", "none"),
                    new Option("Basic Authentication", "basic"),
                    new Option("Bearer Authentication (npm only)", "bearer") { Visible = feedInfo.Type == ProGetFeedType.NPM }
                );

                // The username and password feed both the live endpoint probe and the saved
                // connector config.
                var txtUserName = new AhTextInput();

                var txtPassword = new AhPasswordInput { Placeholder = "" };

                // Set after construction because it reads the username and password inputs, which
                // are created after the URL input. The endpoint is probed live during validation,
                // so an unreachable URL or rejected credentials block the step.
                txtConnectorUrl.ServerValidateAsync = async val =>
                {
                    // The probe connector is built from the values as posted, so validation tests
                    // exactly the URL and credentials that the postback handler then saves.
                    var connector = Connector.CreateConnector(feedInfo.Type, txtConnectorUrl.Value, AH.NullIf(txtUserName.Value, ""), AH.NullIf(txtPassword.PasswordValue, ""));

                    // A fresh sink is used for each validation, so only messages from this one
                    // health check end up in the error text.
                    var logger = new ErrorCatcherLogSink();
                    var testResult = await connector.GetHealthInfoAsync(logger);

                    // "E" marks a failed health check; the error-level log messages collected
                    // during the check become the validation text.
                    if (testResult.StatusCode == "E")
                    {
                        return new ValidationResults(false, logger.ToString());
                    }

                    return true;
                };

                // The credential block is wrapped in Hideable with HideIf on the auth dropdown, so
                // it is hidden only while "none" is selected.
                this.MainContent.Add(
                    new CuteInfoBox("Connect to a Another Feed", $"Enter the Endpoint URL and authentication for the {feedInfo.Name} feed you'd like to create a connector for. " + $"You can edit or add additional connectors later.", "create-connection.svg"),
                    new SlimFormField("Connector name:", txtConnectorName),
                    new SlimFormField("Endpoint URL:", txtConnectorUrl),
                    new SlimFormField("Authentication:", ddlAuthMode),
                    new Hideable(new Div(
                        new SlimFormField("Username:", txtUserName),
                        new SlimFormField("Password:", txtPassword)
                    )) { Hideable.HideIf(ddlAuthMode, "none") },
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(this.BuildUrl(NavigationStep.Initial), "« Back") { Color = ButtonColor.Secondary, Solid = false }),
                        new PostBackButtonLink(
                            "Name Feed »",
                            () =>
                            {
                                // IsValid covers the required checks, the URL pattern and both
                                // server validators. The async health probe must have passed
                                // before anything is written.
                                if (this.IsValid)
                                {
                                    // UseBearerAuth is true only for the bearer choice and null
                                    // otherwise, never false. The username and password are copied
                                    // whatever the auth mode.
                                    var config = new ConnectorConfig()
                                    {
                                        FilterMode = ConnectorFilterMode.SpecificFeed,
                                        UserName = txtUserName.Value,
                                        Password = txtPassword.Password,
                                        UseBearerAuth = ddlAuthMode.SelectedValue == "bearer" ? true : null
                                    };

                                    // The connector is saved here, before the feed exists. The
                                    // naming step only links it by the id carried in the URL.
                                    var connectorId = Data.DB.Connectors_CreateOrUpdateConnector(
                                        feedInfo.DomainTypeName,
                                        txtConnectorName.Value,
                                        txtConnectorUrl.Value,
                                        config.ToXml()
                                    );
                                    // The job dispatcher is woken so the new connector is picked
                                    // up without waiting for its next scheduled run.
                                    ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatcher");
                                    // The connector id travels in ConnectToFeed to the naming
                                    // step, where it is attached to the new feed.
                                    this.RedirectAndCompleteRequest(this.BuildUrl(NavigationStep.AnotherFeedName, connectorId));
                                }
                            }
                        ),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }

            void CreateFeedNamePage()
            {
                // The suggested name comes from localised text per type. Types without their own
                // entry use the Internal text built from the lower-cased type name.
                var defaultName = feedInfo.Type == ProGetFeedType.Docker ? ConfigurePage.SuggestedName.Docker.Value
                    : feedInfo.Type == ProGetFeedType.ProGet ? ConfigurePage.SuggestedName.Universal.Value
                    : feedInfo.Type == ProGetFeedType.AssetDirectory ? ConfigurePage.SuggestedName.Asset.Value
                    : ConfigurePage.SuggestedName.Internal(feedInfo.Type.ToString().ToLower()).Value;
                // The placeholder depends on the step, so a Gallery1FeedName step for the NuGet
                // type shows "e.g. public-nuget".
                var txtFeedName = new AhTextInput
                {
                    Required = true,
                    MaxLength = 50,
                    Placeholder = this.Step switch
                    {
                        NavigationStep.Gallery2FeedNames => $"e.g. unapproved-{feedInfo.Type.ToString().ToLower()}",
                        NavigationStep.Gallery1FeedName => $"e.g. public-{feedInfo.Type.ToString().ToLower()}",
                        NavigationStep.ProGetReplNameFeed => "use same name as replication source (recommended)",
                        _ => defaultName
                    },
                    ServerValidate = value =>
                    {
                        // Validation checks the trimmed name, and creation trims the value in the
                        // same way, so the checked name and the stored name match.
                        var trimmedName = value.Trim();
                        // A name that changes under URL escaping would not survive as a path
                        // segment of the endpoint URL, so it is rejected; for example "my feed"
                        // escapes to "my%20feed".
                        if (Uri.EscapeDataString(trimmedName) != trimmedName)
                        {
                            return new ValidationResults(false, ConfigurePage.InvalidName.Value);
                        }
                        // Uniqueness is case-insensitive, so "Public-NuGet" clashes with an
                        // existing "public-nuget".
                        if (FeedCache.GetFeeds().Any(f => string.Equals(f.Feed_Name, trimmedName, StringComparison.OrdinalIgnoreCase)))
                        {
                            return new ValidationResults(false, ConfigurePage.NonUniqueName.Value);
                        }
                        return default;
                    }
                };
                // Required only in the two-feed flow. A name equal to the first one, compared
                // without case ("Feed-A" against "feed-a"), is rejected. Any other value goes
                // through the first input's validator, so the escaping and uniqueness rules apply
                // to both names.
                var txtSecondFeedName = new AhTextInput
                {
                    Required = this.Step == NavigationStep.Gallery2FeedNames,
                    MaxLength = 50,
                    Placeholder = $"e.g. approved-{feedInfo.Type.ToString().ToLower()}",
                    ServerValidate = value => !string.Equals(txtFeedName.Value, value, StringComparison.OrdinalIgnoreCase) ? txtFeedName.ServerValidate(value) : new ValidationResults(false, ConfigurePage.NonUniqueName.Value)
                };

                // Only groups where the user may create feeds are offered.
                var groups = Data.DB.FeedGroups_GetGroups().Where(g => SecurityPrivileges.IsAuthorized(UserContext.Current, ScopedTask.Create(ProGetSecuredTask.Feeds_Create, feedGroupId: g.FeedGroup_Id))).ToList();
                // Users without the global manage privilege must pick a group; when exactly one
                // group is allowed it is preselected.
                var createInGroupOnly = !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_ManageFeed);
                // The leading option's value is the empty string, and its label reads "(required)"
                // or "(none)" depending on createInGroupOnly.
                var ddlGroup = new Select(new Option(createInGroupOnly ? "(required)" : "(none)", string.Empty), groups.Select(g => new Option(g.FeedGroup_Name, g.FeedGroup_Id.ToString())));
                if (createInGroupOnly && groups.Count == 1)
                    ddlGroup.SelectedValue = groups[0].FeedGroup_Id.ToString();

                // Starts hidden. The create postback shows it when a group-restricted user leaves
                // the group blank.
                var ctlGroupRequired = new InfoBlock("Group is required.") { BlockType = InfoBlockType.Error, Visible = false };

                // Title wording only; "Feeds" appears only for the approval pair.
                var packagesName = this.Step == NavigationStep.Gallery2FeedNames ? "Feeds" : "Feed";

                this.MainContent.Add(
                    new CuteInfoBox(feedInfo.Type == ProGetFeedType.AssetDirectory ? "Name your Asset Directory" : $"Name your {feedInfo.Type} {packagesName}", "A name can only contain URL-friendly characters as the name will be used in an \"Endpoint URL\" for API (programmatic) access. You can rename a feed later or create \"alternate names\" as needed.", "name-feed.svg"),
                    new SlimFormField("Feed group:", new Div(ddlGroup, ctlGroupRequired)) { Visible = createInGroupOnly || groups.Any() }
                );

                // In the two-feed flow the first input names the unapproved feed and the second
                // names the approved feed.
                if (this.Step == NavigationStep.Gallery2FeedNames)
                {
                    this.MainContent.Add(
                        new SlimFormField("Unapproved " + w_packages + " name:", txtFeedName),
                        new SlimFormField("Approved " + w_packages + " name:", txtSecondFeedName)
                    );
                }
                else
                {
                    this.MainContent.Add(
                        new SlimFormField("Feed name:", txtFeedName)
                    );
                }

                // Back uses browser history instead of BuildUrl because the naming page can be
                // reached from many different steps.
                this.MainContent.Add(
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink("javascript:window.history.back()", "« Back") { Color = ButtonColor.Secondary, Solid = false }),
                        new PostBackButtonLink(
                            "Create Feed" + (this.Step == NavigationStep.Gallery2FeedNames ? "s" : ""), 
                            () =>
                            {
                            // An empty selection parses to null, which means no group unless the
                            // user may only create feeds inside a group.
                            var groupId = AH.ParseInt(ddlGroup.SelectedValue);
                            // Returning here renders the page again with the error visible, and
                            // nothing is written to the database.
                            if (groupId == null && createInGroupOnly)
                            {
                                ctlGroupRequired.Visible = true;
                                return;
                            }

                            // A user limited to group-scoped creation is rechecked against the
                            // posted group id, since the dropdown value comes back from the
                            // client.
                            if (createInGroupOnly)
                            {
                                // A group the user may not create in ends the postback silently,
                                // with no feed created and no message shown.
                                if (!SecurityPrivileges.IsAuthorized(UserContext.Current, ScopedTask.Create(ProGetSecuredTask.Feeds_Create, feedGroupId: groupId)))
                                    return;
                            }

                            // The config type follows the feed type. Every NuGet-family type gets
                            // NuGetFeedConfig, with UseApiV3 set only for the NuGet type itself.
                            FeedConfig config;
                            if (!feedInfo.IsNuGetType)
                            {
                                if (feedInfo.Type == ProGetFeedType.Docker)
                                {
                                    // New feeds of this type start with common blob storage turned
                                    // on.
                                    config = new DockerFeedConfig
                                    {
                                        UseCommonBlobStorage = true,
                                    };
                                }
                                else if (feedInfo.Type == ProGetFeedType.NPM)
                                {
                                    config = new NpmFeedConfig();
                                }
                                else if (feedInfo.Type == ProGetFeedType.Debian)
                                {
                                    config = new DebianFeedConfig();
                                }
                                else
                                {
                                    config = new FeedConfig();
                                }
                            }
                            else
                            {
                                config = new NuGetFeedConfig
                                {
                                    UseApiV3 = feedInfo.Type == ProGetFeedType.NuGet
                                };
                            }

                            // Vulnerability scanning and license detection start enabled only for
                            // feeds that pull from an outside source; the confirmation page lets
                            // the user change them.
                            if (this.Step == NavigationStep.Gallery1FeedName || this.Step == NavigationStep.Gallery2FeedNames || this.Step == NavigationStep.AnotherFeedName)
                            {
                                config.VulnerabilitiesEnabled = true;
                                config.LicensesEnabled = true;
                            }

                            // One context carries every write below so that they commit together.
                            var db = new Data.DB.Context();
                            db.BeginTransaction();

                            // The transaction covers feed creation, group assignment, the second
                            // feed and the connector link; if anything throws before the commit,
                            // none of the rows should persist, so caches are invalidated only
                            // after the commit.
                            int createFeedId = db.Feeds_CreateFeed(txtFeedName.Value.Trim(), feedInfo.DomainTypeName, Persistence.SerializeToPersistedObjectXml(config)) ?? throw new InvalidOperationException("Feeds_CreateFeed should have returned a feed id");
                            if (groupId != null)
                                db.Feeds_SetFeedGroup(createFeedId, groupId);

                            // Remains null unless the approved feed is created. It is then passed
                            // to FeedCreatedPage, where a non-null value switches the wording to
                            // plural.
                            int? promoteCreateFeedId = null;
                            if (this.Step == NavigationStep.Gallery1FeedName || this.Step == NavigationStep.Gallery2FeedNames)
                            {
                                if (this.Step == NavigationStep.Gallery2FeedNames)
                                {
                                    // The same config object is serialized for the approved feed,
                                    // so it inherits the vulnerability and license settings chosen
                                    // for the unapproved one.
                                    promoteCreateFeedId = db.Feeds_CreateFeed(txtSecondFeedName.Value.Trim(), feedInfo.DomainTypeName, Persistence.SerializeToPersistedObjectXml(config));
                                    if (groupId != null)
                                        db.Feeds_SetFeedGroup(promoteCreateFeedId, groupId);

                                    // This is set after the second feed's config has already been
                                    // serialized, so the approved feed's stored config is written
                                    // without it; the first feed's stored config is rewritten with
                                    // it below.
                                    config.PromoteToFeedId = promoteCreateFeedId;
                                    // Rewrites the first feed's stored config, which now holds the
                                    // approved feed's id as its promotion target.
                                    db.Feeds_SetFeedProperty(createFeedId, configXml: Persistence.SerializeToPersistedObjectXml(config));
                                }

                                // The connector defaults give the gallery's endpoint URL and the
                                // connector name used for it.
                                var (defaultUrl, defaultName) = Connector.GetConnectorDefaults(feedInfo.Type);

                                // An existing connector with the gallery's default name is reused
                                // rather than duplicated, so repeated feed creation against the
                                // same public gallery shares one connector.
                                var connectorId = db.Connectors_GetConnector(null, defaultName)?.Connector_Id;
                                if (connectorId == null)
                                {
                                    var connectorConfig = new ConnectorConfig
                                    {
                                        FilterMode = ConnectorFilterMode.SpecificFeed
                                    };

                                    connectorId = db.Connectors_CreateOrUpdateConnector(
                                        feedInfo.DomainTypeName,
                                        defaultName,
                                        defaultUrl,
                                        connectorConfig.ToXml()
                                    );
                                    // The dispatcher is woken only when a connector was actually
                                    // created, not when an existing one is reused.
                                    ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatcher");
                                }

                                // Only the first (unapproved) feed gets the gallery connector; the
                                // approved feed is meant to be filled by promotion.
                                db.Feeds_AddFeedConnector(createFeedId, connectorId.Value);
                            }
                            else if (this.Step == NavigationStep.ProGetSelfNameFeed)
                            {
                                // ConnectToFeed holds the chosen feed's id here; a connector to that
                                // feed's endpoint is reused by URL, or else created, and attached.
                                var otherFeed = Feed.GetFeed(this.ConnectToFeed!.Value);
                                // For the Docker feed type the URL is built from the current
                                // request's scheme and the feed's base URL. Other feeds use their
                                // API endpoint URL.
                                string url = otherFeed is DockerFeed dkf
                                    ? this.Context.Request.Url.Scheme + "://" + dkf.ProGetBaseUrl
                                    : otherFeed.ApiEndpointUrl;
                                // The match is on URL alone, compared without case, so a connector
                                // created earlier for the same source feed is reused.
                                var connectorId = db.Connectors_GetConnectors(null).FirstOrDefault(c => string.Equals(c.Connector_Url, url, StringComparison.OrdinalIgnoreCase))?.Connector_Id;
                                if (connectorId == null)
                                {
                                    // A new connector takes the source feed's name as its
                                    // connector name.
                                    connectorId = db.Connectors_CreateOrUpdateConnector(feedInfo.DomainTypeName, otherFeed.FeedName, url, new ConnectorConfig { FilterMode = ConnectorFilterMode.SpecificFeed }.ToXml());
                                    ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatcher");
                                }

                                db.Feeds_AddFeedConnector(createFeedId, connectorId.Value);
                            }
                            else if (this.Step == NavigationStep.AnotherFeedName)
                            {
                                // ConnectToFeed holds the connector id made by the previous step. If
                                // the URL lacks it, Value throws.
                                db.Feeds_AddFeedConnector(createFeedId, this.ConnectToFeed!.Value);
                            }

                            // Nothing above is visible to other requests until this commit.
                            db.CommitTransaction();

                            // The caches are cleared only after the commit, so the next read picks
                            // up the new feed and its group assignment.
                            FeedCache.Invalidate();
                            WebUserContext.ClearCache();

                            // Guidance-free feed types go straight to the package list, replicated
                            // feeds to replication, and all others to the feature confirmation
                            // page.
                            if (skipGuidance)
                            {
                                // The int id is cast to the FeedId type that the package list URL
                                // builder takes.
                                this.CloseModalWindow(ListPackagesPage.BuildUrl((FeedId)createFeedId));
                            }
                            else if (Step == NavigationStep.ProGetReplNameFeed)
                            {
                                this.CloseModalWindow(ReplicationOverviewPage.BuildUrl());
                            }
                            else
                            {
                                // Passes both ids. The approved feed id is null outside the
                                // two-feed flow.
                                this.RedirectAndCompleteRequest(FeedCreatedPage.BuildUrl(createFeedId, promoteCreateFeedId));
                            }
                        }
                        ),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }
        }

        /// <summary>
        /// Keeps only error-level messages so they can be shown as one validation message.
        /// </summary>
        internal sealed class ErrorCatcherLogSink : ILogSink
        {
            /// <summary>
            /// Collects one line per error message for the lifetime of a single health check.
            /// </summary>
            private readonly StringBuilder sb = new StringBuilder();

            void ILogSink.Log(IMessage message)
            {
                // Messages below error level are dropped, so a check that logs no errors leaves
                // the text empty.
                if (message.Level == MessageLevel.Error)
                    sb.AppendLine(message.Message);
            }

            /// <summary>
            /// Used as the validation message text when the health check fails.
            /// </summary>
            public override string ToString() => sb.ToString();
        }

        /// <summary>
        /// Only requires create rights in at least one group; the group actually chosen is checked
        /// when the feed is created.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            // very loose validation: IGNORE WebUserContext.SelectedFeedId
            if (!WebUserContext.CanCreateFeedInAtLeastOneFeedGroup())
                throw new SecuredTaskDeniedException(ProGetSecuredTask.Feeds_Create, WebUserContext.UserInfo?.Name);
        }

        /// <summary>
        /// Unlike the wizard, this page demands Feeds_Create through an attribute and is scoped to
        /// the new feed through IScopedByFeed.
        /// </summary>
        [ModalPage]
        [CanonicalUrl("/feed/new/confirm")]
        [SecuredTaskRequired(ProGetSecuredTask.Feeds_Create)]
        private sealed class FeedCreatedPage : ProGetSimplePageBase, IScopedByFeed
        {
            /// <summary>
            /// Exposes the query string id as the scope that privilege checks use.
            /// </summary>
            int? IScopedByFeed.FeedId => this.FeedId;

            [QueryStringArgument]
            public int FeedId { get; set; }

            [QueryStringArgument(IsOptional = true)]
            public int? SecondFeedId { get; set; }

            public static string BuildUrl(int feedId, int? secondFeedId) => HttpArgumentProvider.BuildUrl<FeedCreatedPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(SecondFeedId), secondFeedId)
            );

            protected override void CreateChildControls()
            {
                // The toggles below start from the stored config, so the scanning defaults set
                // during creation appear here already switched on.
                var createdFeed = Feed.GetFeed(this.FeedId);

                // SecondFeedId is set only by the two-feed flow and switches the wording to
                // plural.
                var title = this.SecondFeedId == null
                    ? $"The \"{createdFeed.FeedName}\" feed has been created!"
                    : "Your feeds have been created!";

                // Each toggle is shown only when the feed supports that feature, and the intro
                // text and save button are hidden when none apply.
                var chkVulnerabilitiesEnabled = new AhToggleButtonInput("Scan for Security Vulnerabilities") { DescriptionText = "Scan for vulnerabilities using the ProGet Vulnerability Central and allow assessment blocking rules.", Checked = createdFeed.FeedConfig.VulnerabilitiesEnabled };
                var chkLicensesEnabled = new AhToggleButtonInput("Detect Open-Source Licenses") { DescriptionText = "Detect & display open-open source licenses and allow license blocking rules.", Checked = createdFeed.FeedConfig.LicensesEnabled };
                var chkUseWithProjects = new AhToggleButtonInput("Track Package Usage across your Projects") { DescriptionText = "Enable detection across projects using ProGet's SCA feature.", Checked = createdFeed.FeedConfig.UseWithProjects };

                this.MainContent.Add(
                    new CuteInfoBox(title, $"Your {createdFeed.FeedTypeName} " + (this.SecondFeedId == null ? "feed is " : "feeds are ") + " ready to use right away.", "congrats.svg",
                    new P($"To help guide you on the next steps, select the features you'd like to enable or explore on this feed") { Visible = createdFeed.SupportsVulnerabilities || createdFeed.SupportsLicenseFilters || createdFeed.IsDevFeedType }
                    ),
                    new Div(chkVulnerabilitiesEnabled) { Visible = createdFeed.SupportsVulnerabilities },
                    new Div(chkLicensesEnabled) { Visible = createdFeed.SupportsLicenseFilters },
                    new Div(chkUseWithProjects) { Visible = createdFeed.IsDevFeedType },
                    new ActionButtonContainer(
                        new PostBackButtonLink("Set Feed Features", () =>
                        {
                            // The three toggles are copied into the config object that was loaded,
                            // before the whole config is serialised back.
                            createdFeed.FeedConfig.VulnerabilitiesEnabled = chkVulnerabilitiesEnabled.Checked;
                            createdFeed.FeedConfig.LicensesEnabled = chkLicensesEnabled.Checked;
                            createdFeed.FeedConfig.UseWithProjects = chkUseWithProjects.Checked;
                            // Saves the whole config back, so the three toggles replace whatever
                            // values the feed had.
                            Data.DB.Feeds_SetFeedProperty(createdFeed.FeedId, configXml: Persistence.SerializeToPersistedObjectXml(createdFeed.FeedConfig));
                            FeedCache.Invalidate();

                            // After saving, the modal closes onto the package list of the first
                            // feed, even when a second feed was created.
                            this.CloseModalWindow(ListPackagesPage.BuildUrl((FeedId)this.FeedId));
                        }) { Visible = createdFeed.SupportsVulnerabilities || createdFeed.SupportsLicenseFilters || createdFeed.IsDevFeedType }, 
                        new PostBackButtonLink("Close", () =>
                        {
                            // Closes without saving, which leaves the config exactly as it was
                            // stored during creation.
                            this.CloseModalWindow(ListPackagesPage.BuildUrl((FeedId)this.FeedId));
                        }) { Color = ButtonColor.Secondary, Solid = false })
                        );
            }
        }

        /// <summary>
        /// The values travel in the query string, so renaming a member breaks links already handed
        /// out for that step.
        /// </summary>
        public enum NavigationStep
        {
            /// <summary>
            /// Being first, Initial is the default that a missing Step argument takes.
            /// </summary>
            Initial,
            GallerySelect,
            Gallery1FeedName,
            Gallery2FeedNames,
            ProGetSelect,
            ProGetReplNameFeed,
            ProGetSelfSelect,
            ProGetSelfNameFeed,
            AnotherFeed,
            AnotherFeedName,
            /// <summary>
            /// Chosen by the "No Connectors" option; it leads to naming with no connector attached.
            /// </summary>
            None
        }
    }
}
