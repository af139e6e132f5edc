/*
 * Modal page that lets a feed manager choose how an asset item's Cache-Control behaviour is
 * configured: inherited, do-not-cache, a max-age in seconds, or a custom header value.
 * CreateChildControlsAsync loads the item and rebuilds the current choice from its stored cache
 * XML to preselect the dropdowns and text boxes. It then wires two server validators and a Save
 * postback that serialize the chosen configuration back onto the item. Hideable panels show only
 * the inputs that match the selected cache type.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using static Privobex.ProGet.WebApplication.Extensions;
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

namespace Privobex.ProGet.WebApplication.Pages.Assets;

/// <summary>
/// Opens as a modal dialog and requires the ManageFeed task; IScopedByFeed below exposes the
/// query-string FeedId as the feed this request is scoped to.
/// </summary>
[ModalPage(MinimumHeight = 300, MinimumWidth = 640)]
[CanonicalUrl("/asset-properties/cache-header")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class SetCacheHeaderPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public int AssetItemId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;    

    /// <summary>
    /// Builds this page's URL with both ids as query-string arguments, which the
    /// QueryStringArgument properties read back when the page loads.
    /// </summary>
    public static string BuildUrl(int feedId, int assetItemId)
    {
        return HttpArgumentProvider.BuildUrl<SetCacheHeaderPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(AssetItemId), assetItemId)
        );
    }        

    protected override async Task CreateChildControlsAsync()
    {
        // Loads the item by id only; the feed check below ties it to the FeedId the request was
        // authorized for.
        var feedAssetXml = await DB.Assets_GetItemAsync(this.AssetItemId, ItemPath: null, FeedId: null);
        var (asset, metadata, directory, parentDirs) = AssetFeed.GetAssetItemFromXml(feedAssetXml);
        // A missing item and an item from another feed both give 404, so a FeedId in the URL
        // cannot be used to edit an asset of a different feed.
        if(asset == null || asset.Feed_Id != FeedId)
        {
            throw new HttpException(404, "Asset feed not found.");
        }
        this.Title = $"Set {asset.AssetItem_Name} Cache Header";

        // The stored XML decides which options and inputs start selected; a null currentConfig
        // selects "(inherited)".
        Persistence.TryDeserializeFromPersistedObjectXml<CacheConfiguration>(asset.CacheConfiguration_XML, out var currentConfig, true);

        // Option values are full type names from typeof(...).ToString(); the validators, the Save
        // handler and the ShowIf panels compare against the same strings, so all of them must stay
        // in step.
        var ddCacheType = new Select(
            new Option("(inherited)", value: null, currentConfig == null),
            new Option("Do Not Cache", typeof(DoNotCacheCacheConfiguration).ToString(), currentConfig is DoNotCacheCacheConfiguration),
            new Option("Browser Cache TTL", typeof(MaxAgeCacheConfiguration).ToString(), currentConfig is MaxAgeCacheConfiguration),
            new Option("Custom Cache-Control Header", typeof(CustomCacheConfiguration).ToString(), currentConfig is CustomCacheConfiguration)
        )
        { IsIdRequired = true };

        var currentMaxAge = currentConfig as MaxAgeCacheConfiguration;
        var currentConfigAsMaxAge = currentConfig is MaxAgeCacheConfiguration;
        // A preset is preselected only when the stored max-age equals it exactly: 30*60 = 1800,
        // 14*24*60*60 = 1209600, 365*24*60*60 = 31536000; any other stored value, such as 600,
        // selects Custom and appears in txtMaxAge.
        var ddQuickAge = new Select(
            new Option("Short (30 Minutes)", "1800", currentConfigAsMaxAge && currentMaxAge?.MaxAge == 30 * 60),
            new Option("Medium (2 Weeks)", "1209600", currentConfigAsMaxAge && currentMaxAge?.MaxAge == 14 * 24 * 60 * 60),
            new Option("Long (1 year)", "31536000", currentConfigAsMaxAge && currentMaxAge?.MaxAge == 365 * 24 * 60 * 60),
            new Option("Custom", "Custom", currentConfigAsMaxAge && currentMaxAge?.MaxAge is not 30 * 60 and not 14 * 24 * 60 * 60 and not 365 * 24 * 60 * 60)
        )
        { IsIdRequired = true };

        // Filled only for a stored max-age configuration; for any other configuration it starts
        // empty.
        var txtMaxAge = new AhTextInput
        {
            Value = currentConfigAsMaxAge ? currentMaxAge?.MaxAge.ToString() : null,
            Type = ValidationType.WholeNumber
        };

        var currentTxtCustom = currentConfig as CustomCacheConfiguration;
        var txtCustom = new AhTextInput
        {
            Value = currentTxtCustom?.CacheControl
        };

        // Checks the seconds box only when the type is max-age and Custom is chosen; a blank box
        // fails, as does text that int.TryParse rejects, such as "1.5" or a number beyond int
        // range.
        var cvCacheConfigMaxAge = new SimpleServerValidator(() =>
        {
            if(ddCacheType.SelectedValue == typeof(MaxAgeCacheConfiguration).ToString() && ddQuickAge.SelectedValue == "Custom")
            {
                if(string.IsNullOrWhiteSpace(txtMaxAge.Value))
                {
                    return new ValidationResults(false, "Please enter a value for Cache Period");
                }

                if(!int.TryParse(txtMaxAge.Value, out _))
                {
                    return new ValidationResults(false, "Cache Period must be an integer value");
                }
            }

            return new ValidationResults(true);
        });

        // A custom Cache-Control value must be non-blank; the other types pass regardless of
        // txtCustom.
        var cvCacheConfigCustom = new SimpleServerValidator(() =>
        {
            return ddCacheType.SelectedValue == typeof(CustomCacheConfiguration).ToString() && string.IsNullOrWhiteSpace(txtCustom.Value)
                    ? new ValidationResults(false, "Please enter a Cache-Control value.")
                    : new ValidationResults(valid: true);
        });


        var savePbl = new PostBackButtonLink("Save", () =>
        {
            // IsValid gates the save, so int.Parse on txtMaxAge only runs after
            // cvCacheConfigMaxAge has accepted it.
            if (this.IsValid)
            {
                // Stays empty when "(inherited)" is selected, since no branch matches, and that
                // empty string is what gets stored.
                string serializedConfig = "";
                if (ddCacheType.SelectedValue == typeof(DoNotCacheCacheConfiguration).ToString())
                {
                    serializedConfig = Persistence.SerializeToPersistedObjectXml(new DoNotCacheCacheConfiguration());
                }
                else if (ddCacheType.SelectedValue == typeof(MaxAgeCacheConfiguration).ToString())
                {
                    // Preset option values are already second counts, so a preset such as
                    // "1209600" parses directly; Custom takes the typed number instead.
                    serializedConfig = Persistence.SerializeToPersistedObjectXml(new MaxAgeCacheConfiguration
                    {
                        MaxAge = ddQuickAge.SelectedValue != "Custom"
                            ? int.Parse(ddQuickAge.SelectedValue)
                            : int.Parse(txtMaxAge.Value)
                    });
                }
                else if (ddCacheType.SelectedValue == typeof(CustomCacheConfiguration).ToString())
                {
                    serializedConfig = Persistence.SerializeToPersistedObjectXml(new CustomCacheConfiguration
                    {
                        CacheControl = txtCustom.Value
                    });
                }

                // Only the cache XML is passed along with the ids; afterwards the modal closes,
                // passing true.
                DB.Assets_CreateOrUpdateItem(
                    feedId: asset.Feed_Id,
                    AssetItemId: asset.AssetItem_Id,
                    CacheConfiguration_XML: serializedConfig
                );
                this.CloseModalWindow(true);
            }
        });

        // Each Hideable shows only when ddCacheType's value matches its type name, and the seconds
        // field also requires Custom in ddQuickAge; each validator sits in the field it checks.
        MainContent.Add(
            new Div(
                new SlimFormField("Cache type:", ddCacheType),
                new Hideable(new Div(new InfoBox(default(InfoBoxType), new P("Inherit from parent folder")))).With(Hideable.ShowIf(ddCacheType, string.Empty)),
                new Hideable(new InfoBox(default(InfoBoxType), new P("ProGet instructs the browser to not cache files."), new P("This will add the header value ", new I("\"Cache-Control: no-cache, no-store, max-age=0\"")) { Class = "small" }))
                    .With(Hideable.ShowIf(ddCacheType, typeof(DoNotCacheCacheConfiguration).ToString())),
                new Hideable(new Div(
                    new InfoBox(default(InfoBoxType), new P("Determine the length of time ProGet the browser to cache files. During this period, the browser loads the files from its local cache, speeding up page loads."),
                                new P("This will add the header value ", new I("\"Cache-Control: public, max-age=<timeout>\"")) { Class = "small" }),
                    new SlimFormField("Cache Duration", ddQuickAge),
                    new Hideable(new SlimFormField("Cache period (in seconds):", txtMaxAge, cvCacheConfigMaxAge)).With(Hideable.ShowIf(ddQuickAge, "Custom"))
                 )).With(Hideable.ShowIf(ddCacheType, typeof(MaxAgeCacheConfiguration).ToString())),
                new Hideable(new Div(
                    new InfoBox(default(InfoBoxType), new P("Specify a custom Cache-Control header."), new P("See ", new A("MDN Web Docs for Cache-Control Settings") { Href = "https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Cache-Control" }, " for more information.") { Class = "small" }),
                   new SlimFormField("Cache-Control:", txtCustom, cvCacheConfigCustom)
                )).With(Hideable.ShowIf(ddCacheType, typeof(CustomCacheConfiguration).ToString())),
                new ActionButtonContainer(savePbl, new CloseModalButtonLink())
            )
            { Class = "cache-header-configuration" }
        );
    }

    /// <summary>
    /// Registers the page's own stylesheet as a client resource.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/assets/setcacheheaderpage.cs.css"));
    }
}
