/*
 * Modal form that creates a Bower package record in a feed, or edits the repository URL of an
 * existing one when a PackageName query argument is given. In edit mode the package is loaded
 * first to fill the form. The Save postback checks for a duplicate name in create mode only,
 * writes through BowerPackages_CreateOrUpdatePackage, and closes the modal.
 */
using System;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Bower.Packages;

[ModalPage(Width = 640, Height = 300)]
[PageTitle("Create Bower Package")]
[CanonicalUrl("/bower-packages/add-packages/edit")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
internal sealed class CreateOrEditBowerPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? PackageName { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId, string? packageName = null) => HttpArgumentProvider.BuildUrl<CreateOrEditBowerPackagePage>(Arg("FeedId", feedId), Arg("PackageName", packageName));

    protected override void CreateChildControls()
    {
        var txtPackageName = new AhTextInput
        {
            MaxLength = 200,
            Required = true
        };

        var txtRepositoryUrl = new AhTextInput
        {
            MaxLength = 500,
            Required = true
        };

        // A non-empty PackageName switches to edit mode; a name the feed no longer holds throws
        // instead of showing an empty form.
        if (!string.IsNullOrEmpty(this.PackageName))
        {
            var package = DB.BowerPackages_GetPackage(this.FeedId, this.PackageName);
            if (package == null)
                throw new InvalidOperationException("Cannot find package " + this.PackageName);

            // Disabled so the package name cannot be changed while editing; only the repository
            // URL stays editable.
            txtPackageName.Disabled = true;
            txtPackageName.Value = package.Package_Name;
            txtRepositoryUrl.Value = package.Repository_Url;

            this.Title = "Edit " + package.Package_Name;
        }

        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

        var b = new PostBackButtonLink(
            "Save",
            () =>
            {
                // The duplicate check runs only when creating: entering jquery when the feed
                // already holds jquery shows the error box and returns without writing. In edit
                // mode the check is skipped because the package was just loaded, and the call
                // below updates it.
                if (string.IsNullOrEmpty(this.PackageName) && DB.BowerPackages_GetPackage(this.FeedId, txtPackageName.Value) != null)
                {
                    ctlError.Controls.Add(
                        new P("A package named ", new B(txtPackageName.Value), " is already in this feed.")
                    );
                    ctlError.Visible = true;
                    return;
                }

                DB.BowerPackages_CreateOrUpdatePackage(this.FeedId, txtPackageName.Value, txtRepositoryUrl.Value);
                this.CloseModalWindow(false);
            }
        );

        this.MainContent.Add(
            ctlError,
            new SlimFormField("Package name:", txtPackageName),
            new SlimFormField("Repository URL:", txtRepositoryUrl),
            new ActionButtonContainer(
                b,
                new CloseModalButtonLink()
            )
        );
    }
}
