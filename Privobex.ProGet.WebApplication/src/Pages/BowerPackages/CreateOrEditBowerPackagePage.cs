/*
 * A modal form that creates a Bower package, or edits the repository URL of an existing package,
 * in one feed. The optional PackageName query argument selects the mode. If it is present, the
 * page edits: the name is locked and both fields are preloaded. If it is absent, the page creates,
 * and saving first checks for a name clash. Both modes save through the same create-or-update
 * stored procedure.
 */
using System;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.BowerPackages
{
    [CanonicalUrl("/bower-packages/add-packages/edit")]
    [SecuredTaskRequired(SecuredTask.Feeds_AddPackage)]
    [PageTitle("Create Bower Package")]
    [ModalPage(Height = 300, Width = 640)]
    internal sealed class CreateOrEditBowerPackagePage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string PackageName { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Leaving packageName null produces a create-mode URL; passing a name opens the page in
        /// edit mode.
        /// </summary>
        public static string BuildUrl(int feedId, string packageName = null)
        {
            return ProGetPageBase.BuildBaseUrl<CreateOrEditBowerPackagePage>(
                PageBase.Arg("FeedId", feedId),
                PageBase.Arg("PackageName", packageName)
            );
        }

        protected override void CreateChildControls()
        {
            var txtPackageName = new ValidatingTextBox { MaxLength = 200, Required = true };
            var txtRepositoryUrl = new ValidatingTextBox { MaxLength = 500, Required = true };

            // An empty name is treated the same as an absent one, so the page opens in create
            // mode.
            if (!string.IsNullOrEmpty(this.PackageName))
            {
                var pkg = StoredProcs.BowerPackages_GetPackage(this.FeedId, this.PackageName).Execute();
                // In edit mode the package must already exist; otherwise the page fails instead of
                // silently creating a package.
                if (pkg == null)
                    throw new InvalidOperationException("Cannot find package " + this.PackageName);

                // The name is locked in edit mode so that saving updates the same package's URL
                // and cannot rename it.
                txtPackageName.Enabled = false;
                txtPackageName.Text = pkg.Package_Name;
                txtRepositoryUrl.Text = pkg.Repository_Url;
                this.Title = "Edit " + pkg.Package_Name;
            }

            var ctlError = new InfoBox(InfoBox.InfoBoxTypes.Error) { Visible = false };

            var btnSave = new Web.Controls.ButtonLinks.PostBackButtonLink { InnerText = "Save" };
            btnSave.Click += (s, e) =>
             {
                 // The duplicate check runs only in create mode; in edit mode, saving overwrites
                 // the existing row through the create-or-update procedure.
                 if (string.IsNullOrEmpty(this.PackageName) && StoredProcs.BowerPackages_GetPackage(this.FeedId, txtPackageName.Text).Execute() != null)
                 {
                     ctlError.Controls.Add(
                         new P("A package named ", new B(txtPackageName.Text), " is already in this feed.") { IsIdRequired = false }
                     );

                     // Shows the error and returns without saving, so the dialog stays open for
                     // the user to change the name.
                     ctlError.Visible = true;
                     return;
                 }

                 StoredProcs.BowerPackages_CreateOrUpdatePackage(this.FeedId, txtPackageName.Text, txtRepositoryUrl.Text).Execute();
                 this.CloseModalWindow(false);
             };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Package name:", txtPackageName),
                new SlimFormField("Repository URL:", txtRepositoryUrl),
                new ActionButtonContainer
                (
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
