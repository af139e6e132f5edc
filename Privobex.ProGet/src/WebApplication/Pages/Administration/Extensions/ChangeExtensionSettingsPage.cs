/*
 * Lets an administrator choose the feed that extensions are fetched from and the folders for
 * extensions and their cache. The form is filled from the current extension settings. The Save
 * handler reads the controls back, writes all three settings, invalidates the configuration cache
 * and closes the modal.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Microsoft.AspNetCore.Http;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions;

[ModalPage]
[PageTitle("Change Extensions Settings")]
[CanonicalUrl("/administration/extensions/change-settings")]
[SecuredTaskRequired(ProGetSecuredTask.AdminExtensions)]
internal sealed class ChangeExtensionSettingsPage : ProGetSimplePage
{
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ChangeExtensionSettingsPage>();
    }

    protected override void CreateChildControls()
    {
        var ddExtensionsUrl = new Select(
            new Option("Privobex's Production Feed", "https://extensions-feed.example/upack/Extensions/", ProGetConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://extensions-feed.example/upack/Extensions", StringComparison.OrdinalIgnoreCase)),
            new Option("Privobex's Prerelease Feed", "https://extensions-feed.example/upack/PrereleaseExtensions/", ProGetConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://extensions-feed.example/upack/PrereleaseExtensions", StringComparison.OrdinalIgnoreCase)),
            new Option("Custom", "custom", !ProGetConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://extensions-feed.example/upack/Extensions", StringComparison.OrdinalIgnoreCase) && !ProGetConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://extensions-feed.example/upack/PrereleaseExtensions", StringComparison.OrdinalIgnoreCase))
        );

        // Prefilled with the stored URL even when a known feed is selected, so switching to Custom
        // starts from the current value.
        var txtCustomExtensionSource = new AhTextInput
        {
            Value = ProGetConfig.Extensions.UpdateFeedUrl
        };

        var txtExtensionsPath = new AhTextInput
        {
            Value = ProGetConfig.Extensions.ExtensionsPath
        };

        // The placeholder shows "System Default" while the stored cache path is empty.
        var txtCommonCachePath = new AhTextInput
        {
            Value = ProGetConfig.Extensions.CommonCachePath,
            Placeholder = "System Default"
        };

        // The custom URL field is shown only while the drop-down's value is "custom".
        this.MainContent.Add(
            new SlimFormField("Extension source:", ddExtensionsUrl),
            new Hideable(new SlimFormField("Custom source URL:", txtCustomExtensionSource)).Add(Hideable.ShowIf(ddExtensionsUrl, "custom")),
            new SlimFormField("Extensions path:", txtExtensionsPath),
            new SlimFormField("Cache path:", txtCommonCachePath),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // "custom" is a marker value, not a URL, so the typed URL is stored
                        // instead of the option value.
                        if (ddExtensionsUrl.SelectedValue == "custom")
                        {
                            ProGetConfig.Extensions.UpdateFeedUrl = txtCustomExtensionSource.Value;
                        }
                        else
                        {
                            ProGetConfig.Extensions.UpdateFeedUrl = ddExtensionsUrl.SelectedValue;
                        }

                        ProGetConfig.Extensions.ExtensionsPath = txtExtensionsPath.Value;
                        ProGetConfig.Extensions.CommonCachePath = txtCommonCachePath.Value;
                        // Runs after all three settings are written, so it follows every change
                        // made by this save.
                        ProGetConfig.InvalidateCache();

                        this.CloseModalWindow(true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
