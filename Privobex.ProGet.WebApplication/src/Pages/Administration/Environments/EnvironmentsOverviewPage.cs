/*
 * Adds an administration page whose only content is a heading and a warning box saying that
 * environments are not implemented. It takes no URL arguments and marks the Administration
 * navigation link as current.
 */
using Privobex.Web.Controls;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.ClientResources;
using System;
using System.Collections.Generic;
using System.Web.UI;
using Privobex.Web.Controls.SimpleHtml;
namespace Privobex.ProGet.WebApplication.Pages.Administration.Environments
{
    [Privobex.Web.PageFree.CanonicalUrl( "/administration/environments" )]
    internal sealed class EnvironmentsOverviewPage : ProGetPageBase
    {
        public const string PageTitle = "Manage Environments";
        public const string PageDescription = "Environments allow packages to be organized by quality.";

		public override ResourceVersion TargetClientScriptVersion => PrivobexLibCR.Versions.jq171;
        public override IEnumerable<Type> GetArgumentTypes() { return Type.EmptyTypes; }
        public static String BuildUrl() { return EnvironmentsOverviewPage.BuildBaseUrl<EnvironmentsOverviewPage>(); }    

        public override ApplicationNavigationLinkRefs ApplicationNavigationLink
        {
            get
            {
                return ApplicationNavigationLinkRefs.Administration;
            }
        }

        public EnvironmentsOverviewPage()
        {
            this.Title = EnvironmentsOverviewPage.PageTitle;
        }

        protected override void CreateChildControls()
        {
            // The heading and the warning are added in one call and appear in that order. Nothing
            // is read from the database, so the page is the same on every request.
            this.MainContent.Add(
                new PageHeading() { Title = this.Title, Description = PageDescription }, 
                new InfoBox() {
                    BoxType = InfoBox.InfoBoxTypes.Warning, 
                    Controls = { new P("Environments have not been implemented yet.") }
                }
            );
        }
    }
}
