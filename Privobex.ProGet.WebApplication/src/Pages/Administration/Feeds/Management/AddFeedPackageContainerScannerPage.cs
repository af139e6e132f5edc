/*
 * Renders a modal that lets a feed administrator attach one more package/container scanner to a
 * feed. CreateChildControls opens one database context and loads three things from it: the feed,
 * the IDs of scanners already on that feed, and every configured scanner. A missing feed becomes a
 * 404. The drop-down offers only the scanners not yet attached, and when none remain the page
 * shows a link to the scanner overview page instead of a form. Posting back adds the chosen
 * scanner ID to the feed and closes the modal, while GetDescription turns each scanner's stored
 * XML into its label.
 */
using Privobex.ProGet.Data.Tables;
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

[CanonicalUrl("/administration/feeds/add-package-container-scanner")]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeeds)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Add Package/Container Scanner")]
internal sealed class AddFeedPackageContainerScannerPage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Builds the page URL with the feed ID as the FeedId query argument, which the
    /// IdQueryStringArgument property reads back on the next request.
    /// </summary>
    public static string BuildUrl(FeedId feedId)
    {
        return HttpArgumentProvider.BuildUrl<AddFeedPackageContainerScannerPage>(Arg("FeedId", feedId));
    }

    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }
    /// <summary>
    /// Exposes the feed scope through IScopedByFeed, relying on FeedId converting implicitly to the
    /// int? the interface expects.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    protected override void CreateChildControls()
    {
        List<int> currentIds;

        using (var db = new Context())
        {
            var feed = db.Feeds_GetFeed(this.FeedId)
                ?? throw new HttpException(404, "Feed does not exist.");

            // These are the IDs already linked to this feed, and the filter below removes them
            // from the offer. Example: with scanners 1, 2 and 3 configured and 2 attached, the
            // drop-down offers 1 and 3.
            currentIds = db.PackageContainerScanners_GetScanners(this.FeedId)
                .Select(s => s.PackageContainerScanner_Id)
                .ToList();

            var allScanners = db.PackageContainerScanners_GetScanners()
                .ToList();

            var scanners = allScanners
                .Where(s => !currentIds.Contains(s.PackageContainerScanner_Id))
                .ToList();

            // Docker feeds are worded as "Container" and every other feed type as "Package", and
            // the docs link below is chosen by the same Docker test.
            var context = feed.FeedType_Name == Privobex.ProGet.Feeds.FeedType.Docker.ToString()
                ? "Container"
                : "Package";

            // The warning is visible only when the licence check reports Free edition, edge node
            // or an invalid licence. The form below still works in that case.
            this.MainContent.Add(new InfoBox(InfoBoxType.Warning, new P([
                feed.FeedType_Name == "Docker"
                    ? PrivobexDocsLink.PackageContainerScanning(context + " usage")
                    : PrivobexDocsLink.PackageUsage(context + " usage"),
                " is not available in ProGet Free. You can still configure scanning sources, but they will be ignored. "
            ]))
            {
                Visible = ProGet.Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
            });

            // Every configured scanner is already attached, or none exist, so only an explanation,
            // a link to the scanner overview page (opened in the top frame, outside the modal) and
            // a close button are shown.
            if (scanners.Count == 0)
            {
                this.MainContent.AhAdd(
                    InfoBox.Info(
                        new P("There are no available package/container scanners to add to the feed."),
                        new P("Visit the ",
                            new A(PackageContainerScannersOverviewPage.BuildUrl(), "Package/Container Scanners") { Target = "_top" },
                            " page to add more.")
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
            }
            else
            {
                // Each option's text comes from GetDescription, and its value is the scanner ID as
                // a string, which the postback handler turns back into an int with int.Parse.
                var ddlScanners = new SelectList(
                    scanners.Select(s => new SelectListItem(GetDescription(s), s.PackageContainerScanner_Id.ToString()))
                );

                var btnAdd = new PostBackButtonLink(
                    "Add Package/Container Scanner",
                    () =>
                    {
                        // Runs later, when the button posts back, and reads the selection at that
                        // moment. It calls the static DB helper, not the db context opened above.
                        Feeds_AddPackageContainerScanner(this.FeedId, int.Parse(ddlScanners.SelectedValue));
                        this.CloseModalWindow(true);
                    }
                );

                this.MainContent.AhAdd(
                    new SlimFormField("Scanner:", ddlScanners),
                    new ActionButtonContainer(
                        btnAdd,
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }

    /// <summary>
    /// Deserializes the scanner's persisted configuration XML, casts it to PackageContainerScanner
    /// and returns its description text. Any exception, from the XML or from the cast, yields a
    /// label such as "(scanner #7)", so one unreadable record does not break the drop-down.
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
