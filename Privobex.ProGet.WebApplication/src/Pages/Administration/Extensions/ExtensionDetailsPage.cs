/*
 * Renders the administration view of one extension: a breadcrumb banner, a tab strip, one titled
 * table per component category, and a button that opens DeleteExtensionPage in a modal for the
 * same name. The extension is looked up by the name in the query string. Its components are
 * grouped by the name of their base type, and each group lists component names with their
 * descriptions.
 */
using System;
using System.Linq;
using Privobex.Extensibility;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(ProGetSecuredTask.Inheritable)]
    [CanonicalUrl("/administration/extensions/extension")]
    internal sealed class ExtensionDetailsPage : ProGetSimplePage
    {
        [QueryStringArgument]
        public string ExtensionName { get; set; } = null!;

        public static string BuildUrl(string extensionName) => HttpArgumentProvider.BuildUrl<ExtensionDetailsPage>(Arg(nameof(ExtensionName), extensionName));

        protected override void CreateChildControls()
        {
            this.Title = this.ExtensionName + " Extension";

            // An unknown name stops rendering with an InvalidOperationException instead of showing
            // an empty page.
            var extension = ExtensionsManager.GetExtensions().FirstOrDefault(e => string.Equals(e.Name, this.ExtensionName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Invalid extension name.");

            // Categories are keyed by ComponentBaseType.Name ignoring case and sorted by that key,
            // so each titled table below covers one base type.
            var allComponentCategories = extension
                .AllComponents
                .GroupBy(c => c.ComponentBaseType.Name, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key);

            var container = new ContentContainer();
            container.Controls.Add(new ExtensionDetailsTabs(extension, ExtensionDetailsTabs.SelectedTab.Components));

            foreach (var group in allComponentCategories)
            {
                // The shown name comes from AH.CoalesceString over the component's Name and its
                // type's Name. Rows are sorted by that name, and a null Description becomes an
                // empty cell.
                var table = new StyledTable(
                    group.Select(c => new { c, name = AH.CoalesceString(c.Name, c.ComponentType.Name) })
                         .OrderBy(a => a.name)
                         .Select(a => new StyledTableRow(a.name, a.c.Description ?? string.Empty))
                );
                var title = group.Key;
                container.Controls.Add(
                    new TitledContainer(title, table)
                );
            }

            // Passes the query-string name on unchanged, so the delete page repeats the same
            // case-insensitive lookup.
            container.Controls.Add(
                new ActionButtonContainer(
                    new OpenModalButtonLink(DeleteExtensionPage.BuildUrl(this.ExtensionName), "Delete Extension")
                        { Classes = { "button", "solid", "red" } }
                )
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb
                        {
                            { "Administration", AdministrationOverviewPage.BuildUrl() },
                            { "Extensions", ExtensionsOverviewPage.BuildUrl() }
                        },
                        new H1(this.Title)
                    )
                ),
                container
            );
        }

        /// <summary>
        /// Takes the extension and the tab to mark as selected; Components is the only SelectedTab
        /// value.
        /// </summary>
        internal sealed class ExtensionDetailsTabs : Div
        {
            public ExtensionDetailsTabs(PrivobexExtension extension, SelectedTab selectedTab)
            {
            }

            public enum SelectedTab
            {
                Components,
            }
        }
    }
}
