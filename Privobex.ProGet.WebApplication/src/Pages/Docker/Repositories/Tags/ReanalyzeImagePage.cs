/*
 * Re-runs compliance analysis for one Docker image and streams its log into the modal. The page
 * loads the image by DockerImageId and checks that it belongs to FeedId, the feed the page is
 * scoped to. It then renders an AJAX region that shows a loading block while the nested analysis
 * control runs. That control clears the license and policy caches, pauses, and runs the feed's
 * analysis with itself as the log sink. It turns each log message into a coloured line in the
 * order the messages arrive.
 */
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories.Tags
{
    [ModalPage, CanonicalUrl("/docker-pages/reanalyze"), SecuredTaskRequired(ProGetSecuredTask.AnalyzePackages), PageTitle("Reanalyze Image")]
    internal sealed class ReanalyzeImagePage : ProGetSimplePage, IScopedByFeed
    {
        int? IScopedByFeed.FeedId => this.FeedId;

        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public int DockerImageId { get; set; }

        public static string BuildUrl(int feedId, int dockerImageId) => HttpArgumentProvider.BuildUrl<ReanalyzeImagePage>(Arg(nameof(FeedId), feedId), Arg(nameof(DockerImageId), dockerImageId));

        protected override void CreateChildControls()
        {
            var image = DB.DockerImages_GetImageById(this.DockerImageId);

            // The page is authorized against FeedId, so an image from a different feed is refused
            // with HTTP 400 instead of being analyzed under the wrong feed's permissions.
            if (image.Feed_Id != this.FeedId)
                throw new HttpException(400, "FeedId and ImageId do not match.");

            this.MainContent.Add(
                InfoBox.Info("Images are routinely analyzed for compliance against policies, but this page will reanalyze a single image while providing detailed logs about which rules are applied."),
                new Div(
                    new AjaxContentRenderer(
                        new DetailedPackAnal(image)
                    )
                    {
                        LoadingContent = new InfoBlock("Analyzing Image...")
                        {
                            BlockType = InfoBlockType.Layer,
                            Solid = false
                        }
                    }
                )
                {
                    // A monospace stack at 12px so the log lines read like console output.
                    Style = "font-family: Menlo, Monaco, Consolas, \"Liberation Mono\", \"Courier New\", monospace; font-size:12px;"
                },
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }


        /// <summary>
        /// Both the rendered control and the log sink for the analysis, so log output is added as
        /// its own child controls.
        /// </summary>
        private sealed class DetailedPackAnal : SimplePageControl, ILogSink
        {
            private readonly Data.Tables.DockerImages_Extended image;

            public DetailedPackAnal(Data.Tables.DockerImages_Extended image)
            {
                this.image = image;
            }

            protected override async Task InitializeAsync()
            {
                // Both caches are invalidated so the analysis reads license and policy data afresh
                // rather than cached copies.
                LicenseMan.InvalidateCache();
                PolicyMan.InvalidateCache();

                await Task.Delay(500);

                // The cast assumes the image's feed is a DockerFeed; any other feed type throws
                // here.
                var cm = (DockerFeed)Feed.GetFeed(this.image.Feed_Id);
                // The control is given as logger here and passed again as a parameter to the
                // analysis call below.
                cm.SetLogger(this);

                await cm.GetImageAnalysisAsync(this.image, true, this, this.Page.Context.CancellationToken);
            }

            void ILogSink.Log(IMessage message)
            {
                // Debug is light grey, Warning light orange and Error light red; every other
                // level, such as informational messages, is black.
                var color = message.Level switch
                {
                    MessageLevel.Debug => Color.LightGrey,
                    MessageLevel.Warning => Color.LightOrange,
                    MessageLevel.Error => Color.LightRed,

                    _ => Color.Black
                };

                // Appended in arrival order, so the output follows the order of the analysis
                // steps.
                this.Controls.Add(
                    new Div(message.Message)
                    {
                        Style = $"color:{color}"
                    }
                );
            }
        }
    }
}
