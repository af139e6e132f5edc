/*
 * Renders a modal form that creates a new OSS metadata provider or edits an existing one, chosen
 * by the optional Id query argument. CreateChildControls loads the provider list, builds input
 * controls preloaded from the matching provider, and then decides whether package type and URL are
 * editable. Providers pointing at one of the recognized public registries show those two values as
 * read-only text. Custom ones get a dropdown, a URL box and a duplicate-URL validator. The
 * postback handler saves everything through one create-or-update call, then resets the provider
 * cache before closing the modal.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.RMetadata;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.RMetadata
{
    [CanonicalUrl("/administration/ossmetadatacache/edit")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageRMetadataCache)]
    [ModalPage]
    internal sealed class EditProviderPage : ProGetSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? Id { get; set; }

        /// <summary>
        /// Omitting id yields a URL with no Id, which opens the form in create mode.
        /// </summary>
        public static string BuildUrl(int? id = null) => HttpArgumentProvider.BuildUrl<EditProviderPage>(Arg(nameof(Id), id));
        /// <summary>
        /// Builds a link with no Id, used by the built-in provider notice to offer a fresh create
        /// form.
        /// </summary>
        private string BuildUrl() => HttpArgumentProvider.BuildUrl<EditProviderPage>();

        protected override void CreateChildControls()
        {
            // A null Id matches no provider, so provider stays null and the page acts as a create
            // form.
            var provider = DB.RMetadata_GetProviders().FirstOrDefault(p => p.RMetadataProvider_Id == this.Id);
            this.Title = provider == null ? "Create OSS Metadata Provider" : "Edit OSS Metadata Provider";

            // True only for an existing provider whose package type and URL exactly match one of
            // the six listed pairs; a null provider makes every comparison false. The URL match is
            // exact and case-sensitive, so any difference such as a missing trailing slash makes
            // the provider count as custom.
            var isPublicProvider = provider?.PackageType_Name == "nuget" && provider.Url_Text == "https://api.nuget.org/v3/index.json"
                || provider?.PackageType_Name == "npm" && provider.Url_Text == "https://registry.npmjs.org"
                || provider?.PackageType_Name == "maven" && provider.Url_Text == "https://repo1.maven.org/maven2"
                || provider?.PackageType_Name == "gem" && provider.Url_Text == "https://api.rubygems.org/"
                || provider?.PackageType_Name == "cargo" && provider.Url_Text == "https://index.crates.io"
                || provider?.PackageType_Name == "composer" && provider.Url_Text == "https://packagist.org";

            // These controls are created even for built-in providers; there they are not added to
            // the page but still hold the provider's values, which the save handler reads.
            var txtUrl = new AhTextInput
            {
                Required = true,
                Value = provider?.Url_Text
            };
            // The empty-valued first option together with Required forces an explicit choice of
            // package type.
            var ddlPackageType = new Select
            {
                new Option("Select a Package Type...", ""),
                new Option("NuGet", "nuget"),
                new Option("npm", "npm"),
                new Option("Maven", "maven"),
                new Option("Ruby Gems", "gem"),
                new Option("Cargo", "cargo"),
                new Option("Composer", "composer")
            };
            ddlPackageType.Required = true;
            ddlPackageType.SelectedValue = provider?.PackageType_Name;

            // Stored patterns are shown one per line; a null pattern list leaves the box empty.
            var txtIncludeFilter = new AhTextArea()
            {
                Rows = 3,
                Placeholder = "e.g. System.*",
                Value = provider?.RMetadataProvider_Configuration.Value.SearchPatterns == null
                    ? null
                    : string.Join(Environment.NewLine, provider.RMetadataProvider_Configuration.Value.SearchPatterns)
            };

            var txtIgnoreFilter = new AhTextArea()
            {
                Rows = 3,
                Placeholder = "e.g. MyCorp.*",
                Value = provider?.RMetadataProvider_Configuration.Value.IgnorePatterns == null
                    ? null
                    : string.Join(Environment.NewLine, provider.RMetadataProvider_Configuration.Value.IgnorePatterns)
            };

            if (isPublicProvider)
            {
                this.MainContent.Add(
                    new SlimFormInfoBox("This is a built-in metadata provider that's designed to work with the official public repository. You can also ", new A(this.BuildUrl(), "create a custom metadata provider"), " that can connect to another repository."),
                    new SlimFormField("Package Type:", provider.PackageType_Name),
                    new SlimFormField("URL:", provider.Url_Text)
                );
            }
            else
            {
                this.MainContent.Add(
                    new SlimFormInfoBox("This is a custom metadata provider and will connect to the specified URL instead of the official public repository. "),
                    new SlimFormField("Package Type:", ddlPackageType),
                    new SlimFormField("URL:", txtUrl, new Div(new SimpleServerValidator(() => DB.RMetadata_GetProviders().Any(p => (provider == null || p.RMetadataProvider_Id != provider.RMetadataProvider_Id) && p.Url_Text.Equals(txtUrl.Value, StringComparison.OrdinalIgnoreCase)) ? new Web.ValidationResults(false, "A provider with this URL already exists.") : true) { Solid = false })));
            }

            this.MainContent.Add(
                new SlimFormInfoBox("Filters are used to limit requests to OSS Metadata sources. This may be useful if you want to restrict metadata about internal packages (such as MyCorp.* or @MyCorp\\*) from being requested.") { Category = "Filters" },
                new SlimFormField("Include packages:", txtIncludeFilter) { HelpText = "One filter per line; wildcards (*) are supported.", Category = "Filters" },
                new SlimFormField("Ignore packages:", txtIgnoreFilter) { HelpText = "One filter per line; wildcards (*) are supported.", Category = "Filters" },
                new ActionButtonContainer(
                    new PostBackButtonLink(this.Id != null ? "Update" : "Create", () =>
                    {
                        // The existing configuration object is modified in place, so settings
                        // other than the two pattern lists carry over; a new provider starts from
                        // an empty config.
                        var config = provider?.RMetadataProvider_Configuration.Value ?? new RMetadataProviderConfig();
                        // Empty text becomes null rather than an empty array; otherwise lines are
                        // trimmed and blank ones dropped, so "System.*", a blank line and " Foo.*
                        // " give ["System.*", "Foo.*"].
                        config.SearchPatterns = txtIncludeFilter.Value.NullIf(string.Empty)?.Split("\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        // Same conversion for the ignore list, here splitting on the platform
                        // newline.
                        config.IgnorePatterns = txtIgnoreFilter.Value.NullIf(string.Empty)?.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                        // A null provider id makes this a create; otherwise the existing row is
                        // updated with the new type, URL and serialized config.
                        DB.RMetadata_CreateOrUpdateProvider(ddlPackageType.SelectedValue, txtUrl.Value, Persistence.SerializeToPersistedObjectXml(config), provider?.RMetadataProvider_Id);
                        // Runs only after the database write has returned.
                        RMetadataMan.ResetProviderCache();
                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
