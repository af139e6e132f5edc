/*
 * Modal page that lets the user pick a script for a new deployment step of a package in a feed,
 * then hands off to the step editor. The dropdown is filled from the stored procedure each time
 * the controls are built. The Add postback redirects to EditStepPage with the feed id and package
 * name taken unchanged from this page's query string. The Add Script link lets the user go and
 * create a script from here.
 */
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Splitters;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Pages.Scripts;
using Privobex.Web.ClientResources;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [CanonicalUrl("/projects/deployment-steps/add")]
    [ModalPage]
    [PageTitle("Add Deployment Step")]
    internal sealed class CreateStepPage : ProGetPageBase
    {
        /// <summary>
        /// Sets the client resource version the framework loads for this page; every page in this
        /// set returns the same value.
        /// </summary>
        public override ResourceVersion TargetClientResourceVersion
        {
            get { return PrivobexLibCR.Versions.jq171; }
        }

        /// <summary>
        /// Bound from the query string and not marked optional, unlike the sequence and script
        /// arguments on EditStepPage.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        [QueryStringArgument]
        public string PackageName { get; set; }

        /// <summary>
        /// The argument names are the same as the query-string property names on this page, and the
        /// result is the link that opens the modal.
        /// </summary>
        public static string BuildUrl(int feedId, string packageName)
        {
            return BuildBaseUrl<CreateStepPage>(Arg("FeedId", feedId), Arg("PackageName", packageName));
        }

        protected override void CreateChildControls()
        {
            // Items show the script name and hold the script id as a string, which the Add handler
            // parses back into an int.
            var ddlScript = new DropDownList();
            ddlScript.Items.AddRange(StoredProcs.Scripts_GetScripts("Y", "N").Execute().Select(s => new ListItem(s.Script_Name, s.Script_Id.ToString())));

            var btnAdd = new PostBackButtonLink { InnerText = "Add" };
            btnAdd.Click += (s, e) =>
            {
                // A null step sequence tells EditStepPage to start a new step from the chosen
                // script's parameters. If the list is empty, SelectedValue is an empty string and
                // the page stays as it is, leaving the Add Script link for the user.
                if (string.IsNullOrEmpty(ddlScript.SelectedValue))
                    return;
                // The parse succeeds because every value was written from Script_Id above;
                // EditStepPage then loads the parameter list for that script id.
                Response.Redirect(EditStepPage.BuildUrl(this.FeedId, this.PackageName, null, int.Parse(ddlScript.SelectedValue)));
            };

            // The Add Script link uses Target _top, so the scripts page replaces the whole window
            // instead of loading inside the modal.
            this.MainContent.Add(
                new FormFieldGroup(
                    new StyledTwoColumnFormFieldSet
                    {
                        Description =
                        {
                            Heading = "Script",
                            Text = "Specify the script."
                        }
                    }.AddFormFields(
                        new StyledFormField
                        {
                            LabelText = "Script:",
                            Controls = { ddlScript }
                        }
                    ).AddFormFields(
                        new StyledFormField
                        {
                            Controls =  { new A("Add Script") { Href = ScriptsOverviewPage.BuildUrl(false), Target = "_top" } }
                        }
                    )
                ),
                new ActionButtonContainer(
                    btnAdd,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
