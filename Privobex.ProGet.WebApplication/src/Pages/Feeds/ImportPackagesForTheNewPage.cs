/*
 * Runs a modal wizard that imports packages into a feed from another service, rendering one step
 * per request from the Step query value. State between requests lives in a serialized
 * FeedImportConnectionInfo kept in a temporary file, and its key travels as TempKey in every step
 * URL. Each postback handler updates that object, saves it with WriteValue and then redirects to
 * the next step. The usual paths are Initial, pick an existing credential, ValidateConnection,
 * SelectImportFeedOptions, ConfirmImport; or SelectSource, EnterConnectionInfo,
 * SelectImportFeedOptions, ConfirmImport. Begin Import turns the collected state into a stored
 * credential and a queued execution, then deletes the temporary file.
 */
#nullable enable
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using Privobex.Extensibility.Credentials;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.FeedImporters;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Security;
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

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

/// <summary>
/// Requires the ManualFeeds secured task and is shown as a modal; the three query-string properties
/// below decide which step is rendered and which saved state is loaded.
/// </summary>
[SecuredTaskRequired(ProGetSecuredTask.ManualFeeds)]
[ModalPage]
[CanonicalUrl("/feed/import/packagesv2")]
internal sealed class ImportPackagesForTheNewPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Per-type caches for display names and descriptions, static so every request shares them;
    /// ConcurrentDictionary keeps GetOrAdd thread-safe across parallel requests, though the factory
    /// may run more than once for the same type.
    /// </summary>
    private static ConcurrentDictionary<Type, string> CredentialTypeNames = [];
    private static ConcurrentDictionary<Type, string> CredentialTypeDescriptions = [];

    /// <summary>
    /// Explicit interface implementation that exposes the always-present FeedId as the nullable
    /// value the interface expects.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>Query String Value; Which step of the import process we're on!</summary>
    [QueryStringArgument(IsOptional = true)]
    public NavigationStep? Step { get; set; }
    /// <summary>
    /// Key of the temporary file holding the serialized connection info; null until WriteValue
    /// first stores something, and carried in every later step URL.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? TempKey { get; set; }

    /// <summary>
    /// Builds this page's URL for a step; callers pass the current TempKey to keep the saved state,
    /// or null to start without it.
    /// </summary>
    public static string BuildUrl(int feedId, NavigationStep? step = null, string? tempKey = null)
    {
        return HttpArgumentProvider.BuildUrl<ImportPackagesForTheNewPage>(
            Arg("FeedId", feedId),
            Arg("Step", step),
            Arg("TempKey", tempKey)
        );
    }

    /// <summary>
    /// Loads the saved state, then renders exactly one step; every postback handler below closes
    /// over the connectionInfo loaded here, so their changes persist only through WriteValue.
    /// </summary>
    protected override async Task CreateChildControlsAsync()
    {
        // Get saved connection info, or a new empty connection info object.
        FeedImportConnectionInfo connectionInfo;
        // No key means nothing has been saved yet, so the wizard starts from an empty connection
        // info.
        if (TempKey == null)
        {
            connectionInfo = new FeedImportConnectionInfo();
        }
        else
        {
            // Only the first file stored under the key is read; a missing file or one without
            // bytes falls back to an empty object instead of failing, so a stale key restarts with
            // defaults.
            var serializedInfo = Data.DB.TemporaryFiles_GetFiles(TempKey).FirstOrDefault();
            connectionInfo = serializedInfo?.Content_Bytes != null
                ? Persistence.DeserializeFromPersistedObjectXml<FeedImportConnectionInfo>(PrivobexLib.UTF8Encoding.GetString(serializedInfo.Content_Bytes), true)
                : new FeedImportConnectionInfo();
        }

        // The feed is disposable and is released in the finally block once rendering ends, even
        // when a step breaks early or throws.
        var feed = Feed.GetFeed(this.FeedId);
        try
        {
            // Lower-cased plural used in the prompts; for example, a PackageTypeNameOrContainer of
            // "Package" gives "packages".
            var w_packages = (feed.PackageTypeNameOrContainer + "s").ToLower();
            // A null Step, Initial and None all fall into the default case.
            switch (Step)
            {
                case NavigationStep.EnterConnectionInfo:
                    {
                        //prompt to enter conneciton info
                        var type = connectionInfo.ServiceCredentials.GetType();
                        // The credential type's display name serves as the placeholder and as the
                        // fallback credential name when the box is left empty.
                        var extractedName = GetCredentialTypeName(type);

                        var txtCredentialsName = new AhTextInput
                        {
                            Placeholder = extractedName,
                            Value = connectionInfo.CredentialName,
                            ServerValidateIfNullOrEmpty = true,
                            ServerValidate = val =>
                            {
                                // Validation checks the name that will actually be saved: an empty
                                // box is checked as extractedName, which is why
                                // ServerValidateIfNullOrEmpty is set. For example, with a type
                                // display name of Foo and an existing credential named foo, a
                                // blank entry is rejected because the comparison ignores case.
                                string name = AH.NullIf(val, string.Empty) ?? extractedName;

                                if (Data.DB.Credentials_GetCredentials().Any(c => c.Credential_Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                                {
                                    return new ValidationResults(false, "A credential with that name already exists");
                                }
                                return true;
                            }
                        };

                        // The editor is built from the credentials object stored in the state; its
                        // values reach that object only when WriteToInstance is called.
                        var serviceEditor = FeedImportService.ServiceEditor.Create(connectionInfo.ServiceCredentials, feed);

                        AhControls.Add(
                            this.MainContent,
                            new CuteInfoBox(
                                "Enter the " + extractedName + " Connection Details",
                                new SimplePageControl(new LiteralHtml(connectionInfo.ServiceCredentials.GetConnectionDetailsMessage().ToString())),
                                "name-feed.svg"
                            ),
                            new SlimFormField("Credentials Name:", txtCredentialsName, new Div(new SimpleServerValidator(async () =>
                            {
                                // Copies the typed values into the credentials before validating,
                                // so ValidateAsync tests what the user entered; the validator
                                // reports the result.
                                serviceEditor.WriteToInstance(connectionInfo.ServiceCredentials);
                                return await connectionInfo.ServiceCredentials.ValidateAsync(this.Context.CancellationToken);
                            })
                            {
                                Solid = false
                            })),
                            serviceEditor.EditorControl,
                            new ActionButtonContainer(
                                new LeftAlignedButtonContainer(
                                    new ButtonLink(BuildUrl(this.FeedId, NavigationStep.SelectSource, this.TempKey), "« Back")
                                    {
                                        Color = ButtonColor.Gray,
                                        Solid = false,
                                    }),
                                new PostBackButtonLink("Select Feed »", () =>
                                {
                                    // The postback handler writes the editor values again because
                                    // it runs separately from the validator, then stores the name
                                    // with the same empty-to-extractedName fallback that
                                    // validation used.
                                    serviceEditor.WriteToInstance(connectionInfo.ServiceCredentials);
                                    connectionInfo.CredentialName = AH.NullIf(txtCredentialsName.Value, string.Empty) ?? extractedName;
                                    // WriteValue assigns TempKey if it was still null, so it must
                                    // run before BuildUrl or the redirect would lose the saved
                                    // state. This path skips ValidateConnection because the
                                    // validator above already tested the credentials.
                                    this.WriteValue(connectionInfo);
                                    this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.SelectImportFeedOptions, this.TempKey));
                                }),
                                this.GetCancelButton()
                            )
                        );
                        break;
                    }
                case NavigationStep.ValidateConnection:
                    {
                        //validate connection then redirect to the import options step
                        var serverType = GetCredentialTypeName(connectionInfo.ServiceCredentials.GetType());
                        // Validation runs inside ConnectionValidation, which moves on when it
                        // succeeds. Back returns to Initial when the credentials came from an
                        // existing stored credential (CredentialsId set), and to the entry form
                        // otherwise.
                        AhControls.Add(
                            this.MainContent,
                            new AjaxContentRenderer(
                                new ConnectionValidation
                                {
                                    ServiceType = serverType,
                                    ServiceCredentials = connectionInfo.ServiceCredentials,
                                    ImportPage = this
                                }
                            )
                            {
                                LoadingContent = new InfoBlock(InfoBlockType.Initializing, "Validating connection to the " + serverType + " server...")
                                {
                                    Solid = false
                                }
                            },
                            new ActionButtonContainer(
                                new LeftAlignedButtonContainer(
                                    new ButtonLink(
                                        connectionInfo.CredentialsId.HasValue ? BuildUrl(this.FeedId, NavigationStep.Initial, this.TempKey) : BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey),
                                        "« Back"
                                    )
                                    {
                                        Color = ButtonColor.Gray,
                                        Solid = false,
                                    }
                                ),
                                this.GetCancelButton()
                            )
                        );
                        break;
                    }
                case NavigationStep.SelectImportFeedOptions:
                    {
                        //collect the import options for the service
                        var serviceName = GetCredentialTypeName(connectionInfo.ServiceCredentials.GetType());
                        // The options editor is created asynchronously from the credentials and
                        // the previously saved ImportOptions, using the request's cancellation
                        // token.
                        var optionsEditor = await FeedImportService.OptionsEditor.CreateAsync(connectionInfo.ServiceCredentials, connectionInfo.ImportOptions, feed, Context.CancellationToken);

                        AhControls.Add(
                            this.MainContent,
                            new CuteInfoBox(
                                "Import From " + serviceName,
                                $"Select the {serviceName} {connectionInfo.ServiceCredentials.FeedTypeName} you would like to import {w_packages} from.",
                                GetImageFromType(feed.FeedType),
                                new Span("Note: This import can be ran multiple times, existing packages will be skipped.")
                            ),
                            new SlimFormField(
                                "Package Type:",
                                new FeedIcon(feed.FeedType),
                                feed.FeedTypeName
                            ),
                            optionsEditor.EditorControl,
                            new ActionButtonContainer(
                                new LeftAlignedButtonContainer(
                                    new ButtonLink(
                                        connectionInfo.CredentialsId.HasValue ? BuildUrl(this.FeedId, NavigationStep.Initial, this.TempKey) : BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey),
                                        "« Back"
                                    )
                                    {
                                        Color = ButtonColor.Gray,
                                        Solid = false,
                                    }
                                ),
                                new PostBackButtonLink("Confirm Import »", () =>
                                {
                                    // Options built from the editor replace any earlier ones and
                                    // are saved; the redirect then carries the same TempKey to the
                                    // confirmation step.
                                    connectionInfo.ImportOptions = optionsEditor.CreateInstance();
                                    this.WriteValue(connectionInfo);
                                    this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.ConfirmImport, this.TempKey));
                                }),
                                this.GetCancelButton()
                            )
                        );
                        break;
                    }
                case NavigationStep.ConfirmImport:
                    {
                        //show the import summary and ask the user to start the import
                        var credentials = connectionInfo.ServiceCredentials;
                        // Without stored credentials nothing can be summarized or imported, so the
                        // step shows only an error and a close button.
                        if (credentials == null)
                        {
                            AhControls.Add(
                                this.MainContent,
                                InfoBox.Error("An unexpected error occurred: credentials aren't configured. Close this window and try again."),
                                new ActionButtonContainer(new CloseModalOptions())
                            );
                            break;
                        }

                        // The summary control is built asynchronously from the credentials, the
                        // saved options and the feed type before the buttons are added.
                        AhControls.Add(
                            this.MainContent,
                            new CuteInfoBox(
                                "Import From " + GetCredentialTypeName(credentials.GetType()) + " into " + FeedCache.GetFeed(this.FeedId).Feed_Name,
                                "Your " + w_packages + " are ready to import! Clicking the \"Begin Import\" button will start the import.",
                                "migration.gif"
                            ),
                            new SlimFormField(
                                "Package Type:",
                                new FeedIcon(feed.FeedType),
                                feed.FeedTypeName
                            ),
                            await FeedImportService.OptionsSummary.CreateAsync(credentials, connectionInfo.ImportOptions, feed.FeedType, Context.CancellationToken),
                            new ActionButtonContainer(
                                new LeftAlignedButtonContainer(
                                    new ButtonLink(
                                        BuildUrl(this.FeedId, NavigationStep.SelectImportFeedOptions, this.TempKey),
                                        "« Back"
                                    )
                                    {
                                        Color = ButtonColor.Gray,
                                        Solid = false,
                                    }
                                ),
                                new PostBackButtonLink("Begin Import", () =>
                                {
                                    var feedId = this.FeedId;
                                    // An existing credential is reused by its id; otherwise a new
                                    // one is created under the entered name with the serialized
                                    // service credentials, and .Value takes the id the call
                                    // returns.
                                    var credentialId = connectionInfo.CredentialsId ?? Data.DB.Credentials_CreateOrUpdateCredential(
                                        connectionInfo.CredentialName,
                                        null,
                                        Persistence.SerializeToPersistedObjectXml(connectionInfo.ServiceCredentials)
                                    ).Value;


                                    // The execution records the feed, the credential id and the
                                    // options; it holds only the credential's id, not the
                                    // credentials themselves.
                                    var execution = new FeedImportExecution()
                                    {
                                        FeedId = this.FeedId,
                                        CredentialsId = credentialId,
                                        ImportOptions = connectionInfo.ImportOptions
                                    };

                                    // Queues the execution with the current UTC time, the
                                    // credential type name and the serialized execution, and keeps
                                    // the returned id for the progress page.
                                    var workId = Data.DB.Executions_CreateExecution(
                                        System.DateTime.UtcNow,
                                        "O",
                                        null,
                                        GetCredentialTypeName(connectionInfo.ServiceCredentials.GetType()),
                                        Persistence.SerializeToPersistedObjectXml(execution)
                                    ).Value;

                                    // Runs after the execution row exists, so the executer that
                                    // the service messenger is asked to run has the new work
                                    // available.
                                    ProGetServiceMessenger.RunExecuter("Execution Dispatcher");

                                    // The temporary state is no longer needed once the execution
                                    // is queued.
                                    if (this.TempKey != null)
                                    {
                                        Data.DB.TemporaryFiles_DeleteFile(this.TempKey);
                                    }

                                    // Closes the modal and sends the opener to the execution
                                    // progress page, which is given the feed's package list URL;
                                    // feedId was copied into a local at the start of the handler.
                                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(workId, ListPackagesPage.BuildUrl(feedId)));
                                }),
                                new PostBackButtonLink("Cancel", () =>
                                {
                                    // This Cancel also discards the saved state before closing the
                                    // modal.
                                    if (this.TempKey != null)
                                    {
                                        Data.DB.TemporaryFiles_DeleteFile(this.TempKey);
                                    }

                                    this.CloseModalWindow();
                                })
                                {
                                    Color = ButtonColor.Gray,
                                }
                            )
                        );
                        break;
                    }
                case NavigationStep.SelectSource:
                    {
                        //prompt to select import source
                        var supportedCredentialTypes = FeedImportService.GetSupportedServiceCredentials(feed.FeedType);
                        // Stored credentials are kept only when their XML is SecureCredentials or
                        // a subclass, they deserialize to a FeedImportService, and their exact
                        // runtime type is in this feed type's supported list; Contains does not
                        // match a subclass of a supported type. Here the list only decides whether
                        // the existing-connection button is shown.
                        var existingCredentials = Data.DB.Credentials_GetCredentials()
                            .Where(c => Persistence.IsTypeOrSubclass<SecureCredentials>(c.Configuration_Xml))
                            .Select(c => (c.Credential_Id, c.Credential_Name, Credential: (Persistence.DeserializeFromPersistedObjectXml(c.Configuration_Xml) as FeedImportService)!))
                            .Where(c => c.Credential != null && supportedCredentialTypes.Contains(c.Credential.GetType()))
                            .ToList();
                        // The Select Existing Connection button links to Initial with a null
                        // TempKey, so that step starts without the stored state.
                        AhControls.Add(
                            this.MainContent,
                            new CuteInfoBox(
                                "Let's Connect to another Service",
                                "Before ProGet can import your " + w_packages + ", you'll first need to select the other service and then enter your connection details.",
                                "create-connection.svg"
                            ),

                            new PickList2(supportedCredentialTypes.Select(x => new PickListItem2(
                                GetCredentialTypeName(x),
                                GetCredentialTypeDescription(x),
                                () =>
                                {
                                    // Any previous state file is deleted, but TempKey keeps its
                                    // value, so WriteValue below rewrites the same key instead of
                                    // creating a new one.
                                    if (!string.IsNullOrWhiteSpace(this.TempKey))
                                    {
                                        this.DeleteTempFile();
                                    }

                                    // The with copy keeps the other fields of the loaded info and
                                    // replaces only the credentials with a new instance of the
                                    // chosen type; Activator.CreateInstance needs that type to
                                    // have a public parameterless constructor.
                                    this.WriteValue(connectionInfo with { ServiceCredentials = (FeedImportService)Activator.CreateInstance(x)! });
                                    this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.EnterConnectionInfo, this.TempKey));
                                }
                            ))),

                            new ActionButtonContainer(
                                new LeftAlignedButtonContainer(
                                    new PostBackButtonLink("Use Legacy Importer", () =>
                                    {
                                        // Leaving for the other importer page discards this
                                        // wizard's saved state first.
                                        this.DeleteTempFile();
                                        this.Context.Response.Redirect(ImportPackagesPageOfTheOld.BuildUrl(this.FeedId));
                                    })
                                    {
                                        Color = ButtonColor.Feature,
                                        Hollow = true,
                                    },
                                    new ButtonLink(BuildUrl(this.FeedId, NavigationStep.Initial, null), "Select Existing Connection...")
                                    {
                                        Visible = existingCredentials.Count > 0,
                                        Color = ButtonColor.Blue,
                                        Hollow = true
                                    }
                                ),
                                this.GetCancelButton()
                            )
                        );
                        break;
                    }
                default:
                    {
                        //prompt to select exisitng connection or setup new connection
                        var supportedCredentialTypes = FeedImportService.GetSupportedServiceCredentials(feed.FeedType);
                        // Same filter as in SelectSource: only stored credentials whose exact type
                        // is supported for this feed type are offered.
                        var existingCredentials = Data.DB.Credentials_GetCredentials()
                            .Where(c => Persistence.IsTypeOrSubclass<SecureCredentials>(c.Configuration_Xml))
                            .Select(c => (c.Credential_Id, c.Credential_Name, Credential: (Persistence.DeserializeFromPersistedObjectXml(c.Configuration_Xml) as FeedImportService)!))
                            .Where(c => c.Credential != null && supportedCredentialTypes.Contains(c.Credential.GetType()))
                            .ToList();
                        // With at least one match the user can pick one; with none, the step
                        // redirects straight to SelectSource.
                        if (existingCredentials.Count > 0)
                        {
                            // The manage-connections link discards the temporary state and closes
                            // the modal, opening the credentials overview.
                            AhControls.Add(
                                this.MainContent,
                                new CuteInfoBox(
                                    "Select a Connection to Another Service",
                                    "You've already connected to other services, you can use the credentials your already entered or create a new connection.",
                                    "create-connection.svg",
                                    new Span("Click to ", new PostBackHyperLink("manage your connections", () => { this.DeleteTempFile(); CloseModalWindow(CredentialsOverviewPage.BuildUrl(true)); }), ".") { Class = "small-span" }
                                ),
                                new PickList2(
                                    existingCredentials.Select(x => new PickListItem2(
                                        x.Item2 + ": " + x.Item3.GetServiceDescription().ToString(),
                                        x.Item3.GetCredentialDescription().ToString(),
                                        () =>
                                        {
                                            // Item1, Item2 and Item3 are the Credential_Id,
                                            // Credential_Name and Credential parts of the tuple.
                                            // Setting CredentialsId marks the credential as
                                            // existing, so later Back buttons return here and
                                            // Begin Import reuses it instead of creating one.
                                            this.WriteValue(connectionInfo with { CredentialsId = x.Item1, CredentialName = x.Item2, ServiceCredentials = x.Item3 });
                                            // An existing credential goes through the validation
                                            // step because no entry form has validated it in this
                                            // wizard.
                                            this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.ValidateConnection, this.TempKey));
                                        }
                                    ))
                                ),
                                new ActionButtonContainer(
                                    new LeftAlignedButtonContainer(
                                        new ButtonLink(
                                            BuildUrl(this.FeedId, NavigationStep.SelectSource, null),
                                            "Create New Connection..."
                                        )
                                        {
                                            Color = ButtonColor.Blue,
                                            Hollow = true
                                        }
                                    ),
                                    this.GetCancelButton()
                                )
                            );
                        }
                        else
                        {
                            // The null TempKey starts SelectSource without any saved state.
                            this.Context.Response.Redirect(BuildUrl(this.FeedId, NavigationStep.SelectSource, null));
                        }
                        break;
                    }
            }
        }
        finally
        {
            feed?.Dispose();
        }
    }


    /// <summary>
    /// Serializes the whole connection info as UTF-8 XML into the temporary file, first making a
    /// key from a fixed prefix plus a new GUID when none exists. Setting this.TempKey lets the same
    /// request build redirect URLs that point at the new file.
    /// </summary>
    private void WriteValue(FeedImportConnectionInfo info)
    {
        this.TempKey ??= "PackageImport_V2_" + Guid.NewGuid().ToString();
        Data.DB.TemporaryFiles_WriteFile(this.TempKey, PrivobexLib.UTF8Encoding.GetBytes(Persistence.SerializeToPersistedObjectXml(info)));
    }
    /// <summary>
    /// Does nothing when no key has been assigned yet.
    /// </summary>
    private void DeleteTempFile()
    {
        if (this.TempKey != null)
        {
            Data.DB.TemporaryFiles_DeleteFile(this.TempKey);
        }
    }
    /// <summary>
    /// Shared Cancel button for most steps; CausesValidation is off so it works even when the
    /// form's fields fail validation, and it discards the saved state before closing the modal.
    /// </summary>
    private PostBackButtonLink GetCancelButton()
    {
        return new PostBackButtonLink("Cancel", () =>
        {
            this.DeleteTempFile();
            this.CloseModalWindow();
        })
        {
            Color = ButtonColor.Gray,
            CausesValidation = false
        };
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/feeds/importpackagesofthenewpage.cs.css"));
    }

    /// <summary>
    /// Returns the type's DisplayName attribute, or the bare type name when the attribute is
    /// absent; the result is cached per type, so later calls skip reflection.
    /// </summary>
    internal static string GetCredentialTypeName(Type credentialType)
    {
        return CredentialTypeNames.GetOrAdd(credentialType, (t) => t.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? t.Name);
    }

    internal static string GetCredentialTypeDescription(Type credentialType)
    {
        // Same pattern for DescriptionAttribute, also falling back to the type name, so an
        // undescribed type shows its name as both title and description in the pick list.
        return CredentialTypeDescriptions.GetOrAdd(credentialType, (t) => t.GetCustomAttribute<DescriptionAttribute>()?.Description ?? t.Name);
    }

    internal static string GetImageFromType(FeedType feedType)
    {
        // Maps a feed type to the image shown in the options step; any type not listed gets the
        // generic image.
        return feedType switch
        {
            FeedType.NuGet => "create-feed-nuget.svg",
            FeedType.Chocolatey => "create-feed-chocolatey.svg",
            FeedType.Npm => "create-feed-npm.svg",
            FeedType.Maven => "create-feed-maven.svg",
            FeedType.Pypi => "create-feed-pypi.svg",
            FeedType.Generic => "create-feed-maven.svg",
            FeedType.Upack => "create-feed-upack.svg",
            FeedType.PowerShell => "create-feed-powershell.svg",
            FeedType.Container => "create-feed-docker.svg",
            FeedType.RubyGems => "create-feed-rubygems.svg",
            FeedType.Bower => "create-feed-debian.svg",
            FeedType.Deb => "create-feed-debian.svg",
            FeedType.Helm => "create-feed-helm.svg",
            FeedType.Rpm => "create-feed-rpm.svg",
            FeedType.Alpine => "create-feed-apk.svg",
            FeedType.Conda => "create-feed-conda.svg",
            _ => "create-feed-generic.svg",
        };
    }

    /// <summary>
    /// Hosted in the ValidateConnection step's AjaxContentRenderer, which shows the loading block
    /// until this control's content is produced; all three required properties must be set when it
    /// is created.
    /// </summary>
    private class ConnectionValidation : Div
    {
        public required string ServiceType { get; set; }
        public required FeedImportService ServiceCredentials { get; set; }
        public required ImportPackagesForTheNewPage ImportPage { get; set; }

        protected override async Task InitializeAsync()
        {
            // Validates the stored credentials and branches on IsValid.
            var vdrResult = await ServiceCredentials.ValidateAsync();
            if (vdrResult.IsValid)
            {
                // On success, a script sends the browser to the options step and carries the
                // page's TempKey, so the saved state follows.
                this.Controls.Add(new JavascriptBlock("window.location = '" + BuildUrl(ImportPage.FeedId, NavigationStep.SelectImportFeedOptions, ImportPage.TempKey) + "'"));
            }
            else
            {
                // On failure, the validator's message is shown with a link that discards the
                // temporary state and closes the modal, opening the credentials overview where the
                // connection can be edited.
                this.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Error,
                        new H2("Failed to connect to your " + this.ServiceType + " server"),
                        new P(vdrResult.Message),
                        new P("Either select a different service or ",
                            new PostBackHyperLink("update your connection details", async () =>
                            {
                                if (this.ImportPage.TempKey != null)
                                {
                                    await Data.DB.TemporaryFiles_DeleteFileAsync(this.ImportPage.TempKey);
                                }
                                this.ImportPage.CloseModalWindow(CredentialsOverviewPage.BuildUrl(true));
                            }),
                            " and try again.")
                    )
                );
            }
        }
    }

    /// <summary>
    /// Steps of the wizard, carried in the query string; Initial is the zero value and, like None,
    /// is rendered by the default case, which lists existing connections.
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
}
