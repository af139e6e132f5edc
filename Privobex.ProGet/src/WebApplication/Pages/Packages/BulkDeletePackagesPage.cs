/*
 * Shows a modal that confirms and then deletes several selected packages at once. The first
 * request renders only a script, which copies the selected row values from the parent page's table
 * into a hidden field and submits the form. On that postback the comma-separated ids are parsed,
 * delete permission is checked per feed, and a delete button is offered. The button's callback
 * checks permission again for each id, deletes every matching package in package feeds, and closes
 * the modal.
 */
using System;
using System.Linq;
using System.Threading;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[PageTitle("Bulk Delete Packages")]
[CanonicalUrl("/packages/bulk-delete")]
internal sealed class BulkDeletePackagesPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BulkDeletePackagesPage>();

    protected override void CreateChildControls()
    {
        // The same hidden input is added on both requests, so the ids posted by the script are
        // posted again when the delete button is clicked.
        var hIds = new AhHiddenInput { ID = "ids" };
        ((ISimplePostControl)hIds).Key = "ids";

        if (!this.IsPostBack)
        {
            this.HeadContent.Add(new JavascriptBlock("$(function(){$('[name=\"ids\"]').val(parent.AhTable.GetValues('packages'));$('form').submit();});"));
            this.MainContent.Add(hIds);
            return;
        }

        var ids = this.Context.Request.Form["ids"]?.Split([','], StringSplitOptions.RemoveEmptyEntries);
        // True when the form field is missing (ids is null) or holds nothing but commas.
        if (ids?.Length is not > 0)
        {
            this.MainContent.Add(InfoBox.Error("No packages selected for deletion."), new ActionButtonContainer(new CloseModalButtonLink()));
            return;
        }

        var unauthorizedIds = ids.Select(parseDataId)
            .Where(d => !WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, d.FeedId))
            .ToList();

        if (unauthorizedIds.Count > 0)
        {
            this.MainContent.Add(new InfoBox(InfoBoxType.Warning, "You do not have permission to delete the following packages: ", new Br(), string.Join(", ", unauthorizedIds.Select(d => d.Package.ToString()))));

            // When every id is unauthorized there is nothing to confirm, so only a close button is
            // shown. A partly authorized set shows the warning and then the confirmation.
            if (ids.Length == unauthorizedIds.Count)
            {
                this.MainContent.Add(new ActionButtonContainer(new CloseModalButtonLink()));
                return;
            }
        }

        var btnSave = new PostBackButtonLink(
            "Delete Packages",
            async () =>
            {
                foreach (var id in ids)
                {
                    if (string.IsNullOrEmpty(id))
                        continue;

                    var (feedId, package) = parseDataId(id);

                    // Authorization is checked again here because the callback runs on a later
                    // postback. Unauthorized ids are skipped with no message.
                    if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.DeletePackage, feedId))
                    {
                        using var feed = Feed.GetFeed(feedId.Value);
                        var packageVersion = new PackageVersionId(
                            new PackageNameId(feed.FeedType, package.Name, package.Group),
                            package.Version
                        );

                        // Feeds that are not IPackageFeed are left untouched.
                        if (feed is IPackageFeed pkgFeed)
                        {
                            await foreach (var p in pkgFeed.GetPackagesAsync(packageVersion.Name, package.Version, false, this.Context.CancellationToken))
                                await pkgFeed.DeletePackageAsync(p.PUrl, cancellationToken: this.Context.CancellationToken);
                        }
                    }
                }

                // Runs only after every id has been processed.
                this.CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            hIds,
            new InfoBox(
                InfoBoxType.Error,
                new H2($"Are you sure you want to delete {ids.Length}?") { ID = "message" },
                new P("This cannot be undone.")
            ),
            new ActionButtonContainer([
                btnSave,
                new CloseModalButtonLink()
            ])
        );
    }
    /// <summary>
    /// Empty; permission is checked per feed inside CreateChildControls instead.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }

    /// <summary>
    /// An id has four colon-separated parts. The first is parsed as the feed id, and the other
    /// three are unescaped and passed to ReplicationPackageId; for example, "12:a:b:c" gives feed
    /// 12 and the parts "a", "b" and "c". Fewer than four parts throws IndexOutOfRangeException,
    /// and a non-numeric first part throws FormatException.
    /// </summary>
    private static (int? FeedId, ReplicationPackageId Package) parseDataId(string dataId)
    {
        // Replaces "`:" with ":" first, then "``" with "`".
        static string? unesc(string? s) => s?.Replace("`:", ":")?.Replace("``", "`");

        var parts = dataId.Split(':');
        return (int.Parse(parts[0]), new(unesc(parts[1]), unesc(parts[2]), unesc(parts[3])));
    }
}
