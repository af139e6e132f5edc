/*
 * Modal page that lists credential types supplied by extensions, each linking to the edit page.
 * The list can optionally be narrowed to given script aliases. Entries are sorted by title, and
 * when exactly one type remains the page redirects straight to its editor.
 */
using System;
using System.Linq;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using System.Reflection;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Credentials
{
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecureResources)]
    [ModalPage]
    [CanonicalUrl("/administration/credentials/select-type")]
    [PageTitle("Select Credential Type")]
    internal sealed class SelectCredentialTypePage : ProGetSimplePageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string[] CredentialAliasFilter { get; set; }

        /// <summary>
        /// The argument names match the query-string properties above, so the page reads them back
        /// on load.
        /// </summary>
        public static string BuildUrl(string returnUrl = null, string[] credentialAliasFilter = null)
        {
            return HttpArgumentProvider.BuildUrl<SelectCredentialTypePage>(
                Arg("ReturnUrl", returnUrl),
                Arg("CredentialAliasFilter", credentialAliasFilter)
            );
        }

        protected override void CreateChildControls()
        {
            // Each ResourceCredentials component yields its edit URL (carrying ReturnUrl), name,
            // description and ScriptAlias. A null filter keeps every type. Otherwise a type is
            // kept only if its alias appears in CredentialAliasFilter.
            var items =
                (from c in ExtensionsManager.GetComponentsByBaseClass<ResourceCredentials>()
                 let attr = c.ComponentType.GetCustomAttribute<ScriptAliasAttribute>()
                 select new
                 {
                     Component = c,
                     Item = new
                     {
                         Url = EditCredentialPage.BuildUrl(null, c.ComponentType, this.ReturnUrl),
                         Title = c.Name,
                         c.Description,
                         attr.Alias
                     }

                 }).Where(i => this.CredentialAliasFilter == null || this.CredentialAliasFilter.Contains(i.Item.Alias))
                 .OrderBy(i => i.Item.Title)
                 .Select(i => i.Item)
                 .ToList();

            // A single match skips the picker. With zero matches, an empty pick list is shown.
            if (items.Count == 1)
            {
                this.RedirectAndCompleteRequest(items[0].Url);
            }
            else
            {
                MainContent.Add(
                    new PickList(items.Select(i => new PickListItem(i.Url, i.Title, i.Description))),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            }
        }
    }
}
