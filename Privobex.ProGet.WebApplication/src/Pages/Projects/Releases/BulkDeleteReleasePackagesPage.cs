/*
 * Removes the selected packages from one release, identified by the ProjectReleaseId query
 * argument. Client script copies the ids selected in the parent's "packages" table into a hidden
 * input and replaces the heading with a count. On postback the handler splits that input on
 * commas, deletes each id that parses, then closes the modal.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Projects.Releases
{
    /// <summary>
    /// Modal page that removes the selected packages from one release.
    /// </summary>
    [ModalPage]
    [PageTitle("Bulk Delete Release Packages")]
    [CanonicalUrl("/projects/release/packages/bulk-delete")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedPackages)]
    internal sealed class BulkDeleteReleasePackagesPage : ProGetSimplePage
    {
        /// <summary>
        /// Filled from the query string; BuildUrl writes it under this property's name, so renaming
        /// the property also renames the URL argument.
        /// </summary>
        [QueryStringArgument]
        public int ProjectReleaseId { get; set; }

        public static string BuildUrl(int projectReleaseId) => HttpArgumentProvider.BuildUrl<BulkDeleteReleasePackagesPage>(Arg(nameof(ProjectReleaseId), projectReleaseId));
        protected override void CreateChildControls()
        {
            // Filled by client script from the parent's "packages" table as comma-separated
            // package ids.
            var hdnPackageIds = new AhHiddenInput { ID = "ids" };

            #region client-side script
            HeadContent.Add(
                new JavascriptBlock("$(function(){" +
                   "var ids = parent.AhTable.GetValues('packages');" +
                   "if (ids.length) {" +
                        "$('#message').html('Are you sure you want to delete ' + ids.length + ' release packages?');" +
                        "$('#ids').val(ids);" +
                   "}" +
                "});")
            );
            #endregion

            // Each delete is awaited on its own with no transaction, so a failure partway keeps
            // the packages removed before it.
            var delete = new PostBackButtonLink("Delete Packages",
                async () =>
                {
                    foreach (var textPackageId in hdnPackageIds.Value.Split(','))
                    {
                        // Parts that don't parse, such as the single empty part when nothing was
                        // selected, are skipped.
                        if (int.TryParse(textPackageId, out int packageId))
                        {
                            // Removes the package from this release only, keyed by both release id
                            // and package id.
                            await DB.Projects_DeleteReleasePackageAsync(ProjectReleaseId, packageId);
                        }
                    }

                    // Runs only after every delete has finished; passing true tells the parent
                    // page to refresh its table.
                    CloseModalWindow(true);
                }
            );

            AhControls.Add(MainContent,
                hdnPackageIds,
                InfoBox.Error(
                    new H2("No packages were selected.") { ID = "message" },
                    new P("This cannot be undone.")
                ),
                new ActionButtonContainer(
                    delete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
