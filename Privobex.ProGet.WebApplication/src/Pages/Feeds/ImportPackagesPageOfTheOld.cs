/*
 * Runs a four-step modal wizard that collects connection details for an external package source,
 * lets the user choose a remote feed and import options, and then queues an import execution for
 * the current feed. Each step is a separate request chosen by the Step query argument. Between
 * steps, the wizard keeps its state in a FeedDownloadConnectionInfo serialized to a temporary
 * file, and that file's key travels in the TempKey argument. Postback handlers copy the stored
 * info with `with`, save it through UpdateTempConnectionInfo and redirect to the next step's URL.
 * The final step creates an execution that refers to the same temporary key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Extensions.Credentials;
using Privobex.Extensibility.Credentials;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Serialization;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Executions.FeedDownloaders;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Data.Domains;
using Privobex.Web.Controls.Layout;
using Privobex.ProGet.Executions;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Feeds
{
    /// <summary>
    /// Steps map to renderers in CreateChildControlsAsync: Initial picks the source kind,
    /// EnterConnectionInfo collects its credentials, SelectImportFeedOptions picks the remote feed
    /// and options, and ConfirmImport shows a summary and starts the execution.
    /// </summary>
    [CanonicalUrl("/feed/import/packages")]
    [SecuredTaskRequired(ProGetSecuredTask.Feeds_DownloadPackages)]
    [ModalPage]
    [PageTitle("Legacy Package Importers")]
    internal sealed class ImportPackagesPageOfTheOld : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// The explicit interface member exposes the required FeedId as a nullable value for
        /// callers that work through IScopedByFeed.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// This argument is optional, so a missing Step leaves the enum at its default value,
        /// Initial, and the first wizard screen is shown.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public NavigationStep Step { get; set; }
        /// <summary>
        /// TempKey is null until the first postback saves connection info. After that, every URL
        /// built by this page carries it, so later steps read the same stored state.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? TempKey { get; set; }
        /// <summary>
        /// A new Lazy is created on every access of this property. Each ConnectionInfo.Value
        /// therefore reads and deserializes the temporary file again, which means a value read
        /// after UpdateTempConnectionInfo already reflects the new write.
        /// </summary>
        private Lazy<FeedDownloadConnectionInfo> ConnectionInfo => new(() =>
        {
            // With no key yet, as on the first screen, every step starts from a default connection
            // info.
            if (this.TempKey == null)
                return new FeedDownloadConnectionInfo();

            // If the key is present but no file exists for it, the code falls back to a default
            // connection info instead of failing.
            var tempinfo = DB.TemporaryFiles_GetFiles(this.TempKey).FirstOrDefault();
            if (tempinfo == null)
                return new FeedDownloadConnectionInfo();

            // The stored content is the UTF-8 bytes of the persisted-object XML written by
            // UpdateTempConnectionInfo, so both sides must keep the same encoding and format.
            return Persistence.DeserializeFromPersistedObjectXml<FeedDownloadConnectionInfo>(PrivobexLib.UTF8Encoding.GetString(tempinfo.Content_Bytes), castExceptions: true);
        });
        /// <summary>
        /// Every move between steps, including Back buttons and redirects after a save, builds its
        /// URL here from FeedId, Step and TempKey.
        /// </summary>
        public static string BuildUrl(int feedId, NavigationStep? step = null, string? tempKey = null)
        {
            return HttpArgumentProvider.BuildUrl<ImportPackagesPageOfTheOld>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(Step), step),
                Arg(nameof(TempKey), tempKey)
            );
        }
        protected async override Task CreateChildControlsAsync()
        {
            // The local feed supplies FeedType, FeedTypeName and the execution type. These decide
            // which sources, fields and messages each step shows.
            using var feed = Feed.GetFeed(this.FeedId);

            // For example, a PackageTypeNameOrContainer of "Package" becomes "Packages" here and
            // then "packages" in the next line, which is used in the user-facing text.
            string w_packages = feed.PackageTypeNameOrContainer + "s";
            w_packages = w_packages.ToLower(); //"packages" or "containers"

            // The stored ConnectionType chooses which credential form to render. It is set by the
            // pick-list handlers on the Initial screen.
            if (this.Step == NavigationStep.EnterConnectionInfo)
            {
                if (this.ConnectionInfo.Value.ConnectionType == ConnectionType.ProGetFeed)
                {
                    DisplayProGetFeedSelection();
                }
                else if (this.ConnectionInfo.Value.ConnectionType == ConnectionType.ArtifactoryRepo)
                {
                    DisplayArtifactoryFeedSelection();
                }
                else if (this.ConnectionInfo.Value.ConnectionType == ConnectionType.AzureFeed)
                {
                    DisplayAzureFeedSelection();
                }
                else if (this.ConnectionInfo.Value.ConnectionType == ConnectionType.Generic)
                {
                    DisplayGenericFeedSelection();
                }
                else
                {
                    // Any ConnectionType other than the four handled above ends the request with
                    // an exception. One way this can happen is reaching this step without the
                    // Initial screen having stored a type.
                    throw new InvalidOperationException("Unknown connection type");
                }

            }
            else if (this.Step == NavigationStep.SelectImportFeedOptions)
            {
                await DisplayImportOptions();
            }
            else if (this.Step == NavigationStep.ConfirmImport)
            {
                SelectConfirmation();
            }
            else
            {
                // Both Initial and None, and any other unlisted step value, show the source pick
                // list.
                DisplayInitialWizard();
            }

            void DisplayInitialWizard()
            {

                this.MainContent.Add(InfoBox.Error(new H2("Legacy Package Importer"), new P("Feed/Package Importers were rewritten in ProGet 2024.33. However, the old importers will remain until ProGet 2025. "), new P($"These Legacy Package Importers work similarly, and are intended to perform a one-time migration of {w_packages} from Artifactory, Azure Artifacts, " +
                    $"etc. Select the {feed.FeedTypeName} feed source that includes the {w_packages} you would like to migrate to ProGet.")));

                // Each pick-list handler stores the chosen ConnectionType and then redirects.
                // UpdateTempConnectionInfo may assign TempKey for the first time, so it must run
                // before BuildUrl reads this.TempKey, or the next step would lose the stored
                // state.
                this.MainContent.Add(new PickList2(
                    new PickListItem2("[Legacy] JFrog Artifactory", $"Migrate your JFrog Artifactory {feed.FeedTypeName} feed to ProGet.", async () =>
                    {
                        await this.UpdateTempConnectionInfo(this.ConnectionInfo.Value with { ConnectionType = ConnectionType.ArtifactoryRepo });
                        this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey));
                    }) { Visible = feed.FeedType != FeedType.Conda && feed.FeedType != FeedType.Cran},
                    new PickListItem2("[Legacy] Azure Artifacts", $"Migrate your Azure Artifacts {feed.FeedTypeName} feed to ProGet.", async () =>
                    {
                        await this.UpdateTempConnectionInfo(this.ConnectionInfo.Value with { ConnectionType = ConnectionType.AzureFeed });
                        this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey));
                    }) { Visible = feed.FeedType == FeedType.NuGet || feed.FeedType == FeedType.Npm || feed.FeedType == FeedType.Maven || feed.FeedType == FeedType.PyPI},
                    new PickListItem2("[Legacy] ProGet", $"Migrate {w_packages} from a different ProGet instance to a new feed.", async () =>
                    {
                        await this.UpdateTempConnectionInfo(this.ConnectionInfo.Value with { ConnectionType = ConnectionType.ProGetFeed });
                        this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey));
                    }),
                    new PickListItem2("[Legacy] Other Repository/Server Type", $"Migrate {w_packages} from a service like GitHub, MyGet, Azure Artifacts, etc.", async () =>
                    {
                        await this.UpdateTempConnectionInfo(this.ConnectionInfo.Value with { ConnectionType = ConnectionType.Generic });
                        this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey));
                    })
                    ),
                    new ActionButtonContainer(new PostBackButtonLink("Cancel", async () => { await this.DeleteTempConnectionInfo(); this.CloseModalWindow(); }) {Color = ButtonColor.Gray, CausesValidation = false })
                    );
            }

            void DisplayArtifactoryFeedSelection()
            {
                // For PyPI and ProGetAdvanced feeds, only an explanation and a Close button are
                // rendered, and the method returns before building any form.
                if (feed.FeedType == FeedType.PyPI || feed.FeedType == FeedType.ProGetAdvanced)
                {
                    this.MainContent.Add(
                        new CuteInfoBox(
                            $"JFrog Artifactory {feed.FeedTypeName} Migration Unsupported",
                            new SimplePageControl(
                                $"Unfortunately, JFrog did not implemented APIs required for listing {feed.FeedTypeName} packages. Without a package listing, ProGet can't automatically import these packages. " +
                                $"See our ",
                                PrivobexDocsLink.MigrateJFrogToProGet("Migrate from Jfrog Artifactory to ProGet"),
                                $" documentation to learn how to migrate this repository."
                            ),
                            "no-good.svg"
                        ),
                        new ActionButtonContainer(new PostBackButtonLink("Close", async () => { await this.DeleteTempConnectionInfo(); this.CloseModalWindow(); }) { Color = ButtonColor.Gray, CausesValidation = false })
                    );
                    return;
                }

                var txtUsername = new AhTextInput()
                {
                    Required = true,
                    Value = this.ConnectionInfo.Value.UserName
                };
                // When a password is already stored, the field is prefilled and its placeholder
                // reads "Unchanged". Returning to this step therefore keeps the earlier secret
                // unless the user types a new one.
                var txtPassword = new AhPasswordInput()
                {
                    Placeholder = string.IsNullOrWhiteSpace(this.ConnectionInfo.Value.Password) ? "" : "Unchanged",
                    Required = true,
                    PasswordValue = this.ConnectionInfo.Value.Password
                };
                var txtProGetBaseUrl = new AhTextInput()
                {
                    Required = true,
                    Placeholder = "e.g. https://proget.mycorp.local/",
                    Value = this.ConnectionInfo.Value.Url
                };
                // The validator reads the user name and password controls directly, so the live
                // connection test uses the values posted in the same request as the URL.
                txtProGetBaseUrl.ServerValidateAsync = async val =>
                {
                    if (!Uri.TryCreate(val, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https") || u.PathAndQuery != "/")
                        return new ValidationResults(false, "Invalid format; expected absolute url like https://myorg.jfrog.io/");

                    // After the format check passes, a real connection attempt decides validity,
                    // so this validation makes a network call.
                    bool valid = await new ArtifactoryConnection(txtProGetBaseUrl.Value, txtUsername.Value, txtPassword.PasswordValue).ValidateConnectionAsync();
                    return valid;
                };

                this.MainContent.Add(
                    new CuteInfoBox("Import From an Artifactory Repository", new SimplePageControl("Enter the jFrog Artifactory Server URL, user name, and API Token. See jFrogs ", new A("https://jfrog.com/help/r/jfrog-hosting-models-documentation/generate-a-token-in-myjfrog", "API Token") { Target = "_blank" }, " documentation to learn more."), "create-connection.svg"),
                    new InfoBox(InfoBoxType.Warning, "The Maven Indexer must be enabled in Artifactory Settings > Maven Indexer on your Artifactory instance when importing all Maven artifacts from a repository.") { Visible = feed.FeedType == FeedType.Maven },
                    new SlimFormField("Artifactory server URL:", txtProGetBaseUrl) { Category = "General" },
                    new SlimFormField("User name:", txtUsername) { Category = "General" },
                    new SlimFormField("API Token:", txtPassword) { Category = "General" },
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, NavigationStep.Initial, this.TempKey), "« Back") { Color = ButtonColor.Gray, Solid = false }),
                        new PostBackButtonLink("Select Feed »", async () =>
                        {
                            // Only Url, UserName and Password are replaced. ConnectionType and any
                            // other fields saved earlier carry over from the stored record.
                            await this.UpdateTempConnectionInfo(this.ConnectionInfo.Value with { Url = txtProGetBaseUrl.Value, UserName = txtUsername.Value, Password = txtPassword.PasswordValue });
                            this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.SelectImportFeedOptions, this.TempKey));
                        }),
                        new PostBackButtonLink("Cancel", async () => { await this.DeleteTempConnectionInfo(); this.CloseModalWindow(); }) { Color = ButtonColor.Gray, CausesValidation = false }
                    )
                );
            }
            void DisplayAzureFeedSelection()
            {
                // For PyPI feeds, only an explanation and a Close button are rendered, and the
                // method returns before building the form.
                if (feed.FeedType == FeedType.PyPI)
                {
                    this.MainContent.Add(
                    new CuteInfoBox(
                        "Azure Artifacts PyPi Migration Unsupported",
                        new SimplePageControl(
                            $"Unfortunately, Microsoft did not implemented APIs required for listing {feed.FeedTypeName} packages. Without a package listing, ProGet can't automatically import these packages. " +
                            $"See our ",
                            PrivobexDocsLink.MigrateAzureToProGet("Migrate from Azure DevOps to ProGet"),
                            $" documentation to learn how to migrate this repository."
                        ),
                        "no-good.svg"
                    ),
                    new ActionButtonContainer(new PostBackButtonLink("Close", async () => { await this.DeleteTempConnectionInfo(); this.CloseModalWindow(); }) { Color = ButtonColor.Gray, CausesValidation = false })
                );
                    return;
                }

                var txtPassword = new AhPasswordInput()
                {
                    Placeholder = string.IsNullOrWhiteSpace(this.ConnectionInfo.Value.Password) ? "" : "Unchanged",
                    Required = true,
                    PasswordValue = this.ConnectionInfo.Value.Password
                };

                // The organization is kept in the UserName field of the connection info.
                // DisplayImportOptions and SaveImportOptionsAsync later read it back from there
                // when creating AzureConnection.
                var txtOrganization = new AhTextInput()
                {
                    Required = true,
                    Placeholder = "e.g. myorg",
                    Value = this.ConnectionInfo.Value.UserName
                };
                // Validation of the organization field makes a live connection check with the
                // organization and token posted in the same request.
                txtOrganization.ServerValidateAsync = async delegate (string val)
                {
                    bool valid = await new AzureConnection(txtOrganization.Value, txtPassword.PasswordValue).ValidateConnectionAsync();
                    return valid;
                };

                this.MainContent.Add(new CuteInfoBox("Import From an Azure DevOps Artifacts Feed", new SimplePageControl("Enter the Azure DevOps Server URL, Organization, Project, user name, and Personal Access Token. See Azure DevOps' ", new A("https://learn.microsoft.com/en-us/azure/devops/organizations/accounts/use-personal-access-tokens-to-authenticate", "Personal Access Token") { Target = "_blank" }, " documentation to learn more."), "create-connection.svg"));

                this.MainContent.Add(
                    new SlimFormField("Organization:", txtOrganization) { Category = "General" },
                    new SlimFormField("Personal Access Token:", txtPassword) { Category = "General" },
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, NavigationStep.Initial, this.TempKey), "« Back") { Color = ButtonColor.Gray, Solid = false }),
                        new PostBackButtonLink("Select Feed »", async () =>
                        {
                            // The organization goes into UserName and the personal access token
                            // into Password. No URL is stored at this step; the next step sets it
                            // from the chosen feed.
                            await this.UpdateTempConnectionInfo(this.ConnectionInfo.Value with { UserName = txtOrganization.Value, Password = txtPassword.PasswordValue });
                            this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.SelectImportFeedOptions, this.TempKey));
                        }),
                        new PostBackButtonLink("Cancel", async () => { await this.DeleteTempConnectionInfo(); this.CloseModalWindow(); }) { Color = ButtonColor.Gray, CausesValidation = false }
                    )
                );

            }
            void DisplayGenericFeedSelection()
            {
                // The bearer option is visible only when the feed is an NpmFeed.
                var ddlAuthenticationType = new Select(
                    new Option("None (anonymous)", "anon"),
                    new Option("Basic (Username & Password/token", "basic"),
                    new Option("Bearer token", "bearer") { Visible = feed is Privobex.ProGet.Feeds.Npm.NpmFeed }
                );

                // The saved state decides the initial selection. UseBearerAuth selects "bearer", a
                // null UserName selects "anon", and otherwise the select keeps its own default.
                if (this.ConnectionInfo.Value.UseBearerAuth == true)
                {
                    ddlAuthenticationType.SelectedValue = "bearer";
                }
                else if (this.ConnectionInfo.Value.UserName == null)
                {
                    ddlAuthenticationType.SelectedValue = "anon";
                }

                // The user name and password are checked even when empty, but an empty value fails
                // only while "basic" is selected. Anonymous and bearer submissions therefore pass
                // with empty fields.
                var txtUsername = new AhTextInput()
                {
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = val => ddlAuthenticationType.SelectedValue == "basic" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                    Value = this.ConnectionInfo.Value.UserName,
                };
                var txtPassword = new AhPasswordInput()
                {
                    Placeholder = string.IsNullOrWhiteSpace(this.ConnectionInfo.Value.Password) ? "" : "Unchanged",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = val => ddlAuthenticationType.SelectedValue == "basic" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                    PasswordValue = this.ConnectionInfo.Value.Password
                };
                // The pattern accepts http or https in any letter case, followed by "://" and at
                // least one character that is not a slash before any path.
                var txtEndpointUrl = new AhTextInput()
                {
                    Required = true,
                    Pattern = "^[hH][tT][tT][pP][sS]?://[^/]+.*",
                    ValueValidationMessage = "URL must start with http:// or https://",
                    Value = this.ConnectionInfo.Value.Url

                };

                this.MainContent.Add(
                    new CuteInfoBox("Import from Other Repository/Server Type", new SimplePageControl("Enter the Endpoint URL specified by the other server and how you’d like to authentication."), "create-connection.svg"),
                    new SlimFormField("Endpoint URL:", txtEndpointUrl) { Category = "General" },
                    new SlimFormField("Authentication type:", ddlAuthenticationType) { Category = "General" },
                    new Hideable(
                        new Div(
                            new Hideable(new SlimFormField("User name:", txtUsername) { Category = "General" }) { Hideable.ShowIf(ddlAuthenticationType, "basic") },
                            new SlimFormField("Password/token:", txtPassword) { Category = "General" }
                        )
                    )
                    {
                        Hideable.HideIf(ddlAuthenticationType, "anon"),
                    },
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, NavigationStep.Initial, this.TempKey), "« Back") { Color = ButtonColor.Gray, Solid = false }),
                        new PostBackButtonLink("Import Options »", async () =>
                        {
                            // UseBearerAuth is true only for the "bearer" choice. The user name
                            // and password are saved as posted, whatever type is selected.
                            await this.UpdateTempConnectionInfo(this.ConnectionInfo.Value with { Url = txtEndpointUrl.Value, UseBearerAuth = ddlAuthenticationType.SelectedValue == "bearer", UserName = txtUsername.Value, Password = txtPassword.PasswordValue });
                            this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.SelectImportFeedOptions, this.TempKey));
                        }),
                        new PostBackButtonLink("Cancel", async () => { await this.DeleteTempConnectionInfo(); this.CloseModalWindow(); }) { Color = ButtonColor.Gray, CausesValidation = false}
                        )
                    );
            }
            void DisplayProGetFeedSelection()
            {
                var ddlAuthenticationType = new Select(
                    new Option("API Key", "api"),
                    new Option("User name & Password", "username"),
                    new Option("None (anonymous)", "anon")
                    );
                if (this.ConnectionInfo.Value.ApiKey != null || this.ConnectionInfo.Value.UserName == "api")
                {
                    ddlAuthenticationType.SelectedValue = "api";
                }
                else if (this.ConnectionInfo.Value.UserName != null)
                {
                    ddlAuthenticationType.SelectedValue = "username";
                }
                else
                {
                    ddlAuthenticationType.SelectedValue = "anon";
                }

                // Each credential field is required only while its own authentication type is
                // selected, because the other inputs stay hidden.
                var txtApiKey = new AhPasswordInput()
                {
                    Placeholder = string.IsNullOrWhiteSpace(this.ConnectionInfo.Value.ApiKey) ? "" : "unchanged",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = val => ddlAuthenticationType.SelectedValue == "api" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                    PasswordValue = this.ConnectionInfo.Value.ApiKey
                };
                var txtUsername = new AhTextInput()
                {
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = val => ddlAuthenticationType.SelectedValue == "username" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                    Value = this.ConnectionInfo.Value.UserName,
                };
                var txtPassword = new AhPasswordInput()
                {
                    Placeholder = string.IsNullOrWhiteSpace(this.ConnectionInfo.Value.Password) ? "" : "Unchanged",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = val => ddlAuthenticationType.SelectedValue == "username" && string.IsNullOrWhiteSpace(val) ? new ValidationResults(false, "Required") : true,
                    PasswordValue = this.ConnectionInfo.Value.Password
                };
                var txtProGetBaseUrl = new AhTextInput()
                {
                    Required = true,
                    Placeholder = "e.g. https://proget.mycorp.local/",
                    Value = this.ConnectionInfo.Value.Url
                };
                txtProGetBaseUrl.ServerValidateAsync = async val =>
                {
                    // The same format rule as the other URL validator applies here: an absolute
                    // http or https URL with a PathAndQuery of exactly "/".
                    if (!Uri.TryCreate(val, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https") || u.PathAndQuery != "/")
                        return new ValidationResults(false, "Invalid format; expected absolute url like https://proget.mycorp.local/");

                    // After the format check, validation tries a live connection with credentials
                    // built from the currently posted form.
                    return (await new ProGetClient(MakeCredentials()).ValidateConnectionAsync())
                        ;
                };

                // The credentials are built from the posted controls, so they follow the selected
                // authentication type. Any unexpected select value throws
                // ArgumentOutOfRangeException.
                ProGetServiceCredentials MakeCredentials()
                {
                    ProGetServiceCredentials credentials = ddlAuthenticationType.SelectedValue switch
                    {
                        "api" => new ProGetServiceCredentials
                        {
                            APIKey = txtApiKey.PasswordValue,
                        },
                        "username" => new ProGetServiceCredentials
                        {
                            UserName = txtUsername.Value,
                            Password = txtPassword.PasswordValue
                        },
                        "anon" => new ProGetServiceCredentials(),
                        _ => throw new ArgumentOutOfRangeException()
                    };
                    ((ServiceCredentials)credentials).ServiceUrl = txtProGetBaseUrl.Value;
                    return credentials;
                }

                this.MainContent.Add(
                    new CuteInfoBox(
                        "Import From a ProGet Feed",
                        new SimplePageControl("Enter the ProGet Server URL and how you’d like to authentication. An API Key is recommended; see our ", PrivobexDocsLink.ApiKeys("API Keys"), " documentation to learn more."),
                        "create-connection.svg"
                    ),
                    new SlimFormField("ProGet server URL:", txtProGetBaseUrl) { Category = "General" },
                    new SlimFormField("Authentication type:", ddlAuthenticationType) { Category = "General" },
                    new Hideable(
                            new SlimFormField("API key:", txtApiKey) { Category = "General" })
                    { Hideable.ShowIf(ddlAuthenticationType, "api") },
                    new Hideable(
                            new Div(
                                new SlimFormField("User name:", txtUsername) { Category = "General" },
                                new SlimFormField("Password:", txtPassword) { Category = "General" }
                            )
                    )

                    {
                        Hideable.ShowIf(ddlAuthenticationType, "username")
                    },
                    new ActionButtonContainer(new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, NavigationStep.Initial, this.TempKey), "« Back") { Color = ButtonColor.Gray, Solid = false }),
                    new PostBackButtonLink("Select Feed »", async () =>
                    {
                        // Credentials are built once and their fields copied into the stored info.
                        // For "anon", ApiKey, UserName and Password are all saved as null, so
                        // returning to this step selects "anon" again.
                        var credentials = MakeCredentials();

                        await this.UpdateTempConnectionInfo(this.ConnectionInfo.Value with { Url = ((ServiceCredentials)credentials).ServiceUrl, ApiKey = credentials.APIKey, UserName = credentials.UserName, Password = credentials.Password });
                        this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.SelectImportFeedOptions, this.TempKey));

                    }),
                    new PostBackButtonLink("Cancel", async () => { await this.DeleteTempConnectionInfo(); this.CloseModalWindow(); }) { Color = ButtonColor.Gray, CausesValidation = false })
                );
            }
            async Task DisplayImportOptions()
            {
                // The identity function is the default. Each source branch below replaces it so
                // that saving records the chosen feed's URL and name; the generic source keeps the
                // URL entered earlier.
                Func<FeedDownloadConnectionInfo, FeedDownloadConnectionInfo> preUpdate = c => c;

                if (this.ConnectionInfo.Value.ConnectionType == ConnectionType.ProGetFeed)
                {
                    // The remote feed list is fetched once per request using credentials rebuilt
                    // from stored info. The dropdown then filters this captured list in memory for
                    // each search.
                    var feeds = await new ProGetClient(MakeCredentials()).GetFeedsAsync().ToListAsync();

                    var ddlFeed = new Select2()
                    {
                        Required = true,
                        AllowOptionCreation = false,
                        PlaceHolder = "select a feed...",
                        GetOptionsAsync = delegate (string? filter, AhHttpContext context)
                        {
                            // An empty filter matches every feed, and otherwise names are matched
                            // case-insensitively. Only feeds whose type name maps to this feed's
                            // FeedTypeName are offered, and each option's value is the feed's
                            // endpoint URL.
                            return Task.FromResult(feeds
                                .Where(f => {
                                    return 
                                        (string.IsNullOrWhiteSpace(filter) || f.Name.Contains(filter!, StringComparison.OrdinalIgnoreCase)) 
                                        && Data.Domains.FeedTypes.TryParseName(f.Type.ToString()) == feed.FeedTypeName; })
                                .Select(f => new Option(f.Name, f.EndpointUrl!)));
                        }                };

                    this.MainContent.Add(new CuteInfoBox("Import From a ProGet Feed", "Select the ProGet Feed that you’d like to import from.", "create-connection.svg"),
                        new SlimFormField("Feed:", ddlFeed) { Category = "General" }
                        );
                    // The selected endpoint URL becomes Url, and the feed with that URL gives
                    // ProGetFeedName. If nothing matches, the name is null, and the confirmation
                    // screen then shows no feed name.
                    preUpdate = c => c with { Url = ddlFeed.SelectedValue, ProGetFeedName = feeds.Where(f => f.EndpointUrl == ddlFeed.SelectedValue).Select(f => f.Name).FirstOrDefault() };
                }
                else if (this.ConnectionInfo.Value.ConnectionType == ConnectionType.ArtifactoryRepo)
                {
                    // The stored user name and password are used, with ApiKey as a fallback when
                    // no password is stored. Repositories of every repository type are requested
                    // for this feed's type name.
                    var feeds = await new ArtifactoryConnection(
                        this.ConnectionInfo.Value.Url,
                        this.ConnectionInfo.Value.UserName!,
                        this.ConnectionInfo.Value.Password ?? this.ConnectionInfo.Value.ApiKey
                    )
                    .GetRepositoriesAsync(ArtifactoryConnection.ConvertFromFeedType(feed.FeedTypeName), ArtifactoryConnection.RepositoryType.All)
                    .ToListAsync();

                    var ddlFeed = new Select2()
                    {
                        Required = true,
                        AllowOptionCreation = false,
                        PlaceHolder = "select a feed...",
                        GetOptionsAsync = delegate (string? filter, AhHttpContext context)
                        {
                            // Besides the case-insensitive name filter, each repository's type
                            // must equal the value converted from this feed's FeedType.
                            return Task.FromResult(feeds
                                .Where(f => {
                                    return
                                        (string.IsNullOrWhiteSpace(filter) || f.FeedName.Contains(filter!, StringComparison.OrdinalIgnoreCase)) &&
                                        f.FeedType == ArtifactoryConnection.ConvertFromFeedType(feed.FeedType);

                                    })
                                .Select(f => new Option(f.FeedName, f.GetFeedUrl())));
                        }
                    };

                    this.MainContent.Add(new CuteInfoBox("Import From an Artifactory Repository", "Select the Artifactory Repository that you’d like to import from.", "create-connection.svg"),
                        new SlimFormField("Feed:", ddlFeed) { Category = "General" }
                        );
                    preUpdate = c => c with { Url = ddlFeed.SelectedValue, ProGetFeedName = feeds.Where(f => f.GetFeedUrl() == ddlFeed.SelectedValue).Select(f => f.FeedName).FirstOrDefault() };
                }
                else if (this.ConnectionInfo.Value.ConnectionType == ConnectionType.AzureFeed)
                {
                    // The organization saved in UserName and the token saved in Password are used
                    // to list the organization's feeds.
                    var feeds = await new AzureConnection(this.ConnectionInfo.Value.UserName, this.ConnectionInfo.Value.Password).GetFeedsAsync().ToListAsync();

                    // This collects the URLs of feeds that have an upstream source whose protocol
                    // matches this feed type's name and whose status is "ok". The warning block
                    // below is shown whenever the dropdown's value is one of these URLs.
                    var upstreamFeedUrls = feeds
                        .Where(f => f.Feed.upstreamSources.Any(us => us.protocol.Equals(feed.FeedTypeName, StringComparison.OrdinalIgnoreCase) && us.status == "ok"))
                        .Select(f => f.GetFeedUrl(feed.FeedType));

                    var ddlFeed = new Select2()
                    {
                        Required = true,
                        AllowOptionCreation = false,
                        PlaceHolder = "select a feed...",
                        GetOptionsAsync = delegate (string? filter, AhHttpContext context)
                        {
                            // Unlike the other sources, these options are filtered only by name.
                            // Every listed feed is offered, with a URL built for this feed's type.
                            return Task.FromResult(feeds
                                .Where(f => {
                                    return
                                        (string.IsNullOrWhiteSpace(filter) || f.FeedName.Contains(filter!, StringComparison.OrdinalIgnoreCase));
                                })
                                .Select(f => new Option(f.FeedName, f.GetFeedUrl(feed.FeedType))));
                        }
                    };

                    this.MainContent.Add(new CuteInfoBox("Import From an Azure DevOps Artifact Feed", "Select the Azure DevOps Artifact Feed that you’d like to import from.", "create-connection.svg"),
                        new SlimFormField("Feed:", ddlFeed, new Hideable(new InfoBlock(InfoBlockType.Warning, "This feed has upstream sources enabled.  These must be disabled before importing.") { Solid = false}) { Hideable.ShowIf(ddlFeed, upstreamFeedUrls) }) { Category = "General" }
                        );
                    preUpdate = c => c with { Url = ddlFeed.SelectedValue, ProGetFeedName = feeds.Where(f => f.GetFeedUrl(feed.FeedType) == ddlFeed.SelectedValue).Select(f => f.FeedName).FirstOrDefault() };
                }
                else
                {
                    // For the generic source there is nothing to pick, so only the endpoint URL
                    // saved in the previous step is displayed, and preUpdate stays the identity.
                    this.MainContent.Add(new CuteInfoBox("Import From a Another Repository", "Select the import options.", "create-connection.svg"),
                        new SlimFormField("Source:", this.ConnectionInfo.Value.Url) { Category = "General" }
                        );
                }

                var txtMaxPackageCount = new AhTextInput()
                {
                    Placeholder = "1000",
                    Type = Web.ValidationType.Number,
                    Value = this.ConnectionInfo.Value.MaximumPacakgesToImport?.ToString()
                };
                // Overwrite is a nullable flag here, so only a stored true checks the box.
                var cbOverwrite = new AhCheckboxInput() { LabelText = "Overwrite packages in this feed", Checked = this.ConnectionInfo.Value.Overwrite == true };

                var txtPackageFilter = new AhTextArea()
                {
                    Required = false,
                    Rows = 10,
                    Placeholder = "no filters defined",
                    Value = (string.Join("\n", this.ConnectionInfo.Value.DenyFilter?.Select(f => "!" + f) ?? []) + "\n" + string.Join("\n", this.ConnectionInfo.Value.AllowFilter ?? [])).Trim(),
                };

                // Because && binds tighter than ||, the box is checked for ProGetAdvanced feeds,
                // or when no package names are stored and the feed is not Cargo.
                var cbImportAllPackages = new AhCheckboxInput("Import All Packages") { Checked = feed.FeedType == FeedType.ProGetAdvanced || (this.ConnectionInfo.Value.PackageNames?.Length ?? 0) <= 0 && feed.FeedType != FeedType.Cargo, Visible = feed.FeedType != FeedType.Cargo };

                // For Cargo feeds, the box is forced off and hidden along with its label. The
                // package list, which is required for Cargo, therefore stays visible and must be
                // filled.
                if (feed.FeedType == FeedType.Cargo)
                {
                    cbImportAllPackages.Checked = false;
                    cbImportAllPackages.Style = "display: none;";
                    cbImportAllPackages.LabelAttributes.Add("style", "display: none;");
                }

                var txtPackages = new AhTextArea()
                {
                    Rows = 5,
                    Value = string.Join("\n", this.ConnectionInfo.Value.PackageNames ?? []),
                    Placeholder = "one package name per line",
                    Required = feed.FeedType == FeedType.Cargo
                };

                async Task SaveImportOptionsAsync()
                {

                    // Lines are trimmed and blank ones dropped. A lone "!" is ignored, "!x" adds x
                    // to the deny list and anything else is an allow entry. For example,
                    // "!foo\nbar\n!" gives deny [foo] and allow [bar].
                    var packageFilterByFeedType = txtPackageFilter.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var allowFilter = new List<string>();
                    var denyFilter = new List<string>();
                    foreach (var packageFilter in packageFilterByFeedType)
                    {
                        if (packageFilter == "!")
                        {
                            continue;
                        }

                        if (packageFilter.StartsWith("!"))
                        {
                            denyFilter.Add(packageFilter[1..]);
                            continue;
                        }

                        allowFilter.Add(packageFilter);
                    }


                    // preUpdate adds the selected remote feed's URL and name to the stored info.
                    var c = preUpdate(this.ConnectionInfo.Value);

                    // For Azure sources with Maven or NuGet feeds and "import all" checked, the
                    // full package list is fetched now from the selected feed's URL (c.Url). In
                    // that case PackageNames is stored as an explicit list rather than null.
                    if (cbImportAllPackages.Checked && this.ConnectionInfo.Value.ConnectionType == ConnectionType.AzureFeed && (feed.FeedType == FeedType.Maven || feed.FeedType == FeedType.NuGet))
                    {
                        c = c with
                        {
                            PackageNames = await new AzureConnection(this.ConnectionInfo.Value.UserName, this.ConnectionInfo.Value.Password).GetPackageNamesAsync(c.Url, feed.FeedType).ToArrayAsync()
                        };
                    }
                    else
                    {
                        // A null PackageNames means "import everything". The confirmation step
                        // shows "All Packages" for it, and ProGetAdvanced feeds always get null.
                        c = c with { PackageNames = cbImportAllPackages.Checked || feed.FeedType == FeedType.ProGetAdvanced ? null : txtPackages.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) };
                    }

                    // When AH.ParseInt is called, the text box value is used, or "1000" when that
                    // value is null. Filters are kept only when "import all" is checked, because
                    // the filter inputs are visible only then.
                    await this.UpdateTempConnectionInfo(c with { ConnectorType = feed.FeedType, MaximumPacakgesToImport = AH.ParseInt(txtMaxPackageCount.Value ?? "1000"), Overwrite = cbOverwrite.Checked, AllowFilter = cbImportAllPackages.Checked ? allowFilter.ToArray() : null, DenyFilter = cbImportAllPackages.Checked ? denyFilter.ToArray() : null });
                    this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.ConfirmImport, this.TempKey));
                }
                // The precedence matches the credential step: ApiKey or the user name "api" first,
                // then user name and password, then anonymous. The stored Url becomes the service
                // URL.
                ProGetServiceCredentials MakeCredentials()
                {
                    ProGetServiceCredentials credentials;
                    if (this.ConnectionInfo.Value.ApiKey != null || this.ConnectionInfo.Value.UserName == "api")
                    {
                        credentials = new ProGetServiceCredentials()
                        {
                            APIKey = this.ConnectionInfo.Value.ApiKey
                        };
                    }
                    else if (this.ConnectionInfo.Value.UserName != null)
                    {
                        credentials = new ProGetServiceCredentials()
                        {
                            UserName = this.ConnectionInfo.Value.UserName,
                            Password = this.ConnectionInfo.Value.Password
                        };
                    }
                    else
                    {
                        credentials = new ProGetServiceCredentials();
                    }
                    ((ServiceCredentials)credentials).ServiceUrl = this.ConnectionInfo.Value.Url;
                    return credentials;
                }

                this.MainContent.Add(
                    new SlimFormField("Packages", cbImportAllPackages, new Hideable(txtPackages) { Hideable.HideIfChecked(cbImportAllPackages) }) { Category = "General", Visible = feed.FeedType != FeedType.ProGetAdvanced },
                    new SlimFormField("Maximum Package Count:", txtMaxPackageCount) { Category = "Import Options" },
                    new SlimFormField("Overwrite:", cbOverwrite) { Category = "Import Options" },
                    new Hideable("Package Filter") { Hideable.ShowIfChecked(cbImportAllPackages) },
                    new Hideable(new SlimFormField("Package Filters:", txtPackageFilter) { Category = "Package Filter" }) { Hideable.ShowIfChecked(cbImportAllPackages) },
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey), "« Back") { Color = ButtonColor.Gray, Solid = false }),
                        new PostBackButtonLink("Confirm Import »", async () => { await SaveImportOptionsAsync(); }),
                        new PostBackButtonLink("Cancel", async () => { await this.DeleteTempConnectionInfo(); this.CloseModalWindow(); }) { Color = ButtonColor.Gray, CausesValidation = false }
                    )
                );
            }
            void SelectConfirmation()
            {
                this.MainContent.Add(
                    new CuteInfoBox("Import From a Another Source", @"Your packages are ready to import! Clicking the ""Begin Import"" button will start importing packages.", "migration.gif"),
                    new SlimFormField("Feed:", "ProGet Feed " + this.ConnectionInfo.Value.ProGetFeedName),
                    new SlimFormField("Package Count to Import:", "up to " + (this.ConnectionInfo.Value.MaximumPacakgesToImport ?? 1000)),
                    new SlimFormField("Overwrite:", this.ConnectionInfo.Value.Overwrite == true ? "Packages in this feed will be overwritten" : "Packages in this feed will not be overwritten"),
                    new SlimFormField("Packages to Import", new Span("All Packages") { Visible = this.ConnectionInfo.Value.PackageNames == null }, new AhTextArea
                    {
                        Value = string.Join("\n", this.ConnectionInfo.Value.PackageNames ?? []),
                        Visible = (this.ConnectionInfo.Value.PackageNames != null),
                        ReadOnly = true,
                        Rows = 5
                    }),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, NavigationStep.SelectImportFeedOptions, this.TempKey), "« Back") { Color = ButtonColor.Gray, Solid = false }),
                        new PostBackButtonLink("Begin Import", () =>
                        {
                            // The execution type comes from the feed and is created with its
                            // parameterless constructor. The cast requires that type to derive
                            // from FeedDownloadExecution.
                            var executionType = (FeedDownloadExecution)Activator.CreateInstance(feed.FeedDownloadExecutionType)!;
                            executionType.FeedId = this.FeedId;
                            // The execution refers to the temporary file by key rather than
                            // copying the connection info. That is why Begin Import, unlike
                            // Cancel, does not delete the file.
                            executionType.ConnectionInfoId = this.TempKey;
                            executionType.MaxCount = this.ConnectionInfo.Value.MaximumPacakgesToImport ?? 1000;
                            executionType.Overwrite = this.ConnectionInfo.Value.Overwrite == true;

                            // The configured execution is stored as persisted-object XML, and the
                            // returned nullable id is unwrapped with .Value.
                            var id = DB.Executions_CreateExecution(
                                QueueDateTime: DateTime.UtcNow,
                                ExecutionMode: "O",
                                ExecutionEngine: null,
                                Name: "Import Feed",
                                Config: Persistence.SerializeToPersistedObjectXml(executionType),
                                UserId: null,
                                TemplateId: null,
                                DeploymentPlanId: null,
                                InputArtifactId: null,
                                OutputArtifactId: null).Value;

                            // The service messenger is asked to run the executer named "Execution
                            // Dispatcher" after the execution row is created.
                            ProGetServiceMessenger.RunExecuter("Execution Dispatcher");

                            // The modal closes and opens the execution progress page, which is
                            // given the feed's package list URL.
                            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(id, ListPackagesPage.BuildUrl(this.FeedId)));
                        }
                    ),
                    new PostBackButtonLink("Cancel", async () => { await this.DeleteTempConnectionInfo(); this.CloseModalWindow(); }) { Color = ButtonColor.Gray}
                    )
                );
            }
        }

        /// <summary>
        /// The key is created only on the first save, as "PackageImport_" plus a new GUID. Every
        /// later save overwrites the same file, and callers read this.TempKey right after this call
        /// to build the next URL.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateTempConnectionInfo(FeedDownloadConnectionInfo info)
        {
            this.TempKey ??= "PackageImport_" + Guid.NewGuid();
            await DB.TemporaryFiles_WriteFileAsync(this.TempKey, PrivobexLib.UTF8Encoding.GetBytes(Persistence.SerializeToPersistedObjectXml(info)));
        }
        /// <summary>
        /// Nothing is deleted when no key was ever assigned, for example when the user cancels on
        /// the first screen.
        /// </summary>
        private async Task DeleteTempConnectionInfo()
        {
            if (this.TempKey != null)
            {
                await DB.TemporaryFiles_DeleteFileAsync(this.TempKey);
            }
        }

        /// <summary>
        /// Initial is the zero value and so the default when Step is absent. None falls through to
        /// the same initial screen.
        /// </summary>
        public enum NavigationStep
        {
            Initial,
            EnterConnectionInfo,
            SelectImportFeedOptions,
            ConfirmImport,
            None
        }
    }
}
