/*
 * Shows a modal form for the current user's language, time zone, dark mode and live dictionary
 * edit mode; the last is visible only to holders of ManageServerSettings. Every input starts from
 * the user's stored UserConfig value. The Save click writes all four values back, invalidates
 * LanguageCache and closes the modal. When the user has no stored culture, GetSystemCulture works
 * out the server default so the dropdown still has a preselected entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Users
{
    [ModalPage]
    [CanonicalUrl("/users/preferences")]
    [PageTitle("User Preferences")]
    internal sealed class UserPreferencesPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<UserPreferencesPage>();

        protected override void CreateChildControls()
        {
            var selectCulture = UserConfig.CurrentCulture ?? GetSystemCulture();

            // Only active languages are offered, sorted by native name. An item starts selected
            // when its culture equals the resolved culture.
            var languages = LanguageInfo.GetLanguages()
                .Where(l => l.Active)
                .OrderBy(l => l.NativeName)
                .Select(l => new SelectListItem(l.NativeName, l.Culture, l.Culture == selectCulture))
                .Distinct();
            var ddlCurrentCulture = new SelectList(languages);

            var chkDictionaryEditMode = new AhCheckboxInput("Enabled")
            {
                Checked = UserConfig.DictionaryEditModeEnabled
            };

            // A free-text input with time-zone names for autocomplete. It starts from the user's
            // zone, or from the server's local zone when none is stored.
            var txtTimeZone = new AhTextInput
            {
                AutoCompleteValues = TimeZoneInfo.GetSystemTimeZones().Select(t => t.DisplayName),
                Title = TimeZoneInfo.Local.DisplayName,
                Value = UserConfig.TimeZone?.DisplayName ?? TimeZoneInfo.Local.DisplayName
            };

            var chkEnableDarkMode = new AhCheckboxInput("Enabled")
            {
                Checked = UserConfig.DarkMode,
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save"
            };
            btnSave.Click += () =>
            {
                UserConfig.CurrentCulture = ddlCurrentCulture.SelectedValue;
                UserConfig.DictionaryEditModeEnabled = chkDictionaryEditMode.Checked;
                // The trimmed text must equal a system time-zone display name exactly. Any other
                // text stores null.
                UserConfig.TimeZone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(t => t.DisplayName == txtTimeZone.Value.Trim());
                UserConfig.DarkMode = chkEnableDarkMode.Checked;
                // Runs after the new culture is stored, so the cache is cleared only once the new
                // settings are in place.
                LanguageCache.Invalidate();
                this.CloseModalWindow(true);
            };

            AhControls.Add(
                MainContent,
                new InfoBox(InfoBoxType.Information, new P("The settings on this page only apply to the currently logged-in user account, i.e. ", new B(WebUserContext.UserInfo.Name), ".")),
                new SlimFormField("Language:", ddlCurrentCulture),
                new SlimFormField("Timezone:", txtTimeZone),
                new SlimFormField("Dark Mode:", chkEnableDarkMode),
                new SlimFormField("Live Dictionary Edit Mode:", chkDictionaryEditMode) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageServerSettings) },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
        /// <summary>
        /// Resolves the default culture in order. First it uses the configured custom language's
        /// culture name, if that language is found. A blank setting or "en-US" in any letter case
        /// gives "en-US". Otherwise it takes the first language whose culture matches
        /// case-insensitively, ordered by System, and falls back to "en-US" when none matches. For
        /// example, a setting of "de-de" returns the list's own "de-DE" entry.
        /// </summary>
        private string GetSystemCulture()
        {
            int? customLanguageId = ProGetConfig.Web.CustomLanguageId;

            if (customLanguageId.HasValue)
            {
                var lang = DB.CustomLanguages_GetLanguage(customLanguageId);
                if (lang != null)
                {
                    return lang.Culture_Name;
                }
            }

            var cultureName = ProGetConfig.Web.Culture;
            if (string.IsNullOrWhiteSpace(cultureName) || string.Equals(cultureName, "en-US", StringComparison.OrdinalIgnoreCase))
            {
                return "en-US";
            }

            var lang2 = LanguageInfo.GetLanguages()
                .Where(l => string.Equals(l.Culture, cultureName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(l => l.System)
                .FirstOrDefault();

            return lang2?.Culture ?? "en-US";
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
