/*
 * Builds the top navigation as a nested list of links from the feeds the current user may see. The
 * number of feeds decides whether there is a single Packages link, a Feeds menu or no feed entry.
 * A deploy-type feed or a configuration flag adds Projects and Infrastructure links. Settings and
 * user menus follow, shown or hidden by sign-in state, and IsAdminLinkVisible caches its per-user
 * answer for an hour. A script added at the end makes each feed submenu entry clickable across its
 * whole width.
 */
using System;
using System.Linq;
using System.Web.UI;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Pages.Deploy.Environments;
using Privobex.ProGet.WebApplication.Pages.Deploy.Projects;
using Privobex.ProGet.WebApplication.Pages.NuGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class ApplicationNavigationBar : Control
    {
        protected override void CreateChildControls()
    		{
        	// Anonymous users skip the per-feed authorization check, so they get every feed the
        	// stored procedure returns; signed-in users keep only the feeds they may view.
        	var feeds = StoredProcs.Feeds_GetFeeds("N").Execute()
    			.Where(f => WebUserContext.IsAnonymous || WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, f.Feed_Id))
    			.ToList();

        	var navLinks = new Ul
        	{
        		IsIdRequired = false
        	};

    		// With zero visible feeds neither branch runs, so no feed link is added.
    		if (feeds.Count == 1)
    		{
    			navLinks.Controls.Add(
    				new Li(
    					new A("Packages")
    					{
							Href = BrowseFeedPage.BuildUrl(feeds[0].Feed_Name)
    					}
    				)
    			);
    		}
    		else if (feeds.Count > 1)
    		{
    			// The top Feeds link opens the first feed, while the nested list, classed "feeds"
    			// for the click script below, links every visible feed.
    			navLinks.Controls.Add(
    				new Li(
    					new A("Feeds")
    					{
							Href = BrowseFeedPage.BuildUrl(feeds[0].Feed_Name)
    					},
    					new Ul(from f in feeds select new Li(new FeedLink(f.FeedType_Code, f.Feed_Name))) { Class = "feeds" }
    				)
    			);
    		}

			// Only the already filtered feeds are searched, so a deploy feed the user cannot view
			// does not bring in the deploy links.
			var deployFeed = feeds.FirstOrDefault(f => f.FeedType_Code == FeedTypes.ProGetDeploy);
    		if (deployFeed != null || WebAppConfig.ShowDeployFeatures)
    		{
    			navLinks.Controls.Add(
    				new Li(
    					new A("Projects")
    					{
    						Href = ProjectsOverviewPage.BuildUrl()
    					}
    				)
    			);
    			navLinks.Controls.Add(
    				new Li(
    					new A("Infrastructure")
    					{
    						Href = EnvironmentsOverviewPage.BuildUrl()
    					}
    				)
    			);
    		}
    		// The settings item is always built but is hidden whenever IsAdminLinkVisible returns
    		// false.
    		navLinks.Controls.Add(
				  new Li(
					new A(new Img { Src = "/resources/images/layout/nav-settings.svg" }) 
    				{ 
    					Href = AdministrationOverviewPage.BuildUrl() 
    				}
				  ) { Visible = IsAdminLinkVisible() },
    			  new Li(
    				new A(new Img { Src = "/resources/images/layout/nav-user.svg" }),
    					new Ul(
    						new Li(new A("Documentation") { Href = "http://privobex.example/support/documentation?utm_src=proget&amp;utm_medium=link&amp;utm_campaign=progetapp", Target = "_blank" }),
    						new Li(
    								new ModalHyperLink
    								{
    									Text = "Change Password",
    									NavigateUrl = Pages.Administration.Security.Users.ChangePasswordPage.BuildUrl()
    								}
    							)
    						{
    							// Shown only to signed-in users when the configured user directory
    							// id equals 1.
    							Visible = WebAppConfig.UserDirectoryId == 1 && this.Context.User.Identity.IsAuthenticated
    						},
    						new Li(new A("Log In") { Href = Pages.LogInPage.BuildUrl(true) }) { Visible = !WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && !this.Context.User.Identity.IsAuthenticated },
    						new Li(new A("Log Out") { Href = Pages.LogOutPage.BuildUrl() }) { Visible = !WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && this.Context.User.Identity.IsAuthenticated }
    					)
    					{
    						Class = "block-a"
    					}
    				)
    		);

				this.Controls.Add(navLinks);

				// The script runs on document ready; its selector only matches if the bar is
				// rendered inside an element with id TopHeaderContainer.
				this.Controls.Add(new RenderJQueryDocReadyDelegator(w => 
				{
					// A click anywhere in a feed item follows the href of its first anchor, and
					// returning false cancels the default action and stops bubbling.
					w.Write("$('#TopHeaderContainer .feeds li').click(function(){window.location.href=$(this).find('a').attr('href');return false;});");
				}));
    	}
    	
    	private bool IsAdminLinkVisible()
		{
			if (WebUserContext.IsAnonymous)
				return true;
			
			var cache = Context.Cache;
			// The key is built from the user name, so a user named ops is stored under
			// ShowAdmin_ops and served from the cache until the entry expires, even if permissions
			// change meanwhile.
			var key = "ShowAdmin_" + ((Extensibility.UserDirectories.IUserDirectoryPrincipal)Security.WebUserContext.UserInfo).Name;
			
			var o = cache[key];
			if (o != null)
				return (bool)o;
			
			bool value;
			// If the user holds any global admin task the check stops here; otherwise every feed
			// is tested for per-feed manage rights, and the test stops at the first match.
			if (Security.WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_Configure)
				|| Security.WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageConnectors)
				|| Security.WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeeds))
			{
				value = true;
			}
			else
			{
				value = StoredProcs.Feeds_GetFeeds(YN.Yes).Execute().Any(f => WebUserContext.IsAuthorizedForTask(SecuredTask.Admin_ManageFeeds, f.Feed_Id));
			}
			
			// The entry expires one hour from now with no sliding renewal, and false results are
			// cached the same way as true ones.
			cache.Insert(
				key,
				value,
				null,
				DateTime.UtcNow.AddHours(1),
				System.Web.Caching.Cache.NoSlidingExpiration,
				System.Web.Caching.CacheItemPriority.Normal,
				null
			);
			return value;
		}
    }
}
