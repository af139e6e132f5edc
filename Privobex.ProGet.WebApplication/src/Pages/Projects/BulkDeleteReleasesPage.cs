/*
 * Shows a modal confirmation for deleting several releases at once. A client-side script copies
 * the ids selected in the parent window's 'releases' table into a hidden input and rewrites the
 * heading with their count. On postback the Delete button splits that input on commas, deletes
 * each id that parses as an integer, then closes the modal.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Projects
{
    [ModalPage]
    [PageTitle("Bulk Delete Releases")]
    [CanonicalUrl("/projects/releases/bulk-delete")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedPackages)]
    internal sealed class BulkDeleteReleasesPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkDeleteReleasesPage>();
        protected override void CreateChildControls()
        {
            // Holds the selected release ids despite its name; its ID "ids" must match the '#ids'
            // selector in the script below.
            var hdnProjectIds = new AhHiddenInput { ID = "ids" };

            #region client-side script
            HeadContent.Add(
                new JavascriptBlock("$(function(){" +
                   "var ids = parent.AhTable.GetValues('releases');" +
                   "if (ids.length) {" +
                        "$('#message').html('Are you sure you want to delete ' + ids.length + ' releases?');" +
                        "$('#ids').val(ids);" +
                   "}" +
                "});")
            );
            #endregion

            var delete = new PostBackButtonLink("Delete Releases",
                async () =>
                {
                    // Entries that are not integers are skipped. An empty value yields one empty
                    // entry that fails int.TryParse, so nothing is deleted but the modal still
                    // closes. Each delete is awaited before the next one starts.
                    foreach (var textProjectId in hdnProjectIds.Value.Split(','))
                    {
                        if (int.TryParse(textProjectId, out int id))
                        {
                            await DB.Projects_DeleteReleaseAsync(id);
                        }
                    }

                    CloseModalWindow(true);
                }
            );

            AhControls.Add(MainContent,
                hdnProjectIds,
                InfoBox.Error(
                    new H2("No releases were selected.") { ID = "message" },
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
