/*
 * Shows a modal form that queues a background import of assets from a pluggable storage provider
 * into one feed. Rendering first runs three guards in order: a provider is installed, the license
 * allows importing, and the requested provider type is among the installed ones. Each failed guard
 * shows an error with only a close button. Otherwise a type-specific editor renders the provider's
 * settings beside a target path and an overwrite flag. On Import the handler builds a provider
 * from the editor, wraps it in an execution record, stores that, signals the dispatcher and
 * redirects the modal to the execution's progress page.
 */
using System;
using System.Linq;
using System.Reflection;
using Privobex.Extensibility;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets;

/// <summary>
/// Needs the EditFeed task. The feed, optional starting path and provider type all arrive as
/// query-string arguments bound to the properties below.
/// </summary>
[PageTitle("Import Assets")]
[ModalPage(MinimumHeight = 400, MinimumWidth = 640)]
[CanonicalUrl("/asset-properties/import-cloud-assets")]
[SecuredTaskRequired(ProGetSecuredTask.EditFeed)]
internal sealed class ImportCloudAssetsPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? Path { get; set; }

    [QualifiedTypeQueryStringArgument]
    public Type? FileSystemType { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Emits the same three query arguments the page binds back on load, so a null path simply
    /// leaves the target box empty.
    /// </summary>
    public static string BuildUrl(int feedId, string? path, Type fileSystemType) => HttpArgumentProvider.BuildUrl<ImportCloudAssetsPage>(
        Arg(nameof(FeedId), feedId),
        Arg(nameof(Path), path),
        Arg(nameof(FileSystemType), fileSystemType)
    );

    protected override void CreateChildControls()
    {
        // Keeps only file system components whose declaring assembly is not named "proget", so
        // providers from any other assembly are the only ones offered.
        var supportedFileSystems = ExtensionsManager.GetComponentsByBaseClass<Privobex.Extensibility.FileSystems.FileSystem>()
            .Where(c => c.ComponentType.Assembly.GetName().Name != "proget")
            .ToList();
        // An empty list ends rendering before the license and type checks run, so the user sees
        // the missing-provider message first.
        if (supportedFileSystems.Count == 0)
        {
            this.MainContent.Add(
                InfoBox.Error(
                    new P("There are no cloud storage providers available. Install the AWS or Azure extension to import assets.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
        {
            this.MainContent.Add(
                InfoBox.Error(new P("Importing from cloud storage is not available in the free edition of ProGet.")),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        // A missing or unknown FileSystemType never matches a component type here, because no
        // ComponentType is null, so it lands on this error too.
        if (!supportedFileSystems.Any(c => c.ComponentType == this.FileSystemType))
        {
            this.MainContent.Add(
                InfoBox.Error(new P("The selected cloud storage provider is not available.")),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        // FileSystemType is one of the supported providers here (checked above); the editor
        // exposes only properties without HideFromImporterAttribute.
        var editor = CloudImportEditor.GetEditor(this.FileSystemType!);
        // The Path argument only prefills the target root; the value typed at submit time is what
        // the execution receives.
        var txtTargetPath = new AhTextInput
        {
            Value = this.Path,
            Placeholder = "asset directory root"
        };
        // Users without AddFeedItem rights on this feed see the overwrite option but cannot tick
        // it.
        var chkOverwrite = new AhCheckboxInput
        {
            LabelText = "Overwrite files",
            Disabled = !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AddFeedItem, this.FeedId)
        };
        this.MainContent.Add(
            new SlimFormField("Import into:", txtTargetPath),
            new SlimFormField("Overwrite:", chkOverwrite),
            editor.EditorControl,
            new ActionButtonContainer(
                new PostBackButtonLink("Import", () =>
                {
                    // The provider type must have a public parameterless constructor; editor
                    // values are then copied onto that fresh instance before it is serialized.
                    var source = (FileSystem)Activator.CreateInstance(this.FileSystemType!)!;
                    editor.WriteToInstance(source);

                    var execution = new ImportCloudAssetsExecution
                    {
                        FeedId = this.FeedId,
                        Overwrite = chkOverwrite.Checked,
                        TargetRoot = txtTargetPath.Value,
                        Source = source,
                    };

                    // The execution is persisted before the dispatcher is signalled, so the
                    // dispatch run can find it; the returned id drives the progress-page redirect.
                    int executionId = DB.Executions_CreateExecution(
                        DateTime.UtcNow,
                        "O",
                        null,
                        "Import Assets",
                        Persistence.SerializeToPersistedObjectXml(execution),
                        null,
                        null,
                        null,
                        null,
                        null
                    ).Value;

                    ProGetServiceMessenger.RunExecuter("Execution Dispatch");
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                }),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Editor used only by this page: the base editor's property list is narrowed by the
    /// IsPropertyDisplayed override, and GetEditor builds one for a given provider type.
    /// </summary>
    private sealed class CloudImportEditor : FileSystemEditor
    {
        protected override bool IsPropertyDisplayed(PropertyInfo propertyInfo) => !propertyInfo.IsDefined(typeof(HideFromImporterAttribute));

        public static ExtensionEditor GetEditor(Type type) => GetEditorInternal<CloudImportEditor>(type);
    }
}
