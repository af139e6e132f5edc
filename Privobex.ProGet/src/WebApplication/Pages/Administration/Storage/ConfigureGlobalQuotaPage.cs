using Privobex.ProGet;
using Privobex.ProGet.Data;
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
/// Modal dialog that edits the global storage quota (ProGetConfig.Storage.GlobalQuota) shown on the
/// storage overview page; an empty value removes the quota.
/// </summary>
[ModalPage(Height = 250)]
[PageTitle("Configure Global Quota")]
[CanonicalUrl("/administration/storage/config-quota")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class ConfigureGlobalQuotaPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureGlobalQuotaPage>();

    protected override void CreateChildControls()
    {
        var txtQuota = new AhTextInput
        {
            Value = ProGetConfig.Storage.GlobalQuota,
            Placeholder = "e.g. 500 GB",
            ServerValidate = val => StorageQuotaSize.TryParse(val, out _) ? true : new ValidationResults(false, "Specify a size in MB, GB, or TB.")
        };

        this.MainContent.Add(
            InfoBox.Info(new P("A global storage quota limits the total size of all feeds; leave it empty for no limit.")),
            new SlimFormField("Global quota:", txtQuota),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // Trimming makes input of only spaces count as empty.
                        var value = txtQuota.Value?.Trim();
                        // An empty value removes the quota. Any other value is stored as
                        // StorageQuotaSize formats it, not as typed. Parse relies on
                        // ServerValidate having already accepted the text.
                        ProGetConfig.Storage.GlobalQuota = string.IsNullOrEmpty(value) ? null : StorageQuotaSize.Parse(value).ToString();
                        this.CloseModalWindow();
                    }
                ),
                new CloseModalButtonLink()
            )
        );

        base.CreateChildControls();
    }
}
