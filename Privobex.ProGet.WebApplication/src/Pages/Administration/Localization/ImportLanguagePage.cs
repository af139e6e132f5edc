/*
 * Imports an XML language file as a custom language. Import parses the upload and looks for a
 * non-system language with the same culture (case-insensitive) and native name (exact). On a clash
 * with no behavior chosen, it shows a conflict box offering Overwrite or Rename and stops.
 * Otherwise it creates or updates the language and closes the modal, opening that language's edit
 * page. All three buttons run the same local Import function with different behaviors.
 */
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

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[CanonicalUrl("/administration/localization/import-language")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.Administration_ManageLanguages)]
internal sealed class ImportLanguagePage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportLanguagePage>();

    protected override void CreateChildControls()
    {
        var ctlFile = new AhFileUpload();
        var pMessage = new P();
        var btnOverwrite = new PostBackButtonLink { InnerText = "Overwrite" };
        var btnRename = new PostBackButtonLink();
        // The conflict box stays hidden until Import finds a clash; the Rename label is filled in
        // at that point.
        var ctlExists = new InfoBox(InfoBoxType.Error, pMessage, new ActionButtonContainer(btnOverwrite, btnRename)) { Visible = false };

        // The conflict buttons rerun Import with an explicit behavior, so the clash no longer
        // stops the import.
        btnOverwrite.Click = () => Import(OverwriteBehavior.Overwrite);
        btnRename.Click = () => Import(OverwriteBehavior.Rename);

        this.MainContent.Add(
            ctlExists,
            new SlimFormField("XML language file:", ctlFile),
            new ActionButtonContainer(
                new PostBackButtonLink("Import", () => Import(OverwriteBehavior.None)) { Visible = !ctlExists.Visible },
                new CloseModalButtonLink()
            )
        );

        void Import(OverwriteBehavior behavior)
        {
            var data = RuntimeLocalizationDictionary.Load(ctlFile.UploadedFile, throwIfNotLanguage: true);
            // The stored name starts as the file's language name and changes only in the Rename
            // case.
            string? name = data.Language;

            var languages = LanguageInfo.GetLanguages().ToList();
            // The culture is compared ignoring case and the native name with the default exact
            // comparison, so "Deutsch" and "deutsch" do not clash.
            var existing = languages.FirstOrDefault(l => !l.System && l.Culture.Equals(data.Culture, StringComparison.OrdinalIgnoreCase) && l.NativeName.Equals(data.Language));
            int? modifyId = null;
            if (existing != null)
            {
                switch (behavior)
                {
                    // Nothing is written in this case; the Rename label is computed now so the
                    // user sees the exact name that will be used.
                    case OverwriteBehavior.None:
                        ctlExists.Visible = true;
                        pMessage.InnerText = $"A {data.Language} ({data.Culture}) custom language already exists.";
                        btnRename.InnerText = "Import as " + getUniqueName();
                        return;

                    case OverwriteBehavior.Overwrite:
                        // Passing the existing custom ID makes the database call update that
                        // language instead of creating a new one.
                        modifyId = existing.CustomId;
                        break;

                    case OverwriteBehavior.Rename:
                        name = getUniqueName();
                        break;
                }
            }

            // The returned ID is dereferenced without a null check and is used to open the edit
            // page.
            int langId = DB.CustomLanguages_CreateOrUpdateLanguage(data.Culture, name, true, data.ToXmlString(), modifyId)!.Value;
            this.CloseModalWindow(EditLanguagePage.BuildUrl(langId));

            // Appends an increasing counter to the original name until no non-system language of
            // the same culture uses it, e.g. with "Deutsch 1" present the result is "Deutsch 2".
            string getUniqueName()
            {
                int nonce = 1;
                string testName = $"{name} {nonce}";
                while (languages.Any(l => !l.System && l.Culture.Equals(data.Culture, StringComparison.OrdinalIgnoreCase) && l.NativeName.Equals(testName)))
                {
                    nonce++;
                    testName = $"{name} {nonce}";
                }

                return testName;
            }
        }
    }

    /// <summary>
    /// None means a first attempt, which stops on a clash; the other two values come from the
    /// conflict buttons.
    /// </summary>
    private enum OverwriteBehavior
    {
        None,
        Overwrite,
        Rename
    }
}
