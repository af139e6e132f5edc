/*
 * Renders a modal confirmation page for one environment, found by the EnvironmentId query string
 * value that BuildUrl writes under the property's own name. The page loads the environment to show
 * its name and warns that its deployment history goes too. The delete procedure runs only when the
 * confirm button posts back, and then the modal closes.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Environments
{
    [SecuredTaskRequired(SecuredTask.Admin_ManageEnvironments)]
    [ModalPage]
    [CanonicalUrl("/environments/delete")]
    [PageTitle("Delete Environment")]
    internal sealed class DeleteEnvironmentPage : ProGetPageBase
    {
        public static string BuildUrl(int environmentId)
        {
            return PageBase.BuildBaseUrl<DeleteEnvironmentPage>(PageBase.Arg("EnvironmentId", environmentId));
        }

        [QueryStringArgument]
        public int EnvironmentId { get; set; }

        protected override void CreateChildControls()
        {
            // First throws when no environment matches the id, so an unknown or already deleted id
            // fails here before any button is shown.
            var environment = StoredProcs.Environments_GetEnvironment(EnvironmentId).Execute().Environments.First();

            var button = new PostBackButtonLink { InnerText = "Yes, Delete Environment" };
            // Delete then close: the modal closes only if the procedure returns without throwing.
            button.Click += (s, e) =>
            {
                StoredProcs.Environments_DeleteEnvironment(EnvironmentId).Execute();
                this.CloseModalWindow();
            };

            // The name is HTML-encoded because it is placed in InnerHtml next to literal markup
            // such as the b and br tags.
            MainContent.Add
            (
                new InfoBox
                (
                    InfoBox.InfoBoxTypes.Warning,
                    new P 
                    { 
                        InnerHtml = string.Format("Are you sure you want to delete the environment <b>{0}</b>? This action will also delete all historical deployment information related to this environment.<br /><br /> This action cannot be undone.", HttpUtility.HtmlEncode(environment.Environment_Name)) 
                    }
                ),
                new ActionButtonContainer(button, new CloseModalButtonLink())
            );
        }
    }
}
