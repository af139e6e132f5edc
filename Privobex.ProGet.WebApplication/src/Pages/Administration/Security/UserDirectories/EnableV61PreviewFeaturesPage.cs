/*
 * Shows a modal that explains the newer security features and offers to switch to them. Its
 * postback moves the instance from a single configured user directory to the multi-directory
 * model. It passes the configured directory id to the privilege copy, enables that directory,
 * resets the configured id to 0, clears the security and config caches, and then closes the modal
 * with the directory management page as its target.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories
{
    [ModalPage]
    [PageTitle("Enable ProGet 6.1 Preview Features")]
    [CanonicalUrl("/administration/security/enable-61-preview")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageUsers)]
    internal sealed class EnableV61PreviewFeaturesPage : ProGetSimplePageBase
    {
        internal const string ResetCommand = "ProGet.Service.exe resetadminpassword";

        [QueryStringArgument(IsOptional = true)]
        public string SkipPreviewRedirectUrl { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public bool TargetTop { get; set; }

        /// <summary>
        /// TargetTop is written under the literal name "TargetTop", which matches the property
        /// name, just as nameof does for the other argument, so both optional query arguments map
        /// back onto their properties.
        /// </summary>
        public static string BuildUrl(bool targetTop, string skipPreviewRedirectUrl)
        {
            return HttpArgumentProvider.BuildUrl<EnableV61PreviewFeaturesPage>(
                Arg("TargetTop", targetTop),
                Arg(nameof(SkipPreviewRedirectUrl), skipPreviewRedirectUrl)
            );
        }


        /// <summary>
        /// Omits TargetTop, so the page gets the default false and the skip link opens in the
        /// current frame.
        /// </summary>
        public static string BuildUrl(string skipPreviewRedirectUrl)
        {
            return HttpArgumentProvider.BuildUrl<EnableV61PreviewFeaturesPage>(
                Arg(nameof(SkipPreviewRedirectUrl), skipPreviewRedirectUrl)
            );
        }

        protected override void CreateChildControls()
        {
            // The skip button is hidden when no redirect URL was given. With TargetTop set, its
            // "_top" target loads the URL in the whole browser window instead of inside the modal.
            this.MainContent.Add(
                InfoBox.Info(
                    new P("Starting in v6.1, ProGet's security features will be simplified and easier to manage. In addition to an improved UI, administrators will be able to enable multiple user directories at once instead of having to choose one and potentially getting \"locked out\" of the instance."),
                    new P("We recommend enabling these features now, as it makes switching to Active Directory / LDAP much simpler, and there is very little risk. You can also switch back. See ", PrivobexDocsLink.ActiveDirectory("Active Directory", null), " documentation to learn more.")
                ),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(this.SkipPreviewRedirectUrl, "Skip Preview...")
                        {
                            Color = ButtonColor.Tertiary,
                            Solid = true,
                            Visible = !string.IsNullOrEmpty(this.SkipPreviewRedirectUrl),
                            Target = this.TargetTop ? "_top" : null
                        }
                    ),
                    new PostBackButtonLink(
                        "Enable New Features (Recommended)",
                        () =>
                        {
                            // The configured directory id is read here and on the next line before
                            // it is reset to 0. If the reset moved above these calls, both would
                            // receive 0.
                            DB.Security_CopyPrivileges((int)ProGetConfig.Web.UserDirectoryId, null);
                            DB.UserDirectories_SetEnabled((int)ProGetConfig.Web.UserDirectoryId, true);
                            ProGetConfig.Web.UserDirectoryId = 0;
                            // Both caches are cleared only after the database and config writes,
                            // so later reads see the enabled directory and the zeroed id instead
                            // of stale cached values.
                            WebSecurity.ClearCache();
                            ProGetConfig.InvalidateCache();
                            this.CloseModalWindow(ManageUserDirectoriesPage61.BuildUrl());
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
