/*
 * Drives a multi-step modal wizard that creates one or two feeds of a given type, plus a
 * confirmation page for turning on scanning features. Each request rebuilds the page from
 * query-string state: FeedType picks the wording and which screens apply, Step picks the screen to
 * render, and ConnectToFeed carries a feed id or a connector id forward from an earlier screen.
 * Choice screens only link to the next Step. The two connector screens post back and then
 * redirect. The naming screen creates the feed, its connectors and any promotion link inside one
 * database transaction. After commit it either closes the modal or redirects to FeedCreatedPage,
 * which saves the chosen feature toggles into the feed's configuration.
 */
using System.Text;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Packages;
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

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    [ModalPage]
    [CanonicalUrl("/feed/new/configure23")]
    internal sealed class CreateNewFeedModalPage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Required on every request; CreateChildControls looks this value up among the known feed
        /// types, so each URL the wizard builds must carry it forward.
        /// </summary>
        [QueryStringArgument]
        public FeedType FeedType { get; set; }
        /// <summary>
        /// Defaults to Initial when absent, so the public BuildUrl(FeedType) entry point always
        /// lands on the first screen (or on the naming screen for types that skip guidance).
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public NavigationStep Step { get; set; } = NavigationStep.Initial;
        /// <summary>
        /// Holds a different kind of id depending on the step: for ProGetSelfNameFeed it is the id
        /// of an existing feed on this server, and for AnotherFeedName it is the id of the
        /// connector that was just created on the AnotherFeed screen.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ConnectToFeed { get; set; }

        /// <summary>
        /// Each value names one wizard screen; the values ending in Name or Names, plus None, all
        /// render the naming/configure screen, and the step that led there decides which connector
        /// is attached when the feed is created.
        /// </summary>
        public enum NavigationStep
        {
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
            ImportFeed,
            ImportFeedName,
            None
        }

        /// <summary>
        /// Entry URL for a feed type; Step and ConnectToFeed are left out, so the wizard starts
        /// fresh at Initial.
        /// </summary>
        public static string BuildUrl(FeedType type) => HttpArgumentProvider.BuildUrl<CreateNewFeedModalPage>(
            Arg("FeedType", type)
        );

        /// <summary>
        /// Null arguments fall back to the current property values, so FeedType and ConnectToFeed
        /// carry over from screen to screen. Example: on the ProGetSelfSelect screen with feed 12
        /// picked, BuildUrl(ProGetSelfNameFeed, 12) keeps the current FeedType, sets
        /// ConnectToFeed=12 and Step=ProGetSelfNameFeed.
        /// </summary>
        private string BuildUrl(NavigationStep? step = null, int? connectToFeed = null) => HttpArgumentProvider.BuildUrl<CreateNewFeedModalPage>(
            Arg("FeedType", this.FeedType),
            Arg("ConnectToFeed", connectToFeed ?? this.ConnectToFeed),
            Arg("Step", step ?? this.Step)
        );

        protected override void CreateChildControls()
        {
            // First throws InvalidOperationException when no registered feed type matches the
            // query-string value, so an unknown FeedType fails here before any controls are added.
            var feedInfo = FeedTypeInfo.GetFeedTypes().First(t => t.Type == this.FeedType);
            // Types in this list never see the guided connector screens: whatever Step says, they
            // go straight to the naming screen. Because Step then stays Initial, no connector is
            // attached and scanning flags stay at the config defaults when the feed is created.
            var skipGuidance = (
                feedInfo.Type == FeedType.Asset
                || feedInfo.Type == FeedType.Conda
                || feedInfo.Type == FeedType.PowerShell
                || feedInfo.Type == FeedType.Debian2
                || feedInfo.Type == FeedType.Debian
                || feedInfo.Type == FeedType.RubyGems
                || feedInfo.Type == FeedType.Gems
            );
            

            // Plural noun used inside sentences, e.g. "artifacts" for either Maven type; any type
            // not listed uses "packages".
            var w_packages = feedInfo.Type switch
            {
                FeedType.Docker => "container images",
                FeedType.Maven or FeedType.Maven2 => "artifacts",
                FeedType.Chart => "charts",
                FeedType.Crate => "crates",
                FeedType.Recipe => "recipes",
                _ => "packages"
            };

            // Capitalised singular form of the same noun, used in titles such as the
            // approval-workflow question.
            var w_Package = feedInfo.Type switch
            {
                FeedType.Docker => "Container Image",
                FeedType.Maven or FeedType.Maven2 => "Artifact",
                FeedType.Chart => "Chart",
                FeedType.Crate => "Crate",
                FeedType.Recipe => "Recipe",
                _ => "Package"
            };

            if (skipGuidance)
            {
                this.CreateConfigurePage();
            }
            else
            {
                // Maps each Step to the screen that renders it. Initial, and any value not listed,
                // falls to the default and shows the first screen.
                switch (this.Step)
                {
                    case NavigationStep.GallerySelect:
                        this.CreateGalleryQuestionPage();
                        break;
                    case NavigationStep.Gallery1FeedName:
                    case NavigationStep.Gallery2FeedNames:
                        this.CreateConfigurePage();
                        break;
                    case NavigationStep.ProGetSelect:
                        this.CreateConnectToProGetFeedPage();
                        break;
                    case NavigationStep.ProGetSelfSelect:
                        this.CreateConnectToOtherFeedPage();
                        break;
                    case NavigationStep.ProGetSelfNameFeed:
                    case NavigationStep.ProGetReplNameFeed:
                    case NavigationStep.AnotherFeedName:
                    case NavigationStep.ImportFeedName:
                    case NavigationStep.None:
                        this.CreateConfigurePage();
                        break;
                    case NavigationStep.AnotherFeed:
                        this.CreateConnectToAnotherFeedPage();
                        break;
                    case NavigationStep.ImportFeed:
                        this.CreateImportFeedPage();
                        break;
                    default:
                        this.CreateInitialPage();
                        break;
                }
            }

            // Local functions below capture feedInfo, w_packages and w_Package from the enclosing
            // method; only the one chosen by the switch above runs per request.
            void CreateInitialPage()
            {
                this.MainContent.Add(
                    new CuteInfoBox(
                        title: $"Let's Create a {feedInfo.Name} Feed",
                        message: $"First, select the primary source for {w_packages} in this feed. This will create a \"connector\" on the feed that you can change later. After that, you'll name the feed and select features to use. ",
                        imageFileName: feedInfo.Type switch { FeedType.NuGet => "create-feed-nuget.svg", _ => "create-feed-generic.svg" }
                    ),
                    new PickList2(PickListItems()),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(CreateNewFeedModalPage.BuildUrl(FeedType.Maven2), "Create Maven (Classic) Feed...")
                            {
                                Visible = this.FeedType == FeedType.Maven,
                                Hollow = true,
                                Color = ButtonColor.Teal
                            }
                        ),
                        new CloseModalButtonLink("Cancel")
                    )
                );

                IEnumerable<PickListItem2> PickListItems()
                {
                    // The public-gallery choice is offered only for types that have one; it leads
                    // to the single-feed or approval-workflow question.
                    if (feedInfo.HasPublicGallery)
                    {
                        yield return new PickListItem2
                        (
                            url: BuildUrl(NavigationStep.GallerySelect),
                            title: $"Connect to {feedInfo.GalleryName}",
                            description: $"Connect to {feedInfo.GalleryName} to cache and filter free/open-source {w_packages}."
                        );
                    }

                    yield return new PickListItem2
                    (
                        url: BuildUrl(NavigationStep.ProGetSelect),
                        title: "Connect to a ProGet Feed",
                        description: $"Aggregate or promote {w_packages} across feeds, or connect to another ProGet server to replicate or migrate {w_packages}."
                    );

                    // Leads to the ImportFeed screen, which offers either a proxying connector or
                    // a one-time import; hidden for the listed types.
                    yield return new PickListItem2
                    (
                        url: BuildUrl(NavigationStep.ImportFeed),
                        title: "Connect to Another Feed",
                        description: $"Import {w_packages} from Artifactory, Azure DevOps, etc. or create a connector that will proxy and cache remote {w_packages}."
                    )
                    {
                        Visible = this.FeedType != FeedType.Docker
                            && this.FeedType != FeedType.Debian2
                            && this.FeedType != FeedType.PowerShell
                            && this.FeedType != FeedType.Conda
                            && this.FeedType != FeedType.Asset,
                    };
                        
                    // None is handled like the naming steps, but no connector branch matches it,
                    // so the feed is created with no connector.
                    yield return new PickListItem2
                    (
                        url: BuildUrl(NavigationStep.None),
                        title: $"No Connectors (private {w_packages} only)",
                        description: $"This will create an empty {feedInfo.Type} feed where you can upload/publish {w_packages}. You add connectors later."
                    );
                }
            }

            // The answer decides between one feed and an unapproved/approved pair; both answers
            // lead to the naming screen, which reads the Step to show one or two name fields.
            void CreateGalleryQuestionPage()
            {
                this.MainContent.Add(
                    new CuteInfoBox(
                        title: $"Do you want to create a {w_Package} Approval Workflow?",
                        message: $"A package approval process is like code review, but for free and open-source {w_packages}. This will give you full control over the packages you're using, but requires that you promote packages from an \"unapproved\" feed to an \"approved\" feed.",
                        imageFileName: "package-approval.svg"
                    ),
                    new PickList2(
                        new PickListItem2(
                            url: this.BuildUrl(NavigationStep.Gallery1FeedName),
                            title: "No, Create One Feed",
                            description: $"Recommended for first-time ProGet users, this will create a single {feedInfo.Type} feed. " +
                            $"You can create an approval workflow later."
                        ),
                        new PickListItem2(
                            url: this.BuildUrl(NavigationStep.Gallery2FeedNames),
                            title: "Yes, Create Two Feeds",
                            description: "This will create an \"unapproved\" and \"approved\" feed that you can promote packages to."
                        )
                    ),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(
                                url: this.BuildUrl(NavigationStep.Initial),
                                text: "« Back"
                            )
                            {
                                Color = ButtonColor.Gray,
                                Solid = false
                            }
                        ),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }

            // Second-level choice for ProGet sources: a feed on this server, a connector to
            // another server, a one-time import, or replication; each option simply sets the next
            // Step.
            void CreateConnectToProGetFeedPage()
            {
                this.MainContent.Add(
                   new CuteInfoBox(
                       title: "Connect to a ProGet Feed",
                       message: $"You can connect to a ProGet feed on this server, or another server. ",
                       imageFileName: "connect-proget.svg"
                    ),
                    new PickList2(
                        new PickListItem2(
                            url: BuildUrl(NavigationStep.ProGetSelfSelect),
                            title: "Connect to Feed on this server",
                            description: $"Promote {w_packages} across feeds or aggregate multiple {w_packages} into a single feed."
                        ),
                        new PickListItem2(
                            url: BuildUrl(NavigationStep.AnotherFeed),
                            title: $"Connect to a different ProGet server",
                            description: $"Migrate {w_packages} from another instance or aggregate packages from multiple ProGet servers. "
                        ),
                        new PickListItem2(
                            url: BuildUrl(NavigationStep.ImportFeedName),
                            title: $"Import {w_packages} from another ProGet server",
                            description: $"Perform a one-time migration of {w_packages} from another ProGet feed.\r\n "
                        )
                        {
                            Visible = (this.FeedType != FeedType.Docker)
                                && (this.FeedType != FeedType.Debian2)
                                && (this.FeedType != FeedType.PowerShell)
                                && (this.FeedType != FeedType.Conda)
                                && (this.FeedType != FeedType.Asset)
                        },
                        new PickListItem2(
                            url: BuildUrl(NavigationStep.ProGetReplNameFeed),
                            title: $"Replicate Feed from another Server",
                            description: $"Synchronize {w_packages} with another ProGet instance. This requires a ProGet Enterprise license."
                        )
                    ),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(
                                url: this.BuildUrl(NavigationStep.Initial),
                                text: "« Back"
                            )
                            {
                                Color = ButtonColor.Gray,
                                Solid = false
                            }
                        ),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }

            void CreateConnectToOtherFeedPage()
            {
                // The blank first option stands for "nothing picked"; the rest are only feeds the
                // user may view whose type matches the feed being created.
                var ddlOtherFeeds = new Select(
                    new Option(),
                    FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.Feeds_View)
                            .Where(f => f.FeedType_Name == feedInfo.DomainTypeName)
                            .Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()))
                );

                // A count of one means only the blank option was added, so there is no matching
                // feed to connect to and the screen shows a notice with Back and Cancel only.
                if (ddlOtherFeeds.Items.Count == 1)
                {
                    this.MainContent.Add(
                        new CuteInfoBox(
                            title: $"No Other {feedInfo.Name} Feeds",
                            message: $"There are no other {feedInfo.Name} Feeds configured on this server. ",
                            imageFileName: "shrug.svg"
                        ),
                        new ActionButtonContainer(
                            new LeftAlignedButtonContainer(
                                new ButtonLink(
                                    url: this.BuildUrl(NavigationStep.Initial),
                                    text: "« Back"
                                )
                                {
                                    Color = ButtonColor.Gray,
                                    Solid = false
                                }
                            ),
                            new CloseModalButtonLink("Cancel")
                        )
                    );
                    // Stops here so the feed picker and Name Feed button are not added under the
                    // notice.
                    return;
                }

                this.MainContent.Add(
                    new CuteInfoBox(
                       title: "Connect to a ProGet Feed",
                       message: $"Select the {feedInfo.Name} feed you'd like to create a connector for. You can edit or add additional connectors later.",
                       imageFileName: "create-connection.svg"
                    ),
                    new SlimFormField("Connect to feed:", ddlOtherFeeds),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(
                                url: this.BuildUrl(NavigationStep.Initial),
                                text: "« Back"
                            )
                            {
                                Color = ButtonColor.Gray,
                                Solid = false
                            }
                        ),
                        new PostBackButtonLink("Name Feed »", () =>
                        {
                            // The selected value is the feed id written into the option; the
                            // redirect below only happens when a feed id is obtained from it, so
                            // posting with nothing chosen leaves the user on this screen.
                            var feedId = AH.ParseInt(ddlOtherFeeds.SelectedValue);
                            if (feedId is not null)
                            {
                                // Passes the picked feed id as ConnectToFeed; the naming screen
                                // later reads it to find the feed and build a connector to it.
                                this.Context.Response.Redirect(this.BuildUrl(NavigationStep.ProGetSelfNameFeed, feedId));
                            }
                        }),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }

            // Builds a connector to an arbitrary remote endpoint. The connector is saved here,
            // before any feed exists, and its id is handed to the naming screen.
            void CreateConnectToAnotherFeedPage()
            {
                var txtConnectorName = new AhTextInput
                {
                    Required = true,
                    Placeholder = $"e.g. other.server.corp/{feedInfo.DomainTypeName.ToLower()}",
                    MaxLength = 100,
                    ServerValidate = val =>
                    {
                        // A name counts as taken only when an existing connector has both the same
                        // name and the same feed type; the same name under a different type
                        // passes.
                        return DB.Connectors_GetConnectors(null).Any(c => c.Connector_Name == val && c.FeedType_Name == feedInfo.DomainTypeName)
                            ? new ValidationResults(false, "A connector with this feed type and name already exists.")
                            : true;
                    },
                };
                // The pattern accepts http or https in any letter case followed by "://" and at
                // least one non-slash character, so a bare scheme with nothing after it is
                // rejected.
                var txtConnectorUrl = new AhTextInput
                {
                    Required = true,
                    MaxLength = 250,
                    Pattern = "^[hH][tT][tT][pP][sS]?://[^/]+.*",
                    ValueValidationMessage = "URL must start with http:// or https://",
                    GetAutoCompleteValues = (input, context) =>
                    {
                        // Item1 of the defaults tuple is the endpoint URL (the naming screen
                        // deconstructs the same tuple as endpointUrl, connectorName).
                        var defaults = ProGet.Feeds.Connector.GetConnectorDefaults(feedInfo.Type);
                        // Docker offers a fixed list of well-known registries; every other type
                        // offers only its single default endpoint.
                        var urls = feedInfo.Type != FeedType.Docker
                            ? [defaults.Item1]
                            : (IEnumerable<string>)["https://registry.hub.docker.com", "https://mcr.microsoft.com", "https://gcr.io", "https://k8s.gcr.io"];

                        // Null defaults are dropped; an empty or blank input returns every
                        // suggestion, otherwise suggestions containing the input in any letter
                        // case.
                        return urls
                            .Where(i => i is not null && (string.IsNullOrWhiteSpace(input) || i.Contains(input, StringComparison.OrdinalIgnoreCase)))
                            .ToAsyncEnumerable();
                    }
                };
                // The option values "none", "basic" and "bearer" are what the Hideable and the
                // postback handler compare against.
                var ddlAuthMode = new Select(
                    new Option("None (anonymous access)", "none"),
                    new Option("Basic authentication", "basic"),
                    new Option("Bearer authentication (npm only)", "bearer") { Visible = feedInfo.Type == FeedType.NPM }
                );
                var txtUserName = new AhTextInput();
                var txtPassword = new AhPasswordInput() { Placeholder = "●●●●●●●●" };

                this.MainContent.Add(
                    new CuteInfoBox(
                       title: "Connect to a Another Feed",
                       message: $"Enter the Endpoint URL and authentication for the {feedInfo.Name} feed you'd like to create a connector for. " +
                       $"You can edit or add additional connectors later.",
                       imageFileName: "create-connection.svg"
                    ),
                    new SlimFormField("Connector name:", txtConnectorName),
                    new SlimFormField("Endpoint URL:", txtConnectorUrl),
                    new SlimFormField("Authentication:", ddlAuthMode),
                    new Hideable(
                        new Div(
                            new SlimFormField("Username:", txtUserName),
                            new SlimFormField("Password:", txtPassword)
                        )
                    )
                    {
                        // Username and password fields are hidden while "none" is selected.
                        Hideable.HideIf(ddlAuthMode, "none")
                    },
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(
                                url: this.BuildUrl(NavigationStep.Initial),
                                text: "« Back"
                            )
                            {
                                Color = ButtonColor.Gray,
                                Solid = false
                            }
                        ),
                        new PostBackButtonLink("Name Feed »", () =>
                        {
                            // The postback does nothing until the required fields, the URL pattern
                            // and the duplicate-name check all pass.
                            if (this.IsValid)
                            {
                                // New connectors from this screen use the PromoteToThis filter
                                // mode, the same mode the naming screen uses for connectors it
                                // creates.
                                var connectorConfig = new ConnectorConfig
                                {
                                    FilterMode = ConnectorFilterMode.PromoteToThis
                                };
                                connectorConfig.UserName = txtUserName.Value;
                                connectorConfig.Password = AH.Unprotect(txtPassword.Password);
                                // Only the bearer choice sets the flag; basic and none leave it
                                // null rather than false.
                                connectorConfig.UseBearerAuth = ddlAuthMode.SelectedValue == "bearer" ? true : null;

                                // Saved outside the feed-creation transaction, so this connector
                                // exists even if the user never finishes naming the feed.
                                var connectorId = DB.Connectors_CreateOrUpdateConnector(
                                    FeedType_Name: feedInfo.DomainTypeName,
                                    Connector_Name: txtConnectorName.Value,
                                    Connector_Url: txtConnectorUrl.Value,
                                    Configuration_Xml: connectorConfig.ToXml(),
                                    Connector_Id: null
                                );

                                // Called after each connector creation in this file; the naming
                                // screen does the same when it creates a connector.
                                ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatcher");

                                // The new connector id travels in ConnectToFeed; the
                                // AnotherFeedName branch of the naming screen attaches that
                                // connector to the new feed.
                                this.Context.Response.Redirect(this.BuildUrl(NavigationStep.AnotherFeedName, connectorId));
                            }
                        }),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }

            // Splits the "another feed" path into a live connector (AnotherFeed) or a one-time
            // import that goes straight to naming (ImportFeedName).
            void CreateImportFeedPage()
            {
                this.MainContent.Add(
                    new CuteInfoBox(
                       title: "Connect to a Another Feed",
                       message: $"Import {w_packages} from Artifactory, Azure DevOps, etc. or create a connector that will proxy and cache remote {w_packages}.\r\n ",
                       imageFileName: "create-connection.svg"
                    ),
                    new PickList2(
                        new PickListItem2(
                            url: BuildUrl(NavigationStep.AnotherFeed),
                            title: "Connect to a Another Feed",
                            description: $"Create a connector that will aggregate and cache {w_packages} from another feed."
                        ),
                        new PickListItem2(
                            url: BuildUrl(NavigationStep.ImportFeedName),
                            title: $"Import {w_packages} from Another Feed",
                            description: $"Perform a one-time migration of {w_packages} from Artifactory, Azure DevOps, etc."
                        )
                        {
                            Visible = (this.FeedType != FeedType.Docker)
                                && (this.FeedType != FeedType.Debian2)
                                && (this.FeedType != FeedType.PowerShell)
                                && (this.FeedType != FeedType.Conda)
                                && (this.FeedType != FeedType.Asset)
                        }
                    ),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(
                                url: this.BuildUrl(NavigationStep.Initial),
                                text: "« Back"
                            )
                            {
                                Color = ButtonColor.Gray,
                                Solid = false
                            }
                        ),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }

            // Final screen for every path: collects the feed name(s) and group, then creates
            // everything in one transaction when the create button posts back.
            void CreateConfigurePage()
            {
                // Lowercased enum name used to suggest names, e.g. FeedType.NuGet gives "nuget"
                // and the placeholder "e.g. public-nuget".
                var nameGalleryFeedLowercase = feedInfo.Type.ToString().ToLower();
                var nameGalleryFeedPlaceholder = $"e.g. public-{nameGalleryFeedLowercase}";
                var nameGallerySecondFeedPlaceholder = $"e.g. unapproved-{nameGalleryFeedLowercase}";
                var nameGallerySecondFeedValue = $"e.g. approved-{nameGalleryFeedLowercase}";
                // Docker, Universal and Asset have their own localized name suggestion; every
                // other type gets a suggestion built from the lowercased type name.
                var nameInternalFeedPlaceholder = feedInfo.Type switch
                {
                    FeedType.Docker => Localization.CreateNewFeedPage.ConfigurePage.SuggestedName.Docker.Value,
                    FeedType.Universal => Localization.CreateNewFeedPage.ConfigurePage.SuggestedName.Universal.Value,
                    FeedType.Asset => Localization.CreateNewFeedPage.ConfigurePage.SuggestedName.Asset.Value,
                    _ => Localization.CreateNewFeedPage.ConfigurePage.SuggestedName.Internal(nameGalleryFeedLowercase).Value
                };
                var txtFeedName = new AhTextInput()
                {
                    Required = true,
                    MaxLength = 50,
                    Placeholder = (this.Step == NavigationStep.Gallery2FeedNames ? nameGallerySecondFeedPlaceholder
                        : this.Step == NavigationStep.Gallery1FeedName ? nameGalleryFeedPlaceholder
                        : this.Step == NavigationStep.ProGetReplNameFeed ? "use same name as replication source (recommended)"
                        : nameInternalFeedPlaceholder),
                    ServerValidate = value =>
                    {
                        // Trims before checking, matching the Trim applied when the feed is
                        // created, so surrounding spaces never cause a rejection.
                        value = value.Trim();
                        // A name is accepted only if URI escaping leaves it unchanged. Example:
                        // "my feed" escapes to "my%20feed" and is rejected, while "my-feed" is
                        // unchanged and passes on to the uniqueness check.
                        if (Uri.EscapeDataString(value) != value)
                            return new ValidationResults(false, Localization.CreateNewFeedPage.ConfigurePage.InvalidName.Value);
                        else if (FeedCache.GetFeeds(true).Any(f => string.Equals(f.Feed_Name, value, StringComparison.OrdinalIgnoreCase)))
                            return new ValidationResults(false, Localization.CreateNewFeedPage.ConfigurePage.NonUniqueName.Value);
                        else
                            return default;
                    }
                };

                // Required only when two feeds are being created; otherwise the field is not added
                // to the page.
                var txtSecondFeedName = new AhTextInput
                {
                    Required = this.Step == NavigationStep.Gallery2FeedNames,
                    MaxLength = 50,
                    Placeholder = nameGallerySecondFeedValue,
                    ServerValidate = value => !string.Equals(txtFeedName.Value, value, StringComparison.OrdinalIgnoreCase)
                        ? txtFeedName.ServerValidate(value)
                        : new ValidationResults(false, Localization.CreateNewFeedPage.ConfigurePage.NonUniqueName.Value)
                };

                // Only groups in which the user may manage feeds are offered.
                var groups = DB.FeedGroups_GetGroups()
                    .Where(g => UserContext.Current.CanPerformTask(new ScopedTask(ProGetSecuredTask.ManageFeedsAtFeedGroup, null, g.FeedGroup_Id)))
                    .ToList();

                // Users without server-level feed rights must place the new feed in one of their
                // permitted groups.
                var createInGroupOnly = !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedsAtServerLevel);

                // The leading option has an empty value; its label tells the user whether a group
                // is required or optional.
                var ddlGroup = new Select(
                    new Option(createInGroupOnly ? "(required)" : "(none)", string.Empty),
                    groups.Select(g => new Option(g.FeedGroup_Name, g.FeedGroup_Id.ToString()))
                );

                // When exactly one group is allowed and a group is required, it is preselected so
                // the user has nothing to choose.
                if (createInGroupOnly && groups.Count == 1)
                    ddlGroup.SelectedValue = groups[0].FeedGroup_Id.ToString();

                // Hidden until the create postback finds no group chosen while one is required.
                var ctlGroupRequired = new InfoBlock("Group is required.") { BlockType = InfoBlockType.Error, Visible = false };

                var feedsWord = this.Step == NavigationStep.Gallery2FeedNames ? "Feeds" : "Feed";

                this.MainContent.Add(
                    new CuteInfoBox(
                       title: feedInfo.Type switch
                       {
                           FeedType.Asset => "Name your Asset Directory",
                           FeedType.Debian => "Name your Debian Feed",
                           _ => $"Name your {ProGet.Data.Domains.FeedTypes.GetName(feedInfo.DomainTypeName)} {feedsWord}",
                       },
                       message: $"A name can only contain URL-friendly characters as the name will be used in an \"Endpoint URL\" for API (programmatic) access." +
                        $" You can rename a feed later or create \"alternate names\" as needed.",
                        imageFileName: "name-feed.svg"
                    ),
                    new SlimFormField("Feed group:", new Div(ddlGroup, ctlGroupRequired))
                    {
                        Visible = createInGroupOnly || groups.Any()
                    }
                );

                // The first text box names the unapproved feed and the second the approved feed;
                // the create handler later makes the first promote into the second.
                if (this.Step == NavigationStep.Gallery2FeedNames)
                {
                    this.MainContent.Add(
                        new SlimFormField($"Unapproved {w_packages} name:", txtFeedName),
                        new SlimFormField($"Approved {w_packages} name:", txtSecondFeedName)
                    );
                }
                else
                {
                    this.MainContent.Add(
                        new SlimFormField("Feed name:", txtFeedName)
                    );
                }

                this.MainContent.Add(
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(
                                url: "javascript:window.history.back()",
                                text: "« Back"
                            )
                            {
                                Color = ButtonColor.Gray,
                                Solid = false,
                                Visible = this.FeedType != FeedType.Debian
                            },
                            new ButtonLink(
                                url: CreateNewFeedModalPage.BuildUrl(FeedType.Debian2),
                                text: "Create Debian (Legacy) Feed..."
                            )
                            {
                                Color = ButtonColor.Gray,
                                Solid = false,
                                Visible = this.FeedType == FeedType.Debian
                            }
                        ),
                        new PostBackButtonLink($"Create Feed{(this.Step == NavigationStep.Gallery2FeedNames ? "s" : "")}", () =>
                        {
                            // An empty value from the "(none)"/"(required)" option is meant to
                            // leave feedGroup null.
                            var feedGroup = AH.ParseInt(ddlGroup.SelectedValue);

                            // A missing group is rejected only for users who need one; the error
                            // block is shown and nothing is created.
                            if (feedGroup is null && createInGroupOnly)
                            {
                                ctlGroupRequired.Visible = true;
                                return;
                            }

                            // A second permission check on the chosen group itself; when it fails
                            // the handler returns without creating anything and without a message.
                            if (createInGroupOnly && !UserContext.Current.CanPerformTask(new ScopedTask(ProGetSecuredTask.ManageFeedsAtFeedGroup, null, feedGroup)))
                                return;

                            // Picks the config class by type: NuGet types get NuGetFeedConfig with
                            // API v3 turned on only for NuGet and NuGetV3, Docker uses common blob
                            // storage and layer scanning, npm and Debian2 get their own config,
                            // and every other type uses the base FeedConfig.
                            var config = feedInfo.IsNuGetType
                                    ? new NuGetFeedConfig { UseApiV3 = feedInfo.Type == FeedType.NuGet || feedInfo.Type == FeedType.NuGetV3 }
                                    : feedInfo.Type == FeedType.Docker ? new DockerFeedConfig { UseCommonBlobStorage = true, EnableLayerScanning = true }
                                    : feedInfo.Type == FeedType.NPM ? new NpmFeedConfig()
                                    : feedInfo.Type == FeedType.Debian2 ? new DebianFeedConfig()
                                    : (FeedConfig)new FeedConfig();

                            // Vulnerability and license scanning start on only for the gallery
                            // paths and a connector to another feed; other paths keep the config
                            // defaults, which FeedCreatedPage lets the user change.
                            if (this.Step == NavigationStep.Gallery1FeedName || this.Step == NavigationStep.Gallery2FeedNames || this.Step == NavigationStep.AnotherFeedName)
                            {
                                config.VulnerabilitiesEnabled = true;
                                config.LicensesEnabled = true;
                            }

                            // Every insert from here to CommitTransaction shares this context, so
                            // the feed(s), the promotion link and connector attachments are
                            // committed together.
                            using var context = new Data.DB.Context();
                            context.BeginTransaction();
                            var feedId = Feed.CreateNewFeed(txtFeedName.Value.Trim(), feedInfo.DomainTypeName, config, feedGroup, context);
                            int? secondFeedId = null;

                            if (this.Step == NavigationStep.Gallery1FeedName || this.Step == NavigationStep.Gallery2FeedNames)
                            {
                                if (this.Step == NavigationStep.Gallery2FeedNames)
                                {
                                    // The second feed reuses the same config object and group as
                                    // the first.
                                    secondFeedId = Feed.CreateNewFeed(txtSecondFeedName.Value.Trim(), feedInfo.DomainTypeName, config, feedGroup, context);
                                    if (feedGroup is not null)
                                        context.Feeds_SetFeedGroup(secondFeedId, feedGroup);

                                    // Reads back the first feed's stored config inside the same
                                    // transaction, sets it to promote into the second feed, and
                                    // writes it back, so unapproved packages promote to the
                                    // approved feed.
                                    var unpublishedFeedConfig = Persistence.DeserializeFromPersistedObjectXml<FeedConfig>(context.Feeds_GetFeed(feedId).FeedConfiguration_Xml);
                                    unpublishedFeedConfig.PromoteToFeedId = secondFeedId;
                                    // Only the configuration XML gets a value here; every other
                                    // column argument is passed as null.
                                    context.Feeds_SetFeedProperty(
                                        Feed_Id: feedId,
                                        Feed_Name: null,
                                        FeedType_Name: null,
                                        Feed_IsPrivate: null,
                                        Feed_IsSymbol: null,
                                        FeedSource_Name: null,
                                        Table_Name: null,
                                        Storage_Name: null,
                                        Universal_Symbols_Table_Name: null,
                                        Universal_Symbols_Storage_Name: null,
                                        FeedConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(unpublishedFeedConfig),
                                        IconUrl: null,
                                        Feed_IsCdn: null
                                    );
                                }

                                // Gallery paths share one connector per type: an existing
                                // connector with the default name is reused, and one is created
                                // only when none exists.
                                var (endpointUrl, connectorName) = ProGet.Feeds.Connector.GetConnectorDefaults(feedInfo.Type);
                                var connectorId = context.Connectors_GetConnector(null, connectorName)?.Connector_Id;
                                if (connectorId is null)
                                {
                                    connectorId = context.Connectors_CreateOrUpdateConnector(
                                        FeedType_Name: feedInfo.DomainTypeName,
                                        Connector_Name: connectorName,
                                        Connector_Url: endpointUrl,
                                        Configuration_Xml: new ConnectorConfig { FilterMode = ConnectorFilterMode.PromoteToThis, ExactMatchOnly = feedInfo.Type == FeedType.HuggingFace ? true : null }.ToXml(),
                                        Connector_Id: null
                                    );
                                    ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatcher");
                                }

                                // With two feeds, the connector goes only on the first
                                // (unapproved) feed; the approved feed gets packages by promotion.
                                context.Feeds_AddFeedConnector(feedId, connectorId.Value);
                            }
                            else if (this.Step == NavigationStep.ProGetSelfNameFeed)
                            {
                                // ConnectToFeed was set by the feed picker's redirect, which only
                                // runs when a feed id was obtained.
                                var connectToFeedId = this.ConnectToFeed!.Value;
                                var otherFeed = Feed.GetFeed(connectToFeedId, context);

                                // Docker feeds are addressed by the current request's scheme plus
                                // the feed's ProGet base URL; other feeds are cast to
                                // IBrowsablePackageFeed to use their API endpoint URL.
                                string url = otherFeed is DockerFeed dkf
                                    ? this.Context.Request.Url.Scheme + "://" + dkf.ProGetBaseUrl
                                    : ((IBrowsablePackageFeed)otherFeed).ApiEndpointUrl;
                                // Any existing connector whose URL matches in any letter case is
                                // reused, so connecting several new feeds to the same source
                                // shares one connector.
                                var connectorId = context.Connectors_GetConnectors(null)
                                    .Where(c => string.Equals(c.Connector_Url, url, StringComparison.OrdinalIgnoreCase))
                                    .FirstOrDefault()?.Connector_Id;
                                if (connectorId is null)
                                {
                                    connectorId = context.Connectors_CreateOrUpdateConnector(
                                        FeedType_Name: feedInfo.DomainTypeName,
                                        Connector_Name: otherFeed.FeedName,
                                        Connector_Url: url,
                                        Configuration_Xml: new ConnectorConfig { FilterMode = ConnectorFilterMode.PromoteToThis, AllowDockerRepositoryListing = otherFeed is DockerFeed ? true : null }.ToXml(),
                                        Connector_Id: null
                                    );
                                    ProGetServiceMessenger.RunExecuter("Scheduled Job Dispatcher");
                                }

                                context.Feeds_AddFeedConnector(feedId, connectorId.Value);
                            }
                            else if (this.Step == NavigationStep.AnotherFeedName)
                            {
                                // Here ConnectToFeed is the connector id created on the
                                // AnotherFeed screen, not a feed id.
                                context.Feeds_AddFeedConnector(feedId, this.ConnectToFeed);
                            }

                            // Caches are cleared only after commit, so the feed list and the
                            // user's cached permissions pick up the new feed(s) on the next
                            // request.
                            context.CommitTransaction();
                            FeedCache.Invalidate();
                            WebUserContext.ClearCache();

                            // Guidance-free types close the modal onto the new feed's package
                            // list; replication closes onto the replication overview; import
                            // redirects to the import page; every other path shows the
                            // confirmation page, passing the second feed id when two feeds were
                            // made.
                            if (skipGuidance)
                            {
                                this.CloseModalWindow(ListPackagesPage.BuildUrl(feedId));
                            }
                            else if (this.Step == NavigationStep.ProGetReplNameFeed)
                            {
                                this.CloseModalWindow(Pages.Replication.ReplicationOverviewPage.BuildUrl());
                            }
                            else if (this.Step == NavigationStep.ImportFeedName)
                            {
                                this.Context.Response.Redirect(ImportPackagesForTheNewPage.BuildUrl(feedId));
                            }
                            else
                            {
                                this.Context.Response.Redirect(FeedCreatedPage.BuildUrl(feedId, secondFeedId));
                            }
                        }),
                        new CloseModalButtonLink("Cancel")
                    )
                );
            }
        }

        /// <summary>
        /// Confirmation step that lets the user switch feature flags on the newly created feed; the
        /// created feed (or the first of two) is the one whose settings are changed.
        /// </summary>
        [ModalPage]
        [CanonicalUrl("/feed/new/confirm")]
        [SecuredTaskRequired(ProGetSecuredTask.ManageFeedsAtFeedGroup)]
        public sealed class FeedCreatedPage : ProGetSimplePage, IScopedByFeed
        {
            /// <summary>
            /// Exposes the first feed's id to the scoping interface, so permission checks apply to
            /// that feed.
            /// </summary>
            int? IScopedByFeed.FeedId => this.FeedId;

            [QueryStringArgument]
            public int FeedId { get; set; }
            [QueryStringArgument(IsOptional = true)]
            public int? SecondFeedId { get; set; }

            /// <summary>
            /// SecondFeedId only changes the wording of the heading and message; the feature
            /// toggles act on FeedId alone.
            /// </summary>
            public static string BuildUrl(int feedId, int? secondFeedId) => HttpArgumentProvider.BuildUrl<FeedCreatedPage>(
                Arg("FeedId", feedId),
                Arg("SecondFeedId", secondFeedId)
            );

            protected override void CreateChildControls()
            {
                var feed = Feed.GetFeed(this.FeedId);

                string h1;
                string message;

                // A second feed id switches both texts to plural, e.g. "Your feeds have been
                // created!" and "feeds are" in the message.
                h1 = SecondFeedId is null ? $"The \"{feed.FeedName}\" feed has been created!" : "Your feeds have been created!";
                message = $"Your {feed.FeedTypeName} {(SecondFeedId is null ? "feed is " : "feeds are ")} ready to use right away.";

                // Each toggle starts from the value stored in the feed's config, so the two
                // scanning flags set by the wizard show as already on.
                var chkVulnerabilitiesEnabled = new AhToggleButtonInput("Scan for Security Vulnerabilities")
                {
                    DescriptionText = "Scan for vulnerabilities using the ProGet Vulnerability Central and allow assessment blocking rules.",
                    Checked = feed.FeedConfig.VulnerabilitiesEnabled,
                };

                var chkLicensesEnabled = new AhToggleButtonInput("Detect Open-Source Licenses")
                {
                    DescriptionText = "Detect & display open-open source licenses and allow license blocking rules.",
                    Checked = feed.FeedConfig.LicensesEnabled,
                };

                var chkUseWithProjects = new AhToggleButtonInput("Track Package Usage across your Projects")
                {
                    DescriptionText = "Enable detection across projects using ProGet's SCA feature.",
                    Checked = feed.FeedConfig.UseWithProjects,
                };

                // The guiding paragraph and the "Set Feed Features" button are shown only when at
                // least one of the three toggles applies to this feed.
                this.MainContent.Add(
                    new CuteInfoBox(
                       title: h1,
                       message,
                       imageFileName: "congrats.svg",
                       new P("To help guide you on the next steps, select the features you'd like to enable or explore on this feed")
                       {
                            Visible = feed.SupportsVulnerabilities || feed.SupportsLicenses || feed.IsDevFeedType
                       }
                    ),
                    new Div(chkVulnerabilitiesEnabled)
                    {
                        Visible = feed.SupportsVulnerabilities
                    },
                    new Div(chkLicensesEnabled)
                    {
                        Visible = feed.SupportsLicenses
                    },
                    new Div(chkUseWithProjects)
                    {
                        Visible = feed.IsDevFeedType
                    },
                    new ActionButtonContainer(
                        new PostBackButtonLink("Set Feed Features", () =>
                        {
                            // All three flags are copied from the toggles before saving, including
                            // toggles whose container is hidden.
                            feed.FeedConfig.VulnerabilitiesEnabled = chkVulnerabilitiesEnabled.Checked;
                            feed.FeedConfig.LicensesEnabled = chkLicensesEnabled.Checked;
                            feed.FeedConfig.UseWithProjects = chkUseWithProjects.Checked;

                            // Only the configuration XML is given a value; every other column
                            // argument is null.
                            DB.Feeds_SetFeedProperty(
                                Feed_Id: feed.FeedId,
                                Feed_Name: null,
                                FeedType_Name: null,
                                Feed_IsPrivate: null,
                                Feed_IsSymbol: null,
                                FeedSource_Name: null,
                                Table_Name: null,
                                Storage_Name: null,
                                Universal_Symbols_Table_Name: null,
                                Universal_Symbols_Storage_Name: null,
                                FeedConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig),
                                IconUrl: null,
                                Feed_IsCdn: null
                            );

                            // Invalidated after the write so the package list the modal closes
                            // onto reads the new settings.
                            FeedCache.Invalidate();

                            this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
                        })
                        {
                            Visible = feed.SupportsVulnerabilities || feed.SupportsLicenses || feed.IsDevFeedType
                        },
                        new PostBackButtonLink("Close", () => this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId)))
                        {
                            Color = ButtonColor.Gray,
                            Solid = false
                        }
                    )
                );
            }
        }
        internal sealed class ErrorCatcherLogSink : ILogSink
        {
            private readonly StringBuilder sb = new StringBuilder();

            void ILogSink.Log(IMessage message)
            {
                if (message.Level == MessageLevel.Error)
                {
                    this.sb.AppendLine(message.Message);
                }
            }
            public override string ToString() => this.sb.ToString();
        }
        /// <summary>
        /// Runs before the page is built; a user who cannot create a feed in at least one feed
        /// group gets a SecuredTaskDeniedException naming the ManageFeedsAtFeedGroup task and their
        /// user name, if known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (!WebUserContext.CanCreateFeedInAtLeastOneFeedGroup())
                throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageFeedsAtFeedGroup, WebUserContext.UserInfo?.Name);
        }
    }
}
