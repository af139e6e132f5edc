/*
 * Shows a modal form where the user picks a script for a package's new deployment step. Add saves
 * nothing: it redirects to the edit page with the feed id, the package name, no step sequence and
 * the chosen script id. That page then collects the parameter values and saves the step.
 */
using System.Linq;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Scripts;
using System.Web.UI.WebControls;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Projects.DeployablePackages
{
	[CanonicalUrl("/projects/package-deployment-steps/add")]
    [PageTitle("Add Deployment Step")]
    [ModalPage]
    internal sealed class CreatePackageStepPage : ProGetPageBase
    {
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageName { get; set; }

        /// <summary>
        /// The two arguments map onto the FeedId and PackageName query-string properties this page
        /// reads back.
        /// </summary>
        public static string BuildUrl(int feedId, string packageName)
        {
            return BuildBaseUrl<CreatePackageStepPage>(
                Arg("FeedId", feedId),
                Arg("PackageName", packageName));
        }

        protected override void CreateChildControls()
        {
            var ddlScript = new DropDownList();
            // Each item shows a script name and stores the script's id as text, which the Add
            // handler parses back to an int.
            ddlScript.Items.AddRange(StoredProcs.Scripts_GetScripts("Y", "N").Execute().Select(s => new ListItem(s.Script_Name, s.Script_Id.ToString())));

            var btnAdd = new PostBackButtonLink
            {
                InnerText = "Add",
            };
            btnAdd.Click += delegate
            {
                // Passing null as the step sequence makes the edit page start from the script's
                // defaults instead of loading an existing step.
                Response.Redirect(EditPackageStepPage.BuildUrl(this.FeedId, this.PackageName, null, int.Parse(ddlScript.SelectedValue)));
            };

            this.MainContent.Add(
                new FormFieldGroup(
                    new StyledTwoColumnFormFieldSet
                    {
                        Description = new FormFieldSetDescription { Heading = "Script", Text = "Specify the script." },
                        FormFields =
                        {
                            new StyledFormField { LabelText = "Script:", Controls = { ddlScript } },
                            new StyledFormField { Controls = { new A("Add Script") { Href = ScriptsOverviewPage.BuildUrl(false), Target = "_top"} } }
                        }
                    }
                    
                ),
                new ActionButtonContainer(btnAdd, new CloseModalButtonLink())
            );
        }
    }
}
