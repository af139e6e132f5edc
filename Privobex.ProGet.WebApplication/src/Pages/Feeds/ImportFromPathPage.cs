/*
 * Renders a modal form for bulk-importing packages from a directory on the server's disk into one
 * feed. The feed comes from the FeedId query argument. It is checked for drop-path support before
 * any controls are built. The Import button does not import anything itself: it queues an
 * execution that carries the path and option values as persisted XML. It then closes the modal,
 * passing a progress-page URL for that execution.
 */
using System.IO;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;
using static Privobex.Serialization.Persistence;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[ModalPage]
[PageTitle("Bulk Package Import/File Copy")]
[CanonicalUrl("/feed/bulk-import-packages")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ImportFromPathPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Exposes the required query value to feed-scoped infrastructure through the nullable
    /// interface member.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ImportFromPathPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // An unknown feed ID and a feed type without drop-path support both stop the page with an
        // exception.
        var feed = Feed.GetFeed(this.FeedId) ?? throw new ArgumentException($"Feed (ID={this.FeedId}) not found.");
        if (feed is not ISpecializedDropPathFeed && feed is not IDropPathFeed)
        {
            throw new ArgumentException(feed.FeedName + " is a " + feed.FeedTypeName + " feed, and does not support drop path imports.");
        }

        var txtPathOnDisk = new AhTextInput
        {
            Required = true,
            Placeholder = "e.g. D:\\My" + feed.PackageTypeName + "s",
            GetAutoCompleteValues = (val, ctx) =>
            {
                val = val?.Trim() ?? "";
                // The separator decides whether the typed text is still at root level; with none
                // typed, the suggestions are drive names.
                var sep = OperatingSystem.IsLinux() ? "/" : "\\";
                // If the text is an existing directory, its subdirectories are offered. Otherwise
                // the text is cut back to its last separator, so "C:\Us" becomes "C:\", and that
                // parent's subdirectories are listed if it exists.
                var ie = !val.Contains(sep)
                    ? DriveInfo.GetDrives().Select(s => s.Name)
                    : Directory.Exists(val) ? Directory.EnumerateDirectories(val)
                    : (val = val[..(val.LastIndexOf(sep) + 1)]) is var _ && Directory.Exists(val) ? Directory.EnumerateDirectories(val)
                    : Enumerable.Empty<string>();
                // Matching ignores case and uses val as it stands after any cut-back above.
                return ie.Where(v => v.StartsWith(val, StringComparison.OrdinalIgnoreCase)).ToAsyncEnumerable();
            },
            ServerValidate = val => Directory.Exists(val) ? true : new ValidationResults(false, "Directory does not exist on the server, or is otherwise not accessible by the server.")
        };
        // Maven2 feeds start with this checked, and its row is hidden for them below, so their
        // imports always search subdirectories.
        var chkSubDirectories = new AhCheckboxInput
        {
            LabelText = "Search subdirectories of path",
            Checked = feed is Maven2Feed
        };
        var chkOverwrite = new AhCheckboxInput
        {
            LabelText = "Overwrite " + feed.PackageTypeName.ToLower() + "s in feed"
        };
        var chkDeleteFilesAfterImport = new AhCheckboxInput
        {
            LabelText = "Delete " + feed.PackageTypeName.ToLower() + " files from path after import"
        };
        var feedId = new FeedId(this.FeedId);

        this.MainContent.Add(
            InfoBox.Info(new P(feed is MavenFeed ? "This will scan and import .pom files, as well as other files in the .pom directory as artifacts. Optionally, files can be deleting after import." : "This will import all of the specified " + feed.PackageTypeName.ToLower() + "s from disk, optionally deleting them after import. ")),
            new SlimFormField("Feed:", new FeedLink(this.FeedId)),
            new SlimFormField("Disk path on server:", txtPathOnDisk),
            new SlimFormField("Options:", new Div(chkSubDirectories) { Visible = feed is not Maven2Feed }, new Div(chkOverwrite), new Div(chkDeleteFilesAfterImport)),
            new ActionButtonContainer(
                new PostBackButtonLink("Import", () =>
                {
                    // The check states and the trimmed path are read when the button is clicked.
                    // The execution ID returned by the data call is unwrapped directly, so a
                    // missing value throws here.
                    int executionId = Executions_CreateExecution(DateTime.UtcNow, "O", null, "Import Packages", new ImportFromPathExecuion
                    {
                        FeedId = this.FeedId,
                        Overwrite = chkOverwrite.Checked,
                        ImportPath = txtPathOnDisk.Value.Trim(),
                        DeleteFiles = chkDeleteFilesAfterImport.Checked,
                        EnumerateSubDirectories = chkSubDirectories.Checked
                    }.SerializeToPersistedObjectXml(), FeedId: feedId.Id).Value;

                    // The progress page receives the feed's package list URL to go to after the
                    // execution.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, ListPackagesPage.BuildUrl(this.FeedId)));
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
