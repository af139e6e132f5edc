/*
 * Modal page that lets a user with feed-management rights name a new feed and pick its type, then
 * creates the feed and sends the opener to that feed's management page. The name box checks on the
 * server that the trimmed name needs no URL escaping and matches no existing feed name, ignoring
 * case. A hidden field holds the type chosen by a client-side script, which gets its list of types
 * from this page. On Create, the type is checked first, then page validation, and only then does
 * CreateFeedAsync write the row.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds
{
    [PageTitle("Create Feed")]
    [CanonicalUrl("/administration/feeds/create-feed")]
    [ModalPage(MinimumWidth = 800, MinimumHeight = 500)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    internal sealed class CreateFeedPage : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateFeedPage>();

        protected override void CreateChildControls()
        {
            var txtName = new SimpleInput
            {
                Required = true,
                MaxLength = 50,
                ServerValidate = v =>
                {
                    var trimmedValue = v.Trim();
                    // Escaping leaves a name unchanged only if every character may appear in a URL
                    // as is, so "my feed" fails because the space becomes %20, while "my-feed"
                    // passes.
                    if (Uri.EscapeDataString(trimmedValue) != trimmedValue)
                        return new ValidationResults(false, "The name must not include characters that must be escaped in a URL.");
                    else if (DB.Feeds_GetFeeds(YNIndicator.Yes).Any(f => string.Equals(f.Feed_Name, trimmedValue, StringComparison.OrdinalIgnoreCase)))
                        return new ValidationResults(false, "Another feed, asset directory, or Docker registry has this name.");

                    return default(ValidationResults);
                }
            };
            // The client script is handed this field's fixed ID so it can write the chosen type
            // here; the server only reads Value on postback.
            var ctlFeedType = new SimpleHiddenField { ID = "ctlFeedType" };
            var feedTypeRequired = new P(InfoBlock.Error("You must select a feed type.")) { Visible = false };

            var btnCreate = new PostBackButtonLink
            {
                InnerText = "Create Feed",
                ClickAsync = async () =>
                {
                    // A missing type is reported by revealing the hidden message built above, and
                    // the handler stops before page validation is looked at.
                    if (string.IsNullOrEmpty(ctlFeedType.Value))
                    {
                        feedTypeRequired.Visible = true;
                        return;
                    }

                    if (!this.IsValid)
                        return;

                    // The name is trimmed again because the validator only checked the trimmed
                    // form; storing the raw text could keep spaces that the check ignored.
                    int feedId = await CreateFeedAsync(ctlFeedType.Value, txtName.Value.Trim());

                    this.CloseModalWindow(ManageFeedPage.BuildUrl(feedId));
                }
            };

            // The script receives every feed type except Deployment, ProGet, Docker and Asset
            // (compared ignoring case), sorted by display name, each with its name, stored value
            // and icon CSS class.
            this.MainContent.Add(
                new SlimFormField("Feed name:", txtName),
                new SlimFormField("Feed type:", 
                    feedTypeRequired,
                    ctlFeedType,
                    new KnockoutContainer(this) 
                    { 
                        EntryPoint = "CreateFeedPage.Init",
                        GetInputArguments = _ => new
                        {
                            hiddenFieldId = ctlFeedType.ID,
                            feedTypes = from t in FeedTypes.GetValues().Except(new[] { FeedTypes.Deployment, FeedTypes.ProGet, FeedTypes.Docker, FeedTypes.Asset }, StringComparer.OrdinalIgnoreCase).OrderBy(t => FeedTypes.GetName(t))
                                        select new
                                        {
                                            name = FeedTypes.GetName(t),
                                            value = t,
                                            cssClass = FeedIcon.GetFeedCssClass(t)
                                        }
                        }, 
                        AdditionalDependencies = { 
                            Web.ClientResources.PrivobexLibWebCR.knockout, 
                            Web.ClientResources.PrivobexLibCR.select2
                        }
                    }
                ),
                new ActionButtonContainer(btnCreate, new CloseModalButtonLink())
            );
        }

        private static async Task<int> CreateFeedAsync(string feedType, string name)
        {
            string configXml = null;
            // Only NuGet-type feeds start with a configuration, a serialized default
            // NuGetFeedConfig; every other type is created with null config XML.
            if (FeedTypes.IsNuGetType(feedType))
                configXml = Persistence.SerializeToPersistedObjectXml(new NuGetFeedConfig());

            // The new feed's ID comes back in Value, and the Create button uses it to open that
            // feed's management page.
            int feedId = (await new DB.Context(false).Feeds_CreateFeedAsync(name, feedType, configXml)).Value;

            return feedId;
        }
    }
}
