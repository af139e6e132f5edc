/*
 * Modal page for editing the root disk path of the default package storage. A required text input
 * is prefilled from ProGetConfig.Storage.PackagesRootPath. Save trims the entered text, writes it
 * back only when it differs from the current value, then closes the modal. A hollow gray button
 * opens the per-feed-type override page, and the close button leaves without saving.
 */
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

[ModalPage(Height = 250)]
[PageTitle("Root Storage Path")]
[CanonicalUrl("/administration/storage/feed-root-path")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class RootStoragePathPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RootStoragePathPage>();

    protected override void CreateChildControls()
    {
        var txtStoragePath = new AhTextInput
        {
            Required = true,
            Value = ProGetConfig.Storage.PackagesRootPath,
        };

        var content = this.MainContent;

        content.Add(
            InfoBox.Warning(new P("This is the base storage location on disk for packages, images, and assets managed by ProGet's default package storage.")),
            new SlimFormField("Root storage path:", txtStoragePath),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(
                        FeedTypeStoragePathPage.BuildUrl(),
                        "Feed Type overrides..."
                    )
                    {
                        Color = ButtonColor.Gray,
                        Hollow = true
                    }
                ),
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Trimming makes " D:\pkgs " and "D:\pkgs" the same path, so surrounding
                        // spaces never reach the stored setting.
                        var value = txtStoragePath.Value.Trim();
                        // The comparison is ordinal, so a change only in letter case still counts
                        // as different and is written; an unchanged value skips the assignment
                        // entirely.
                        if (value != ProGetConfig.Storage.PackagesRootPath)
                        {
                            ProGetConfig.Storage.PackagesRootPath = value;
                        }

                        this.CloseModalWindow();
                    }
                ),
                new CloseModalButtonLink()
            )
        );

        // The base implementation runs only after the form controls have been added to
        // MainContent.
        base.CreateChildControls();
    }
}
