/*
 * Pulls Maven artifacts from an upstream repository into a Maven2 feed through a modal form. The
 * feed id and any known group, artifact and version arrive in the query string; each given
 * coordinate is pre-filled and locked, and the feed's connector URLs are offered as suggestions
 * for the remote repository. On submit it searches either the typed repository or the feed's own
 * connectors for those coordinates and pulls every match that is still remote. It then closes the
 * modal, or shows the exception message and keeps the modal open if anything throws.
 */
using System;
using System.Linq;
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
    [ModalPage(Width = 640, Height = 480)]
    [PageTitle("Pull Package")]
    [CanonicalUrl("/maven2-artifacts/pull")]
    [SecuredTaskRequired(ProGetSecuredTask.AddFromUpstream)]
    internal sealed class PullMaven2ArtifactsPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? ArtifactId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? GroupId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? Version { get; set; }

        /// <summary>
        /// The interface exposes a nullable feed id, but this page always has one, so the required
        /// query value is returned directly.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// All four values go to the URL builder; the three coordinates default to null, so callers
        /// can pre-fill only some fields.
        /// </summary>
        public static string BuildUrl(int feedId, string? groupId = null, string? artifactId = null, string? version = null) => HttpArgumentProvider.BuildUrl<PullMaven2ArtifactsPage>(
            SimplePageBase.Arg(nameof(FeedId), feedId),
            SimplePageBase.Arg(nameof(ArtifactId), artifactId),
            SimplePageBase.Arg(nameof(GroupId), groupId),
            SimplePageBase.Arg(nameof(Version), version)
        );

        protected override void CreateChildControls()
        {
            string feedName;
            AhTextInput txtRepositoryUrl;

            // The feed is opened here only to read its name and connectors, and is disposed before
            // the form is built; the click handler opens it again.
            using (var feed = Maven2Feed.GetMaven2Feed(FeedId))
            {
                feedName = feed.FeedName;
                // The repository URL is required only when the feed has no connectors, because an
                // empty box falls back to searching those connectors. For example, with two
                // connectors the box may stay blank.
                txtRepositoryUrl = new AhTextInput
                {
                    Placeholder = feed.Connectors.Count == 0 ? "ex: https://repo1.maven.org/maven2" : "search all feed connectors",
                    AutoCompleteValues = feed.Connectors.Select(c => c.ConnectorUrl),
                    Required = feed.Connectors.Count == 0
                };
            }

            // A coordinate supplied in the query string is shown but disabled so it cannot be
            // edited; an empty one stays editable and must be filled in.
            var txtGroupId = new AhTextInput
            {
                Value = this.GroupId,
                Disabled = !string.IsNullOrEmpty(this.GroupId),
                Required = true
            };

            var txtArtifactId = new AhTextInput
            {
                Value = this.ArtifactId,
                Disabled = !string.IsNullOrEmpty(this.ArtifactId),
                Required = true
            };

            var txtVersion = new AhTextInput
            {
                Value = this.Version,
                Disabled = !string.IsNullOrEmpty(this.Version),
                Required = true
            };

            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Feed:", feedName),
                new SlimFormField("Remote repository:", txtRepositoryUrl),
                new SlimFormField("GroupId:", txtGroupId),
                new SlimFormField("Artifacts:", txtArtifactId),
                new SlimFormField("Version:", txtVersion),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Pull Artifacts",
                        ClickAsync = async () =>
                        {
                            try
                            {
                                using var feed = Maven2Feed.GetMaven2Feed(FeedId);
                                // The package identity is built from the current text box values,
                                // with the artifact id as the name and the group id as the group.
                                var nameId = new PackageNameId(FeedType.Maven2, txtArtifactId.Value, txtGroupId.Value);

                                // A typed repository URL is searched instead of the feed's connectors.
                                var foundPackages = !string.IsNullOrWhiteSpace(txtRepositoryUrl.Value)
                                    ? ((IConnector<IMaven2Artifact, Maven2Connector>)new Maven2Connector(txtRepositoryUrl.Value.Trim())).GetPackagesAsync(nameId, txtVersion.Value, this.Context.CancellationToken)
                                    : feed.GetPackagesAsync(nameId, txtVersion.Value);

                                // Matches found by the search are pulled in the order they arrive,
                                // and each pull finishes before the next match is handled.
                                await foreach (var foundPackage in foundPackages)
                                {
                                    // Only remote matches are pulled, so versions already held in
                                    // the feed are skipped.
                                    if (foundPackage.PackageState == FeedPackageState.Remote)
                                        await feed.PullPackageAsync(foundPackage, this.Context.CancellationToken);
                                }
                            }
                            catch (Exception ex)
                            {
                                // The exception message is appended to the error box; the early
                                // return keeps the modal open so the user can correct the input.
                                ctlError.Controls.Add(new LiteralHtml("There was an error pulling the artifact: " + ex.Message, true));
                                ctlError.Visible = true;
                                return;
                            }

                            // This is reached only when the search and every pull finished without
                            // throwing.
                            CloseModalWindow(saved: true);
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
