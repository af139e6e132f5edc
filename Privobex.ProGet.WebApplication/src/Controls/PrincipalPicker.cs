/*
 * Renders a principal-selection widget and serves the two AJAX endpoints its client-side
 * PgPrincipalPicker script calls. At render time the control writes a JSON settings object holding
 * the URLs of FindPrincipals and PrincipalIcon, the type flags, the directory id and a selector
 * for the hidden field. The browser then sends typed text to FindPrincipals and requests icons
 * from PrincipalIcon by principal name. The selection returns to the server as the hidden field's
 * text, either one name or a comma-separated list, which SelectedPrincipal and SelectedPrincipals
 * read and write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.PrivobexLib;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class PrincipalPicker : Element
    {
        /// <summary>
        /// Holds the whole selection as text; every value property goes through this field, and the
        /// client script writes into it through its client id.
        /// </summary>
        private SimpleHiddenField hdnValue;

        public PrincipalPicker() : base("div")
        {
            this.hdnValue = new SimpleHiddenField
            {
                IsIdRequired = true
            };

            this.Controls.Add(this.hdnValue);
        }

        public PrincipalPickerFilter PrincipalTypeFilter { get; set; } = PrincipalPickerFilter.Any;
        /// <summary>
        /// Defaults to the web application's configured directory; it is sent to the client and
        /// comes back as the directoryId argument of both endpoints.
        /// </summary>
        public int DirectoryId { get; set; } = ProGetConfig.Web.UserDirectoryId;

        public string Value
        {
            get { return this.hdnValue.Value; }
            set { this.hdnValue.Value = value; }
        }

        public bool AllowMultiple { get; set; }

        public string SelectedPrincipal
        {
            get { return this.Value.NullIf(String.Empty); }
            set { this.Value = value; }
        }

        public IEnumerable<string> SelectedPrincipals
        {
            // Splits on commas and drops empty entries, so "a,,b" yields a and b, and an empty
            // value yields no names.
            get { return this.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
            // A null sequence is stored as an empty string; a name containing a comma would come
            // back split into two names on the next read.
            set { this.Value = String.Join(",", value ?? Enumerable.Empty<string>()); }
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            yield return this.GetSideBySideJavaScriptResource();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Returning early keeps a hidden picker from emitting its startup script as well as
            // its markup.
            if (!this.Visible)
                return;

            base.Render(writer);

            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$(function(){");
            writer.Write("PgPrincipalPicker(");
            // The cast turns the method group into a delegate whose three parameters the client
            // call must supply in order: directory id, filter text and type flags.
            Util.JavaScript.WriteJson(writer, new
            {
                url = DynamicHttpHandling.GetJavascriptDataUrl((Func<int, string, int, object>)FindPrincipals),
                iconUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(PrincipalIcon),
                principalTypes = (int)this.PrincipalTypeFilter,
                targetInput = "#" + this.hdnValue.ClientID,
                allowMultiple = this.AllowMultiple,
                directoryId = this.DirectoryId
            });

            writer.Write(");");
            writer.Write("});");
            writer.Write("</script>");
        }

        /// <summary>
        /// Emits the same markup and startup script as Render; the settings object here and in
        /// Render must be kept identical.
        /// </summary>
        public override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            base.WriteHtml(writer);

            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$(function(){");
            writer.Write("PgPrincipalPicker(");
            Util.JavaScript.WriteJson(writer, new
            {
                url = DynamicHttpHandling.GetJavascriptDataUrl((Func<int, string, int, object>)FindPrincipals),
                iconUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(PrincipalIcon),
                principalTypes = (int)this.PrincipalTypeFilter,
                targetInput = "#" + this.hdnValue.ClientID,
                allowMultiple = this.AllowMultiple,
                directoryId = this.DirectoryId
            });

            writer.Write(");");
            writer.Write("});");
            writer.Write("</script>");
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static object FindPrincipals(int directoryId, string filter, int principalTypes)
        {
            try
            {
                // Rejects the call before any directory is created or queried when there is no web
                // user context.
                if (!WebUserContext.IsAvailable)
                    throw new SecurityException();

                var directory = Factory.CreateUserDirectory(directoryId);
                IEnumerable<IUserDirectoryPrincipal> principals;

                // Only 1 and 2 select a narrower search; Any (3) and every other number fall
                // through to FindPrincipals.
                var filterType = (PrincipalPickerFilter)principalTypes;
                if (filterType == PrincipalPickerFilter.User)
                    principals = directory.FindUsers(filter);
                else if (filterType == PrincipalPickerFilter.Group)
                    principals = directory.FindGroups(filter);
                else
                    principals = directory.FindPrincipals(filter);

                // anonymous user might not be returned by directories other than the built-in one, so allow it to be selected if the string matches
                if (filterType != PrincipalPickerFilter.Group && !(directory is BuiltInUserDirectory) && Regex.IsMatch(UserDirectory.AnonymousUser.Name + UserDirectory.AnonymousUser.DisplayName, Regex.Escape(filter ?? string.Empty), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    // The escaped filter is matched case-insensitively as a substring of the name
                    // and display name joined together, so a null or empty filter always appends
                    // the anonymous user, and a filter spanning the join can match too.
                    principals = principals.Concat(new[] { UserDirectory.AnonymousUser });
                }

                // Each result's type is 1 for users and 2 for anything else, matching the User and
                // Group flag values.
                return new
                {
                    values = principals.Select(
                        (p, i) => new
                        {
                            name = p.Name,
                            displayName = p.DisplayName,
                            type = p is IUserDirectoryUser ? 1 : 2
                        }
                    )
                };
            }
            catch (Exception ex)
            {
                Type type = ex.GetType();
                // The LDAP exception is recognised by full type name, and its private messageOrKey
                // field is read by reflection from the base type; if that field is absent, the
                // value logs as empty.
                if (type.FullName == "Novell.Directory.Ldap.LdapLocalException")
                {
                    object messageOrKey = type.BaseType.GetField("messageOrKey", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(ex);
                    Logger.Log(MessageLevel.Error, ex.Message, "PrincipalSearch", string.Format("id: {0}, filter: {1}, types: {2}", directoryId, filter, principalTypes) + System.Environment.NewLine + messageOrKey + System.Environment.NewLine + ex.StackTrace);
                }
                else
                {
                    Logger.Log(MessageLevel.Error, ex.Message, "PrincipalSearch", string.Format("id: {0}, filter: {1}, types: {2}", directoryId, filter, principalTypes) + System.Environment.NewLine + ex.ToString());
                }

                // Rethrows after logging, keeping the original stack, so the caller still sees the
                // failure.
                throw;
            }
        }

        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void PrincipalIcon(HttpContext context)
        {
            if (!WebUserContext.IsAvailable)
                throw new SecurityException();

            string name = context.Request.QueryString["name"];
            string icon;

            // int.Parse throws if directoryId is missing from the query string or is not numeric.
            var dir = Factory.CreateUserDirectory(int.Parse(context.Request.QueryString["directoryId"]));
            var principal = dir.TryGetPrincipal(name);
            // Only groups get the group icon; users, other principal kinds and names that are not
            // found all get the user icon.
            if (principal is IUserDirectoryGroup)
                icon = "/resources/images/icons/principal-g.svg";
            else
                icon = "/resources/images/icons/principal-u.svg";

            context.Response.Redirect(icon);
        }
    }
}
