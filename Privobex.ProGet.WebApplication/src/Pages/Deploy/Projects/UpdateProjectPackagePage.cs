/*
 * Shows a modal form for changing which server targets a project package is deployed to. The
 * package is chosen by the PackageId query argument and shown read-only. The tag box is pre-filled
 * with the stored targets and offers every known server target. Save replaces the stored targets
 * with the space-joined selection and closes the modal.
 */
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects
{
    [ModalPage]
    [SecuredTaskRequired(Security.SecuredTask.Projects_EditProject)]
    [CanonicalUrl("/projects/update-package")]
    internal sealed class UpdateProjectPackagePage : ProjectPageBase
    {
        /// <summary>
        /// Must equal a project package ID exactly, including case, or building the page throws.
        /// </summary>
        [QueryStringArgument]
        public string PackageId { get; set; }
        
        public static string BuildUrl(int projectId, string packageId)
        {
            return BuildBaseUrl<UpdateProjectPackagePage>( Arg( "ProjectId", projectId ), Arg( "PackageId", packageId ) );
        }

        protected override void CreateChildControls()
        {
            var project = this.Project;
            // First throws InvalidOperationException when no project package matches. The row
            // found is used only for the title.
            var package = this.ProjectPackages.Where( pp => pp.Package_Id == this.PackageId ).First();
            
            this.Title = "Update " + package.Package_Id + " Package Targets";
            
            var txtPackageId = new ValidatingTextBox 
            { 
                ReadOnly = true,
                Text = this.PackageId
            };
            
            var txtTags = new TagTextBox
            {
                AllowTagCreation = true,
                Tags = StoredProcs.Servers_GetServerTargets().Execute().Select( t => t.Server_Target ),
                Width = 300
            };           
            
            // Pre-selects the targets stored for this package, so they survive Save unless the
            // user removes them.
            txtTags.SelectedTags.AddRange(this.ProjectPackageTargets.Where( pp => pp.Package_Id == this.PackageId ).Select( t => t.ProjectPackage_Target ));
            
            var btnSave = new PostBackButtonLink 
            { 
                InnerText = "Save"
            };
            
            btnSave.Click += ( s, e ) =>
            {
                // Sends the selection as one space-separated string, for example "web db", or an
                // empty string when nothing is chosen.
                StoredProcs.Projects_UpdateProjectPackageTargets(this.ProjectId, txtPackageId.Text, string.Join(" ", txtTags.SelectedTags)).Execute();

                this.CloseModalWindow(false);
            };
            
            this.MainContent.Add(
                new SlimFormField("Package ID:", txtPackageId),
                new SlimFormField("Server targets:", txtTags) { HelpText = "When set, this package will only be deployed to servers matching these targets." },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
