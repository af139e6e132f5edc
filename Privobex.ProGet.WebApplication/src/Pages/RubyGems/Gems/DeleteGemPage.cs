/*
 * Confirms and deletes one gem version, together with its platform value, from a RubyGems feed.
 * Name, version and platform are marked optional on the query string, unlike the required FeedId.
 * On post-back the version text is parsed, and the feed's gem deletion call receives name, version
 * and platform. Once the feed is disposed, the modal closes with the package list URL.
 */
using System;
using System.Web;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.RubyGems.Gems
{
    [CanonicalUrl("/gems/delete-gem")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    internal sealed class DeleteGemPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Name { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Version { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Platform { get; set; }

        /// <summary>
        /// Explicit interface member exposing the required feed id as the nullable int the
        /// interface declares.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Writes all four values under their nameof-derived names, matching the properties the
        /// page binds.
        /// </summary>
        public static string BuildUrl(int feedId, string name, string version, string platform)
        {
            return HttpArgumentProvider.BuildUrl<DeleteGemPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(Name), name),
                Arg(nameof(Version), version),
                Arg(nameof(Platform), platform)
            );
        }

        protected override void CreateChildControls()
        {
            // The title uses name and version only; the platform does not appear in it.
            this.Title = $"Delete {this.Name} {this.Version}";

            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Yes, Delete Gem",
                ClickAsync = async () =>
                {
                    // The feed is opened only on post-back, when the delete button is clicked.
                    using (var feed = RubyGemsFeed.GetRubyGemsFeed(this.FeedId))
                    {
                        // The version is parsed into a RubyGemVersion while the platform is passed
                        // through unparsed; false is the last argument.
                        await feed.DeleteGemAsync(this.Name, RubyGemVersion.Parse(this.Version), this.Platform, false);
                    }

                    // The modal is closed after the using block, so the feed is disposed first.
                    this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
                }
            };

            // Name and version are HTML-encoded because the message is emitted as LiteralHtml
            // containing its own b and br tags.
            base.MainContent.Add(
                new InfoBox(
                    InfoBoxType.WarningHighlighted,
                    new P(new LiteralHtml($"Are you sure you want to delete <b>{HttpUtility.HtmlEncode(this.Name)} {HttpUtility.HtmlEncode(this.Version)}</b>? <br /><br /> This cannot be undone."))
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
               )
            );
        }
    }
}
