/*
 * Modal confirmation page that detaches one package/container scanner from a feed, identified by
 * the FeedId and PackageContainerScannerId query arguments. It returns 404 when the feed is
 * missing, and closes immediately when no scanner with the requested ID exists. Otherwise it names
 * the scanner, the feed type and the feed in a warning. The red delete button calls
 * Feeds_DeletePackageContainerScanner with both IDs and then closes the modal.
 */
using Privobex.ProGet.Data.Tables;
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

[CanonicalUrl("/administration/feeds/delete-package-container-scanner")]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeeds)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Delete Package/Container Scanner")]
internal sealed class DeleteFeedPackageContainerScannerPage : ProGetSimplePage, IScopedByFeed
{
    public static string BuildUrl(int feedId, int packageContainerScannerId)
    {
        return HttpArgumentProvider.BuildUrl<DeleteFeedPackageContainerScannerPage>(
            Arg("FeedId", feedId),
            Arg("PackageContainerScannerId", packageContainerScannerId)
        );
    }

    [QueryStringArgument]
    public int FeedId { get; set; }

    [QueryStringArgument]
    public int PackageContainerScannerId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    protected override void CreateChildControls()
    {
        using (var db = new Context())
        {
            var feed = db.Feeds_GetFeed(this.FeedId)
                ?? throw new HttpException(404, "Feed does not exist.");

            // The lookup searches every configured scanner, not just those attached to this feed,
            // so any existing scanner ID passes this check.
            var scannerRecord = db.PackageContainerScanners_GetScanners()
                .FirstOrDefault(s => s.PackageContainerScanner_Id == this.PackageContainerScannerId);

            if (scannerRecord == null)
            {
                this.CloseModalWindow();
            }
            else
            {
                var btnDelete = new PostBackButtonLink(
                    "Delete Package/Container Scanner",
                    () =>
                    {
                        // The delete call uses the query-string IDs at postback time rather than
                        // the scannerRecord loaded while the page was being built.
                        Feeds_DeletePackageContainerScanner(this.FeedId, this.PackageContainerScannerId);
                        this.CloseModalWindow();
                    }
                ).WithClasses("button", "solid", "red");

                this.MainContent.AhAdd(
                    InfoBox.Warning(
                        new P("Are you sure you want to delete the ", new B(getName(scannerRecord)), " " + feed.FeedType_Name + " scanner source from the ", new B(feed.Feed_Name), " feed? This cannot be undone.")
                    ),
                    new ActionButtonContainer(
                        btnDelete,
                        new CloseModalButtonLink()
                    )
                );
            }
        }

        // Static local function, so it captures nothing from the page. It deserializes the
        // scanner's XML and returns its description, falling back to "(scanner #id)" when
        // deserializing or casting throws.
        static string getName(Privobex.ProGet.Data.Tables.PackageContainerScanners s)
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
}
