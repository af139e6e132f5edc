/*
 * Reads an uploaded POM into memory, parses it as XML and asks PomFile for the package identity it
 * declares. It then stores the same bytes in the chosen Maven feed under that identity. Buffering
 * lets the one upload be read twice, once by the parser and once by the feed. A missing file and
 * any parse, validation or storage exception are shown in the error box, and only success closes
 * the modal.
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

namespace Privobex.ProGet.WebApplication.Pages.Maven2.Artifacts;

/// <summary>
/// Page for uploading a POM file to a Maven2 feed.
/// Once uploaded, the POM file will be extracted and used to create a new artifact.
/// Users can then proceed to upload artifacts to the feed.
/// </summary>
[ModalPage]
[PageTitle("Upload Maven Artifact")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/maven2-artifacts/upload")]
internal sealed class UploadMaven2PomFilePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadMaven2PomFilePage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        var ctlFile = new AhFileUpload();

        var ctlFileUploadError = new InfoBox(InfoBoxType.Error) { Visible = false };

        var btnUpload = new PostBackButtonLink("Upload File",
            async () => {
                // With no file, the error box is shown without any text of its own.
                if (ctlFile.UploadedFile == null)
                {
                    ctlFileUploadError.Visible = true;
                    return;
                }
                try
                {
                    // get and extract POM file info from uploaded XML
                    var fileStream = new MemoryStream();
                    // A MemoryStream is used so the data can be rewound; the uploaded stream
                    // itself is read only once.
                    await ctlFile.UploadedFile.CopyToAsync(fileStream);
                    fileStream.Position = 0;
                    // Malformed XML throws here and reaches the catch below like any other
                    // failure.
                    var xDoc = System.Xml.Linq.XDocument.Load(fileStream);
                    // When extraction fails without its own message, the text is built from the
                    // version in pid instead.
                    if(!PomFile.TryExtractPurl(xDoc, out var pid, out var errorMsg))
                        throw new Exception("Invalid POM file: " + (errorMsg ?? $"{pid.Version} is an invalid version"));
                    else 
                        fileStream.Position = 0; // need to reset stream for AddPackageAsync below
                    // add the pom file
                    using var feed = Maven2Feed.GetMaven2Feed(this.FeedId);
                    // Unlike the artifact file page, no type qualifier is added; the identity is
                    // exactly what the POM declares.
                    await feed.AddPackageAsync(fileStream, InstallPackageOptions.Default, new PackageInstallMetadata { PUrl = pid }, this.Context.CancellationToken);
                }
                catch (Exception ex)
                {
                    // InnerText replaces any earlier text, so only the latest error shows.
                    ctlFileUploadError.InnerText = ex.Message;
                    ctlFileUploadError.Visible = true;
                    return;
                }

                CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            ctlFileUploadError,
            new InfoBox(InfoBoxType.Information,
                new P("To upload a new artifact, first select its POM file. Once uploaded and validated, you will be able to add packages to the artifact.")
            ),
            new SlimFormField("POM file:", ctlFile),

            new ActionButtonContainer(btnUpload, new CloseModalButtonLink())
        );
    }
}
