/*
 * Shows a modal confirmation for removing one package from a project. The project id is handled
 * through the inherited ProjectId, and the package id comes from the query string. The page title
 * and the question both name the package. Clicking posts back, runs the project-package delete
 * procedure and calls CloseModalWindow(false).
 */
#pragma warning disable 1591

using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [CanonicalUrl("/projects/delete-package")]
    [ModalPage]
    [Privobex.ProGet.WebApplication.Security.SecuredTaskRequired(Privobex.ProGet.WebApplication.Security.SecuredTask.Projects_EditProject)]
    internal sealed class DeleteProjectPackagePage : ProjectPageBase
    {
        public override ResourceVersion TargetClientResourceVersion => Web.ClientResources.PrivobexLibCR.Versions.jq171;

        /// <summary>
        /// The package is identified by this string id, and it is the value shown in the title, in
        /// the prompt and passed to the delete procedure.
        /// </summary>
        [QueryStringArgument]
        public string PackageId { get; set; }

        /// <summary>
        /// Only PackageId is declared on this page; the ProjectId argument is read through the
        /// inherited ProjectId, which the click handler also uses.
        /// </summary>
        public static string BuildUrl(int projectId, string packageId)
        {
            return ProGetPageBase.BuildBaseUrl<DeleteProjectPackagePage>(Arg("ProjectId", projectId), Arg("PackageId", packageId));
        }

        protected override void CreateChildControls()
        {
            this.Title = String.Format("Remove {0} from Project", this.PackageId);

            var removeButton = new PostBackButtonLink { InnerText = "Yes, remove package" };
            removeButton.Click += delegate
            {
                // The row is chosen by the pair of project id and package id, so the same package
                // in other projects is left alone.
                StoredProcs.Projects_DeleteProjectPackage(this.ProjectId, this.PackageId).Execute();
                CloseModalWindow(false);
            };

            this.MainContent.Add(
                new P(String.Format("Are you sure you want to remove {0} from this project?", this.PackageId)),
                new ActionButtonContainer(removeButton, new CloseModalButtonLink())
            );
        }
    }
}
