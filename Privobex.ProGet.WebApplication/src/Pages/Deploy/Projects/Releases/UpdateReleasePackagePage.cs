/*
 * Shows a modal form for changing the version and server targets of one package in a release. The
 * package ID comes from the query string and is shown read-only. The current version and targets
 * are pre-filled from the release's package rows. A script in the page head calls
 * GetPackageReleases through a dynamic handler URL and feeds the package's versions in the
 * release's feed to the version box's autocomplete. Save writes the ID, version and space-joined
 * targets back, then closes the modal.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Releases
{
    [ModalPage(Width=600)]
    [CanonicalUrl("/projects/release/update-package")]
    [SecuredTaskRequired(Security.SecuredTask.Projects_EditRelease)]
    internal sealed class UpdateReleasePackagePage : ReleasePageBase
    {
        /// <summary>
        /// Selects which of the release's packages is edited. It is bound from the PackageId query
        /// argument that BuildUrl adds.
        /// </summary>
        [QueryStringArgument]
        public string PackageId { get; set; }
        
        public static string BuildUrl(int projectId, string releaseNumber, string packageId)
        {
            return BuildBaseUrl<UpdateReleasePackagePage>(Arg("ProjectId", projectId), Arg("ReleaseNumber", releaseNumber), Arg("PackageId", packageId));
        }

        protected override void CreateChildControls()
        {
            var release = this.Release;

            this.Title = "Update Tags " + this.PackageId; 
            
            var txtPackageId = new ValidatingTextBox 
            { 
                ReadOnly = true,
                Text = this.PackageId
            };
            
            // Pre-filled with the version of the first release package whose ID matches exactly,
            // case included. First throws InvalidOperationException if the release holds no such
            // package.
            var txtPackageVersion = new ValidatingTextBox
            {
                Required = true, 
                MaxLength = 50,
                Text = this.ReleasePackages.Where(rp => rp.Package_Id == this.PackageId).Select(rp => rp.Package_Version).First()
            };
            
            var txtTags = new TagTextBox
            {
                AllowTagCreation = true,
                Tags = StoredProcs.Servers_GetServerTargets().Execute().Select(t => t.Server_Target),
                Width = 300
            };           
            
            // Marks the targets already stored for this package in the release as selected, so
            // Save keeps them unless the user removes them.
            txtTags.SelectedTags.AddRange(this.ReleasePackageTargets.Where(rp => rp.Package_Id == this.PackageId).Select(t => t.ReleasePackage_Target));           
            
            var btnSave = new PostBackButtonLink 
            { 
                InnerText = "Save"
            };

            btnSave.Click += (s, e) =>
            {
                // The targets go back as one space-separated string, for example "web db". An
                // empty selection yields an empty string.
                StoredProcs.Releases_UpdateReleasePackage(this.ProjectId, this.ReleaseNumber, txtPackageId.Text, txtPackageVersion.Text, string.Join(" ", txtTags.SelectedTags)).Execute();

                this.CloseModalWindow(false);
            };
              
            this.MainContent.Add(
                new SlimFormField("Package ID:", txtPackageId),
                new SlimFormField("Package version:", txtPackageVersion),
                new SlimFormField("Server targets:", txtTags) { HelpText = "When set, this package will only be deployed to servers matching these targets." },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );           
            
            // Emits jQuery that runs on document ready and wires up the package ID box. On change
            // it posts to the handler URL with the release's feed ID and the URL-encoded box
            // value, and on the JSON reply it turns the version box into an autocomplete over the
            // returned list. Doubled braces in the format strings produce literal braces.
            this.AdditionalHeadContent.Add(new RenderJQueryDocReadyDelegator(w =>
            {
                w.Write( "$('#{0}').change(function() {{", txtPackageId.ClientID );
                w.Write(" $.ajax('{0}?feedId={1}&packageId=' + encodeURIComponent($(this).val()),", DynamicHttpHandling.GetProcessRequestDelegateUrl( GetPackageReleases ), release.Feed_Id );
                w.Write("  { type: 'post', cache: 'false', dataType: 'json' }).done(function(data) {" );
                w.Write("   $('#{0}').autocomplete({{source: data}});", txtPackageVersion.ClientID );
                w.Write(" });");
                w.Write("});");
            }));
        }
        
        [WriteExceptionsAsText]
        private static void GetPackageReleases(HttpContext context)
        {
            // int.Parse throws if the feedId argument is missing or not a number.
            int feedId = int.Parse(context.Request.QueryString["feedId"]);
            string packageId = context.Request.QueryString["packageId"];
            
            context.Response.ContentType = "application/json";
            // Writes a JSON array of the version strings of the feed's packages whose ID equals
            // packageId, ignoring case. The versions are made distinct ignoring case, so
            // "1.0-Beta" and "1.0-beta" yield one entry.
            PrivobexLib.Util.JavaScript.WriteJson( context.Response.Output, StoredProcs.NuGetPackages_GetPackages(feedId, "Y", null).Execute().Where(p => string.Equals(p.Package_Id, packageId, StringComparison.OrdinalIgnoreCase )).Select( p => p.Version_Text ).Distinct( StringComparer.OrdinalIgnoreCase ) );
        }
        
   }
}
