/*
 * Adds a Terraform module to a feed through two modal pages. The outer page offers one choice,
 * which links to the nested upload page for the same feed id. The upload page collects namespace,
 * module name, provider, version and summary, and checks them on the server. On submit, it repacks
 * the uploaded zip into a universal package in memory and adds that package to the feed. Any
 * exception from packing or adding is shown in a warning box inside the modal, and only a
 * successful add closes the window.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.UPack;
using Privobex.UPack.Packaging;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Terraform.Modules;

using Web = Privobex.Web;

[PageTitle("Add Package")]
[CanonicalUrl("/terraform-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackage)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class AddTerraformModulePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    /// <summary>
    /// Explicit interface implementation, so code working through IScopedByFeed sees this page's
    /// query-string feed id as a nullable value.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// Puts the feed id in the URL under "FeedId", which the QueryStringArgument property reads
    /// back when the page loads.
    /// </summary>
    public static string BuildUrl(int feedId) => Web.HttpArgs.HttpArgumentProvider.BuildUrl<AddTerraformModulePage>(PageFree.SimplePageBase.Arg("FeedId", feedId));

    protected override void CreateChildControls()
    {
        // The pick list has a single entry, which leads to the nested upload page with this page's
        // feed id.
        this.MainContent.Add(
            new P("Select how you'd like to add a chart to the local repository."),
            new PickList(
                new PickListItem(UploadModulePage.BuildUrl(this.FeedId), "Upload Terraform Module", "Create a Terraform Module Package by uploading a zip file with the module's content")
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }

    [PageTitle("Upload Helm Chart")]
    [ModalPage(Width = 640, Height = 480)]
    [CanonicalUrl("/terraform-packages/add-package/upload")]
    [SecuredTaskRequired(ProGetSecuredTask.UploadPackage)]
    internal sealed class UploadModulePage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Bound from the query string independently of the outer page, so BuildUrl must be given
        /// the feed id again.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => Web.HttpArgs.HttpArgumentProvider.BuildUrl<UploadModulePage>(Arg("FeedId", feedId));

        protected override void CreateChildControls()
        {
            var ctlFile = new AhFileUpload();
            var ctlFileUploadError = new InfoBox(InfoBoxType.Warning, new P("There was an error processing the file.")) { Visible = false };

            // Namespace, module name and provider share one validator, and Required covers the
            // empty case that validateName lets through.
            var txtNamespace = new AhTextInput { Required = true, ServerValidate = validateName, Placeholder = "e.g. my-company" };
            var txtModuleName = new AhTextInput { Required = true, ServerValidate = validateName, Placeholder = "e.g. my-module" };
            var txtProvider = new AhTextInput { Required = true, ServerValidate = validateName, Placeholder = "e.g. aws" };
            var txtVersion = new AhTextInput { Required = true, ServerValidate = validateVersion, Placeholder = "e.g. 4.2.0" };
            var txtSummary = new AhTextArea { Placeholder = "brief summary of the module that's displayed in the ProGet feed", Rows = 2 };

            // Flow on click: with no file, show the warning and stop. Otherwise pack the zip and
            // add it to the feed. On any exception, append its message to the warning and keep the
            // modal open.
            var btnSubmitFile = new PostBackButtonLink
            {
                InnerText = "Upload File",
                ClickAsync = async () =>
                {
                    if (ctlFile.UploadedFile == null)
                    {
                        ctlFileUploadError.Visible = true;
                        return;
                    }

                    try
                    {
                        using var feed = Feed.GetFeed(this.FeedId) as IPackageFeed;

                        var options = InstallPackageOptions.Default;
                        // Users without feed-admin rights on this feed get CreateOnly OR-ed onto
                        // the default options.
                        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Admin_Feed, this.FeedId, null))
                            options |= InstallPackageOptions.CreateOnly;

                        // PackAsync runs first, so a bad zip or an unparsable version fails here
                        // and lands in the catch below.
                        await feed!.AddPackageAsync(
                            await PackAsync(),
                            options
                        );
                    }
                    catch (Exception ex)
                    {
                        ctlFileUploadError.Visible = true;
                        ctlFileUploadError.Controls.Add(new P(ex.Message));
                        return;
                    }

                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                ctlFileUploadError,
                new Web.Controls.SlimFormField("Namespace:", txtNamespace),
                new Web.Controls.SlimFormField("Module name:", txtModuleName),
                new Web.Controls.SlimFormField("Provider:", txtProvider),
                new Web.Controls.SlimFormField("Version:", txtVersion),
                new Web.Controls.SlimFormField("Summary:", txtSummary),
                new Web.Controls.SlimFormField("Contents:", ctlFile),
                new ActionButtonContainer(
                    btnSubmitFile,
                    new CloseModalButtonLink()
                )
            );

            // Accepts the empty string, as both checks pass on it. For example, "my-module" and
            // "aws_2" pass, "-aws" fails the first-character rule, and "a.b" fails the second.
            // char.IsLetterOrDigit also accepts non-ASCII letters.
            ValidationResults validateName(string value)
            {
                if (value.Length > 0 && !char.IsLetterOrDigit(value[0]))
                    return new(false, "First character must be a number (0-9) or an upper- or lower-case letter (a-Z).");

                if (!value.All(s => char.IsLetterOrDigit(s) || s == '-' || s == '_'))
                    return new(false, "May only contain numbers (0-9), upper- and lower-case letters (a-Z), dashes (-), underscores (_).");

                return true;
            }

            ValidationResults validateVersion(string value)
            {
                // TryParse returns null for input it cannot read as a version, and only that case
                // is rejected.
                if (UniversalPackageVersion.TryParse(value) == null)
                    return new(false, "Must be a valid semantic version");

                return true;
            }

            // For namespace "my-company", module "my-module" and provider "aws", this yields Group
            // "my-company" and Name "my-module.aws". Parse is used here because the version was
            // already validated.
            UniversalPackageMetadata BuildPackageMetadata()
            {
                var meta = new UniversalPackageMetadata
                {
                    Group = txtNamespace.Value,
                    Name = $"{txtModuleName.Value}.{txtProvider.Value}",
                    Version = UniversalPackageVersion.Parse(txtVersion.Value!)
                };

                meta["summary"] = txtSummary.Value;
                // Records when the package was built (in UTC), the current user's display name,
                // and a tag built from the product version.
                meta["modulePackaging"] = new JsonObject
                {
                    ["packagedDate"] = DateTime.UtcNow,
                    ["packagedBy"] = ((IUserDirectoryPrincipal)WebUserContext.UserInfo).DisplayName,
                    ["using"] = $"ProGet/{SDK.ProductVersion:3}"
                };

                return meta;
            }

            // Each zip entry is carried over under its full path. Directories become empty
            // directories, and files are copied with their last-write time, using the request's
            // cancellation token.
            async Task<MemoryStream> PackAsync()
            {
                var packed = new MemoryStream();

                // Both usings end with the loop, so the builder and the archive are disposed
                // before the memory stream is rewound.
                using (var tgzOut = new UniversalPackageBuilder(packed, BuildPackageMetadata(), true))
                using (var archive = new ZipArchive(ctlFile.UploadedFile, ZipArchiveMode.Read))
                foreach (var zipEntry in archive.Entries)
                {
                    if (zipEntry.IsDirectory())
                    {
                        tgzOut.AddEmptyDirectory(zipEntry.FullName);
                        continue;
                    }

                    using (var stream = zipEntry.Open())
                    {
                        await tgzOut.AddFileAsync(
                            stream,
                            zipEntry.FullName,
                            zipEntry.LastWriteTime,
                            this.Context.CancellationToken
                        ).ConfigureAwait(false);
                    }
                }

                // Rewound before returning so the caller reads from the start of what the builder
                // wrote.
                packed.Position = 0;
                return packed;
            }
        }
    }
}
