/*
 * Queues a background execution that imports files from a cloud file system provider into an asset
 * feed. CreateChildControls collects the FileSystem extension components, leaving out those
 * defined in the ProGetCoreEx assembly. It stops with an error and a close button when no
 * providers remain, when the license is free, edge-node or invalid, or when the FileSystemType
 * from the query string is not among them. Otherwise it renders a provider settings editor with
 * target-path and overwrite fields. Import builds the provider, serializes an
 * ImportCloudAssetsExecution into a new execution row, wakes the dispatcher and sends the modal to
 * the progress page.
 */
using System.Reflection;
using Privobex.Extensibility;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.RenderingEngine;
using Privobex.Web.RenderingEngine.PathNodes;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    [CanonicalUrl("/asset-properties/import-cloud-assets")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    [PageTitle("Import Assets")]
    [SecuredTaskRequired(ProGetSecuredTask.AssetsCreate)]
    internal sealed class ImportCloudAssetsPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? Path { get; set; }
        /// <summary>
        /// The provider type travels in the query string as a qualified type name and is null when
        /// absent.
        /// </summary>
        [QualifiedTypeQueryStringArgument]
        public Type? FileSystemType { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string path, Type fileSystemType) => HttpArgumentProvider.BuildUrl<ImportCloudAssetsPage>
        (
            Arg("FeedId", feedId),
            Arg("Path", path),
            Arg("FileSystemType", fileSystemType)
        );

        protected override void CreateChildControls()
        {
            // Filtering by assembly name leaves only providers from other installed extensions.
            // The error message below calls these the AWS or Azure extension.
            var fileSystems = ExtensionsManager.GetComponentsByBaseClass<FileSystem>()
                .Where(c => c.ComponentType.Assembly.GetName().Name != "ProGetCoreEx")
                .ToList();
            if (fileSystems.Count == 0)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        new P("There are no cloud storage providers available. Install the AWS or Azure extension to import assets.")
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // This check runs after the provider check, so a free edition with no cloud extensions
            // gets the "no providers" message rather than the licensing one.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        new P("Importing from cloud storage is not available in the free edition of ProGet.")
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // A null or unknown FileSystemType matches no component and ends here. Passing this
            // check is what allows the "!" on FileSystemType further down.
            if (!fileSystems.Any(c => c.ComponentType == this.FileSystemType))
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        new P("The selected cloud storage provider is not available.")
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // The editor shows the provider type's properties except those marked
            // HideFromImporterAttribute, and it is later used to copy the entered values onto a
            // new instance.
            var editor = CloudImportEditor.GetEditor(this.FileSystemType!);

            var txtTargetPath = new AhTextInput { Value = this.Path, Placeholder = "asset directory root" };
            // Unlike the archive import, overwrite is not hidden from users without AssetsEdit.
            // The checkbox is shown but disabled for them.
            var chkOverwrite = new AhCheckboxInput { LabelText = "Overwrite files", Disabled = !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.AssetsEdit, this.FeedId) };

            this.MainContent.Add(
                new SlimFormField("Import into:", txtTargetPath),
                new SlimFormField("Overwrite:", chkOverwrite),
                editor.EditorControl,
                new ActionButtonContainer(
                    new PostBackButtonLink("Import", () =>
                    {
                        // Activator.CreateInstance needs the provider type to have a public
                        // parameterless constructor. The editor then fills in the rest of the
                        // instance's settings.
                        var fs = (FileSystem)Activator.CreateInstance(this.FileSystemType!)!;
                        editor.WriteToInstance(fs);
                        // The configured provider instance becomes the execution's Source and is
                        // serialized together with the feed, target root and overwrite flag.
                        var execution = new ImportCloudAssetsExecution
                        {
                            FeedId = this.FeedId,
                            Overwrite = chkOverwrite.Checked,
                            TargetRoot = txtTargetPath.Value,
                            Source = fs
                        };

                        // The execution is stored as persisted-object XML with a UTC queue date.
                        // .Value unwraps the new execution's id, which the progress page URL
                        // needs.
                        var executionId = DB.Executions_CreateExecution
                        (
                            QueueDate_Date: DateTime.UtcNow,
                            QueueDate_TimeZone: "O",
                            ExecutionName: "Import Assets",
                            SerializedExecution: Persistence.SerializeToPersistedObjectXml(execution)
                        ).Value;
                        // Once the row exists, the service messenger is asked to run the executer
                        // named "Execution Dispatcher".
                        ProGetServiceMessenger.RunExecuter("Execution Dispatcher");

                        // Passing a URL to CloseModalWindow hands off to the progress page for the
                        // new execution instead of just closing the modal.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Narrows FileSystemEditor so that properties marked HideFromImporterAttribute are left
        /// out of the import form.
        /// </summary>
        private sealed class CloudImportEditor : FileSystemEditor
        {
            protected override bool IsPropertyDisplayed(PropertyInfo propertyInfo) => !propertyInfo.IsDefined(typeof(HideFromImporterAttribute));

            /// <summary>
            /// Builds the shared editor logic with CloudImportEditor as the editor class, so the
            /// property filter above applies.
            /// </summary>
            public static ExtensionEditor GetEditor(Type type) => GetEditorInternal<CloudImportEditor>(type);
        }
    }
}
