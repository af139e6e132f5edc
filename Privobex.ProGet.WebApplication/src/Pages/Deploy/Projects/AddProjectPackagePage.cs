/*
 * Shows a modal form for adding a package to the current project. It fills a package picker from
 * the project's feed and a tag box from the known server targets. On Save it stores the package
 * with its chosen targets and closes the modal.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects
{
    [SecuredTaskRequired(Security.SecuredTask.Projects_EditProject)]
    [ModalPage(Width = 600, Height=400)]
    [CanonicalUrl("/projects/add-package")]
    internal sealed class AddProjectPackagePage : ProjectPageBase
    {
        /// <summary>
        /// Builds this page's address and passes the project ID as the ProjectId argument.
        /// </summary>
        public static string BuildUrl(int projectId)
        {
            return BuildBaseUrl<AddProjectPackagePage>(Arg("ProjectId", projectId));
        }

        protected override void CreateChildControls()
        {
            var project = this.Project;
            this.Title = "Add Package to " + project.Project_Name;
            
            // There is one row per feed package, and an ID can repeat across rows. The IDs are
            // made distinct below, ignoring case, so "Foo" and "foo" become one entry and the
            // first one seen is kept.
            var packages = StoredProcs.NuGetPackages_GetPackages(project.Feed_Id, "Y", null).Execute();
            
            var txtPackageId = new ComboSelect();
            txtPackageId.Items.AddRange(
                packages.Select(p => p.Package_Id).Distinct( StringComparer.OrdinalIgnoreCase ).Select(id => new ListItem(id))
            );
            
            // The tag box offers every existing server target as a suggestion, and
            // AllowTagCreation lets the user type targets that are not in that list.
            var txtTags = new TagTextBox
            {
                AllowTagCreation = true,
                Tags = StoredProcs.Servers_GetServerTargets().Execute().Select( t => t.Server_Target ),
                Width = 300
            };
            
            var btnSave = new PostBackButtonLink 
            { 
                InnerText = "Save"
            };
            
            btnSave.Click += ( s, e ) =>
            {
                // The selected targets are stored as one space-separated string, so web and db
                // become "web db". An empty selection stores an empty string.
                StoredProcs.Projects_AddProjectPackage(this.ProjectId, txtPackageId.Text, string.Join(" ", txtTags.SelectedTags)).Execute();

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
