/*
 * Shows a modal with the command line for pushing packages to one feed, chosen by the feed's type.
 * A NuGet feed gets a nuget.exe push command. Any other type gets Chocolatey's cpush command plus
 * a SetApiKey command. Each command's source URL keeps the current request's scheme, host and port
 * and uses the path /nuget/ followed by the feed name.
 */
using System;
using System.Linq;
using Privobex.ProGet.Controls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [CanonicalUrl("/packages/add-package/push")]
    [ModalPage]
    internal sealed class PushViaNuGetPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        public override ResourceVersion TargetClientResourceVersion => PrivobexLibCR.Versions.jq171;

        /// <summary>
        /// feedId may be null here, although the page's FeedId argument is not marked optional.
        /// </summary>
        public static string BuildUrl(int? feedId = null)
        {
            return BuildBaseUrl<PushViaNuGetPage>(
                PageBase.Arg("FeedId", feedId)
            );
        }

        protected override void CreateChildControls()
        {
            // First() throws if no feed has this id, so the page cannot render for an unknown
            // feed.
            var feed = StoredProcs.Feeds_GetFeed(this.FeedId).Execute().Feeds.First();
            // Only the NuGet type gets the nuget.exe text; every other feed type falls through to
            // the Chocolatey instructions.
            if (feed.FeedType_Code == FeedTypes.NuGet)
            {
                this.Title = "Push Packages Using NuGet.exe";

                this.MainContent.Add(
                    new InfoBox(
                        InfoBox.InfoBoxTypes.Info,
                        new P("ProGet implements NuGet's protocols, so you can use any NuGet tool (nuget.exe, NuGet Package Explorer, etc) to publish packages to the feed."),
                        new P("To upload from the NuGet.exe executable, use the following command:")
                    ),
                    new Element("code")
                    {
                        Class = "console",
                        InnerText = "NuGet.exe push <package path> [API key] -Source " + new Uri(Request.Url, "/nuget/" + feed.Feed_Name).ToString()
                    },
                    new ActionButtonContainer(
                        new CloseModalButtonLink { InnerText = "Close" }
                    )
                );
            }
            else
            {
                this.Title = "Push Packages Using Chocolatey";

                // cpush and SetApiKey use the same source URL, so the saved key is stored for the
                // same source that cpush pushes to.
                this.MainContent.Add(
                    new InfoBox(
                        InfoBox.InfoBoxTypes.Info,
                        new P("ProGet  implements NuGet's protocols, so you can use Chocolatey to publish packages to the feed."),
                        new P("To upload from Chocolatey, use the following command:")
                    ),
                    new Element("code")
                    {
                        Class = "console",
                        InnerText = "cpush <package path> -source " + new Uri(Request.Url, "/nuget/" + feed.Feed_Name).ToString()
                    },
                    new B("Note: To use this command, you must have your API key saved for chocolatey.org or the source you want to push to."),
                    new P("In order to save your API key, copy the access key from your chocolatey.org account into the following command: "),
                    new Element("code")
                    {
                        Class = "console",
                        InnerText = "NuGet SetApiKey <api key> -source " + new Uri(Request.Url, "/nuget/" + feed.Feed_Name).ToString()
                    },
                    new ActionButtonContainer(
                        new CloseModalButtonLink { InnerText = "Close" }
                    )
                );

            }
        }
    }
}
