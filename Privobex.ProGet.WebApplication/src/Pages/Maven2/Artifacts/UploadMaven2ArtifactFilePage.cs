/*
 * Uploads one more file into a Maven artifact version whose group, artifact and version arrive in
 * the query string, as filled by BuildUrl. The user types a package type and picks a file. The
 * Upload click handler then opens the feed and adds the uploaded stream under a package URL built
 * from the query values and a type qualifier. A missing file or any thrown exception is reported
 * in an initially hidden error box, and only a successful add closes the modal.
 */
using System;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Maven2.Artifacts
{
    [ModalPage]
    [PageTitle("Upload Maven Artifact")]
    [SecuredTaskRequired(ProGetSecuredTask.EditFeeds)]
    [CanonicalUrl("/maven2-artifacts/upload-package")]
    internal sealed class UploadMaven2ArtifactFilePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string? GroupId { get; set; }
        [QueryStringArgument]
        public string? ArtifactId { get; set; }
        [QueryStringArgument]
        public string? Version { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Copies the package's feed id, group, name and version into the four query arguments that
        /// the page binds back on load.
        /// </summary>
        public static string BuildUrl(BrowsablePackageInfo package) => HttpArgumentProvider.BuildUrl<UploadMaven2ArtifactFilePage>(
            SimplePageBase.Arg(nameof(FeedId), package.Feed.FeedId),
            SimplePageBase.Arg(nameof(GroupId), package.Group),
            SimplePageBase.Arg(nameof(ArtifactId), package.Name),
            SimplePageBase.Arg(nameof(Version), package.Version)
        );

        protected override void CreateChildControls()
        {
            // Its value becomes the type qualifier of the package URL, so entering .jar yields the
            // qualifier type=.jar. The field is required and limited to 50 characters.
            var txtPackageType = new AhTextInput
            {
                Required = true,
                MaxLength = 50,
                Placeholder = "ex: .jar",
                AutoCompleteValues = [".jar", ".war", ".ear"]
            };

            var ctlPackageFile = new AhFileUpload();
            var ctlErrorBox = new InfoBox(InfoBoxType.Error) { Visible = false };

            var btn = new PostBackButtonLink
            {
                InnerText = "Upload",
                ClickAsync = async () =>
                {
                    // Stops before the feed is touched and shows a fixed message.
                    if (ctlPackageFile.UploadedFile == null)
                    {
                        ctlErrorBox.Controls.Add(new LiteralHtml("You must select a file to upload.", false));
                        ctlErrorBox.Visible = true;
                        return;
                    }

                    try
                    {
                        // The uploaded stream is disposed when this block ends, whether the add
                        // succeeds or throws.
                        using (var packageStream = ctlPackageFile.UploadedFile)
                        {
                            var feed = Maven2Feed.GetMaven2Feed(this.FeedId);

                            // The package URL uses Maven2 as the feed type, ArtifactId as the
                            // name, GroupId as the group, the query Version and the type
                            // qualifier. These query values are typed as nullable and are passed
                            // on without checks here.
                            await feed.AddPackageAsync(
                                packageStream,
                                InstallPackageOptions.None,
                                new PackageInstallContext
                                {
                                    PUrl = new PackageVersionId(
                                        new PackageNameId(FeedType.Maven2, this.ArtifactId, this.GroupId),
                                        this.Version,
                                        new PUrlQualifier("type=" + txtPackageType.Value)
                                    )
                                },
                                null,
                                true,
                                this.Context.CancellationToken
                            );

                            // Reached only after AddPackageAsync completes without throwing. The
                            // modal closes with saved set to true.
                            CloseModalWindow(saved: true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception message goes into the error box, and the modal stays open
                        // so the user can change the input and click Upload again.
                        ctlErrorBox.Controls.Add(new LiteralHtml(ex.Message, true));
                        ctlErrorBox.Visible = true;
                        return;
                    }
                }
            };

            this.MainContent.Add(
                ctlErrorBox,
                new SlimFormField("Group ID:", this.GroupId),
                new SlimFormField("Artifact ID:", this.ArtifactId),
                new SlimFormField("Version:", this.Version),
                new SlimFormField("Package type:", txtPackageType),
                new SlimFormField("File:", ctlPackageFile),
                new ActionButtonContainer(
                    btn,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
