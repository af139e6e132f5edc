/*
 * Base class for these administration pages. It adds static helpers that forward to the admin
 * overview URL, the security check, service status, the extension list and date formatting. It
 * also builds side-by-side stylesheet and script paths from a page's type name. The nested
 * KnockoutContainer and SmallDeleteActionButton subclasses only forward to their base
 * constructors, which lets derived pages use those controls by short name.
 */
using System;
using System.Collections.Generic;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Extensibility;
using Privobex.Web.PageFree;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.ProGet;
using Privobex.Web.Controls;

namespace Privobex.Common.WebApplication.Pages
{
    internal abstract class SharedSimplePage : ProGetSimplePageBase
    {
        protected static string AdminOverviewBuildUrl() => Privobex.ProGet.WebApplication.Pages.Administration.AdministrationOverviewPage.BuildUrl();

        protected static bool HasAdminPrivileges => WebUserContext.IsAuthorizedForTask(SecuredTask.ManageServerSettings);

        /// <summary>
        /// True only when the warning is not turned off in configuration and the service reports
        /// Stopped. Any other service status does not count.
        /// </summary>
        protected static bool ShowServiceWarning => !ProGetConfig.Web.IgnoreServiceWarning && WUtil.Service.GetStatus().Status == System.ServiceProcess.ServiceControllerStatus.Stopped;

        protected static IEnumerable<PrivobexExtension> GetExtensions() => ExtensionsManager.GetExtensions();

        protected static string FormatUtcDateTime(DateTime? dateTime) => WUtil.FormatUtcDateTime(dateTime, DateTimeFormat.Full);

        protected static string FormatShortDateTime(DateTime? dateTime) => WUtil.FormatUtcDateTime(dateTime, DateTimeFormat.Short);

        protected static string FormatFriendlyUserActionTime(string user, DateTime? dateTime, DateTimeFormat format = DateTimeFormat.Full) => WUtil.FormatFriendlyUserActionTime(user, dateTime, format);

        /// <summary>
        /// Takes everything after the first ".WebApplication." in the full type name, turns dots
        /// into slashes, appends .cs and lowercases the result. For example,
        /// Privobex.Common.WebApplication.Pages.SharedSimplePage gives /pages/sharedsimplepage.cs.
        /// A type whose full name lacks that segment throws.
        /// </summary>
        public static string GetResourcePath(Type type)
        {
            var fullName = type.FullName;
            int index = fullName.IndexOf(".WebApplication.");
            if (index < 0)
                throw new InvalidOperationException("Type must be in namespace Privobex.Hedgehog.WebApplication");

            var path = fullName.Substring(index + ".WebApplication.".Length).Replace(".", "/") + ".cs";
            return "/" + path.ToLower();
        }

        /// <summary>
        /// Appends .css to that path, so ExtensionsOverviewPage loads
        /// /pages/administration/extensions/extensionsoverviewpage.cs.css. It uses the runtime
        /// type, so each derived page gets its own file.
        /// </summary>
        protected StylesheetResource GetSideBySideStyleSheetResource() => new StylesheetResource(GetResourcePath(this.GetType()) + ".css");

        protected JavascriptResource GetSideBySideJavascriptResource() => new JavascriptResource(GetResourcePath(this.GetType()) + ".js");

        protected sealed class KnockoutContainer : Privobex.ProGet.WebApplication.Controls.KnockoutContainer
        {
            public KnockoutContainer(Privobex.Web.PageFree.IPrivobexPage page)
                : base(page)
            {
            }
        }

        protected sealed class SmallDeleteActionButton : Privobex.ProGet.WebApplication.Controls.SmallDeleteActionButton
        {
            public SmallDeleteActionButton(ActionHandlerDirective actionHandler)
                : base(actionHandler)
            {
            }

            public SmallDeleteActionButton(ActionHandlerDirective actionHandler, string confirmationMessage)
                : base(actionHandler, confirmationMessage)
            {
            }
        }
    }
}
