/*
 * Offers a modal with one way to add a Terraform module to a feed, which is a link to the nested
 * upload page for the same feed. The upload page collects a namespace, module name, provider,
 * version and summary, and checks them with server-side validators. When the button is clicked,
 * the uploaded zip is repacked entry by entry into a universal package built in memory, and that
 * package is handed to the feed's AddPackageAsync. Any failure is shown inside the same modal.
 * Success closes the modal.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Terraform.Modules;

[PageTitle("Add Package")]
[CanonicalUrl("/terraform-packages/add-package")]
[SecuredTaskRequired(ProGetSecuredTask.UploadPackage)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class AddTerraformModulePage : ProGetSimplePage, IScopedByFeed
{
    /// <summary>
    /// Bound from the query string that BuildUrl writes, and exposed as nullable through the
    /// explicit IScopedByFeed member.
    /// </summary>
    [QueryStringArgument]
    public int FeedId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<AddTerraformModulePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // The pick list has a single entry, which carries the current FeedId on to the upload
        // page.
        this.MainContent.Add(
            new P("Select how you'd like to add a chart to the local repository."),
            new PickList(
                new PickListItem(
                    UploadModulePage.BuildUrl(this.FeedId),
                    "Upload Terraform Module",
                    "Create a Terraform Module Package by uploading a zip file with the module's content"
                )
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Needs the same UploadPackage task as the outer page and takes its FeedId from the query
    /// string in the same way.
    /// </summary>
    [PageTitle("Upload Terraform Module")]
    [ModalPage(Width = 640, Height = 480)]
    [CanonicalUrl("/terraform-packages/add-package/upload")]
    [SecuredTaskRequired(ProGetSecuredTask.UploadPackage)]
    internal sealed class UploadModulePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadModulePage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // The namespace, module name and provider inputs share validateName, while the version
            // input uses validateVersion.
            var txtNamespace = new AhTextInput
            {
                Required = true,
                Placeholder = "e.g. my-company",
                ServerValidate = validateName,
            };

            var txtModuleName = new AhTextInput
            {
                Required = true,
                Placeholder = "e.g. my-module",
                ServerValidate = validateName,
            };

            var txtProvider = new AhTextInput
            {
                Required = true,
                Placeholder = "e.g. aws",
                ServerValidate = validateName,
            };

            var txtVersion = new AhTextInput
            {
                Required = true,
                Placeholder = "e.g. 4.2.0",
                ServerValidate = validateVersion,
            };

            var txtSummary = new AhTextArea
            {
                Placeholder = "brief summary of the module that's displayed in the ProGet feed",
                Rows = 2
            };

            // Hidden until the upload is missing or fails; each caught exception adds its message
            // as another paragraph under the generic text.
            var ctlFileUploadError = new InfoBox(InfoBoxType.Error, new P("There was an error processing the file.")) { Visible = false };
            var ctlFile = new AhFileUpload();

            var b = new PostBackButtonLink
            {
                InnerText = "Upload File",
                ClickAsync = async () =>
                {
                    // With no file there is no feed call, and the modal stays open showing the
                    // generic error.
                    if (ctlFile.UploadedFile == null)
                    {
                        ctlFileUploadError.Visible = true;
                        return;
                    }

                    try
                    {
                        // The feed is disposed when the try block ends, which is after the awaited
                        // add has completed.
                        using var feed = Feed.GetFeed(this.FeedId) as IStandardPackageFeed;

                        // Options start empty; PreventOverwrite is added unless the user holds
                        // OverwritePackage for this feed.
                        InstallPackageOptions options = default;
                        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.OverwritePackage, this.FeedId))
                            options |= InstallPackageOptions.PreventOverwrite;

                        // The package is fully built before the add call, so failures from reading
                        // the zip, parsing the version or adding the package all land in the catch
                        // below.
                        await feed.AddPackageAsync(await getPackageContents(), options);
                    }
                    catch (Exception ex)
                    {
                        ctlFileUploadError.Visible = true;
                        ctlFileUploadError.Add(new P(ex.Message));
                        return;
                    }

                    // Reached only when no exception occurred.
                    this.CloseModalWindow(true);

                    Privobex.UPack.Packaging.UniversalPackageMetadata getMetadata()
                    {
                        // Example: namespace "my-company", module "my-module" and provider "aws"
                        // give Group "my-company" and Name "my-module.aws".
                        var metadata = new Privobex.UPack.Packaging.UniversalPackageMetadata
                        {
                            Group = txtNamespace.Value,
                            Name = txtModuleName.Value + "." + txtProvider.Value,
                            Version = Privobex.UPack.UniversalPackageVersion.Parse(txtVersion.Value),
                        };

                        metadata["summary"] = txtSummary.Value;

                        // Records the UTC packaging time, the current user's display name and the
                        // product version string under one JSON object.
                        metadata["modulePackaging"] = new System.Text.Json.Nodes.JsonObject
                        {
                            ["packagedDate"] = System.DateTime.UtcNow,
                            ["packagedBy"] = WebUserContext.UserInfo.DisplayName,
                            ["using"] = $"ProGet/{Privobex.SDK.ProductVersion:3}"
                        };

                        return metadata;
                    }

                    async Task<MemoryStream> getPackageContents()
                    {
                        // Not disposed here because the caller consumes it; leaveStreamOpen keeps
                        // the builder's disposal from closing it.
                        var ms = new MemoryStream();

                        // The using declaration disposes the builder when the method returns,
                        // after the return value is taken, so the package is finished in ms before
                        // the caller reads it.
                        using var packageStream = new Privobex.UPack.Packaging.UniversalPackageBuilder(ms, getMetadata(), leaveStreamOpen: true);
                        // Directory entries become empty directories, and file entries are copied
                        // with their full path and last write time; the copy can be cancelled by
                        // the request's token.
                        using var zipStream = new ZipArchive(ctlFile.UploadedFile, ZipArchiveMode.Read);
                        foreach (var entry in zipStream.Entries)
                        {
                            if (entry.IsDirectory())
                            {
                                packageStream.AddEmptyDirectory(entry.FullName);
                            }
                            else
                            {
                                using var entryStream = entry.Open();
                                await packageStream.AddFileAsync(entryStream, entry.FullName, entry.LastWriteTime, this.Context.CancellationToken).ConfigureAwait(false);
                            }
                        }

                        return ms;
                    }
                }
            };

            this.MainContent.Add(
                ctlFileUploadError,
                new SlimFormField("Namespace:", txtNamespace),
                new SlimFormField("Module name:", txtModuleName),
                new SlimFormField("Provider:", txtProvider),
                new SlimFormField("Version:", txtVersion),
                new SlimFormField("Summary:", txtSummary),
                new SlimFormField("Contents:", ctlFile),
                new ActionButtonContainer(b, new CloseModalButtonLink())
            );


            // The first character must be a letter or digit, and every character must be a letter,
            // digit, '-' or '_'. An empty value passes both checks and is left to Required.
            // Examples: "my-module" passes, "-mod" fails the first check, and "my.module" fails
            // the second.
            ValidationResults validateName(string value)
            {
                if (value.Length > 0 && !char.IsLetterOrDigit(value[0]))
                    return new ValidationResults(false, "First character must be a number (0-9) or an upper- or lower-case letter (a-Z).");

                if (!value.All(q => char.IsLetterOrDigit(q) || q == '-' || q == '_'))
                    return new ValidationResults(false, "May only contain numbers (0-9), upper- and lower-case letters (a-Z), dashes (-), underscores (_).");

                return true;
            }

            // TryParse returns null for text it can't parse, so "4.2.0" passes and "abc" is
            // rejected.
            ValidationResults validateVersion(string value)
            {
                if (Privobex.UPack.UniversalPackageVersion.TryParse(value) == null)
                    return new ValidationResults(false, "Must be a valid semantic version");

                return true;
            }
        }
    }
}
