/*
 * Shows a modal form for choosing how one asset's Cache-Control header is produced, and saves the
 * choice as serialized XML on the asset item. On load it fetches the asset and returns 404 unless
 * the asset belongs to the feed in the query string. It then deserializes the stored cache
 * configuration and preselects the matching controls. The cache-type dropdown's values are
 * configuration type names, and those same strings decide which panels are shown and which
 * configuration class is serialized on save. Two server validators guard the inputs that Save
 * later parses, and Save acts only when the page is valid.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Assets
{
    /// <summary>
    /// Opens as a modal and requires the CreateAssets task. FeedId is also exposed through
    /// IScopedByFeed, which reports the query-string feed as the page's scope.
    /// </summary>
    [ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
    [CanonicalUrl("/asset-properties/cache-header")]
    [SecuredTaskRequired(ProGetSecuredTask.CreateAssets)]
    internal sealed class SetCacheHeaderPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public int AssetItemId { get; set; }

        /// <summary>
        /// Explicit interface implementation: the nullable FeedId always has a value here, taken
        /// from the query-string argument.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds the page URL with both query-string arguments, named after the properties so they
        /// bind back to FeedId and AssetItemId.
        /// </summary>
        public static string BuildUrl(int feedId, int assetItemId)
        {
            return HttpArgumentProvider.BuildUrl<SetCacheHeaderPage>
            (
                Arg(nameof(FeedId), feedId),
                Arg(nameof(AssetItemId), assetItemId)
            );
        }

        protected async override Task CreateChildControlsAsync()
        {
            var assetXml = await DB.Assets_GetItemAsync(this.AssetItemId);
            var (asset, _, _, _) = assetXml.GetAssetItemFromXml();
            // The feed check ties the fetched asset to the feed in the query string, so an asset
            // from another feed gets the same 404 as a missing one.
            if (asset == null || asset.Feed_Id != this.FeedId) throw new HttpException(404, "Asset feed not found.");

            this.Title = $"Set {asset.AssetItem_Name} Cache Header";

            // When cacheConfiguration is null, the (inherited) option below is the one
            // preselected.
            Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(asset.CacheConfiguration_XML, out var cacheConfiguration, true);

            // Each option value is the full type name from typeof(...).ToString(). The validators,
            // the Save handler and the Hideable.ShowIf calls compare against these same strings,
            // so all of them must stay in step.
            var ddCacheType = new Select(
                new Option("(inherited)", value: null, cacheConfiguration == null),
                new Option("Do Not Cache", typeof(DoNotCacheCacheConfiguration).ToString(), cacheConfiguration is DoNotCacheCacheConfiguration),
                new Option("Browser Cache TTL", typeof(MaxAgeCacheConfiguration).ToString(), cacheConfiguration is MaxAgeCacheConfiguration),
                new Option("Custom Cache-Control Header", typeof(CustomCacheConfiguration).ToString(), cacheConfiguration is CustomCacheConfiguration)
            ) { IsIdRequired = true};

            // Presets are stored in seconds. Custom is preselected only for a max-age
            // configuration that matches none of the three presets: for example, MaxAge 600
            // selects Custom, while MaxAge 1800 selects the short preset.
            var autoConfiguration = cacheConfiguration as MaxAgeCacheConfiguration;
            var isAutoConfiguration = cacheConfiguration is MaxAgeCacheConfiguration;

            var ddQuickAge = new Select(
                new Option("Short (30 Minutes)", "1800", isAutoConfiguration && autoConfiguration?.MaxAge == 1800),
                new Option("Medium (2 Weeks)", "1209600", isAutoConfiguration && autoConfiguration?.MaxAge == 1209600),
                new Option("Long (1 year)", "31536000", isAutoConfiguration && autoConfiguration?.MaxAge == 31536000),
                new Option("Custom", "Custom", isAutoConfiguration && (autoConfiguration?.MaxAge == 1800 || autoConfiguration?.MaxAge == 1209600 || autoConfiguration?.MaxAge == 31536000) == false)
            ) { IsIdRequired = true};

            // The text box shows any stored max-age, even one that matches a preset, so switching
            // to Custom starts from the current value.
            var txtMaxAge = new AhTextInput
            {
                Value = !isAutoConfiguration ? null : autoConfiguration?.MaxAge.ToString(),
                Type = ValidationType.Integer
            };

            var txtCustom = new AhTextInput
            {
                Value = (cacheConfiguration as CustomCacheConfiguration)?.CacheControl
            };

            // Checks the input only when Browser Cache TTL and Custom are both chosen. It ensures
            // txtMaxAge parses as an int, so int.Parse in Save cannot throw for that input; every
            // other selection passes.
            var maxAgeValidator = new SimpleServerValidator(() =>
            {
                if (ddCacheType.SelectedValue == typeof(MaxAgeCacheConfiguration).ToString())
                {
                    if (ddQuickAge.SelectedValue == "Custom")
                    {
                        if (string.IsNullOrWhiteSpace(txtMaxAge.Value))
                        {
                            return new ValidationResults(false, "Please enter a value for Cache Period");
                        }
                        else if (!int.TryParse(txtMaxAge.Value, out var test))
                        {
                            return new ValidationResults(false, "Cache Period must be an integer value");
                        }
                    }
                }

                return new ValidationResults(true);
            });

            // Requires a non-blank Cache-Control value, but only when the custom type is selected.
            var customCacheValidator = new SimpleServerValidator(() =>
            {
                if (ddCacheType.SelectedValue == typeof(CustomCacheConfiguration).ToString())
                {
                    if (string.IsNullOrWhiteSpace(txtCustom.Value))
                    {
                        return new ValidationResults(false, "Please enter a Cache-Control value.");
                    }
                }

                return new ValidationResults(true);
            });

            var closeModal = new PostBackButtonLink("Save", () =>
            {
                // IsValid covers both validators, so the parsing below runs only on input that has
                // been checked.
                if (this.IsValid)
                {
                    // If the selected value matches none of the three type names, as with the
                    // inherited option, no branch runs and this empty string is saved as the
                    // configuration.
                    string persistence = "";

                    if (ddCacheType.SelectedValue == typeof(DoNotCacheCacheConfiguration).ToString())
                    {
                        persistence = new DoNotCacheCacheConfiguration().SerializeToPersistedObjectXml();
                    }
                    else if (ddCacheType.SelectedValue == typeof(MaxAgeCacheConfiguration).ToString())
                    {
                        // A preset value is parsed directly, so "1209600" gives MaxAge 1209600.
                        // With Custom, the text box is parsed instead, so "600" gives 600.
                        persistence = new MaxAgeCacheConfiguration
                        {
                            MaxAge = ddQuickAge.SelectedValue != "Custom" ? int.Parse(ddQuickAge.SelectedValue) : int.Parse(txtMaxAge.Value)
                        }.SerializeToPersistedObjectXml();
                    }
                    else if (ddCacheType.SelectedValue == typeof(CustomCacheConfiguration).ToString())
                    {
                        persistence = new CustomCacheConfiguration
                        {
                            CacheControl = txtCustom.Value
                        }.SerializeToPersistedObjectXml();
                    }

                    // Only the cache configuration is passed along with the feed and item IDs.
                    DB.Assets_CreateOrUpdateItem(Feed_Id: asset.Feed_Id, AssetItem_Id: asset.AssetItem_Id, CacheConfiguration_XML: persistence);

                    this.CloseModalWindow(true);
                }
            });

            // Each Hideable panel is tied by ShowIf to one dropdown value, so only the help text
            // and fields for the chosen cache type appear, and the inheritance note appears for
            // the empty value. The custom max-age field is nested one level deeper and appears
            // only when Custom is also chosen.
            this.MainContent.Add
            (
                new Div
                (
                    new SlimFormField("Cache type:", ddCacheType),
                    new Hideable(new Div(new InfoBox(new P("Inherit from parent folder")))) { Hideable.ShowIf(ddCacheType, "") },
                    new Hideable(
                        new InfoBox(
                            new P("ProGet instructs the browser to not cache files."),
                            new P("This will add the header value ", new I("\"Cache-Control: no-cache, no-store, max-age=0\"")) { Class = "small" }
                        )
                    ) { Hideable.ShowIf(ddCacheType, typeof(DoNotCacheCacheConfiguration).ToString()) },
                    new Hideable(new Div
                    (
                        new InfoBox
                        (
                            new P("Determine the length of time ProGet the browser to cache files. During this period, the browser loads the files from its local cache, speeding up page loads."),
                            new P("This will add the header value ", new I("\"Cache-Control: public, max-age=<timeout>\"")) { Class = "small" }
                        ),
                        new SlimFormField("Cache Duration", ddQuickAge),
                        new Hideable(new SlimFormField("Cache period (in seconds):", txtMaxAge, maxAgeValidator)) { Hideable.ShowIf(ddQuickAge, "Custom") }
                    )) { Hideable.ShowIf(ddCacheType, typeof(MaxAgeCacheConfiguration).ToString()) },
                    new Hideable(new Div(
                        new InfoBox(
                            new P("Specify a custom Cache-Control header."),
                            new P("See ", new A("MDN Web Docs for Cache-Control Settings") { Href = "https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Cache-Control" }, " for more information.") { Class = "small" }
                        ),
                        new SlimFormField("Cache-Control:", txtCustom, customCacheValidator)
                    )) { Hideable.ShowIf(ddCacheType, typeof(CustomCacheConfiguration).ToString()) },
                    new ActionButtonContainer(
                        closeModal,
                        new CloseModalButtonLink()
                    )
                ) { Class = "cache-header-configuration" }
            );
        }

        /// <summary>
        /// Includes the page's own stylesheet as a client resource.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/assets/setcacheheaderpage.cs.css"));
    }
}
