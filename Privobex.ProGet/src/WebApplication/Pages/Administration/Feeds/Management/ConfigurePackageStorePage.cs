/*
 * Modal that edits where a feed's package files are stored. It resolves which store type to show
 * from the feed's saved configuration XML and the optional PackageStoreType argument. FileSystem
 * subclasses get a typed editor. Any other type gets a raw XML text area labelled as legacy
 * configuration. Save stores empty XML for DirectoryFileSystem. Other FileSystem types are saved
 * as the editor's serialized output, followed by a redirect to the test page. Raw XML is saved as
 * typed. Free or invalid licenses force the directory store.
 */
using Privobex.Data;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.FileSystems;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[PageTitle("Configure Feed Package Store")]
[CanonicalUrl("/administration/feeds/configure-package-store")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
[SecuredTaskRequired(ProGetSecuredTask.FeedsManage)]
internal sealed class ConfigurePackageStorePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Optional type argument. When the feed has no saved configuration it is required. When
    /// present, it replaces the saved type instead of loading the saved values.
    /// </summary>
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? PackageStoreType { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, Type? packageStoreType = null) => HttpArgumentProvider.BuildUrl<ConfigurePackageStorePage>(Arg("FeedId", feedId), Arg("PackageStoreType", packageStoreType));

    protected override void CreateChildControls()
    {
        // A missing feed or a Bower feed throws InvalidOperationException before any control is
        // built.
        var feed = DB.Feeds_GetFeed(this.FeedId) ?? throw new InvalidOperationException("Feed not found.");
        if (feed.FeedType_Name == "Bower")
            throw new InvalidOperationException("Package stores are not currently supported for Bower feeds.");

        Type? pkgType = null;
        ExtensionEditor? editor = null;
        string? rawConfig = null;

        // Overwriting the argument here sends every branch below to DirectoryFileSystem, whatever
        // the query string held.
        if (ProGet.Licensing.LicensingInformation.IsFreeEditionOrInvalid)
        {
            this.PackageStoreType = typeof(DirectoryFileSystem);
        }

        // With no saved configuration, the store type can only come from the argument.
        if (string.IsNullOrWhiteSpace(feed.PackageStoreConfiguration_Xml))
        {
            if (this.PackageStoreType == null)
                throw new InvalidOperationException("Missing required packageStoreType argument.");

            if (this.PackageStoreType.IsSubclassOf(typeof(FileSystem)))
            {
                editor = FileSystemEditor.GetEditor(this.PackageStoreType);
                pkgType = this.PackageStoreType;
            }
            else
            {
                // A non-FileSystem type is instantiated with defaults and serialized, so the text
                // area starts from that default persisted XML. Activator.CreateInstance(Type)
                // needs a public parameterless constructor.
                var pkg = Activator.CreateInstance(this.PackageStoreType);
                rawConfig = Persistence.SerializeToPersistedObjectXml(pkg);
                pkgType = this.PackageStoreType;
            }
        }
        else
        {
            if (this.PackageStoreType == null)
            {
                // Saved configuration with no argument: the existing store is deserialized. A
                // FileSystem is bound into its editor so the form shows current values. Any other
                // object keeps its saved XML as the text to edit.
                var obj = Persistence.DeserializeFromPersistedObjectXml(feed.PackageStoreConfiguration_Xml);
                if (obj is FileSystem pkg)
                {
                    editor = FileSystemEditor.GetEditor(pkg.GetType());
                    editor.BindToInstance(pkg);
                    pkgType = pkg.GetType();
                }
                else
                {
                    rawConfig = feed.PackageStoreConfiguration_Xml;
                    pkgType = obj.GetType();
                }
            }
            else
            {
                // An explicit type alongside a saved configuration starts from a fresh editor or
                // default XML, so the saved values are not loaded.
                if (this.PackageStoreType.IsSubclassOf(typeof(FileSystem)))
                {
                    editor = FileSystemEditor.GetEditor(this.PackageStoreType);
                    pkgType = this.PackageStoreType;
                }
                else
                {
                    var pkg = Activator.CreateInstance(this.PackageStoreType);
                    rawConfig = Persistence.SerializeToPersistedObjectXml(pkg);
                    pkgType = this.PackageStoreType;
                }
            }
        }

        var ctlRawConfig = new AhTextArea
        {
            Rows = 5
        };
        // A non-null rawConfig decides the page mode. It is set only in the non-FileSystem
        // branches, and every other branch sets editor instead. The save handler tests the same
        // variable to choose how to persist.
        if (rawConfig != null)
        {
            ctlRawConfig.Value = rawConfig;
            this.MainContent.Add(new SlimFormField("Legacy configuration:", ctlRawConfig));
        }
        else
        {
            this.MainContent.Add(editor.EditorControl);
        }

        var btnSave = new PostBackButtonLink("Save", async () =>
        {
            // pkgType is captured by the closure. A DirectoryFileSystem choice is stored as an
            // empty string, so on the next load the feed takes the no-configuration path and the
            // "Change Storage Type..." button stays hidden.
            if (pkgType == typeof(DirectoryFileSystem))
            {
                DB.Feeds_SetFeedProperty(this.FeedId, packageStoreConfiguration_Xml: string.Empty);
            }
            else if (rawConfig == null)
            {
                // A fresh instance receives the form values through WriteToInstance and is then
                // serialized. The finally block disposes it even when writing or serializing
                // throws, and the redirect below is reached only after a successful save.
                var pkg = (FileSystem)Activator.CreateInstance(pkgType);
                try
                {
                    editor.WriteToInstance(pkg);

                    DB.Feeds_SetFeedProperty(this.FeedId, packageStoreConfiguration_Xml: Persistence.SerializeToPersistedObjectXml(pkg));
                }
                finally
                {
                    await pkg.DisposeAsync();
                }

                // Instead of closing the modal, the browser goes to the test page for this feed.
                this.Context.Response.Redirect(TestPackageStorePage.BuildUrl(this.FeedId));
            }
            else
            {
                // Raw XML is saved as entered in the text area.
                DB.Feeds_SetFeedProperty(this.FeedId, packageStoreConfiguration_Xml: ctlRawConfig.Value);
                this.CloseModalWindow();
            }
        });

        // The storage-type change button is visible only when the feed already has a saved
        // configuration.
        this.MainContent.Add(new ActionButtonContainer(
            new LeftAlignedButtonContainer(
                new ButtonLink(
                    SetPackageStorePage.BuildUrl(this.FeedId, true),
                    "Change Storage Type..."
                )
                {
                    Visible = !string.IsNullOrWhiteSpace(feed.PackageStoreConfiguration_Xml),
                    Color = ButtonColor.LightRed,
                }),
            btnSave,
            new CloseModalButtonLink()
        ));
    }
}
