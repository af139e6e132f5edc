/*
 * Asks for confirmation before deleting the environment named by the EnvironmentId query argument.
 * The environment is loaded only to show its name in the warning. The delete stored procedure runs
 * only from the confirm button's postback, after which the modal closes.
 */
using System.Linq;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Environments
{
    [ModalPage]
    [PageTitle("Delete Environment")]
    [CanonicalUrl("/environments/delete")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageEnvironments)]
    internal sealed class DeleteEnvironmentPage : ProGetPageBase
    {
        /// <summary>
        /// Pins this page to the jq171 client resource version.
        /// </summary>
        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        public static string BuildUrl(int environmentId)
        {
            return PageBase.BuildBaseUrl<DeleteEnvironmentPage>(new System.Collections.Generic.KeyValuePair<string, object>("EnvironmentId", environmentId));
        }

        [Privobex.Web.HttpArgs.QueryStringArgumentAttribute]
        public int EnvironmentId { get; set; }

        protected override void CreateChildControls()
        {
            var environment = Privobex.ProGet.Data.StoredProcs.Environments_GetEnvironment(this.EnvironmentId).Execute();
            // First throws if no environment has this id, so the page fails before the prompt is
            // shown.
            var data = environment.Environments.First();

            var delete = new PostBackButtonLink { InnerText = "Yes, Delete Environment" };
            delete.Click += (s, e) =>
            {
                Privobex.ProGet.Data.StoredProcs.Environments_DeleteEnvironment(this.EnvironmentId).Execute();
                this.CloseModalWindow();
            };

            MainContent.Add(
                new InfoBox(
                    InfoBox.InfoBoxTypes.Warning,
                    new P { InnerHtml = string.Format("Are you sure you want to delete the environment <b>{0}</b>? This action will also delete all historical deployment information related to this environment.<br /><br /> This action cannot be undone.", System.Web.HttpUtility.HtmlEncode(data.Environment_Name)) }
                ),
                new ActionButtonContainer(delete, new CloseModalButtonLink())
            );
        }
    }
}
