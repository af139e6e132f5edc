using System.Reflection;
using Privobex.ProGet;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Storage;

/// <summary>
/// Modal dialog, opened from the root storage path page, that edits the per-feed-type storage
/// paths (the ProGetConfig.Storage *Library settings, which default to folders under the root path).
/// </summary>
[ModalPage]
[PageTitle("Feed Type Storage Paths")]
[CanonicalUrl("/administration/storage/feed-type-paths")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class FeedTypeStoragePathPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<FeedTypeStoragePathPage>();

    protected override void CreateChildControls()
    {
        // Every public, static, writable string property of ProGetConfig.Storage whose name ends
        // in "Library" gets an input, so a new such setting appears here automatically. The
        // property name is the field label, and its value when the page is built is kept for
        // comparison on save.
        var settings = typeof(ProGetConfig.Storage).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.Name.EndsWith("Library") && p.PropertyType == typeof(string) && p.CanWrite)
            .Select(p => (Property: p, Current: (string?)p.GetValue(null), Input: new AhTextInput { Required = true, Value = (string?)p.GetValue(null) }))
            .ToList();

        this.MainContent.Add(InfoBox.Info(new P("Each feed type stores its files under the root storage path unless its path is overridden here.")));
        foreach (var s in settings)
            this.MainContent.Add(new SlimFormField(s.Property.Name + ":", s.Input));

        this.MainContent.Add(
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Only changed paths are written, so untouched types keep following the root path.
                        foreach (var s in settings)
                        {
                            var value = s.Input.Value.Trim();
                            // The comparison is exact and case-sensitive, so changing only the
                            // letter case still writes the setting.
                            if (value != s.Current)
                                s.Property.SetValue(null, value);
                        }

                        this.CloseModalWindow();
                    }
                ),
                new CloseModalButtonLink()
            )
        );

        base.CreateChildControls();
    }
}
