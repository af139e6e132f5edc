/*
 * Records a Bower package name and repository URL for a feed. When no package name arrives in the
 * query string, a hidden field holds the name and a page script is started with the ids it needs
 * and an AJAX URL for FindPackages, which searches the feed. When a name is given, it is shown
 * read-only and the URL box is prefilled from the existing package, if one is found. Either way,
 * Save writes both values through one stored procedure and closes the modal.
 */
using System;
using System.Linq;
using Privobex.ProGet.Bower;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.RenderDelegator;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Security;

namespace Privobex.ProGet.WebApplication.Pages.BowerPackages
{
    [SecuredTaskRequired(SecuredTask.Feeds_AddPackage)]
    [PageTitle("Pull Bower Package")]
    [CanonicalUrl("/bower-packages/add-packages/pull")]
    [ModalPage(Height = 300, Width = 640)]
    internal sealed class PullBowerPackagePage : ProGetPageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Null or empty switches the page into the client-side picking mode below.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string PackageName { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string packageName = null)
        {
            // A null packageName is still passed as a PackageName pair; the page tests the value
            // with String.IsNullOrEmpty, so null and empty behave alike.
            return PageBase.BuildBaseUrl<PullBowerPackagePage>(new System.Collections.Generic.KeyValuePair<string, object>("FeedId", feedId), new System.Collections.Generic.KeyValuePair<string, object>("PackageName", packageName));
        }

        protected override void CreateChildControls()
        {
            var txtRepositoryUrl = new Privobex.Web.Controls.ValidatingTextBox
            {
                ID = "txtRepositoryUrl",
                Required = true
            };

            System.Web.UI.Control ctlPackageName;
            if (String.IsNullOrEmpty(this.PackageName))
            {
                ctlPackageName = new System.Web.UI.WebControls.HiddenField
                {
                    ID = "ctlPackageName"
                };

                this.AdditionalHeadContent.Add(
                    new RenderJQueryDocReadyDelegator(w =>
                    {
                        w.Write("PullBowerPackagePage.Init(");
                        // The script gets the rendered ClientIDs of the hidden field and the URL
                        // box, the AJAX URL bound to FindPackages, and the feed id.
                        PrivobexLib.Util.JavaScript.WriteJson(w, new { hField = ctlPackageName.ClientID, searchUrl = DynamicHttpHandling.GetJavascriptDataUrl<int, string, object>(FindPackages), feedId = this.FeedId, urlBox = txtRepositoryUrl.ClientID });
                        w.Write(");");
                    })
                );
                var resource = new MappedJavascriptResource
                {
                    ResourcePath = typeof(PullBowerPackagePage).FullName.Substring(typeof(ProGetHttpModule).Namespace.Length + 1).Replace('.', '/') + ".js",
                };
                resource.CompatibleVersions.Add(PrivobexLibCR.Versions.jq171);
                resource.CompatibleVersions.Add(PrivobexLibCR.Versions.jq161);
                resource.Dependencies.Add(PrivobexLibCR.select2.select2_js);
                this.IncludeClientResource(resource);
            }
            else
            {
                ctlPackageName = new System.Web.UI.WebControls.TextBox
                {
                    Text = this.PackageName,
                    Enabled = false
                };

                var feed = new BowerFeed(this.FeedId);
                // If no package is found, the URL box is left empty for the user to fill in.
                var package = feed.TryGetPackage(this.PackageName);
                if (package != null)
                {
                    txtRepositoryUrl.Text = package.RepositoryUrl;
                }
            }

            var save = new PostBackButtonLink { InnerText = "Save" };
            save.Click += (s, e) =>
            {
                // The cast to HiddenField holds because it repeats the same String.IsNullOrEmpty
                // test that chose which control to build. Otherwise the query-string name is used
                // and the disabled text box is not read.
                Privobex.ProGet.Data.StoredProcs.BowerPackages_CreateOrUpdatePackage(this.FeedId, String.IsNullOrEmpty(this.PackageName) ? ((System.Web.UI.WebControls.HiddenField)ctlPackageName).Value : this.PackageName, txtRepositoryUrl.Text).Execute();
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new Privobex.Web.Controls.SlimFormField("Package name:", ctlPackageName),
                new Privobex.Web.Controls.SlimFormField("Repository URL:", txtRepositoryUrl),
                new Privobex.ProGet.WebApplication.Controls.ActionButtonContainer(save, new CloseModalButtonLink())
            );
        }

        [Privobex.Web.Handlers.AjaxMethodAttribute]
        private static object FindPackages(int feedId, string name)
        {
            // This AJAX entry point checks view rights on the requested feed itself and throws
            // SecurityException when they are missing.
            if (!ProGet.WebApplication.Security.WebUserContext.IsAuthorizedForTask(ProGet.WebApplication.Security.SecuredTask.Feeds_ViewFeed, feedId))
                throw new System.Security.SecurityException();

            var feed = new Privobex.ProGet.Bower.BowerFeed(feedId);
   
            // Asks for at most 50 matches, drops local packages, and maps each remaining one to
            // the id/text pair (name, repository URL) that select2 reads.
            return from p in feed.Search(name, 50) 
                   where !p.IsLocal
                   select new { id = p.Name, text = p.RepositoryUrl };
        }
    }
}
