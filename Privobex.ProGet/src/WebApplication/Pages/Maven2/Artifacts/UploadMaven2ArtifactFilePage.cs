/*
 * Uploads one extra file, such as a jar, for a Maven artifact whose group, artifact ID and version
 * arrive in the query string. BuildUrl fills those arguments from an existing package's identity.
 * The upload button rebuilds that identity, adds a type qualifier taken from the text box, and
 * hands the stream to the feed. A missing file or any exception shows the error box and keeps the
 * modal open; success closes it.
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
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Maven2.Artifacts;

[ModalPage]
[PageTitle("Upload Maven Artifact")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/maven2-artifacts/upload-package")]
internal sealed class UploadMaven2ArtifactFilePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    [QueryStringArgument]
    public string GroupId { get; set;}

    [QueryStringArgument]
    public string ArtifactId { get; set;}

    [QueryStringArgument]
    public string Version { get; set;}

    /// <summary>
    /// Group comes from PUrl.Name.Group and the artifact ID from PUrl.Name.Name; these bind back to
    /// GroupId and ArtifactId on the next request.
    /// </summary>
    public static string BuildUrl(int feedId, IPackageMetadata package) => HttpArgumentProvider.BuildUrl<UploadMaven2ArtifactFilePage>(
        Arg(nameof(FeedId), feedId),
        Arg(nameof(GroupId), package.PUrl.Name.Group),
        Arg(nameof(ArtifactId), package.PUrl.Name.Name),
        Arg(nameof(Version), package.Version)
    );

    protected override void CreateChildControls()
    {
        // Its value is appended to the qualifier, so typing .jar yields type=.jar.
        var txtPackageType = new AhTextInput()
        {
            Required = true,
            MaxLength = 50,
            Placeholder = "ex: .jar",
            AutoCompleteValues = [".jar", ".war", ".ear"]
        };
        var ctlPackageFile = new AhFileUpload();
        var ctlErrorBox = new InfoBox(InfoBoxType.Error) { Visible = false };

        var btnUpload = new PostBackButtonLink
        {
            InnerText = "Upload",
            ClickAsync = async () =>
            {
                // Stops before the feed is opened when no file was chosen.
                if (ctlPackageFile.UploadedFile == null)
                {
                    ctlErrorBox.Controls.Add(
                        new LiteralHtml("You must select a file to upload.", false)
                    );
                    ctlErrorBox.Visible = true;
                    return;
                }

                try
                {
                    using (var packageStream = ctlPackageFile.UploadedFile)
                    using (var feed = Maven2Feed.GetMaven2Feed(this.FeedId))
                    {
                        // PackageNameId takes the artifact ID before the group. For group
                        // org.example, artifact lib, version 1.0 and type .war, the identity is
                        // (Maven2, lib, org.example), 1.0, type=.war.
                        await feed.AddPackageAsync(
                            packageStream,
                            InstallPackageOptions.Default,
                            new PackageInstallMetadata()
                            {
                                PUrl = new PackageVersionId(new PackageNameId(FeedType.Maven2, this.ArtifactId, this.GroupId), this.Version, new PUrlQualifier("type=" + txtPackageType.Value))
                            },
                            this.Context.CancellationToken
                        );
                    }
                }
                catch (Exception ex)
                {
                    // Failures from opening the feed or adding the file end up here, after both
                    // usings have disposed their objects.
                    ctlErrorBox.Controls.Add(new LiteralHtml(ex.Message, true));
                    ctlErrorBox.Visible = true;
                    return;
                }

                // Reached only after AddPackageAsync completes; true is passed when the modal
                // closes.
                this.CloseModalWindow(true);
            }
        };

        // Group, artifact and version are passed as plain strings, not input controls, so the user
        // cannot change them here.
        this.MainContent.Add(
            ctlErrorBox,
            new SlimFormField("Group ID:", GroupId),
            new SlimFormField("Artifact ID:", ArtifactId),
            new SlimFormField("Version:", Version),
            new SlimFormField("Package type:", txtPackageType),
            new SlimFormField("File:", ctlPackageFile),
            new ActionButtonContainer(btnUpload, new CloseModalButtonLink())
        );
    }
}
