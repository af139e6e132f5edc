/*
 * Provides one modal page that both creates and edits a scanner, with the mode chosen by whether
 * PackageContainerScannerId is present. In edit mode the stored configuration XML is deserialized
 * into a scanner object, the editor is bound to it, and PackageContainerScannerType is overwritten
 * with that object's type. In create mode the type must come from the query string, and the editor
 * starts from that type with nothing bound. On Save a new instance of the type takes the editor's
 * values, is serialized back to XML and is stored through a single create-or-update call. A newly
 * created scanner is also attached to FeedId when one was passed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.ProGet.Data;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.PackageContainerScanners
{
    [ModalPage]
    [PageTitle("Create Package/Container Scanner")]
    [CanonicalUrl("/administration/package-container-scanners/edit")]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ConfigureProGet)]
    internal sealed class CreateOrEditPackageContainerScannerPage : ProGetSimplePage
    {
        /// <summary>
        /// When present, the page edits this scanner; when absent, it creates one from
        /// PackageContainerScannerType.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? PackageContainerScannerId { get; set; }

        /// <summary>
        /// Read from the query string only in create mode; in edit mode it is replaced by the
        /// stored object's type.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type PackageContainerScannerType { get; set; }

        /// <summary>
        /// Only consulted after creating a new scanner; the default value means no feed gets
        /// linked.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public FeedId FeedId { get; set; }

        public static string BuildUrl(int? packageContainerScannerId)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditPackageContainerScannerPage>(Arg("PackageContainerScannerId", packageContainerScannerId));
        }

        /// <summary>
        /// Builds the create-mode URL; passing a feedId makes Save also attach the new scanner to
        /// that feed.
        /// </summary>
        public static string BuildUrl(Type packageContainerScannerType, FeedId? feedId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditPackageContainerScannerPage>(Arg("PackageContainerScannerType", packageContainerScannerType), Arg("FeedId", feedId));
        }

        protected override void CreateChildControls()
        {
            Privobex.Extensibility.PackageContainerScanners.PackageContainerScanner prototype;
            ExtensionEditor editor;
            if (this.PackageContainerScannerId != null)
            {
                // The full scanner list is fetched and the matching ID is picked in memory; an ID
                // with no match ends the request with a 404.
                var scanner = DB.PackageContainerScanners_GetScanners(null)
                    .FirstOrDefault(s => s.PackageContainerScanner_Id == this.PackageContainerScannerId)
                    ?? throw new HttpException(404, "Scanner not found.");

                // The cast throws if the stored XML describes a type that does not derive from the
                // scanner base class.
                prototype = (Privobex.Extensibility.PackageContainerScanners.PackageContainerScanner)Persistence.DeserializeFromPersistedObjectXml(scanner.Configuration_Xml);
                editor = PackageContainerScannerEditor.GetEditor(prototype.GetType());
                editor.BindToInstance(prototype);
                // From here on, the Type label and the Save handler use the stored object's type,
                // even if the query string named another one.
                this.PackageContainerScannerType = prototype.GetType();
            }
            else
            {
                // Without an ID or a type there is nothing to build or edit.
                if (this.PackageContainerScannerType == null)
                    throw new ArgumentNullException(nameof(this.PackageContainerScannerType));

                // Activator.CreateInstance needs a public parameterless constructor on the chosen
                // type.
                prototype = (Privobex.Extensibility.PackageContainerScanners.PackageContainerScanner)Activator.CreateInstance(this.PackageContainerScannerType);
                editor = PackageContainerScannerEditor.GetEditor(this.PackageContainerScannerType);
            }

            this.MainContent.Add(
                new SlimFormField("Type:", this.PackageContainerScannerType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.PackageContainerScannerType.Name),
                editor.EditorControl,
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            // Save builds a fresh instance rather than reusing the prototype, so
                            // every saved value comes from editor.WriteToInstance.
                            var newScanner = Activator.CreateInstance(this.PackageContainerScannerType);
                            editor.WriteToInstance(newScanner);
                            // A null ID creates a record, and an existing ID updates it. The
                            // returned id is what the feed link below uses.
                            var id = DB.PackageContainerScanners_CreateOrUpdateScanner(Persistence.SerializeToPersistedObjectXml(newScanner), this.PackageContainerScannerId);
                            // Feed linking happens only on create; saving an edit never changes
                            // which feeds use the scanner.
                            if (this.PackageContainerScannerId == null)
                            {
                                if (this.FeedId != default)
                                {
                                    DB.Feeds_AddPackageContainerScanner((int?)this.FeedId, id);
                                }
                            }
                            this.CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
