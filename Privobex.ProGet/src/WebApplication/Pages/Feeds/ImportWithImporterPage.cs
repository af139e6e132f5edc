/*
 * Runs a modal wizard that imports packages into a feed from another service, one step per
 * request. Each request reads the step from the query string and restores a
 * FeedImportConnectionInfo from a temporary file named by TempKey. It then renders that step. A
 * postback action updates the info, writes it back under the same key, and redirects to the next
 * step with the key in the URL. The final step saves new credentials if needed, queues an
 * execution, and deletes the temporary file. Most cancel and leave paths also delete the file.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.FeedImporters;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Administration.Credentials;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[ModalPage]
[CanonicalUrl("/feed/import/packages/importer")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ImportWithImporterPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Caches keyed by credential type, read and filled by GetCredentialName and
    /// GetCredentialDescription.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, string> CredentialTypeNames = new();
    private static readonly ConcurrentDictionary<Type, string> CredentialTypeDescriptions = new();

    /// <summary>
    /// Gives feed-scoped checks the page's feed; here it is never null because FeedId is a required
    /// argument.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Optional step: null, Initial and None all fall through to the default view in
    /// CreateChildControlsAsync.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public NavigationStep? Step { get; set; }

    /// <summary>
    /// Names the temporary file that holds the serialized wizard state; it stays null until the
    /// first SaveConnection call.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? TempKey { get; set; }

    /// <summary>
    /// Entry URL: it carries no step and no key, so the wizard starts with empty state.
    /// </summary>
    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<ImportWithImporterPage>(
            Arg(nameof(FeedId), feedId)
        );
    }

    /// <summary>
    /// Used between steps, carrying the step and the temporary key so the next request restores the
    /// same state.
    /// </summary>
    private static string BuildUrl(int feedId, NavigationStep? step = null, string? tempKey = null)
    {
        return HttpArgumentProvider.BuildUrl<ImportWithImporterPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(Step), step),
            Arg(nameof(TempKey), tempKey)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        // Restores state: with no key, or with a key but no file or no bytes, it starts from a new
        // FeedImportConnectionInfo; otherwise it decodes the UTF-8 bytes and deserializes the XML.
        var connectionInfo = this.TempKey == null
            ? new FeedImportConnectionInfo()
            : DB.TemporaryFiles_GetFiles(this.TempKey).FirstOrDefault()?.Content_Bytes is { } contentBytes
                ? Persistence.DeserializeFromPersistedObjectXml<FeedImportConnectionInfo>(PrivobexLib.UTF8Encoding.GetString(contentBytes), true)
                : new FeedImportConnectionInfo();

        // The feed is disposed when this method returns; the local functions below capture it.
        using var feed = Feed.GetFeed(this.FeedId);
        // Builds lower-case plural wording for messages, e.g. a package type name of "Gem" gives
        // "gems".
        var w_packages = (feed.TypeInfo.PackageTypeName + "s").ToLower();

        // Any step value not listed below, including null, Initial and None, shows the
        // existing-credential picker.
        if (this.Step == NavigationStep.EnterConnectionInfo)
        {
            DisplayEnterConnectionInfo();
        }
        else if (this.Step == NavigationStep.ValidateConnection)
        {
            DisplayValidation();
        }
        else if (this.Step == NavigationStep.SelectImportFeedOptions)
        {
            await DisplayEnterImportOptionsAsync();
        }
        else if (this.Step == NavigationStep.ConfirmImport)
        {
            await DisplayConfirmImportAsync();
        }
        else if (this.Step == NavigationStep.SelectSource)
        {
            DisplayConfigureSource();
        }
        else
        {
            DisplaySelectSourceOrCredential();
        }

        // Lists stored credentials whose configuration is a SecureCredentials type, deserializes
        // them, and keeps those that are FeedImportService instances of a type the feed's type
        // supports; the check is on the exact runtime type.
        void DisplaySelectSourceOrCredential()
        {
            var supportedCredentialTypes = FeedImportService.GetSupportedServiceCredentials(feed.FeedType);

            var credentials = DB.Credentials_GetCredentials()
                .Where(c => Persistence.IsTypeOrSubclass<SecureCredentials>(c.Configuration_Xml))
                .Select(c => (c.Credential_Id, Name: c.Credential_Name, Instance: Persistence.DeserializeFromPersistedObjectXml(c.Configuration_Xml)))
                .Where(c => c.Instance is FeedImportService && supportedCredentialTypes.Contains(c.Instance.GetType()))
                .ToList();

            // With no usable credentials there is nothing to pick, so it goes straight to service
            // selection; the return skips building controls.
            if (credentials.Count <= 0)
            {
                Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.SelectSource));
                return;
            }

            this.MainContent.Add(
                new CuteInfoBox(
                    "Select a Connection to Another Service",
                    "You've already connected to other services, you can use the credentials your already entered or create a new connection.",
                    "create-connection.svg",
                    new Span("Click to ", new PostBackHyperLink("manage your connections", ManageCredentials), ".") { Class = "small-span" }
                ),
                new PickList2(credentials.Select(SelectCredential)),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, NavigationStep.SelectSource), "Create New Connection...") { Color = ButtonColor.Blue, Hollow = true }),
                    GetCancelButton()
                )
            );

            // Each item is titled "credential name: service description". Choosing one copies the
            // state with that credential's id, name and instance. It saves, then goes to
            // ValidateConnection, skipping the details step. SaveConnection must run first,
            // because it assigns TempKey before BuildUrl reads it.
            PickListItem2 SelectCredential((int Credential_Id, string Name, object Instance) x)
            {
                var credConfig = (FeedImportService)x.Instance;
                return new PickListItem2(
                    x.Name + ": " + credConfig.GetServiceDescription().ToString(),
                    credConfig.GetCredentialDescription().ToString(),
                    () =>
                    {
                        SaveConnection(connectionInfo with
                        {
                            CredentialsId = x.Credential_Id,
                            CredentialName = x.Name,
                            ServiceCredentials = credConfig
                        });
                        this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.ValidateConnection, this.TempKey));
                    }
                );
            }
        }
        // The modal closes on the way to the credentials overview, so the wizard state is removed
        // first.
        void ManageCredentials()
        {
            DeleteTempKey();
            this.CloseModalWindow(CredentialsOverviewPage.BuildUrl(true));
        }
        // Offers every supported credential type; the credential query here only decides whether
        // the "Select Existing Connection" button is visible.
        void DisplayConfigureSource()
        {
            var supportedCredentialTypes = FeedImportService.GetSupportedServiceCredentials(feed.FeedType);
            var credentials = DB.Credentials_GetCredentials()
                .Where(c => Persistence.IsTypeOrSubclass<SecureCredentials>(c.Configuration_Xml))
                .Select(c => (c.Credential_Id, Name: c.Credential_Name, Instance: Persistence.DeserializeFromPersistedObjectXml(c.Configuration_Xml)))
                .Where(c => c.Instance is FeedImportService && supportedCredentialTypes.Contains(c.Instance.GetType()))
                .ToList();

            this.MainContent.Add(
                new CuteInfoBox(
                    "Let's Connect to another Service",
                    "Before ProGet can import your " + w_packages + ", you'll first need to select the other service and then enter your connection details.",
                    "create-connection.svg"
                ),
                new PickList2(supportedCredentialTypes.Select(SelectServiceCredential)),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, NavigationStep.Initial), "Select Existing Connection...") { Visible = credentials.Count > 0, Color = ButtonColor.Blue, Hollow = true }),
                    GetCancelButton()
                )
            );

            // Choosing a type deletes any earlier state file, then saves a fresh instance made
            // through the type's parameterless constructor. TempKey stays set after the delete, so
            // the new state is written under the same key.
            PickListItem2 SelectServiceCredential(Type x)
            {
                return new PickListItem2(
                    GetCredentialName(x),
                    GetCredentialDescription(x),
                    () =>
                    {
                        if (!string.IsNullOrWhiteSpace(this.TempKey))
                            DeleteTempKey();
                        SaveConnection(connectionInfo with { ServiceCredentials = (FeedImportService)Activator.CreateInstance(x)! });
                        this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey));
                    }
                );
            }
        }
        // Requires an earlier step to have stored ServiceCredentials in the state.
        void DisplayEnterConnectionInfo()
        {
            var serviceType = connectionInfo.ServiceCredentials!.GetType();
            var extractedName = GetCredentialName(serviceType);
            // Credential name input: a blank value falls back to the service type's display name.
            // The server check rejects a name that matches an existing credential ignoring case,
            // e.g. "github" when "GitHub" exists.
            var txtCredentialsName = new AhTextInput
            {
                Placeholder = extractedName,
                Value = connectionInfo.CredentialName,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val =>
                {
                    var name = AH.NullIf(val, string.Empty) ?? extractedName;
                    if (DB.Credentials_GetCredentials().Any(c => c.Credential_Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        return new ValidationResults(false, "A credential with that name already exists");
                    return true;
                }
            };
            // The editor is bound to the stored credentials instance and the feed; its values
            // reach the instance only through WriteToInstance.
            var serviceEditor = FeedImportService.ServiceEditor.Create(connectionInfo.ServiceCredentials, feed);

            this.MainContent.Add(
                new CuteInfoBox(
                    $"Enter the {extractedName} Connection Details",
                    new SimplePageControl(new LiteralHtml(connectionInfo.ServiceCredentials.GetConnectionDetailsMessage().ToString(), false)),
                    "name-feed.svg"
                ),
                new SlimFormField(
                    "Credentials Name:",
                    txtCredentialsName,
                    new Div(
                        new SimpleServerValidator(async () =>
                        {
                            // Copies the typed values into the instance before ValidateAsync, so
                            // the check tests what the user entered, not the saved state.
                            serviceEditor.WriteToInstance(connectionInfo.ServiceCredentials);
                            return await connectionInfo.ServiceCredentials.ValidateAsync(this.Context.CancellationToken);
                        }) { Solid = false }
                    )
                ),
                serviceEditor.EditorControl,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, NavigationStep.SelectSource, this.TempKey), "« Back") { Color = ButtonColor.Gray, Solid = false }),
                    new PostBackButtonLink("Select Feed »", () =>
                    {
                        // Writes the editor values again, applies the same name fallback as the
                        // validator, and saves. It then moves to import options; this path does
                        // not visit ValidateConnection, because the validator above already calls
                        // ValidateAsync.
                        serviceEditor!.WriteToInstance(connectionInfo.ServiceCredentials);
                        connectionInfo.CredentialName = AH.NullIf(txtCredentialsName.Value, string.Empty) ?? extractedName;
                        SaveConnection(connectionInfo);
                        this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.SelectImportFeedOptions, this.TempKey));
                    }),
                    GetCancelButton()
                )
            );
        }
        // Validation runs inside an AjaxContentRenderer, so the loading text shows while
        // ConnectionValidation calls the service.
        void DisplayValidation()
        {
            var serviceType = GetCredentialName(connectionInfo.ServiceCredentials!.GetType());

            this.MainContent.Add(
                new AjaxContentRenderer(
                    new ConnectionValidation
                    {
                        ServiceType = serviceType,
                        ServiceCredentials = connectionInfo.ServiceCredentials,
                        ImportPage = this
                    }
                ) { LoadingContent = new InfoBlock(InfoBlockType.Gray, $"Validating connection to the {serviceType} server...") { Solid = false } },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(
                        connectionInfo.CredentialsId.HasValue ? BuildUrl(this.FeedId, NavigationStep.Initial, this.TempKey) : BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey),
                        "« Back") { Color = ButtonColor.Gray, Solid = false }
                    ),
                    GetCancelButton()
                )
            );
        }
        // The options editor is built from the credentials and any previously saved options, so
        // returning here through Back shows earlier choices.
        async Task DisplayEnterImportOptionsAsync()
        {
            var serviceType = GetCredentialName(connectionInfo.ServiceCredentials!.GetType());
            var optionsEditor = await FeedImportService.OptionsEditor.CreateAsync(connectionInfo.ServiceCredentials, connectionInfo.ImportOptions, feed, this.Context.CancellationToken);

            this.MainContent.Add(
                new CuteInfoBox(
                    $"Import From {serviceType}",
                    $"Select the {serviceType} {connectionInfo.ServiceCredentials.FeedTypeName} you would like to import {w_packages} from.",
                    GetFeedTypeIcon(feed.FeedType),
                    new Span("Note: This import can be ran multiple times, existing packages will be skipped.")
                ),
                new SlimFormField(
                    "Package Type:",
                    new FeedIcon(feed.FeedType),
                    feed.Data.FeedType_Name
                ),
                optionsEditor.EditorControl,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(connectionInfo.CredentialsId.HasValue ? BuildUrl(this.FeedId, NavigationStep.Initial, this.TempKey) : BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey), "« Back") { Color = ButtonColor.Gray, Solid = false }),
                    new PostBackButtonLink("Confirm Import »", () =>
                    {
                        // Captures the chosen options into the state, saves it, and moves to
                        // confirmation.
                        connectionInfo.ImportOptions = optionsEditor.CreateInstance();
                        SaveConnection(connectionInfo);
                        this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.ConfirmImport, this.TempKey));
                    }),
                    new PostBackButtonLink("Cancel", CancelAndDeleteTemporary) { Color = ButtonColor.Gray, CausesValidation = false }
                )
            );
        }
        // Guards the case where the restored state has no credentials, e.g. when the key's file is
        // gone and a new FeedImportConnectionInfo was used.
        async Task DisplayConfirmImportAsync()
        {
            if (connectionInfo.ServiceCredentials == null)
            {
                this.MainContent.Add(
                    InfoBox.Error("An unexpected error occurred: credentials aren't configured. Close this window and try again."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            var credentials = connectionInfo.ServiceCredentials;

            // The title reads the feed name from FeedCache rather than from the disposable feed
            // object above.
            this.MainContent.Add(
                new CuteInfoBox(
                    $"Import From {GetCredentialName(credentials.GetType())} into {FeedCache.GetFeed(this.FeedId).Feed_Name}",
                    $"Your {w_packages} are ready to import! Clicking the \"Begin Import\" button will start the import.",
                    "migration.gif"
                ),
                new SlimFormField(
                    "Package Type:",
                    new FeedIcon(feed.FeedType),
                    feed.Data.FeedType_Name
                ),
                await FeedImportService.OptionsSummary.CreateAsync(credentials, connectionInfo.ImportOptions, feed.FeedType, this.Context.CancellationToken),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.FeedId, NavigationStep.SelectImportFeedOptions, this.TempKey), "« Back") { Color = ButtonColor.Gray, Solid = false }),
                    new PostBackButtonLink("Begin Import", BeginImport),
                    new PostBackButtonLink("Cancel", CancelAndDeleteTemporary) { Color = ButtonColor.Gray }
                )
            );
        }
        // Uses the chosen credential's id, or first stores the new credentials under the entered
        // name as serialized XML and uses the returned id.
        void BeginImport()
        {
            var credentialsId = connectionInfo.CredentialsId ?? DB.Credentials_CreateOrUpdateCredential(
                connectionInfo.CredentialName,
                null,
                Persistence.SerializeToPersistedObjectXml(connectionInfo.ServiceCredentials),
                null,
                null
                ).Value;

            // The execution refers to the credentials by id and carries the options chosen in the
            // wizard.
            var exec = new FeedImportExecution()
            {
                CredentialsId = credentialsId,
                FeedId = this.FeedId,
                ImportOptions = connectionInfo.ImportOptions
            };

            // Records the execution with the current UTC time and a name such as "<service display
            // name> Feed Import".
            var execId = DB.Executions_CreateExecution(
                DateTime.UtcNow,
                "O",
                null,
                GetCredentialName(connectionInfo.ServiceCredentials!.GetType()) + " Feed Import",
                Persistence.SerializeToPersistedObjectXml(exec),
                null,
                null,
                null,
                null,
                null
            ).Value;

            // Signals the execution dispatcher so the queued import is picked up.
            ProGetServiceMessenger.RunExecuter("Execution Dispatch", null);

            // Removes the wizard state, then closes the modal onto the execution progress page,
            // which links back to the feed's package list.
            DeleteTempKey();
            this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(execId, ListPackagesPage.BuildUrl(feedId: FeedId)));
        }
        void CancelAndDeleteTemporary()
        {
            DeleteTempKey();
            this.CloseModalWindow(true);
        }
        // CausesValidation is off so the user can cancel even while a field holds invalid input.
        PostBackButtonLink GetCancelButton() => new PostBackButtonLink("Cancel", CancelAndDeleteTemporary) { Color = ButtonColor.Gray, CausesValidation = false };
        // Creates the key on first save with a new GUID, so separate wizard runs get separate
        // files. Each later save overwrites the same file. Because the key is set here, callers
        // must save before building the next step's URL.
        void SaveConnection(FeedImportConnectionInfo info)
        {
            this.TempKey ??= "PackageImport_V2_" + Guid.NewGuid();
            DB.TemporaryFiles_WriteFile(this.TempKey, PrivobexLib.UTF8Encoding.GetBytes(Persistence.SerializeToPersistedObjectXml(info)));
        }
        // Deletes only the file; TempKey keeps its value, so a later save reuses the same key.
        void DeleteTempKey()
        {
            if (this.TempKey != null)
                DB.TemporaryFiles_DeleteFile(this.TempKey);
        }
    }

    protected override void AddSideBySideResources()
    {
        // Adds the page's stylesheet.
        this.IncludeClientResource(new StylesheetResource("/pages/feeds/importpackagesofthenewpage.cs.css"));
    }

    /// <summary>
    /// Uses the type's DisplayName attribute if present, else the type name, and caches the result
    /// per type.
    /// </summary>
    internal static string GetCredentialName(Type credentialType) => CredentialTypeNames.GetOrAdd(credentialType, credentialType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? credentialType.Name);
    /// <summary>
    /// Same lookup for the Description attribute, also falling back to the type name.
    /// </summary>
    internal static string GetCredentialDescription(Type credentialType) => CredentialTypeDescriptions.GetOrAdd(credentialType, credentialType.GetCustomAttribute<DescriptionAttribute>()?.Description ?? credentialType.Name);
    /// <summary>
    /// Maps feed types to wizard icons; Maven and Maven2 share one icon, as do Debian and Debian2,
    /// and any other type gets the generic icon.
    /// </summary>
    internal static string GetFeedTypeIcon(FeedType feedType) => feedType switch
    {
        FeedType.NuGet => "create-feed-nuget.svg",
        FeedType.Chocolatey => "create-feed-chocolatey.svg",
        FeedType.Npm => "create-feed-npm.svg",
        FeedType.Maven or FeedType.Maven2 => "create-feed-maven.svg",
        FeedType.Universal => "create-feed-upack.svg",
        FeedType.PowerShell => "create-feed-powershell.svg",
        FeedType.Docker => "create-feed-docker.svg",
        FeedType.RubyGems => "create-feed-rubygems.svg",
        FeedType.Debian or FeedType.Debian2 => "create-feed-debian.svg",
        FeedType.Pypi => "create-feed-pypi.svg",
        FeedType.Helm => "create-feed-helm.svg",
        FeedType.Rpm => "create-feed-rpm.svg",
        FeedType.Conda => "create-feed-conda.svg",
        FeedType.Apk => "create-feed-apk.svg",
        _ => "create-feed-generic.svg"
    };

    /// <summary>
    /// Wizard steps, carried in the query string; Initial and None render the same default view.
    /// </summary>
    public enum NavigationStep
    {
        Initial,
        SelectSource,
        EnterConnectionInfo,
        ValidateConnection,
        SelectImportFeedOptions,
        ConfirmImport,
        None
    }

    /// <summary>
    /// Rendered through Ajax during the ValidateConnection step. On success it sends the browser on
    /// with a script redirect; on failure it shows the service's message and a way back out.
    /// </summary>
    private class ConnectionValidation : Div
    {
        public required string ServiceType { get; set; }
        public required FeedImportService ServiceCredentials { get; set; }
        public required ImportWithImporterPage ImportPage { get; set; }

        protected override async Task InitializeAsync()
        {
            var result = await this.ServiceCredentials.ValidateAsync();
            if (result.IsValid)
            {
                // Success emits a script that navigates to import options, carrying the same feed
                // and temporary key.
                this.Controls.Add(new JavascriptBlock($"window.location = '{BuildUrl(this.ImportPage.FeedId, NavigationStep.SelectImportFeedOptions, this.ImportPage.TempKey)}'"));
            }
            else
            {
                this.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Error,
                        new H2("Failed to connect to your " + this.ServiceType + " server"),
                        new P(result.Message),
                        new P(
                            "Either select a different service or ",
                            new PostBackHyperLink("update your connection details", async () =>
                            {
                                // Clears the wizard state before leaving, because the modal closes
                                // onto the credentials overview to edit the connection.
                                if(ImportPage.TempKey != null) await DB.TemporaryFiles_DeleteFileAsync(ImportPage.TempKey);
                                this.ImportPage.CloseModalWindow(CredentialsOverviewPage.BuildUrl(true));
                            }),
                            " and try again."
                        )
                    )
                );
            }
        }
    }
}
