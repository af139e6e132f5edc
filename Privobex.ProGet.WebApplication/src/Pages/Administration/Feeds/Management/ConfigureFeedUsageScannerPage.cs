/*
 * Modal page for choosing a feed's single usage scanner, using the same
 * Feeds_AddPackageContainerScanner and Feeds_DeletePackageContainerScanner calls as the add and
 * delete scanner pages. It closes at once if the feed is gone. When no scanners exist at all, it
 * redirects users who may configure ProGet to the scanner selection page, and shows everyone else
 * an error. Otherwise the drop-down lists "(do not scan for usage)" plus every scanner,
 * preselected from the feed's current link, and Save swaps the link only when the choice changed.
 * Feeds with two or more scanners see a read-only count instead of the drop-down.
 */
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.PackageContainerScanners;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;
using static Privobex.ProGet.WebApplication.Extensions;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[ModalPage]
[PageTitle("Configure Usage Scanning")]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeeds)]
[CanonicalUrl("/administration/feeds/configure-usage-scanner")]
internal sealed class ConfigureFeedUsageScannerPage : ProGetSimplePage, IScopedByFeed
{
    public static string BuildUrl(FeedId feedId)
    {
        return HttpArgumentProvider.BuildUrl<ConfigureFeedUsageScannerPage>(SimplePageBase.Arg("FeedId", feedId));
    }

    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    protected override async Task CreateChildControlsAsync()
    {
        var feed = Feeds_GetFeed(this.FeedId);
        if (feed == null)
        {
            this.CloseModalWindow();
            return;
        }

        var allScanners = PackageContainerScanners_GetScanners();
        if (allScanners.Count == 0)
        {
            // Only users allowed Admin_ConfigureProGet are sent on to create a scanner, and the
            // redirect URL carries this feed's ID.
            if (UserContext.Current.CanPerformTask(ProGetSecuredTask.Admin_ConfigureProGet))
                this.Context.Response.Redirect(SelectPackageContainerScannerPage.BuildUrl(this.FeedId));
            else
                this.MainContent.AhAdd(
                    InfoBox.Error("There are no Usage Scanners configured in ProGet, and you lack the necessary permission (Admin_ConfigureProGet) to add one."),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );

            return;
        }

        using var feedEntity = Privobex.ProGet.Feeds.Feed.GetFeed(feed);

        var scanners = await PackageContainerScanners_GetScannersAsync(this.FeedId);

        // The value is 0 unless exactly one scanner is attached, and 0 is also the value of the
        // "(do not scan for usage)" option. Example: with scanners 4 and 9 attached it stays 0,
        // the drop-down is hidden, and Save finds 0 equal to 0 and changes nothing.
        var currentScannerId = scanners.Count == 1 ? scanners.Single().PackageContainerScanner_Id : 0;
        var ddlUsageScanners = new SelectList(
            new[] { new SelectListItem("(do not scan for usage)", "0") }
                .Concat(allScanners.Select(s => new SelectListItem(GetDescription(s), s.PackageContainerScanner_Id.ToString())))
        )
        {
            SelectedValue = currentScannerId.ToString()
        };

        var btnSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                var newId = int.Parse(ddlUsageScanners.SelectedValue);
                // Example: the current scanner is 3 and 5 is chosen, so link 3 is removed, then 5
                // is added. Choosing "0" removes 3 only, and re-choosing 3 does nothing.
                if (currentScannerId != newId)
                {
                    if (currentScannerId > 0)
                        Feeds_DeletePackageContainerScanner(this.FeedId, currentScannerId);
                    if (newId > 0)
                        Feeds_AddPackageContainerScanner(this.FeedId, newId);
                }

                this.CloseModalWindow(false);
            }
        );

        this.MainContent.AhAdd(
            new InfoBox(InfoBoxType.Warning, "Usage Scanning is not available in ProGet Free. You can still configure scanners, but they won't actually run.")
            {
                Visible = ProGet.Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
            },
            new SlimFormField("Usage scanner:", ddlUsageScanners)
            {
                Visible = scanners.Count < 2
            },
            new SlimFormField("Usage scanner", new I($"{scanners.Count} scanners are configured"))
            {
                Visible = scanners.Count >= 2
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(AddFeedPackageContainerScannerPage.BuildUrl(this.FeedId.Id), "Add Additional Scanner...")
                )
                {
                    // The "Add Additional Scanner" button appears only once at least one scanner
                    // is attached; with none attached, the drop-down is how the first one is set.
                    Visible = scanners.Count > 0
                },
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Deserializes the persisted XML into a PackageContainerScanner and returns its description.
    /// Any exception gives "(scanner #id)" instead, keeping the drop-down usable.
    /// </summary>
    internal static string GetDescription(Privobex.ProGet.Data.Tables.PackageContainerScanners s)
    {
        try
        {
            var scanner = (Privobex.Extensibility.PackageContainerScanners.PackageContainerScanner)Persistence.DeserializeFromPersistedObjectXml(s.Configuration_Xml);

            return scanner.GetDescription().ToString();
        }
        catch
        {
            return $"(scanner #{s.PackageContainerScanner_Id})";
        }
    }
}
