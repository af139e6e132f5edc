/*
 * Pulls a named gem version into a RubyGems feed, then records the gem's extended-data URLs. The
 * name and version can come prefilled from the query string. On click, the handler looks up every
 * package matching the name and version, pulls each one, and saves the links from one chosen
 * package. Any failure is shown in the hidden error box, and the modal stays open.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Data.Entities;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Gems
{
    [PageTitle("Pull Gem")]
    [CanonicalUrl("/gems/add-gem/pull")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedPackageAdd)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    internal sealed class PullGemPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Name { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Version { get; set; }

        int? IScopedByFeed.FeedId => this.FeedId;

        protected override void CreateChildControls()
        {
            var ctlError = InfoBox.Error(
                new P("The gem could not be installed.")
            );

            // The error box stays hidden until a lookup or pull fails. When it appears, its fixed
            // text is followed by a more specific paragraph.
            ctlError.Visible = false;
            var txtName = new AhTextInput { Required = true, Value = this.Name };
            var txtVersion = new AhTextInput { Required = true, Value = this.Version };

            var b = new PostBackButtonLink
            {
                InnerText = "Pull Gem",
                ClickAsync = async () =>
                {
                    try
                    {
                        using var feed = RubyGemsFeed.GetRubyGemsFeed(this.FeedId);

                        // Name and version are trimmed before the lookup, and the name id is built
                        // without a database id. The async sequence is collected into a list so it
                        // can be counted and scanned more than once.
                        var packages = await feed.GetPackagesAsync(new PackageNameId(FeedType.RubyGems, txtName.Value.Trim(), null), txtVersion.Value.Trim(), true, Context.CancellationToken).ToListAsync();

                        // An empty result adds "Package not found." to the error box and keeps the
                        // modal open.
                        if (packages == null || packages.Count <= 0)
                        {
                            ctlError.Controls.Add(new P("Package not found."));
                            ctlError.Visible = true;
                            return;
                        }

                        // Every match is pulled in turn, so a version published for several
                        // platforms brings in each platform's package.
                        foreach (var package in packages)
                            await feed.PullPackageAsync(package, this.Context.CancellationToken);

                        // The links come from the package whose platform is "ruby" when there is
                        // one, and otherwise from the first match. For example, with matches for
                        // "x86_64-linux" and "ruby", the "ruby" package supplies the links.
                        var ss = packages.Any(p => p.Platform == "ruby") ? packages.First(p => p.Platform == "ruby") : packages.First();
                        // EnsureDatabaseId supplies the package-name id that the save is keyed by.
                        await DB.RubyGems_CreateOrUpdatePackageAsync(
                            feed.FeedId,
                            ss.PUrl.Name.EnsureDatabaseId().Id,
                            ss.ProjectUrl,
                            ss.HomepageUrl,
                            ss.WikiUrl,
                            ss.DocumentationUrl,
                            ss.MailingListUrl,
                            ss.SourceCodeUrl,
                            ss.BugTrackerUrl
                        );
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the lookup, a pull or the save is reported with its
                        // message, and the modal stays open. Packages pulled before the failure
                        // are not removed here.
                        ctlError.Visible = true;
                        ctlError.Controls.Add(new P(ex.Message));
                        return;
                    }

                    // Reached only after every pull and the save have succeeded.
                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                new SlimFormField("Gem:", txtName),
                new SlimFormField("Version:", txtVersion),
                new ActionButtonContainer(b, new CloseModalButtonLink())
            );
        }

        public static string BuildUrl(int feedId, string name, string version) => HttpArgumentProvider.BuildUrl<PullGemPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(Name), name),
            Arg(nameof(Version), version)
        );
    }
}
