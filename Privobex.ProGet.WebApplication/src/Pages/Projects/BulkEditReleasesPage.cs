/*
 * Lets a user move several selected releases to another project, change their inactive flag, or
 * both, in one step. As on the bulk delete page, a client-side script copies the ids selected in
 * the parent window's 'releases' table into a hidden input and shows their count. On postback
 * every parsed id is updated inside one database transaction, which is committed only after the
 * loop finishes. A dropdown left on its empty first option leaves that property untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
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
    [PageTitle("Bulk Edit Releases")]
    [CanonicalUrl("/projects/releases/bulk-edit")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeedPackages)]
    internal sealed class BulkEditReleasesPage : ProGetSimplePage
    {

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkEditReleasesPage>();
        protected override void CreateChildControls()
        {
            // Receives the comma-joined release ids from the script; its ID must stay "ids" to
            // match the '#ids' selector.
            var hdnProjectIds = new AhHiddenInput { ID = "ids" };

            #region client-side script
            HeadContent.Add(
                new JavascriptBlock("$(function(){" +
                   "var ids = parent.AhTable.GetValues('releases');" +
                   "if (ids.length) {" +
                        "$('#message').html('Bulk editing ' + ids.length + ' releases.');" +
                        "$('#ids').val(ids);" +
                   "}" +
                "});")
            );
            #endregion

            // The first option has an empty value meaning "unchanged". The rest carry each
            // project's id as text, so a project with id 12 has the value "12".
            Select2 ddProjectFilter = new(
                new List<Option>
                {
                    new Option("unchanged", "")
                }.Concat(
                DB.Projects_GetProjects()
                    .Select(p => new Option(p.Project_Name, p.Project_Id.ToString()))
                )
            );

            // An empty value means no change. Otherwise the value is compared with "true" below,
            // so "Set Inactive" sets the flag and "Set Active" clears it.
            Select ddInactive = new(new[] {
                new Option("do not change", ""),
                new Option("Set Active", "false"),
                new Option("Set Inactive", "true")
            });

            var save = new PostBackButtonLink("Update Releases",
                async () =>
                {
                    // All reads and writes in the loop go through this one context, so they share
                    // the transaction begun next.
                    using var db = new DB.Context();
                    db.BeginTransaction();

                    foreach (var textProjectId in hdnProjectIds.Value.Split(','))
                    {
                        if (int.TryParse(textProjectId, out int releaseId))
                        {
                            if (!string.IsNullOrEmpty(ddProjectFilter.SelectedValue))
                            {
                                // Moving a release re-saves it through the create-or-update call.
                                // Its current version number, configuration and inactive flag are
                                // therefore read first and passed back unchanged, with only the
                                // project id replaced.
                                var release = await db.Projects_GetReleaseAsync(releaseId);

                                await db.Projects_CreateOrUpdateReleaseAsync(
                                    AH.ParseInt(ddProjectFilter.SelectedValue),
                                    release.Version_Number,
                                    release.ProjectRelease_Configuration,
                                    release.Inactive_Indicator,
                                    release.ProjectRelease_Id
                                );
                            }

                            // This runs after any project move, so when both dropdowns are set,
                            // the release ends with the inactive flag chosen here.
                            if (!string.IsNullOrEmpty(ddInactive.SelectedValue))
                            {
                                await db.Projects_SetReleaseInactiveAsync(ddInactive.SelectedValue == "true", releaseId);
                            }
                        }
                    }

                    await db.CommitTransactionAsync();
                    CloseModalWindow(true);
                }
            );

            AhControls.Add(MainContent,
                hdnProjectIds,
                InfoBox.Warning(
                    new H2("No releases were selected.") { ID = "message" }
                ),
                new SlimFormField("Project:", ddProjectFilter),
                new SlimFormField("Inactive:", ddInactive)
                {
                    HelpText = "Indicates that this release that is not actively in development anymore or is no longer deployed anywhere."
                },
                new ActionButtonContainer(
                    save,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
