/*
 * Lists the components of one installed extension, grouped by component base type. The page also
 * shows a banner, breadcrumbs back to administration and the extensions overview, and a button
 * that opens the delete modal. The extension is found by matching the query-string name, ignoring
 * case, against GetExtensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.Extensibility;
using Privobex.ProGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(SecuredTask.ManageServerSettings)]
    [CanonicalUrl("/administration/extensions/extension")]
    internal sealed class ExtensionDetailsPage : SharedSimplePage
    {
        /// <summary>
        /// Read from the query string; BuildUrl writes it under the property name.
        /// </summary>
        [QueryStringArgument]
        public string ExtensionName { get; set; }

        public static string BuildUrl(string extensionName)
        {
            return HttpArgumentProvider.BuildUrl<ExtensionDetailsPage>(SimplePageBase.Arg(nameof(ExtensionName), extensionName));
        }

        protected override void CreateChildControls()
        {
            this.Title = this.ExtensionName + " Extension";

            // string.Equals accepts null on either side, so a missing name simply fails to match.
            // An unknown or missing name throws here instead of rendering an empty page.
            var extension = GetExtensions().FirstOrDefault(e => string.Equals(e.Name, this.ExtensionName, StringComparison.OrdinalIgnoreCase));
            if (extension == null)
                throw new InvalidOperationException("Invalid extension name.");

            // Groups are keyed on the short name of the component base type, ignoring case, and
            // sorted by that key. All components that derive from one base type end up in one
            // titled table.
            var allComponents = extension.AllComponents
                .GroupBy(c => c.ComponentBaseType.Name, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key);

            var main = new ContentContainer();

            var deprecatedComponents = new HashSet<Type>();

            main.Controls.Add(new ExtensionDetailsTabs(extension, ExtensionDetailsTabs.SelectedTab.Components));

            foreach (var group in allComponents)
            {
                // Each row's label comes from AH.CoalesceString over the component's Name and its
                // type name, and rows are sorted by that label. A null description becomes empty
                // text.
                var table = new StyledTable(
                    from c in @group
                    let name = AH.CoalesceString(c.Name, c.ComponentType.Name)
                    orderby name
                    select new StyledTableRow(name, c.Description ?? string.Empty)
                );

                var title = deprecatedComponents.Contains(group.FirstOrDefault().ComponentBaseType) ? group.Key + " (Legacy)" : group.Key;

                main.Controls.Add(
                    new TitledContainer(title,
                        table
                    )
                );
            }

            // The delete button opens DeleteExtensionPage as a modal for this same extension name.
            main.Controls.Add(
                new ActionButtonContainer(
                    new OpenModalButtonLink(DeleteExtensionPage.BuildUrl(ExtensionName), "Delete Extension") {
                        Classes = { "button", "solid", "red" }
                    }
                )
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb()
                        {
                            { "Administration", AdminOverviewBuildUrl() },
                            { "Extensions", ExtensionsOverviewPage.BuildUrl() }
                        },
                        new H1(this.Title)
                    )
                ),
                main
            );
        }

        internal sealed class ExtensionDetailsTabs : Privobex.Web.Controls.SimpleHtml.Div
        {
            public ExtensionDetailsTabs(PrivobexExtension extension, SelectedTab selectedTab)
            {
            }

            public enum SelectedTab
            {
                Components
            }
        }
    }
}
