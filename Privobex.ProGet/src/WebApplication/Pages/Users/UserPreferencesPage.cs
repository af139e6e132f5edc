/*
 * Shows a modal form where the signed-in user picks a display language, locale, time zone, dark
 * mode and, for administrators, live dictionary editing. CreateChildControls fills each control
 * from UserConfig and falls back to GetSystemCulture for the language when the user has none. The
 * Save handler writes every control back to UserConfig, invalidates the language cache and closes
 * the modal with a refresh flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Users;

[CanonicalUrl("/users/preferences")]
[ModalPage]
[PageTitle("User Preferences")]
internal sealed class UserPreferencesPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UserPreferencesPage>();

    protected override void CreateChildControls()
    {
        // The chosen value is compared exactly against each language's Culture string to preselect
        // the dropdown item.
        string selectCulture = UserConfig.CurrentCulture ?? this.GetSystemCulture();

        var distinctLanguages = LanguageInfo.GetLanguages()
            .Where(l => l.Active)
            .OrderBy(l => l.NativeName)
            .Select(l => new SelectListItem(l.NativeName, l.Culture, l.Culture == selectCulture))
            .Distinct();

        var ddlCurrentCulture = new SelectList(distinctLanguages);

        // The leading "Use Default" item carries an empty value, which Save turns into null and so
        // clears the stored locale.
        var threadCultures = new List<SelectListItem>
        {
            new SelectListItem("Use Default", "")
        };

        threadCultures.AddRange(CultureInfo.GetCultures(CultureTypes.AllCultures)
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .Select(c => new SelectListItem(c.Name, c.Name, c.Name == UserConfig.ThreadCulture)));

        var ddlThreadCulture = new SelectList(threadCultures.ToArray());

        var chkDictionaryEditMode = new AhCheckboxInput("Enabled")
        {
            Checked = UserConfig.DictionaryEditModeEnabled,
        };

        var txtTimeZone = new AhTextInput
        {
            AutoCompleteValues = TimeZoneInfo.GetSystemTimeZones().Select(t => t.DisplayName),
            Title = TimeZoneInfo.Local.DisplayName,
            Value = UserConfig.TimeZone?.DisplayName ?? TimeZoneInfo.Local.DisplayName
        };

        var chkEnableDarkMode = new AhCheckboxInput("Enabled")
        {
            Checked = UserConfig.DarkMode
        };

        var btnSave = new PostBackButtonLink() { InnerText = "Save" };

        btnSave.Click += () =>
        {
            UserConfig.CurrentCulture = ddlCurrentCulture.SelectedValue;
            UserConfig.ThreadCulture = AH.NullIf(ddlThreadCulture.SelectedValue, string.Empty);
            UserConfig.DictionaryEditModeEnabled = chkDictionaryEditMode.Checked;
            // The typed text is trimmed and matched exactly against display names; text that
            // matches no zone stores null.
            UserConfig.TimeZone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(t => t.DisplayName == txtTimeZone.Value.Trim());
            UserConfig.DarkMode = chkEnableDarkMode.Checked;
            LanguageCache.Invalidate();
            this.CloseModalWindow(true);
        };

        AhControls.Add(
            this.MainContent,
            new InfoBox(
                InfoBoxType.Normal,
                new P("The settings on this page only apply to the currently logged-in user account, i.e. ", new B(WebUserContext.UserInfo.Name), ".")
            ),
            new SlimFormField("Language:", ddlCurrentCulture),
            new SlimFormField("Locale:", ddlThreadCulture),
            new SlimFormField("Timezone:", txtTimeZone),
            new SlimFormField("Dark Mode:", chkEnableDarkMode),
            new SlimFormField("Live Dictionary Edit Mode:", chkDictionaryEditMode) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Administration_ConfigureProGet) },
            new ActionButtonContainer(btnSave, new CloseModalButtonLink())
        );
    }

    private string GetSystemCulture()
    {
        // A configured custom language wins when its record still exists; otherwise the configured
        // culture name decides.
        if (ProGetConfig.Web.CustomLanguageId != null)
        {
            var culture = DB.CustomLanguages_GetLanguage(ProGetConfig.Web.CustomLanguageId);
            if (culture != null)
                return culture.Culture_Name;
        }

        string cultureName = ProGetConfig.Web.Culture;
        if (string.IsNullOrWhiteSpace(cultureName) || string.Equals(cultureName, "en-US", StringComparison.OrdinalIgnoreCase))
            return "en-US";

        // OrderBy on the bool puts non-system entries first. For a configured "DE-de", the
        // matching entry's own "de-DE" spelling is returned, which matters because preselection
        // compares exactly. No match yields "en-US".
        return LanguageInfo.GetLanguages().Where(l => string.Equals(l.Culture, cultureName, StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.System).FirstOrDefault()?.Culture ?? "en-US";
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
