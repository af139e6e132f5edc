/*
 * Creates a Bower package entry, made of a name and a repository URL, in a feed, or edits an
 * existing one when a package name arrives in the query string. The same two text inputs serve
 * both modes: in edit mode they are pre-filled from the database and the name input is disabled.
 * On Save, the handler rejects a new name that is already in the feed. Otherwise it calls a single
 * create-or-update database routine and closes the modal.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Bower.Packages;

[ModalPage(Width = 640, Height = 300), PageTitle("Create Bower Package")]
[CanonicalUrl("/bower-packages/add-packages/edit")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class CreateOrEditBowerPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Optional. A null or empty value selects create mode; any other value selects edit mode and
    /// must name a package that exists in the feed.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string PackageName { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Calling with only a feed id yields the create form, because PackageName then stays empty.
    /// </summary>
    public static string BuildUrl(int feedId, string packageName = null) => BuildUrl<CreateOrEditBowerPackagePage>(Arg(nameof(FeedId), feedId), Arg(nameof(PackageName), packageName));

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

        if (!string.IsNullOrEmpty(this.PackageName))
        {
            // A name that is not in the feed stops page construction with an exception instead of
            // showing an empty edit form.
            var package = DB.BowerPackages_GetPackage(this.FeedId, this.PackageName) ?? throw new InvalidOperationException("Cannot find package " + this.PackageName);
            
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
                // The duplicate check runs only in create mode. In edit mode the save goes
                // straight to the create-or-update call with the pre-filled name.
                if (string.IsNullOrEmpty(this.PackageName))
                {
                    if (DB.BowerPackages_GetPackage(this.FeedId, txtPackageName.Value) != null)
                    {
                        ctlError.Controls.Add(new SimpleHtml.P("A package named ", new SimpleHtml.B(txtPackageName.Value), " is already in this feed."));
                        ctlError.Visible = true;
                        return;
                    }
                }

                DB.BowerPackages_CreateOrUpdatePackage(this.FeedId, txtPackageName.Value, txtRepositoryUrl.Value);
                this.CloseModalWindow(false);
            }
        );

        AhControls.Add(
            this.MainContent,
            ctlError,
            new SlimFormField("Package name:", txtPackageName),
            new SlimFormField("Repository URL:", txtRepositoryUrl),
            new ActionButtonContainer(b, new CloseModalButtonLink())
        );
    }
}
