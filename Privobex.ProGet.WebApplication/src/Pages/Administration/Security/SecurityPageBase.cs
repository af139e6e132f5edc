/*
 * Builds the shared frame of the security administration pages. It adds a tab strip over four
 * security pages and, beneath it, the subclass's own content. Above both sits a banner whose
 * breadcrumb leads to Administration and Security and whose heading is the active tab's text.
 * CreateChildControls is sealed, so subclasses take part only through AddMainContent and the two
 * optional hooks.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security
{
    internal abstract class SecurityPageBase : ProGetSimplePage
    {
        protected abstract void AddMainContent(IList<ISimpleControl> mainContent);

        protected sealed override void CreateChildControls()
        {
            // The active tab is chosen by testing the runtime page with "is", which also matches
            // types derived from a listed page.
            var tabs = new List<(string Text, string Url, bool IsActive)>
            {
                ("Domains / User Directories", ManageUserDirectoriesPage.BuildUrl(), this is ManageUserDirectoriesPage),
                ("Built-In Users & Groups", BuiltInUsersAndGroupsPage.BuildUrl(), this is BuiltInUsersAndGroupsPage),
                ("API Keys", ListApiKeysPage.BuildUrl(), this is ListApiKeysPage),
                ("Tasks / Permissions", TasksPage.BuildUrl(), this is TasksPage)
            };
            // Single throws unless exactly one tab matches, so every concrete subclass must be, or
            // derive from, exactly one of the four listed pages.
            var activeTab = tabs.Single(t => t.IsActive);

            var tabsControl = new SolidTabs(tabs.Select(t => new Tab(t.Text, t.Url, t.IsActive)));

            var mainContent = new ContentContainer();
            // When a subclass supplies a button, it shares one container with the tabs; otherwise
            // the tabs are added alone.
            var topRightButton = this.GetTopRightMultiButtonLink();
            if (topRightButton != null)
            {
                mainContent.Controls.Add(new TabsAndButtonContainer(tabsControl, topRightButton));
            }
            else
            {
                mainContent.Controls.Add(tabsControl);
            }

            // Runs after the tabs are added, so subclass controls appear below them.
            this.AddMainContent(mainContent.Controls);

            var banner = new Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                        { "Security", ManageUserDirectoriesPage.BuildUrl() }
                    },
                    new H1(activeTab.Text)
                )
            );

            // The hook receives the already filled content container; a null result adds nothing
            // to the banner.
            var bannerSections = this.CreateBannerSections(mainContent);
            if (bannerSections != null)
                banner.Controls.Add(bannerSections);

            // The banner is added ahead of the tabbed content.
            this.MainContent.Add(banner, mainContent);
        }

        /// <summary>
        /// Default of null means no top-right button; subclasses override to add one.
        /// </summary>
        protected virtual MultiButtonLink? GetTopRightMultiButtonLink() => null;
        protected virtual BannerSection[]? CreateBannerSections(ContentContainer mainContent) => null;
    }
}
