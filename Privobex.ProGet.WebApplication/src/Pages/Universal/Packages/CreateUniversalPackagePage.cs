/*
 * Implements a three-step flow for creating a universal package in a feed. The first modal
 * validates group, name, version and description, stores a JSON manifest as a temporary file, and
 * redirects to a second modal keyed by the package version id. There, a file uploader posts each
 * file to the upload handler, which writes it under an uploads directory in the feed's file
 * system. When the uploader reports completion, the handler zips upack.json with every uploaded
 * file under "package/", adds the zip to the feed, and deletes the temporary record and
 * directories. UPackBuilder ties the steps together: the temporary-file key and the upload
 * directory are both derived from the same package version id, so the manifest must be written
 * before assembly.
 */
using System.IO.Compression;
using System.Text.Json;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Universal.JsonModels;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages
{
    [PageTitle("Create Universal Package")]
    [CanonicalUrl("/universal-packages/create-package")]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    [ModalPage]
    internal sealed class CreateUniversalPackagePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Exposes the integer query-string feed id through the nullable interface member so the
        /// page can be scoped to that feed.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<CreateUniversalPackagePage>(
                SimplePageBase.Arg(nameof(FeedId), feedId)
            );
        }

        protected override void CreateChildControls()
        {
            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = CommonNameValidator.UPackName
            };

            var txtGroup = new AhTextInput()
            {
                Placeholder = "optional",
                ServerValidate = CommonNameValidator.UPackGroup
            };

            // The version is required and must parse as a semantic version, because the upload
            // directory name is later built from the parsed version.
            var txtVersion = new AhTextInput
            {
                Required = true,
                Placeholder = "use a semantic version like 4.2.0",
                ServerValidate = val => SemanticVersion2.TryParse(val) != null ? true : new ValidationResults(false, $"{val} is not a valid semantic version.")
            };

            var txtDescription = new AhTextArea
            {
                Placeholder = "Markdown is supported"
            };

            this.MainContent.Add(
                InfoBox.Info("This will create a new package in this feed with basic metadata and files you'll upload. If you need additional metadata fields, you'll be able to edit the package later."),
                new SlimFormField((LiteralHtml)"Package group:", txtGroup),
                new SlimFormField((LiteralHtml)"Package name:", txtName),
                new SlimFormField((LiteralHtml)"Package version:", txtVersion),
                new SlimFormField((LiteralHtml)"Description:", txtDescription),
                new ActionButtonContainer(
                    new ButtonLinks.PostBackButtonLink(
                        "Add Files »",
                        new Func<Task>(AddFilesAsync)
                    ),
                    new ButtonLinks.CloseModalButtonLink()
                )
            );

            // Runs on postback of "Add Files »" and captures the text inputs declared above, so it
            // reads the values submitted in that postback.
            async Task AddFilesAsync()
            {
                var manifest = new UPackManifest
                {
                    Name = txtName.Value,
                    Group = AH.NullIf(txtGroup.Value.Trim(), string.Empty),
                    Version = txtVersion.Value,
                    Description = AH.NullIf(txtDescription.Value.Trim(), string.Empty),
                    CreatedDate = DateTime.UtcNow,
                    CreatedBy = WebUserContext.UserInfo?.Name ?? "Anonymous",
                    CreatedUsing = $"ProGet/{this.GetProductVersionText()}"
                };

                // The builder is keyed by the manifest's package id, and the same id is put in the
                // redirect URL so the upload page and handler rebuild a builder with the same
                // temporary-file key.
                var integration = new UPackBuilder(this.FeedId, manifest.PUrl);
                await integration.AddManifestAsync(manifest);

                this.Context.Response.Redirect(UploadFilesUniversalPackagePage.BuildUrl(this.FeedId, manifest.PUrl));
            }
        }

        [PageTitle("Upload Files")]
        [CanonicalUrl("/universal-packages/create-package/upload-files")]
        [ModalPage(RemoveTitle = true)]
        [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
        internal sealed class UploadFilesUniversalPackagePage : ProGetSimplePage, IScopedByFeed
        {
            [QueryStringArgument]
            public int? FeedId { get; set; }
            [IdQueryStringArgument]
            public PackageVersionId PUrl { get; set; }

            public static string BuildUrl(int feedId, PackageVersionId purl)
            {
                return HttpArgumentProvider.BuildUrl<UploadFilesUniversalPackagePage>(
                    SimplePageBase.Arg(nameof(FeedId), feedId),
                    SimplePageBase.Arg(nameof(PUrl), purl)
                );
            }

            protected override void CreateChildControls()
            {
                // This button serves as the uploader's upload trigger (see UploadButton below);
                // its own postback only closes the modal, because the handler adds the package
                // once uploads complete.
                var btnCreateLink = new ButtonLinks.PostBackButtonLink(
                    "Create Package",
                    () => this.CloseModalWindow(true))
                { Color = ButtonLinks.ButtonColor.Blue, Solid = true, IsIdRequired = true };
                btnCreateLink.Classes.Add("show-when-busy");

                this.MainContent.Add(
                    new InfoBox(
                        new SimpleHtml.P("Next, drag and drop the files (or click ", new SimpleHtml.Span("here to select files") { ID = "btn-upload-files" }, ") you'd like to add to the package, then click the Create Package button below."),
                        new SimpleHtml.P("When you drag and drop a folder, all of it's contents will be uploaded. ", "If that folder contains sub-folders, those sub-folders and their contents will be included in the package.")
                    ),
                    new AhFileUploader
                    {
                        Endpoint = HttpArgumentProvider.BuildUrl<UpackFileUploadHandler>(),
                        UploadButton = btnCreateLink,
                        UseSynchronousUpload = true,
                        HideUploadButton = true,
                        UploadParameters = new
                        {
                            this.FeedId,
                            PUrl = this.PUrl.ToPurl().ToString()
                        }
                    },
                    new ActionButtonContainer(
                        new Layout.LeftAlignedButtonContainer(new ButtonLinks.ButtonLink("JavaScript:history.go(-1);", "« Back") { Color = ButtonLinks.ButtonColor.Blue, Solid = false }),
                        btnCreateLink,
                        new ButtonLinks.PostBackButtonLink("Cancel", async () =>
                        {
                            await new UPackBuilder(this.FeedId, this.PUrl).DeleteTempFilesAsync(this.Context.CancellationToken);
                            this.CloseModalWindow(true);
                        }) { Color = ButtonLinks.ButtonColor.Gray })
                );
            }
        }

        [CanonicalUrl("/universal-packages/create-package/upload-files/upload")]
        [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
        internal class UpackFileUploadHandler : AhFileUploader.AhUploadHandlerBase, IScopedByFeed
        {
            [QueryStringArgument]
            public int? FeedId { get; set; }
            [QueryStringArgument]
            public string PUrl { get; set; }

            /// <summary>
            /// Each uploaded file arrives as a separate request; a final request with
            /// UploadComplete set triggers assembly instead of a file write.
            /// </summary>
            protected override async Task<AhFileUploader.AhUploadHandlerBase.FineUploaderResponse> ProcessUploadAsync(AhHttpContext context)
            {
                var integration = new UPackBuilder(this.FeedId, PackageVersionId.FromPUrl(Privobex.ProGet.PUrl.Parse(this.PUrl)));

                if (this.UploadComplete)
                {
                    try
                    {
                        // Temporary files are deleted only after the package is added, so a failed
                        // add leaves the manifest and uploads in place and returns the exception
                        // message to the uploader.
                        await integration.AssembleAndAddToFeedAsync(context.CancellationToken);
                        await integration.DeleteTempFilesAsync(context.CancellationToken);

                        return new UpackFileUploadHandler.FineUploaderResponse() { success = true };
                    }
                    catch (Exception ex1)
                    {
                        Privobex.Diagnostics.Logger.Log(Privobex.Diagnostics.MessageLevel.Error, "Failed to upload temporary file. " + ex1.Message, "UpackEditor", ex1.ToString(), ex1);
                        return new UpackFileUploadHandler.FineUploaderResponse()
                        {
                            success = false,
                            error = ex1.Message
                        };
                    }
                }
                else
                {
                    using var _ = UPackFeed.GetUniversalFeed(this.FeedId);
                    try
                    {
                        // The request body is read without buffering and copied straight into the
                        // feed file system, using the client-supplied relative path and file name.
                        await integration.AddFileAsync(this.qqpath, this.qqfilename, context.Request.GetBufferlessInputStream(), context.CancellationToken);

                        return new UpackFileUploadHandler.FineUploaderResponse() { success = true };
                    }
                    catch (Exception ex2)
                    {
                        Privobex.Diagnostics.Logger.Log(Privobex.Diagnostics.MessageLevel.Error, "Failed to upload temporary file. " + ex2.Message, "UpackEditor", ex2.ToString(), ex2);
                        return new UpackFileUploadHandler.FineUploaderResponse()
                        {
                            success = false,
                            error = ex2.Message
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Holds the per-package state shared by every step: the feed, the temporary-file key, and
        /// the upload directory derived from group, name and version.
        /// </summary>
        internal sealed class UPackBuilder(FeedId feedId, PackageVersionId purl)
        {
            /// <summary>
            /// Two builders for the same package version share this key, so a later manifest write
            /// and delete affect the same record.
            /// </summary>
            private readonly string TempFileId = purl.ToString();

            /// <summary>
            /// Throws instead of returning null, so every operation fails fast when the feed id
            /// does not resolve.
            /// </summary>
            private UPackFeed GetFeed() => UPackFeed.GetUniversalFeed(feedId) ?? throw new InvalidOperationException($"Feed {feedId} not found");

            public Task AddManifestAsync(UPackManifest manifest)
                => DB.TemporaryFiles_WriteFileAsync(this.TempFileId, JsonSerializer.SerializeToUtf8Bytes(manifest, UPackJsonContext.Default.UPackManifest));

            public async Task AddFileAsync(string? path, string filename, Stream contents, CancellationToken cancellationToken)
            {
                var feed = GetFeed();

                // Ensures the version directory exists before the file is created inside it.
                var uploadPath = GetUploadStoragePath(purl);
                if (!await feed.FileSystem.DirectoryExistsAsync(uploadPath, cancellationToken))
                    await feed.FileSystem.CreateDirectoryAsync(uploadPath, cancellationToken);

                // Both the folder path and the file name are checked, so a traversal segment in
                // either one is rejected.
                var relativePath = GetRelativeUploadPath(path);
                var relativeName = GetRelativeUploadPath(filename);

                using var newFile = await feed.FileSystem.CreateFileAsync(Privobex.IO.PathEx.Combine(uploadPath, relativePath, relativeName), cancellationToken: cancellationToken);
                await contents.CopyToAsync(newFile, cancellationToken);
            }

            /// <summary>
            /// Leading slashes and backslashes are stripped first, making "/a/b" into "a/b", and
            /// null becomes the empty string.
            /// </summary>
            private static string GetRelativeUploadPath(string? value)
            {
                var relative = (value ?? string.Empty).TrimStart('/', '\\');
                // Rejects rooted paths and any segment made only of dots and spaces that contains
                // "..": "a/../b" fails because ".." trims to empty, while "a..b" is allowed
                // because trimming leaves characters.
                if (Path.IsPathRooted(relative) || relative.Split('/', '\\').Any(s => s.Contains("..") && s.TrimEnd('.', ' ').Length == 0))
                    throw new ArgumentException($"Invalid upload path: {value}");

                return relative;
            }

            public async Task<Stream> AssembleTempPackageAsync(CancellationToken cancellationToken)
            {
                using var feed = GetFeed();
                var uploadPath = GetUploadStoragePath(purl);

                // Single throws when there is no stored manifest or more than one, so
                // AddManifestAsync must run first.
                var file = (await DB.TemporaryFiles_GetFilesAsync(this.TempFileId)).Single();

                // The whole package is built in memory; leaveOpen keeps the stream usable after
                // the archive is disposed and its central directory written.
                var packageStream = new MemoryStream();
                using (var package = new ZipArchive(packageStream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    // The stored manifest bytes become upack.json at the archive root.
                    var entry = package.CreateEntry("upack.json");
                    using (var fileEntryStream = entry.Open())
                    {
                        fileEntryStream.Write(file.Content_Bytes);
                    }

                    // When no file was uploaded, the package holds only upack.json.
                    if (await feed.FileSystem.DirectoryExistsAsync(uploadPath, cancellationToken))
                        await AddDirectoryToConstructionAsync(uploadPath);

                    // Walks the upload tree depth first, recursing into each sub-folder before
                    // continuing with its siblings.
                    async Task AddDirectoryToConstructionAsync(string path)
                    {
                        await foreach (var file in feed.FileSystem.ListContentsAsync(path, cancellationToken))
                        {
                            if (file.IsDirectory)
                            {
                                await AddDirectoryToConstructionAsync(Privobex.IO.PathEx.Combine(path, file.Name));
                            }
                            else
                            {
                                // Strips the upload root from the current folder and prefixes
                                // "package": with root "uploads/g/n/n-1.0.0", file x.txt found in
                                // "uploads/g/n/n-1.0.0/sub" becomes entry "package/sub/x.txt",
                                // canonicalised with forward slashes.
                                var fileEntry = package.CreateEntry(Privobex.IO.PathEx.MakeCanonical(Privobex.IO.PathEx.Combine("package", path.Replace(uploadPath, string.Empty).TrimStart('/', '\\'), file.Name), '/'));
                                using (var fileEntryStream = fileEntry.Open())
                                using (var fileStream = await feed.FileSystem.OpenReadAsync(Privobex.IO.PathEx.Combine(path, file.Name), cancellationToken: cancellationToken) ?? throw new InvalidOperationException($"Missing file {file.Name}"))
                                {
                                    await fileStream.CopyToAsync(fileEntryStream, cancellationToken);
                                }
                            }
                        }
                    }
                }

                // Rewinds the stream so the feed reads the zip from its first byte.
                packageStream.Position = 0;
                return packageStream;
            }

            public async Task AssembleAndAddToFeedAsync(CancellationToken cancellationToken)
            {
                using var feed = GetFeed();

                var package = await this.AssembleTempPackageAsync(cancellationToken);
                // The assembled zip is added with no install options and a null third argument.
                await feed.AddPackageAsync(package, Privobex.ProGet.Feeds.InstallPackageOptions.None, null, cancellationToken: cancellationToken);
            }

            public async Task DeleteTempFilesAsync(CancellationToken cancellationToken)
            {
                var feed = GetFeed();

                // The manifest record is removed first, then the version directory is deleted
                // recursively.
                await DB.TemporaryFiles_DeleteFileAsync(this.TempFileId);

                var path = GetUploadStoragePath(purl);
                await feed.FileSystem.DeleteDirectoryAsync(path, true, cancellationToken);

                // Parent folders are removed only when empty, and non-recursively, so uploads of
                // other versions or packages that share them survive.
                if (string.IsNullOrWhiteSpace(purl.Name.Group))
                {
                    var packagePath = string.Join("/", "uploads", purl.Name.Name);
                    // For an ungrouped package only "uploads/name" is checked, since no group
                    // folder exists.
                    if (await feed.FileSystem.ListContentsAsync(packagePath, cancellationToken).CountAsync(cancellationToken) <= 0)
                        await feed.FileSystem.DeleteDirectoryAsync(packagePath, false, cancellationToken);
                }
                else
                {
                    var packagePath = string.Join("/", "uploads", purl.Name.Group, purl.Name.Name);
                    if (await feed.FileSystem.ListContentsAsync(packagePath, cancellationToken).CountAsync(cancellationToken) <= 0)
                        await feed.FileSystem.DeleteDirectoryAsync(packagePath, false, cancellationToken);

                    // The group folder is checked after the package folder, so it can become empty
                    // once that folder is removed.
                    var groupPath = string.Join("/", "uploads", purl.Name.Group);
                    if (await feed.FileSystem.ListContentsAsync(groupPath, cancellationToken).CountAsync(cancellationToken) <= 0)
                        await feed.FileSystem.DeleteDirectoryAsync(groupPath, false, cancellationToken);
                }
            }

            /// <summary>
            /// Maps a package id to its upload folder: group "g", name "tool" gives
            /// "uploads/g/tool/tool-" followed by the normalized version string, and a blank group
            /// drops the "g" segment.
            /// </summary>
            private static string GetUploadStoragePath(PUrl purl)
            {
                var group = purl.PackageGroupName;
                var name = purl.PackageName;
                var version = PackageVersion<SemanticVersion2>.Parse(purl.PackageVersion);

                return string.IsNullOrWhiteSpace(group)
                    ? string.Join("/", "uploads", name, $"{name}-{version.ToNormalizedUniqueString()}")
                    : string.Join("/", "uploads", group, name, $"{name}-{version.ToNormalizedUniqueString()}");
            }
        }
    }
}
