/*
 * Shared base for the web application's pages. Static helpers hand page-typed URL building to
 * HttpArgumentProvider. The constructor adds common head markup and client resources before any
 * derived constructor body runs. Derived pages inherit a notification bar, a top navigation bar
 * and a fixed current-user control.
 */
using System;
using System.Collections.Generic;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Resources;
using HttpArgumentProvider = Privobex.Web.HttpArgs.HttpArgumentProvider;

namespace Privobex.ProGet.WebApplication.Pages
{
    internal abstract class ProGetPageBase : PrivobexPageBase
    {
        /// <summary>
        /// The constraint limits these helpers to concrete page types with a public parameterless
        /// constructor. Every overload passes its arguments through unchanged and in the same
        /// order.
        /// </summary>
        protected static string BuildBaseUrl<TPage>()
            where TPage : ProGetPageBase, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>();
        }
        protected static string BuildBaseUrl<TPage>(KeyValuePair<string, object> arg)
            where TPage : ProGetPageBase, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg);
        }
        protected static string BuildBaseUrl<TPage>(KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2)
            where TPage : ProGetPageBase, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2);
        }
        protected static string BuildBaseUrl<TPage>(KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2, KeyValuePair<string, object> arg3)
            where TPage : ProGetPageBase, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3);
        }
        protected static string BuildBaseUrl<TPage>(KeyValuePair<string, object> arg1, KeyValuePair<string, object> arg2, KeyValuePair<string, object> arg3, KeyValuePair<string, object> arg4)
            where TPage : ProGetPageBase, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arg1, arg2, arg3, arg4);
        }
        /// <summary>
        /// Handles argument counts that the fixed overloads do not cover. C# prefers an applicable
        /// fixed-arity overload over the expanded params form, so calls with up to four arguments
        /// do not allocate an array here.
        /// </summary>
        protected static string BuildBaseUrl<TPage>(params KeyValuePair<string, object>[] arguments)
            where TPage : ProGetPageBase, new()
        {
            return HttpArgumentProvider.BuildUrl<TPage>(arguments);
        }

        /// <summary>
        /// Runs before each derived constructor body, so every page gets the charset meta tag and
        /// favicon link in its head.
        /// </summary>
        protected ProGetPageBase()
        {
            this.HeadContent.AddLiteral("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            this.HeadContent.AddLiteral("<link rel=\"icon\" type=\"image/x-icon\" href=\"/Resources/Images/favicon.ico\" />");
            // IsModal is read during base construction, so its answer cannot depend on anything a
            // derived constructor sets later. Exactly one of the two stylesheets is included.
            if (this.IsModal())
                this.IncludeClientResource(ClientResources.ModalCss);
            else
                this.IncludeClientResource(ClientResources.NonmodalCss);

            // These script resources are included on every page, whether or not it is modal.
            this.IncludeClientResource(PrivobexLibCR.jquery);
            this.IncludeClientResource(PrivobexLibWebCR.AH);
            this.IncludeClientResource(PrivobexLibWebCR.inedojq_frameddialog);
        }

        public override ISimpleControl GetNotificationBar()
        {
            return new NotificationBar();
        }
        public override ISimpleControl GetNavigationBar()
        {
            return new TopNavigationBar();
        }
        /// <summary>
        /// Sealed, so derived pages cannot replace it. Unlike the two overrides above, which build
        /// a new control on each call, this returns CurrentUserControl.Instance.
        /// </summary>
        public sealed override ISimpleControl GetCurrentUserControl()
        {
            return CurrentUserControl.Instance;
        }
    }
}
