/*
 * Modal form for the second upload step: it adds one file of a chosen type, such as a JAR, to a
 * Maven artifact version whose coordinates arrive in the query string. UploadMavenArtifactPage
 * redirects here after installing the POM. On postback, the handler checks that a file was chosen
 * and asks for the overwrite privilege when the same file already exists. It then installs the
 * stream and closes the modal, pointing the opener at the package overview. Any exception is shown
 * as encoded text in the error box, and the form stays open.
 */
using System;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Maven.Artifacts
{
    [PageTitle("Upload Maven Artifact")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
    [CanonicalUrl("/maven-artifacts/upload-package")]
    internal sealed class UploadMavenArtifactFilePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string GroupId { get; set; }
        [QueryStringArgument]
        public string ArtifactId { get; set; }
        [QueryStringArgument]
        public string Version { get; set; }

        /// <summary>
        /// This exposes the feed id through the interface as a nullable value, so feed-scoped
        /// handling can use it.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string groupId, string artifactId, string version) => HttpArgumentProvider.BuildUrl<UploadMavenArtifactFilePage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(GroupId), groupId),
            Arg(nameof(ArtifactId), artifactId),
            Arg(nameof(Version), version)
        );

        protected override void CreateChildControls()
        {
            // The type is free text of up to 50 characters. The suggestions only help typing, and
            // the value goes as-is as the file extension to InstallPackageAsync.
            var txtPackageType = new AhTextInput()
            {
                Required = true,
                MaxLength = 50,
                Placeholder = "ex: .jar",
                AutoCompleteValues = [".jar", ".war", ".ear"]
            };
            var ctlPackageFile = new AhFileUpload();

            var ctlErrorBox = new InfoBox(type: InfoBoxType.Error) { Visible = false };

            var btnUpload = new PostBackButtonLink()
            {
                InnerText = "Upload",
                ClickAsync = async () =>
                {
                    // Without a file, the handler stops before touching the feed.
                    if (ctlPackageFile.UploadedFile == null)
                    {
                        ctlErrorBox.Controls.Add(new LiteralHtml("You must select a file to upload."));
                        ctlErrorBox.Visible = true;
                        return;
                    }

                    try
                    {
                        // The using block disposes the upload stream once the install finishes or
                        // throws.
                        using (var packageStream = ctlPackageFile.UploadedFile)
                        {
                            var feed = MavenFeed.GetMavenFeed(this.FeedId);
                            // As in the POM step, replacing a file of this type that already
                            // exists needs the overwrite privilege; the catch below shows the error.
                            var existing = await feed.GetArtifactVersionAsync(this.GroupId, this.ArtifactId, this.Version);
                            // A file counts as existing only when both its name and its type
                            // match. For example, artifact lib, version 1.0 and type .jar match a
                            // package named lib-1.0 of type .jar. The comparison with true treats
                            // a missing version or package list as "no file".
                            if (existing?.Packages?.Any(p => p.FileName == this.ArtifactId + "-" + this.Version && p.Type == txtPackageType.Value) == true)
                                WebUserContext.ValidatePrivileges(ProGetSecuredTask.OverwritePackages, feed.FeedId);
                            await feed.InstallPackageAsync(this.GroupId, this.ArtifactId, this.Version, txtPackageType.Value, packageStream);
                            // The modal closes only after a successful install, and the opener is
                            // sent to the overview page of this group, artifact and version.
                            this.CloseModalWindow(PackageOverviewPage.BuildUrl(feed.FeedId, new BrowsablePackageId(this.GroupId, this.ArtifactId, PackageVersion<MavenVersion>.Parse(this.Version, null))));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exception text is HTML-encoded, unlike the fixed message above, so
                        // markup inside the message appears as plain text.
                        ctlErrorBox.Controls.Add(new LiteralHtml(ex.Message, encode: true));
                        ctlErrorBox.Visible = true;
                        return;
                    }
                }
            };

            AhControls.Add(this.MainContent,
                ctlErrorBox,
                new SlimFormField("Group ID:", this.GroupId),
                new SlimFormField("Artifact ID:", this.ArtifactId),
                new SlimFormField("Version:", this.Version),
                new SlimFormField("Package type:", txtPackageType),
                new SlimFormField("File:", ctlPackageFile),
                new ActionButtonContainer(
                    btnUpload,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
