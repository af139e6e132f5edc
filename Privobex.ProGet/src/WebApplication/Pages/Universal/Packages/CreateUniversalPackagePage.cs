/*
 * A two-step modal flow that creates a universal package in a feed. The first page collects group,
 * name, version and description, stores a manifest as a temporary database file keyed by the
 * package version id, and redirects to the upload page. That page's uploader posts each file to
 * the upload handler, which writes it under an "uploads" folder in the feed's file system; when
 * the uploader reports completion, the handler zips the manifest and files, adds the package to
 * the feed and deletes the temporary data. No state is kept between requests: each step rebuilds a
 * UPackBuilder from the feed id and package id in the query string, so every step derives the same
 * temporary keys and paths.
 */
using System.IO.Compression;
using System.Text.Json;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Universal.JsonModels;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages;

/// <summary>
/// First step of the flow. Group and Name may come from the query string to prefill the form;
/// FeedId is required and also scopes the page through IScopedByFeed.
/// </summary>
[PageTitle("Create Universal Package")]
[CanonicalUrl("/universal-packages/create-package")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[ModalPage]
internal sealed class CreateUniversalPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Group { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Name { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string? group = null, string? name = null) => HttpArgumentProvider.BuildUrl<CreateUniversalPackagePage>(Arg(nameof(FeedId), feedId), Arg(nameof(Group), group), Arg(nameof(Name), name));

    protected override void CreateChildControls()
    {
        // A non-blank Group argument locks the field, so the package lands in that group; a blank
        // or missing one leaves it editable and optional.
        var txtGroup = new AhTextInput
        {
            Placeholder = "optional",
            ServerValidate = CommonNameValidator.UPackGroup,
            Value = Group,
            ReadOnly = !string.IsNullOrWhiteSpace(Group)
        };
        var txtName = new AhTextInput
        {
            Required = true,
            ServerValidate = CommonNameValidator.UPackName,
            Value = Name,
            ReadOnly = !string.IsNullOrWhiteSpace(Name)
        };
        // A version is accepted only when SemanticVersion2.TryParse returns non-null; otherwise
        // the message echoes the entered text.
        var txtVersion = new AhTextInput
        {
            Required = true,
            Placeholder = "use a semantic version like 4.2.0",
            ServerValidate = val => SemanticVersion2.TryParse(val) != null ? true : new ValidationResults(false, val + " is not a valid semantic version.")
        };
        var txtDescription = new AhTextArea { Placeholder = "Markdown is supported" };

        base.MainContent.Add(
            InfoBox.Info("This will create a new package in this feed with basic metadata and files you'll upload. If you need additional metadata fields, you'll be able to edit the package later."),
            new SlimFormField("Package group:", txtGroup),
            new SlimFormField("Package name:", txtName),
            new SlimFormField("Package version:", txtVersion),
            new SlimFormField("Description:", txtDescription),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Add Files »",
                    async () =>
                    {
                        // Blank group and description are trimmed and stored as null rather than
                        // empty strings, and CreatedBy falls back to "Anonymous" when no user info
                        // is available.
                        var manifest = new UPackManifest
                        {
                            Name = txtName.Value,
                            Group = AH.NullIf(txtGroup.Value.Trim(), string.Empty),
                            Version = txtVersion.Value,
                            Description = AH.NullIf(txtDescription.Value.Trim(), string.Empty),
                            CreatedDate = DateTime.UtcNow,
                            CreatedBy = WebUserContext.UserInfo?.Name ?? "Anonymous",
                            CreatedUsing = "ProGet/" + GetProductVersionText()
                        };

                        // The manifest's PUrl is the key for all temporary storage; it is passed
                        // to the upload page so the builders created there resolve to the same
                        // manifest and upload folder.
                        var builder = new UPackBuilder(this.FeedId, manifest.PUrl);
                        await builder.AddManifestAsync(manifest);

                        this.Context.Response.Redirect(UploadFilesUniversalPackagePage.BuildUrl(this.FeedId, manifest.PUrl));
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Second step, nested in the create page. It only renders the uploader and buttons; files are
    /// stored and the package is built by UpackFileUploadHandler.
    /// </summary>
    [PageTitle("Upload Files")]
    [CanonicalUrl("/universal-packages/create-package/upload-files")]
    [ModalPage(RemoveTitle = true)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    internal sealed class UploadFilesUniversalPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int? FeedId { get; set; }
        [IdQueryStringArgument]
        public PackageVersionId PUrl { get; set; }

        public static string BuildUrl(int feedId, PackageVersionId purl) => HttpArgumentProvider.BuildUrl<CreateUniversalPackagePage.UploadFilesUniversalPackagePage>(Arg(nameof(FeedId), feedId), Arg(nameof(PUrl), purl));

        protected override void CreateChildControls()
        {
            // This button is handed to the uploader as its upload button; its own postback action
            // only closes the modal, and the "show-when-busy" class is added for the uploader's
            // busy state.
            var btnUpload = new PostBackButtonLink(
                "Create Package",
                () => this.CloseModalWindow())
            {
                Color = ButtonColor.Purple,
                Solid = true,
                IsIdRequired = true
            };
            btnUpload.Classes.Add("show-when-busy");

            // UploadParameters sends the feed id and the PUrl as a string with each upload, which
            // the handler parses back into a PackageVersionId.
            base.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P("Next, drag and drop the files (or click ", new Span("here to select files") { ID = "btn-upload-files" }, ") you'd like to add to the package, then click the Create Package button below."),
                    new P("When you drag and drop a folder, all of it's contents will be uploaded. ", "If that folder contains sub-folders, those sub-folders and their contents will be included in the package.")
                ),
                new AhFileUploader
                {
                    Endpoint = HttpArgumentProvider.BuildUrl<UpackFileUploadHandler>(),
                    UploadButton = btnUpload,
                    UseSynchronousUpload = true,
                    HideUploadButton = true,
                    UploadParameters = new { this.FeedId, PUrl = this.PUrl.ToPurl().ToString() }
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink("JavaScript:history.go(-1);", "« Back") { Color = ButtonColor.Purple, Solid = false }),
                    btnUpload,
                    new PostBackButtonLink(
                        "Cancel",
                        async () =>
                        {
                            // Cancel removes the temporary manifest and any uploaded files for
                            // this package id; FeedId is assumed to be present here.
                            var builder = new UPackBuilder(this.FeedId!.Value, this.PUrl);
                            await builder.DeleteTempFilesAsync(this.Context.CancellationToken);

                            this.CloseModalWindow();
                        }
                    )
                    { Color = ButtonColor.Red }
                )
            );
        }
    }

    /// <summary>
    /// Upload endpoint. Each file arrives as its own request, and a final request with
    /// UploadComplete set triggers assembly of the package.
    /// </summary>
    [CanonicalUrl("/universal-packages/create-package/upload-files/upload")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    internal class UpackFileUploadHandler : AhFileUploader.AhUploadHandlerBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int? FeedId { get; set; }
        [QueryStringArgument]
        public string PUrl { get; set; }

        protected override async Task<FineUploaderResponse> ProcessUploadAsync(AhHttpContext context)
        {
            // The PUrl string from the upload parameters is parsed back into a package version id,
            // giving the same temporary keys and paths the create page used.
            var builder = new UPackBuilder(this.FeedId!.Value, PackageVersionId.FromPUrl(Privobex.ProGet.PUrl.Parse(this.PUrl)));

            if (this.UploadComplete)
            {
                try
                {
                    // Assembly and adding to the feed run before cleanup, so if either throws, the
                    // catch returns the error to the uploader and the temporary manifest and files
                    // are left in place.
                    await builder.AssembleAndAddToFeedAsync(context.CancellationToken);

                    await builder.DeleteTempFilesAsync(context.CancellationToken);

                    return new FineUploaderResponse { success = true };
                }
                catch (Exception ex)
                {
                    Privobex.Diagnostics.Logger.Log(Privobex.Diagnostics.MessageLevel.Error, "Failed to upload temporary file. " + ex.Message, "UpackEditor", ex.ToString(), ex);
                    return new FineUploaderResponse { success = false, error = ex.Message };
                }
            }
            else
            {
                using var feed = UPackFeed.GetUniversalFeed(this.FeedId!.Value)!;
                try
                {
                    // The request body is streamed straight into a file under the package's upload
                    // folder, at the relative path built from qqpath and qqfilename.
                    await builder.AddFileAsync(qqpath, qqfilename, context.Request.GetBufferlessInputStream(), context.CancellationToken);
                    return new FineUploaderResponse { success = true };
                }
                catch (Exception ex)
                {
                    Privobex.Diagnostics.Logger.Log(Privobex.Diagnostics.MessageLevel.Error, "Failed to upload temporary file. " + ex.Message, "UpackEditor", ex.ToString(), ex);
                    return new FineUploaderResponse { success = false, error = ex.Message };
                }
            }
        }
    }

    /// <summary>
    /// Builds a universal package from a temporary manifest stored in the database plus files kept
    /// in the feed's file system. AddManifestAsync must run before AssembleTempPackageAsync, and
    /// DeleteTempFilesAsync clears both stores.
    /// </summary>
    internal sealed class UPackBuilder
    {
        private readonly FeedId feedId;
        private readonly PackageVersionId purl;
        /// <summary>
        /// Same key AddManifestAsync writes under, so later reads and deletes find the manifest.
        /// </summary>
        private readonly string TempFileId;

        public UPackBuilder(FeedId feedId, PackageVersionId purl)
        {
            this.feedId = feedId;
            this.purl = purl;
            TempFileId = purl.ToString();
        }

        private UPackFeed GetFeed() => UPackFeed.GetUniversalFeed(this.feedId) ?? throw new InvalidOperationException($"Feed {this.feedId} not found");

        public Task AddManifestAsync(UPackManifest manifest)
        {
            return DB.TemporaryFiles_WriteFileAsync(this.purl.ToString(), JsonSerializer.SerializeToUtf8Bytes(manifest, UPackJsonContext.Default.UPackManifest));
        }

        public async Task AddFileAsync(string path, string filename, Stream contents, CancellationToken cancellationToken)
        {
            var feed = GetFeed();
            // The directory is created on the first file for this package version; later files
            // reuse it.
            var uploadPath = GetUploadStoragePath((PUrl)this.purl);

            bool directoryExists = await feed.FileSystem.DirectoryExistsAsync(uploadPath, cancellationToken);
            if (!directoryExists)
                await feed.FileSystem.CreateDirectoryAsync(uploadPath, cancellationToken);

            using var newFile = await feed.FileSystem.CreateFileAsync(PathEx.Combine(uploadPath, GetRelativeUploadPath(path, filename)), FileAccessHints.None, cancellationToken);
            await contents.CopyToAsync(newFile, cancellationToken);
        }

        /// <summary>
        /// Normalizes a client path to forward slashes and rejects unsafe segments. For example,
        /// path "docs\sub/" with "a.txt" gives "docs/sub/a.txt"; a null path gives "/a.txt" and
        /// then "a.txt"; "." segments are dropped; a segment such as "..", "..." or all spaces
        /// trims to nothing and throws.
        /// </summary>
        private static string GetRelativeUploadPath(string? path, string filename)
        {
            var segments = $"{path}/{filename}"
                .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
                .Where(s => s != ".")
                .ToArray();

            if (segments.Length == 0 || segments.Any(s => s.Trim().Trim('.', ' ').Length == 0))
                throw new ArgumentException("Invalid file path: " + PathEx.Combine(path ?? string.Empty, filename));

            return string.Join('/', segments);
        }
        public async Task<Stream> AssembleTempPackageAsync(CancellationToken cancellationToken)
        {
            using var feed = GetFeed();
            var uploadPath = GetUploadStoragePath((PUrl)this.purl);

            // Single() throws unless exactly one temporary file exists for this package id, so the
            // manifest must already have been written.
            var manifestFile = (await DB.TemporaryFiles_GetFilesAsync(TempFileId)).Single();

            // leaveOpen is true so disposing the archive writes the zip directory but leaves the
            // memory stream usable for the caller.
            var packageStream = new MemoryStream();
            using (var package = new ZipArchive(packageStream, ZipArchiveMode.Create, true))
            {
                // The stored manifest bytes are written unchanged as upack.json at the archive
                // root.
                var manifest = package.CreateEntry("upack.json");
                using (var manifestStream = manifest.Open())
                    manifestStream.Write(manifestFile.Content_Bytes);

                bool directoryExists = await feed.FileSystem.DirectoryExistsAsync(uploadPath, cancellationToken);
                if (directoryExists)
                    await addToZipAsync(uploadPath);

                // Walks the upload folder recursively. Each file's entry name is "package/" plus
                // its path relative to uploadPath, e.g. a file "a.txt" in
                // "uploads/g/n/n-1.0.0/docs" becomes "package/docs/a.txt".
                async Task addToZipAsync(string path)
                {
                    await foreach (var file in feed.FileSystem.ListContentsAsync(path, cancellationToken))
                    {
                        if (file.IsDirectory)
                        {
                            await addToZipAsync(PathEx.Combine(path, file.Name));
                        }
                        else
                        {
                            var fileEntry = package.CreateEntry(PathEx.MakeCanonical(PathEx.Combine("package", path.Replace(uploadPath, string.Empty).TrimStart('/', '\\'), file.Name), '/'));
                            using var fileEntryStream = fileEntry.Open();
                            // A file that was listed but cannot be opened fails the whole
                            // assembly.
                            using var fileStream = await feed.FileSystem.OpenReadAsync(PathEx.Combine(path, file.Name), FileAccessHints.None, cancellationToken) ?? throw new InvalidOperationException("Missing file " + file.Name);
                            await fileStream.CopyToAsync(fileEntryStream, cancellationToken);
                        }
                    }
                }
            }

            // Rewound so the consumer reads the zip from its first byte.
            packageStream.Position = 0;

            return packageStream;
        }
        /// <summary>
        /// The whole package is built in memory before it is handed to the feed, so memory use
        /// grows with the total size of the uploaded files.
        /// </summary>
        public async Task AssembleAndAddToFeedAsync(CancellationToken cancellationToken)
        {
            using var feed = GetFeed();
            var packageStream = await AssembleTempPackageAsync(cancellationToken);
            await feed.AddPackageAsync(packageStream, InstallPackageOptions.Default, null, cancellationToken);
        }
        /// <summary>
        /// Deletes the manifest row and the version folder recursively, then removes the parent
        /// name folder and group folder without recursion, and only when they are empty, so folders
        /// still holding other versions or packages remain.
        /// </summary>
        public async Task DeleteTempFilesAsync(CancellationToken cancellationToken)
        {
            var feed = GetFeed();

            await DB.TemporaryFiles_DeleteFileAsync(this.TempFileId);

            var uploadPath = GetUploadStoragePath((PUrl)this.purl);
            await feed.FileSystem.DeleteDirectoryAsync(uploadPath, true, cancellationToken);

            // Without a group, the version folder sits at "uploads/name/...", so there is no group
            // level to clean up.
            if (string.IsNullOrWhiteSpace(this.purl.Name.Group))
            {
                var packagePath = string.Join('/', "uploads", this.purl.Name.Name);
                int packageItemCount = await feed.FileSystem.ListContentsAsync(packagePath, cancellationToken).CountAsync(cancellationToken);
                if (packageItemCount <= 0)
                    await feed.FileSystem.DeleteDirectoryAsync(packagePath, false, cancellationToken);
            }
            else
            {
                var packagePath = string.Join('/', "uploads", this.purl.Name.Group, this.purl.Name.Name);
                int packageItemCount = await feed.FileSystem.ListContentsAsync(packagePath, cancellationToken).CountAsync(cancellationToken);
                if (packageItemCount <= 0)
                    await feed.FileSystem.DeleteDirectoryAsync(packagePath, false, cancellationToken);

                var groupPath = string.Join('/', "uploads", this.purl.Name.Group);
                int groupItemCount = await feed.FileSystem.ListContentsAsync(groupPath, cancellationToken).CountAsync(cancellationToken);
                if (groupItemCount <= 0)
                    await feed.FileSystem.DeleteDirectoryAsync(groupPath, false, cancellationToken);
            }
        }

        /// <summary>
        /// Builds the per-version upload folder from the normalized version. For example, group
        /// "g", name "tool" gives "uploads/g/tool/tool-" plus the normalized version; without a
        /// group it is "uploads/tool/tool-" plus that version. A version that does not parse throws
        /// here.
        /// </summary>
        private static string GetUploadStoragePath(PUrl purl)
        {
            var pkgGroup = purl.PackageGroupName;
            var pkgName = purl.PackageName;
            var version = PackageVersion<SemanticVersion2>.Parse(purl.PackageVersion);
            if (string.IsNullOrWhiteSpace(pkgGroup))
                return string.Join('/', "uploads", pkgName, pkgName + "-" + version.ToNormalizedUniqueString());

            return string.Join('/', "uploads", pkgGroup, pkgName, pkgName + "-" + version.ToNormalizedUniqueString());
        }
    }
}
