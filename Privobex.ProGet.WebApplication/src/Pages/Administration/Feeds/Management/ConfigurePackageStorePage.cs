/*
 * Lets an administrator choose and edit where one feed keeps its packages, and saves the choice as
 * serialized XML on the feed row. CreateChildControls loads the feed and looks at two inputs: the
 * stored XML and the optional query-string type. From them it picks the selected store type and
 * builds one of two controls for it, either a type-specific file system editor or a raw XML text
 * area. The Save handler closes over those same locals (selectedType, rawConfig, the editor and
 * the text area) and writes the value that the same decision calls for. The Change Package Store
 * button links to SetPackageStorePage for this feed.
 */
using System;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.FileSystems;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management
{
    [PageTitle("Configure Feed Package Store")]
    [CanonicalUrl("/administration/feeds/configure-package-store")]
    [ModalPage(MinimumHeight = 350, MinimumWidth = 640)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedSecurity)]
    internal sealed class ConfigurePackageStorePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// An optional type taken from the query string; when it is absent and the feed already has
        /// stored XML, the existing store type is kept.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type PackageStoreType { get; set; }

        /// <summary>
        /// Exposes the query-string FeedId to IScopedByFeed as a nullable id.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, Type packageStoreType = null)
        {
            // Both arguments go into the query string; leaving the type null means the page relies
            // on the feed's stored configuration.
            return HttpArgumentProvider.BuildUrl<ConfigurePackageStorePage>(Arg("FeedId", feedId), Arg("PackageStoreType", packageStoreType));
        }
        protected override void CreateChildControls()
        {
            // A missing feed and a Bower feed are both hard errors, so no form is rendered in
            // either case.
            var feed = DB.Feeds_GetFeed(this.FeedId);
            if (feed == null)
                throw new InvalidOperationException("Feed not found.");

            // cannot set the package store for a Bower feed (currently)
            if (feed.FeedType_Name == "Bower")
                throw new InvalidOperationException("Package stores are not currently supported for Bower feeds.");

            // Each branch below always sets selectedType and assigns either fileSystemEditor or
            // rawConfig, never both. Whether rawConfig is null later decides both the layout and
            // the save path.
            Type selectedType = null;

            Privobex.Web.Editors.ExtensionEditor fileSystemEditor = null;
            string rawConfig = null;

            /* APPLY LICENSING RULES */

            if (Licensing.LicensingInformation.IsFreeEditionOrInvalid)
            {
                // A free or invalid license overrides any requested type, so the branches below
                // always see a non-null PackageStoreType and never reach the keep-existing branch.
                this.PackageStoreType = typeof(DirectoryFileSystem);
            }
            #region

            // With no stored XML, a type must come from the query string. A type deriving from
            // FileSystem gets a blank typed editor. Any other type is created with its
            // parameterless constructor, and its default state is serialized into the legacy text
            // box.
            if (String.IsNullOrWhiteSpace(feed.PackageStoreConfiguration_Xml))
            {
                if (this.PackageStoreType == null)
                    throw new InvalidOperationException("Missing required packageStoreType argument.");

                if (this.PackageStoreType.IsSubclassOf(typeof(Privobex.Extensibility.FileSystems.FileSystem)))
                {
                    fileSystemEditor = Privobex.Web.Editors.FileSystemEditor.GetEditor(this.PackageStoreType);
                    selectedType = this.PackageStoreType;
                }
                else
                {
                    var packageStore = Activator.CreateInstance(this.PackageStoreType);
                    rawConfig = Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(packageStore);
                    selectedType = this.PackageStoreType;
                }
            }
            else if (this.PackageStoreType == null)
            {
                // no package store was specified so just use the existing one
                var instance = Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml(feed.PackageStoreConfiguration_Xml);
                // With stored XML and no requested type, the stored XML is deserialized to choose
                // the editor. A FileSystem instance is bound into its editor so the fields show
                // its current values. Any other instance keeps the stored XML verbatim as raw
                // text.
                if (instance is Privobex.Extensibility.FileSystems.FileSystem fileSystem)
                {
                    fileSystemEditor = Privobex.Web.Editors.FileSystemEditor.GetEditor(fileSystem.GetType());
                    fileSystemEditor.BindToInstance(fileSystem);
                    selectedType = fileSystem.GetType();
                }
                else
                {
                    rawConfig = feed.PackageStoreConfiguration_Xml;
                    selectedType = instance.GetType();
                }
            }
            else if (this.PackageStoreType.IsSubclassOf(typeof(Privobex.Extensibility.FileSystems.FileSystem)))
            {
                // Stored XML exists but a type was requested, so the stored values are not carried
                // over. The blank editor or the serialized default for the requested type replaces
                // them.
                fileSystemEditor = Privobex.Web.Editors.FileSystemEditor.GetEditor(this.PackageStoreType);
                selectedType = this.PackageStoreType;
            }
            else
            {
                var packageStore = Activator.CreateInstance(this.PackageStoreType);
                rawConfig = Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(packageStore);
                selectedType = this.PackageStoreType;
            }

            var txtRawConfig = new AhTextArea { Rows = 5 };
            if (rawConfig != null)
            {
                txtRawConfig.Value = rawConfig;
                this.MainContent.Add(new SlimFormField("Legacy configuration:", txtRawConfig));
            }
            else
            {
                this.MainContent.Add(fileSystemEditor.EditorControl);
            }
            #endregion

            var btnOK = new PostBackButtonLink("Save", () =>
            {
                string configXml;

                // DirectoryFileSystem is saved as an empty string instead of XML, so on the next
                // load the stored value counts as blank and the first branch above runs again.
                if (selectedType == typeof(DirectoryFileSystem))
                {
                    configXml = string.Empty;
                    DB.Feeds_SetFeedProperty(
                        Feed_Id: this.FeedId,
                        PackageStoreConfiguration_Xml: configXml
                    );
                }
                else if (rawConfig == null)
                {
                    // On the typed path, a fresh instance of selectedType receives the posted
                    // editor fields and is then serialized. This needs selectedType to have a
                    // parameterless constructor.
                    var instance = Activator.CreateInstance(selectedType);
                    fileSystemEditor.WriteToInstance(instance);
                    configXml = Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(instance);
                    DB.Feeds_SetFeedProperty(
                        Feed_Id: this.FeedId,
                        PackageStoreConfiguration_Xml: configXml
                    );
                }
                else
                {
                    // Saves the text area's current value, so edits typed into the legacy box
                    // are what this stores.
                    configXml = txtRawConfig.Value;
                    DB.Feeds_SetFeedProperty(
                        Feed_Id: this.FeedId,
                        PackageStoreConfiguration_Xml: configXml
                    );
                }
                // The modal closes only after the write, whichever branch ran.
                this.CloseModalWindow(false);
            });

            this.MainContent.Add(
                new ActionButtonContainer(
                    new ButtonLink(SetPackageStorePage.BuildUrl(this.FeedId, true), "Change Package Store"),
                    btnOK,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
