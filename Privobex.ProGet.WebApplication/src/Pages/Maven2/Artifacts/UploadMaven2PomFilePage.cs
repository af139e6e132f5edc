/*
 * Accepts a POM file for a new Maven artifact, validates it, and adds it to the feed named by
 * FeedId. The click handler buffers the upload in a MemoryStream because the bytes are read twice:
 * once to parse the XML and extract the package URL, and once more by AddPackageAsync. Any failure
 * is shown in the error box, and only a successful add closes the modal.
 */
using System;
using System.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Maven2.Artifacts
{
    [ModalPage]
    [PageTitle("Upload Maven Artifact")]
    [SecuredTaskRequired(ProGetSecuredTask.EditFeeds)]
    [CanonicalUrl("/maven2-artifacts/upload")]
    internal sealed class UploadMaven2PomFilePage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadMaven2PomFilePage>(
            SimplePageBase.Arg(nameof(FeedId), feedId)
        );

        protected override void CreateChildControls()
        {
            var ctlFile = new AhFileUpload();
            var ctlFileUploadError = new InfoBox(InfoBoxType.Error) { Visible = false };

            var btn = new PostBackButtonLink("Upload File", async () =>
            {
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }

                try
                {
                    using var pomStream = new MemoryStream();
                    await ctlFile.UploadedFile.CopyToAsync(pomStream);

                    // Rewinds after the copy. XDocument.Load reads from the current position, and
                    // without this rewind it would start at the end of the buffered data.
                    pomStream.Position = 0;
                    var xml = System.Xml.Linq.XDocument.Load(pomStream);
                    // When TryExtractPurl fails without giving a reason, the message falls back to
                    // the extracted version. For a version of 1.x, the message reads "Invalid POM
                    // file: 1.x is an invalid version".
                    if (!PomFile.TryExtractPurl(xml, out var pUrl, out var reason))
                        throw new Exception("Invalid POM file: " + (reason ?? $"{pUrl.Version} is an invalid version"));

                    // Rewinds again so the feed receives the whole POM rather than the end
                    // position left by the parser.
                    pomStream.Position = 0;
                    // The feed is disposed when the try block ends, after AddPackageAsync has
                    // finished.
                    using var feed = Maven2Feed.GetMaven2Feed(this.FeedId);
                    await feed.AddPackageAsync(
                        pomStream,
                        InstallPackageOptions.None,
                        new PackageInstallContext { PUrl = pUrl },
                        null,
                        true,
                        this.Context.CancellationToken
                    );
                }
                catch (Exception ex)
                {
                    // XML parse errors, the invalid-POM exception above and feed errors all arrive
                    // here. Their message replaces the box text, and the modal stays open.
                    ctlFileUploadError.InnerText = ex.Message;
                    ctlFileUploadError.Visible = true;
                    return;
                }

                CloseModalWindow(saved: true);
            });

            this.MainContent.Add(
                ctlFileUploadError,
                new InfoBox(
                    InfoBoxType.Details,
                    new P("To upload a new artifact, first select its POM file. Once uploaded and validated, you will be able to add packages to the artifact.")
                ),
                new SlimFormField("POM file:", ctlFile),
                new ActionButtonContainer(
                    btn,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
