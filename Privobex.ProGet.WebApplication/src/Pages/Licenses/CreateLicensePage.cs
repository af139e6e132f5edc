/*
 * Shows a modal form that creates a license from a required code and an optional title, then sends
 * the browser to that license's definition editor. Before saving, the code is checked against the
 * licenses read from the database.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Licenses;

[PageTitle("Create New License"), CanonicalUrl("/licenses/add-license"), ModalPage]
[SecuredTaskRequired(FeedSecuredTasks.ManageFeeds)]
internal sealed class CreateLicensePage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateLicensePage>();

    protected override void CreateChildControls()
    {
        // The limit of 50 characters matches the code's MaxLength, and the Required flag rejects
        // an empty value.
        var txtCode = new AhTextInput
        {
            MaxLength = 50,
            Required = true,
            ServerValidate = (id) =>
            {
                // A code made only of whitespace is rejected here, since it would be empty once
                // trimmed before saving.
                if (string.IsNullOrWhiteSpace(id))
                    return false;

                // Reads licenses straight from the database rather than the cache and compares
                // codes ignoring case, so "mit" clashes with an existing "MIT".
                if (DB.Licenses_GetLicenses().Licenses_Extended.Any(l => string.Equals(l.External_Id, id, StringComparison.OrdinalIgnoreCase)))
                    return new ValidationResults(false, "There is already a license with this identifier.");

                return true;
            }
        };

        var txtTitle = new AhTextInput { MaxLength = 200 };

        AhControls.Add(
            this.MainContent,
            new SlimFormField("License code:", txtCode),
            new SlimFormField("Title:", txtTitle),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Create License »",
                    () =>
                    {
                        // Both values are trimmed before saving; a null id from the create call
                        // becomes an exception instead of a redirect.
                        var id = DB.Licenses_CreateLicense(txtCode.Value.Trim(), txtTitle.Value.Trim()) ?? throw new InvalidOperationException();
                        LicenseMan.InvalidateCache();
                        // Redirects the modal to the definition editor for the new id instead of
                        // closing it.
                        this.Context.Response.Redirect(EditLicenseDefinitionPage.BuildUrl(id));
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
