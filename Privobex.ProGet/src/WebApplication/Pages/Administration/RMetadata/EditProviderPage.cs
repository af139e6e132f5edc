/*
 * Renders a modal form for creating or editing an OSS metadata provider, chosen by the optional Id
 * query argument, and saves it on postback. The provider row is looked up first, and its package
 * type, URL and include/ignore patterns pre-fill the form controls. Providers whose type and URL
 * match one of six fixed public registries show type and URL read-only. Other providers get
 * editable inputs plus a server-side check that no other provider uses the URL. The Create/Update
 * button serializes the filter config to XML, writes it with the provider's id (null when none was
 * found), resets the provider cache and closes the modal.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.RMetadata;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.RMetadata;

[CanonicalUrl("/administration/ossmetadatacache/edit")]
[SecuredTaskRequired(ProGetSecuredTask.UpdateOssMetadataCache)]
[ModalPage]
internal sealed class EditProviderPage : ProGetSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int? Id { get; set; }

    /// <summary>
    /// Leaving id null gives a URL without a usable Id, so the page opens in create mode.
    /// </summary>
    public static string BuildUrl(int? id = null) => BuildUrl<EditProviderPage>(Arg(nameof(Id), id));
    /// <summary>
    /// Builds the URL with no Id; the well-known info box links to it so the same modal opens for a
    /// new custom provider.
    /// </summary>
    private string BuildUrl() => BuildUrl<EditProviderPage>();

    protected override void CreateChildControls()
    {
        // A null or unknown Id matches no row, so provider stays null and the page behaves as a
        // create form.
        var provider = DB.RMetadata_GetProviders().FirstOrDefault(p => p.RMetadataProvider_Id == this.Id);

        this.Title = provider == null
            ? "Create OSS Metadata Provider"
            : "Edit OSS Metadata Provider";

        // Both type and URL must match exactly and case-sensitively; a null provider gives false,
        // and an npm URL with a trailing slash counts as custom.
        var isWellKnown =
            provider?.PackageType_Name == "nuget" && provider.Url_Text == "https://api.nuget.org/v3/index.json"
            || provider?.PackageType_Name == "npm" && provider.Url_Text == "https://registry.npmjs.org"
            || provider?.PackageType_Name == "maven" && provider.Url_Text == "https://repo1.maven.org/maven2"
            || provider?.PackageType_Name == "gem" && provider.Url_Text == "https://api.rubygems.org/"
            || provider?.PackageType_Name == "cargo" && provider.Url_Text == "https://index.crates.io"
            || provider?.PackageType_Name == "composer" && provider.Url_Text == "https://packagist.org";

        var txtUrl = new AhTextInput
        {
            Required = true,
            Value = provider?.Url_Text,
        };

        var ddlPackageType = new Select(
            new Option("Select a Package Type...", ""),
            new Option("NuGet", "nuget"),
            new Option("npm", "npm"),
            new Option("Maven", "maven"),
            new Option("Ruby Gems", "gem"),
            new Option("Cargo", "cargo"),
            new Option("Composer", "composer")
        )
        {
            Required = true,
            SelectedValue = provider?.PackageType_Name
        };

        // Stored pattern arrays are shown one per line; a missing array leaves the box empty.
        var txtIncludeFilter = new AhTextArea
        {
            Rows = 3,
            Value = provider?.RMetadataProvider_Configuration.Value.SearchPatterns is string[] sp ? string.Join(Environment.NewLine, sp) : null,
            Placeholder = "e.g. System.*"
        };
        var txtIgnoreFilter = new AhTextArea
        {
            Rows = 3,
            Value = provider?.RMetadataProvider_Configuration.Value.IgnorePatterns is string[] ip ? string.Join(Environment.NewLine, ip) : null,
            Placeholder = "e.g. MyCorp.*"
        };

        bool isValidUrl()
        {
            if (DB.RMetadata_GetProviders().Any(p => (provider == null || p.RMetadataProvider_Id != provider.RMetadataProvider_Id) && p.Url_Text.Equals(txtUrl.Value, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        // In this branch txtUrl and ddlPackageType are never placed on the page, but the save
        // handler still reads them, so their pre-filled values are what gets written.
        if (isWellKnown)
        {
            this.MainContent.Add(
                new SlimFormInfoBox(InfoBoxType.Information, "This is a built-in metadata provider that's designed to work with the official public repository. You can also ", new A(this.BuildUrl(), "create a custom metadata provider"), " that can connect to another repository."),
                new SlimFormField("Package Type:", provider.PackageType_Name),
                new SlimFormField("URL:", provider.Url_Text)
            );
        }
        else
        {
            this.MainContent.Add(
                new SlimFormInfoBox(InfoBoxType.Information, "This is a custom metadata provider and will connect to the specified URL instead of the official public repository. "),
                new SlimFormField("Package Type:", ddlPackageType),
                new SlimFormField(
                    "URL:",
                    txtUrl,
                    new Div(new SimpleServerValidator(() =>
                    {
                        // Runs only for custom providers, because the validator is added in that
                        // branch alone.
                        if (!isValidUrl())
                            return new ValidationResults(false, "A provider with this URL already exists.");
                        return true;
                    }) { Solid = false })
                )
            );
        }

        this.MainContent.Add(
            new SlimFormInfoBox(InfoBoxType.Information, "Filters are used to limit requests to OSS Metadata sources. This may be useful if you want to restrict metadata about internal packages (such as MyCorp.* or @MyCorp\\*) from being requested.") { Category = "Filters" },
            new SlimFormField("Include packages:", txtIncludeFilter) { Category = "Filters", HelpText = "One filter per line; wildcards (*) are supported." },
            new SlimFormField("Ignore packages:", txtIgnoreFilter) { Category = "Filters", HelpText = "One filter per line; wildcards (*) are supported." }
        );

        this.MainContent.Add(new ActionButtonContainer(
            new PostBackButtonLink(Id == null ? "Create" : "Update", () =>
            {
                // Edits the existing config object when there is one; otherwise it starts from a
                // new one.
                var retentionPolicy = (provider?.RMetadataProvider_Configuration.Value) ?? new RMetadataProviderConfig();
                // Empty text becomes null rather than an empty array. Entries are trimmed and
                // blanks dropped, so "  System.*\n\n" yields the single pattern "System.*".
                retentionPolicy.SearchPatterns = txtIncludeFilter.Value.NullIf(string.Empty)?.Split("\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                retentionPolicy.IgnorePatterns = txtIgnoreFilter.Value.NullIf(string.Empty)?.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                // A null id as the last argument creates a row, and an existing id updates that
                // row.
                DB.RMetadata_CreateOrUpdateProvider(
                    ddlPackageType.SelectedValue,
                    txtUrl.Value,
                    Persistence.SerializeToPersistedObjectXml(retentionPolicy),
                    provider?.RMetadataProvider_Id
                );

                // Called only after the database write, so the reset happens once the new values
                // are stored.
                RMetadataMan.ResetProviderCache();
                this.CloseModalWindow();
            }),
            new CloseModalButtonLink()
        ));
    }
}
