/*
 * Asks for confirmation, then deletes packages chosen in the parent window's packages table,
 * inside a modal. The first GET renders only a script that copies the parent table's selected
 * values into the hidden ids field and submits the form. Each later postback rebuilds the page
 * from the posted ids. Delete permission for each id's feed is checked when the page lists the
 * packages and again inside the Delete callback, which deletes through IBrowsablePackageFeed.
 */
using System;
using System.Linq;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Web;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [ModalPage]
    [PageTitle("Bulk Delete Packages")]
    [CanonicalUrl("/packages/bulk-delete")]
    internal sealed class BulkDeletePackagesPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgs.HttpArgumentProvider.BuildUrl<BulkDeletePackagesPage>();

        protected override void CreateChildControls()
        {
            var hiddenIds = new AhHiddenInput { ID = "ids" };
            hiddenIds.Key = "ids";

            if (!this.IsPostBack)
            {
                this.HeadContent.Add(new JavascriptBlock(@"$(function(){$('[name=""ids""]').val(parent.AhTable.GetValues('packages'));$('form').submit();});"));
                this.MainContent.Add(hiddenIds);
                return;
            }

            var idsStr = this.Context.Request.Form["ids"];
            // A missing form field leaves ids null, and empty segments are dropped, so
            // "3:a:b:c,,4:d:e:f" yields two ids; the pattern below treats null and zero-length
            // alike.
            var ids = idsStr?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (ids is not { Length: > 0 })
            {
                AhControls.Add(this.MainContent,
                    InfoBox.Error("No packages selected for deletion."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // check authorized access
            var unauthorized = ids.Select(parseDataId).Where(d => !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_DeletePackages, d.FeedId)).ToList();
            if (unauthorized.Count > 0)
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Warning, "You do not have permission to delete the following packages: ", new Br(), string.Join(", ", unauthorized.Select(d => d.PackageId.ToString())))
                );

                // If every id is unauthorized, only a close button follows; otherwise the warning
                // stays and the confirmation covers the rest.
                if (ids.Length == unauthorized.Count)
                {
                    this.MainContent.Add(new ActionButtonContainer(new CloseModalButtonLink()));
                    return;
                }
            }

            // Permission is checked again per id at click time; unauthorized ids and feeds that
            // are not IBrowsablePackageFeed are skipped without a message.
            var doDelete = new PostBackButtonLink("Delete Packages", async () =>
             {
                 foreach (var strDataId in ids)
                 {
                     if (string.IsNullOrEmpty(strDataId))
                         continue;

                     var (feedId, packageId) = parseDataId(strDataId);
                     if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_DeletePackages, feedId))
                         continue;

                     // The feed is disposed at the end of each iteration, and the version string
                     // is parsed by that feed's ParseVersion.
                     using var fromFeed = Feed.GetFeed(feedId);
                     if (fromFeed is IBrowsablePackageFeed fromBrowsable)
                     {
                         await fromBrowsable.DeletePackageAsync(new BrowsablePackageId(packageId.Group, packageId.Name, fromFeed.ParseVersion(packageId.Version), null), false);
                     }
                 }

                 this.CloseModalWindow(refreshUrl: null);
             }
            );
            // hiddenIds is added again so the ids are posted with the Delete click, since that
            // postback reruns this method from Form["ids"]; the heading's count includes ids
            // listed as unauthorized.
            AhControls.Add(this.MainContent,
                hiddenIds,
                new InfoBox(InfoBoxType.Blank, new H2($"Are you sure you want to delete {ids.Length}?") { ID = "message" }, new P("This cannot be undone.")),
                new ActionButtonContainer(doDelete, new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // checked in action
        }

        /// <summary>
        /// Needs at least four ':'-separated fields: field 0 goes through int.Parse as the feed id,
        /// and fields 1–3 are unescaped ("`:" to ":", then "``" to "`") into ReplicationPackageId
        /// in order, so "12:a:b:1.0" gives feed 12 with "a", "b", "1.0".
        /// </summary>
        private static (int FeedId, ReplicationPackageId PackageId) parseDataId(string dataId)
        {
            static string? unesc(string s) => s?.Replace("`:", ":")?.Replace("``", "`");
            var p = dataId.Split(':');
            return (
                int.Parse(p[0]),
                new ReplicationPackageId(unesc(p[1]), unesc(p[2]), unesc(p[3]))
            );
        }
    }
}
