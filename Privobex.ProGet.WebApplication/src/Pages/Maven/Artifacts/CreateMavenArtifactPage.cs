/*
 * Renders a modal with three required text inputs for a Maven artifact: group ID, artifact ID and
 * version, for the feed whose id arrives in the query string.
 */
using System;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Maven.Artifacts
{
    [CanonicalUrl("/maven-artifacts/create-artifact")]
    [ModalPage]
    [PageTitle("Create Maven Artifact")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
    internal sealed class CreateMavenArtifactPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Produces this page's URL with the feed id as its only query argument, which the FeedId
        /// property reads back when the page loads.
        /// </summary>
        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<CreateMavenArtifactPage>(
                Arg("FeedId", feedId)
            );
        }

        protected override void CreateChildControls()
        {
            var txtGroup = new AhTextInput { Required = true };
            var txtArtifact = new AhTextInput { Required = true };
            // Unlike the other two inputs, the version is capped at 50 characters.
            var txtVersion = new AhTextInput { Required = true, MaxLength = 50 };

            AhControls.Add(
                this.MainContent,
                new SlimFormField("Group ID:", txtGroup),
                new SlimFormField("Artifact ID:", txtArtifact),
                new SlimFormField("Version:", txtVersion)
            );
        }
    }
}
