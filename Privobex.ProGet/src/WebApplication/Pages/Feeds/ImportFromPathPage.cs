/*
 * Builds a modal form for bulk-importing package or asset files from a directory on the server
 * into one feed. It first checks the feed type, then lays out a path box and four option
 * checkboxes; the path box has server-side directory autocomplete and an existence check. Pressing
 * Import packs the path and options into an ImportFromPathExecuion and stores it, serialized, as a
 * new execution row for the feed. It then closes the modal onto the execution progress page, so
 * the import itself is not run by this page.
 */
using System.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using static Privobex.Serialization.Persistence;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[ModalPage]
[SandboxProhibited]
[PageTitle("Bulk Package Import/File Copy")]
[CanonicalUrl("/feed/bulk-import-packages")]
[SecuredTaskRequired(ProGetSecuredTask.Feeds_ImportPackages)]
internal sealed class ImportFromPathPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => BuildUrl<ImportFromPathPage>(Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        var feed = Feed.GetFeed(this.FeedId);
        // Only package feeds and asset feeds pass this check; any other feed type throws before a
        // control is built.
        if (feed is not IPackageFeed and not AssetFeed)
            throw new ArgumentException(feed.FeedName + " is a " + feed.Data.FeedType_Name + " feed, and does not support drop path imports.");

        var txtPathOnDisk = new AhTextInput
        {
            Required = true,
            Placeholder = $"e.g. D:\\My{feed.TypeInfo.PackageTypeName}s",
            GetAutoCompleteValues = (val, ctx) =>
            {
                // A null input becomes empty, which holds no separator and so falls into the
                // drive-root branch.
                val = val?.Trim() ?? "";
                var sep = OperatingSystem.IsLinux() ? "/" : "\\";
                IEnumerable<string> subpaths;
                // With no separator typed yet, drive names are offered and filtered by the typed
                // text; on Windows, typing C matches C:\.
                if (!val.Contains(sep))
                {
                    subpaths = DriveInfo.GetDrives().Select(s => s.Name);
                }
                else if (Directory.Exists(val))
                {
                    subpaths = Directory.EnumerateDirectories(val);
                }
                else
                {
                    // Cuts the input back to its last separator, keeping the separator, e.g.
                    // D:\Pkgs\ne becomes D:\Pkgs\, then lists that folder's subdirectories if it
                    // exists, otherwise nothing.
                    val = val[..(val.LastIndexOf(sep) + 1)];
                    subpaths = Directory.Exists(val)
                        ? Directory.EnumerateDirectories(val)
                        : [];
                }

                // The prefix filter uses val as it stands here, so after the cut above it compares
                // against the parent folder, not the partly typed name.
                return subpaths.Where(v => v.StartsWith(val, StringComparison.OrdinalIgnoreCase)).ToAsyncEnumerable();
            },
            ServerValidate = val => !Directory.Exists(val) ? new ValidationResults(false, "Directory does not exist on the server, or is otherwise not accessible by the server.") : true
        };

        // Maven2 feeds start with this checked, and its Div is hidden for them in the form below,
        // so the choice is not shown there.
        var chkSubDirectories = new AhCheckboxInput()
        {
            LabelText = "Search subdirectories of path",
            Checked = feed is Maven2Feed
        };

        var chkOverwrite = new AhCheckboxInput
        {
            LabelText = "Overwrite " + feed.TypeInfo.PackageTypeName.ToLower() + "s in feed"
        };

        var chkDeleteFilesAfterImport = new AhCheckboxInput
        {
            LabelText = "Delete " + feed.TypeInfo.PackageTypeName.ToLower() + " files from path after import"
        };

        var chkImportModifiedDate = new AhCheckboxInput
        {
            LabelText = "Use file modified date as published date"
        };

        // Typed id used for the execution's feed column and for the package list URL reached after
        // queuing.
        var feedId = new FeedId(this.FeedId);

        AhControls.Add(
            this.MainContent,
            InfoBox.Info(new P("This will import all of the specified " + feed.TypeInfo.PackageTypeName.ToLower() + "s from disk, optionally deleting them after import. ")),
            new SlimFormField("Feed:", new FeedLink(this.FeedId)),
            new SlimFormField("Disk path on server:", txtPathOnDisk),
            new SlimFormField(
                "Options:",
                new Div(chkSubDirectories) { Visible = feed is not Maven2Feed },
                new Div(chkOverwrite),
                new Div(chkDeleteFilesAfterImport),
                new Div(chkImportModifiedDate)
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Import",
                    () =>
                    {
                        var execution = new ImportFromPathExecuion
                        {
                            FeedId = this.FeedId,
                            Overwrite = chkOverwrite.Checked,
                            ImportPath = txtPathOnDisk.Value.Trim(),
                            DeleteFiles = chkDeleteFilesAfterImport.Checked,
                            EnumerateSubDirectories = chkSubDirectories.Checked,
                            ImportModifiedDate = chkImportModifiedDate.Checked
                        };

                        // Stores the execution with its serialized options under this feed; Value
                        // unwraps the returned id, which the progress page URL needs.
                        var executionId = DB.Executions_CreateExecution(
                            DateTime.UtcNow,
                            "O",
                            null,
                            "Import Packages",
                            execution.SerializeToPersistedObjectXml(),
                            null,
                            feedId.Id,
                            null,
                            null,
                            null).Value;

                        // Closes the modal onto the new execution's progress page, handing it the
                        // feed's package list URL as a follow-on link.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, ListPackagesPage.BuildUrl(feedId)));
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
