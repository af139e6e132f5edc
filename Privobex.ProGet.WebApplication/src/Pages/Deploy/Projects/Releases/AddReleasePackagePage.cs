/*
 * Runs a modal form that adds a NuGet package, at a version the user types, to a release,
 * optionally limited to server targets. The package list offers each package id of the release's
 * feed once. When an id is chosen, a browser script posts it to GetPackageReleases. That handler
 * fetches the feed's packages again and returns the versions of that id, which become autocomplete
 * hints for the version box. Saving stores the typed values and closes the modal.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Privobex.PrivobexLib.Util;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.NuGet;
using Privobex.ProGet.Data;
using System.Collections.Generic;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Releases
{
    [SecuredTaskRequired(SecuredTask.Projects_EditRelease)]
    [ModalPage(Width=600, Height=400)]
    [CanonicalUrl("/projects/release/add-package")]
    internal sealed class AddReleasePackagePage : ReleasePageBase
    {
        public static string BuildUrl(int projectId, string releaseNumber)
        {
            return BuildBaseUrl<AddReleasePackagePage>(Arg("ProjectId", projectId), Arg("ReleaseNumber", releaseNumber));
        }

        protected override void CreateChildControls()
        {
            var release = this.Release;
            this.Title = string.Format("Add Package to {0} {1}", release.Project_Name, release.Release_Number);

            var packageList = StoredProcs.NuGetPackages_GetPackages(release.Feed_Id, "Y").Execute();

            var txtPackageId = new ComboSelect();
            // Ids that differ only in case collapse into one entry; the first spelling is kept.
            txtPackageId.Items.AddRange(
                packageList.Select(p => p.Package_Id).Distinct(StringComparer.OrdinalIgnoreCase).Select(id => new ListItem(id))
            );

            var txtPackageVersion = new ValidatingTextBox { Required = true, MaxLength = 50 };

            // Offers existing server targets, but AllowTagCreation lets the user type new ones as
            // well.
            var txtTags = new TagTextBox {
                AllowTagCreation = true,
                Tags = StoredProcs.Servers_GetServerTargets().Execute().Select(t => t.Server_Target)
            };

            var btnSave = new PostBackButtonLink { InnerText = "Save" };
            btnSave.Click += (s, e) => {
                // The chosen tags are joined with single spaces; "web" and "db" are stored as "web
                // db". The package id is taken from the combo's text, so a value not in the list
                // is passed on as typed.
                StoredProcs.Releases_AddReleasePackage(this.ProjectId, this.ReleaseNumber, txtPackageId.Text, txtPackageVersion.Text, string.Join(" ", txtTags.SelectedTags)).Execute();
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new SlimFormField("Package ID:", txtPackageId),
                new SlimFormField("Package version:", txtPackageVersion),
                new SlimFormField("Server targets:", txtTags) { HelpText = "When set, this package will only be deployed to servers matching these targets." },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );

            this.AdditionalHeadContent.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Doubled braces are format escapes, so the emitted script has single braces.
                    w.Write("$('#{0}').change(function() {{", txtPackageId.ClientID);
                    // The package id is URI-encoded because it is appended to the query string;
                    // the feed id is written in when the page is built.
                    w.Write(
                        " $.ajax('{0}?feedId={1}&packageId=' + encodeURIComponent($(this).val()),",
                        DynamicHttpHandling.GetProcessRequestDelegateUrl(GetPackageReleases),
                        release.Feed_Id
                    );
                    w.Write("  { type: 'post', cache: 'false', dataType: 'json' }).done(function(data) {");
                    w.Write("   $('#{0}').autocomplete({{source: data}});", txtPackageVersion.ClientID);
                    w.Write(" });");
                    w.Write("});");
                })
            );
        }

        [WriteExceptionsAsText]
        private static void GetPackageReleases(HttpContext context)
        {
            var feedId = int.Parse(context.Request.QueryString["feedId"]);
            var packageId = context.Request.QueryString["packageId"];

            var packageList = StoredProcs.NuGetPackages_GetPackages(feedId, "Y").Execute();

            context.Response.ContentType = "application/json";
            JavaScript.WriteJson(
                context.Response.Output,
                packageList.Where(p => string.Equals(p.Package_Id, packageId, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.Version_Text)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
            );
        }
    }
}
