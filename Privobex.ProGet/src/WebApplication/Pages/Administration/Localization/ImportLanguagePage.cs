/*
 * Imports an uploaded XML language file as a custom language, inside a modal. An existing
 * non-system language with the same culture and native name stops the plain Import. The page then
 * shows a warning whose Overwrite and Rename buttons run the same import again with that behavior.
 * A successful save closes the modal and opens the edit page for the stored language id.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Localization;

[ModalPage]
[CanonicalUrl("/administration/localization/import-language")]
[SecuredTaskRequired(ProGetSecuredTask.ManageLanguages)]
internal sealed class ImportLanguagePage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportLanguagePage>();

    protected override void CreateChildControls()
    {
        // These locals are assigned inside the control tree so that the ImportLanguage closures
        // can read and change them on postback.
        AhFileUpload ctlFile = null;
        InfoBox ctlExists = null;
        P pMessage;
        PostBackButtonLink btnRename = null;

        AhControls.Add(
            this.MainContent,
            ctlExists = new InfoBox(
                InfoBoxType.Warning,
                pMessage = new P(),
                new ActionButtonContainer(
                    new PostBackButtonLink()
                    {
                        InnerText = "Overwrite",
                        Click = () => ImportLanguage(OverwriteBehavior.Overwrite)
                    },
                    btnRename = new PostBackButtonLink()
                    {
                        Click = () => ImportLanguage(OverwriteBehavior.Rename)
                    }
                )
            )
            { Visible = false },
            new SlimFormField("XML language file:", ctlFile = new AhFileUpload()),
            new ActionButtonContainer(
                new PostBackButtonLink("Import", () => ImportLanguage(OverwriteBehavior.None)) { Visible = !ctlExists.Visible },
                new CloseModalButtonLink()
            )
        );

        void ImportLanguage(OverwriteBehavior behavior)
        {
            // The loader is asked to throw on entries it does not know, so such a file is rejected
            // before anything is saved.
            var data = RuntimeLocalizationDictionary.Load(ctlFile.UploadedFile, throwExceptionOnUnknownEntry: true);

            List<LanguageInfo> languages = LanguageInfo.GetLanguages().ToList();
            // Culture is compared ignoring case, but the native name uses the default ordinal,
            // case-sensitive string comparison.
            var existing = languages.FirstOrDefault(l => !l.System && l.Culture.Equals(data.Culture, StringComparison.OrdinalIgnoreCase) && l.NativeName.Equals(data.Language));

            int? customLanguageId = null;
            var name = data.Language;

            if (existing != null)
            {
                switch (behavior)
                {
                    case OverwriteBehavior.None:
                        // Without a chosen behavior, a conflict only reveals the warning and
                        // labels the rename button, and nothing is saved.
                        ctlExists.Visible = true;
                        pMessage.InnerText = $"A {data.Language} ({data.Culture}) custom language already exists.";
                        btnRename.InnerText = $"Import as {GetTestName()}";
                        return;
                    case OverwriteBehavior.Overwrite:
                        // Overwrite passes the existing id so the call targets that language's
                        // record.
                        customLanguageId = existing.CustomId;
                        break;
                    case OverwriteBehavior.Rename:
                        name = GetTestName();
                        break;
                }
            }

            // The returned id is dereferenced with .Value to build the edit page URL.
            customLanguageId = DB.CustomLanguages_CreateOrUpdateLanguage(data.Culture, name, Privobex.Data.YNIndicator.Yes, data.ToXmlString(), customLanguageId);
            this.CloseModalWindow(EditLanguagePage.BuildUrl(customLanguageId.Value));

            string GetTestName()
            {
                // Numbering starts at 1 and rises until no non-system language of this culture has
                // that name, so with "Deutsch 1" and "Deutsch 2" taken it returns "Deutsch 3".
                var testName = $"{name} {1}";
                var increment = 1;
                while (languages.Any(l => !l.System && l.Culture.Equals(data.Culture, StringComparison.OrdinalIgnoreCase) && l.NativeName.Equals(testName)))
                {
                    increment++;
                    testName = $"{name} {increment}";
                }
                return testName;
            }
        }
    }

    /// <summary>
    /// Selects how ImportLanguage reacts when a matching custom language already exists.
    /// </summary>
    private enum OverwriteBehavior
    {
        None,
        Overwrite,
        Rename
    }
}
