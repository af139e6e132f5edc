/*
 * The first step of a manual Maven upload: it reads an uploaded POM and takes the group id,
 * artifact id and version from it, installs the POM into the feed and redirects to
 * UploadMavenArtifactFilePage with those coordinates. The group id and version may come from the
 * parent element, but the artifact id must be on the project itself. Replacing an existing POM
 * needs the overwrite privilege. Parse errors, missing elements and install failures all end in
 * the error box as encoded text, and the form stays open.
 */
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Maven.Artifacts
{
    [PageTitle("Upload Maven Artifact")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.AddPackages)]
    [CanonicalUrl("/maven-artifacts/upload")]
    internal sealed class UploadMavenArtifactPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<UploadMavenArtifactPage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            var ctlPomFile = new AhFileUpload();
            var ctlErrorBox = new InfoBox(type: InfoBoxType.Error) { Visible = false };
            var btnUpload = new PostBackButtonLink()
            {
                InnerText = "Upload",
                ClickAsync = async () =>
                {
                    if (ctlPomFile.UploadedFile == null)
                    {
                        ctlErrorBox.Controls.Add(new LiteralHtml("You must select a POM file to upload."));
                        ctlErrorBox.Visible = true;
                        return;
                    }

                    try
                    {
                        using (var pomStream = ctlPomFile.UploadedFile)
                        {
                            // Malformed XML throws here and reaches the catch below, which shows
                            // the parser's message.
                            var pomDoc = XDocument.Load(pomStream);
                            // The namespace is taken from the root element, so POMs with or
                            // without the Maven namespace are both read. Every later element
                            // lookup uses it.
                            var xmlns = pomDoc.Root.Name.Namespace;

                            // The root element must be named project in that namespace; any other
                            // root produces the missing-project error.
                            var projectElem = pomDoc.Element(xmlns + "project");
                            if (projectElem == null)
                                throw new InvalidDataException("Missing project element in POM file.");

                            // The parent element is optional. The null-conditional lookups below
                            // give a null string when it is absent, instead of throwing.
                            var parentElem = projectElem.Element(xmlns + "parent");

                            var groupId = AH.CoalesceString((string)projectElem.Element(xmlns + "groupId"), (string)parentElem?.Element(xmlns + "groupId"));
                            if (string.IsNullOrWhiteSpace(groupId))
                                throw new InvalidDataException("Missing groupId element in POM file.");

                            // The artifact id is read only from the project element; a value under
                            // parent is never used for it.
                            var artifactId = (string)projectElem.Element(xmlns + "artifactId");
                            if (string.IsNullOrWhiteSpace(artifactId))
                                throw new InvalidDataException("Missing artifactId element in POM file.");

                            var version = AH.CoalesceString((string)projectElem.Element(xmlns + "version"), (string)parentElem?.Element(xmlns + "version"));
                            if (string.IsNullOrWhiteSpace(version))
                                throw new InvalidDataException("Missing version element in POM file.");

                            var feed = MavenFeed.GetMavenFeed(this.FeedId);

                            var existing = await feed.GetArtifactVersionAsync(groupId, artifactId, version);
                            // The same rule as the file page: only a package named
                            // artifactId-version with type .pom counts as an existing POM, and
                            // finding one makes the overwrite privilege required.
                            if (existing?.Packages?.Any(p => p.FileName == artifactId + "-" + version && p.Type == ".pom") == true)
                                WebUserContext.ValidatePrivileges(ProGetSecuredTask.OverwritePackages, feed.FeedId);

                            // Loading the XML consumed the stream. The rewind requires a seekable
                            // upload stream, and without it the install would get no bytes.
                            pomStream.Position = 0;

                            await feed.InstallPackageAsync(groupId, artifactId, version, ".pom", pomStream);
                            // The redirect happens only after the POM is installed, so the file
                            // page always refers to an artifact version that exists.
                            this.Context.Response.Redirect(UploadMavenArtifactFilePage.BuildUrl(this.FeedId, groupId, artifactId, version));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Encoding keeps parser or install messages, which can contain XML
                        // fragments, from being read as markup.
                        ctlErrorBox.Controls.Add(new LiteralHtml(ex.Message, encode: true));
                        ctlErrorBox.Visible = true;
                        return;
                    }
                }
            };

            AhControls.Add(this.MainContent,
                ctlErrorBox,
                new InfoBox(InfoBoxType.Information, new P("To upload a new artifact, first select its POM file. Once uploaded and validated, you will be able to add packages to the artifact.")),
                new SlimFormField("POM file:", ctlPomFile),
                new ActionButtonContainer(
                    btnUpload,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
