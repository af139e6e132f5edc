/*
 * Hyperlink control that comes preset with its CSS class, its text and the URL of the
 * administration overview page.
 */
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class GoBackToAdminLink : A
    {
        public GoBackToAdminLink()
        {
            this.Class = "go-back-link";
            this.InnerText = "« Back to Admin";
            this.Href = AdministrationOverviewPage.BuildUrl();
        }
    }
}
