/*
 * Modal form that stores a Bower package name and a repository URL for one feed. Without a package
 * name in the query string, the name is a hidden field. On document ready, a client script is
 * initialised with that field's ID, the URL input's ID, the feed id and the ajax URL of
 * FindPackages. With a name given, the name is shown as plain text, and the URL is prefilled from
 * the existing package when one is found. Saving writes the pair to the database and then closes
 * the modal.
 */
using System.Linq;
using System.Security;
using static Privobex.PrivobexLib.Util;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Bower.Packages;

[ModalPage(Width = 640, Height = 300)]
[PageTitle("Pull Bower Package")]
[CanonicalUrl("/bower-packages/add-packages/pull")]
[SecuredTaskRequired(ProGetSecuredTask.RegisterPackage)]
internal sealed class PullBowerPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public required int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? PackageName { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string? packageName = null) => HttpArgumentProvider.BuildUrl<PullBowerPackagePage>(Arg("FeedId", feedId), Arg("PackageName", packageName));

    protected override void CreateChildControls()
    {
        Element ctlPackageName;
        var txtRepositoryUrl = new AhTextInput
        {
            ID = "txtRepositoryUrl",
            Required = true
        };

        // This branch decides the concrete type of ctlPackageName. The save handler depends on it
        // being an AhHiddenInput whenever PackageName is empty.
        if (string.IsNullOrEmpty(this.PackageName))
        {
            ctlPackageName = new AhHiddenInput
            {
                ID = "ctlPackageName"
            };


            this.HeadContent.Add(
                new RenderJQueryDocReadyDelegator(
                    w =>
                    {
                        w.Write("PullBowerPackagePage.Init(");
                        // The keys hpn, url, fid and hru are the property names the script
                        // receives, so they must match what PullBowerPackagePage.Init reads. The
                        // control IDs are already set when this runs.
                        JavaScript.WriteJson(w, new { hpn = ctlPackageName.ID, url = Ajax.GetUrl(FindPackages), fid = this.FeedId, hru = txtRepositoryUrl.ID });
                        w.Write(");");
                    }));
        }
        else
        {
            ctlPackageName = new Div(this.PackageName);
            // The feed is disposed after the lookup. If the package is not found, the URL field
            // stays empty for the user to fill in.
            using (var feed = BowerFeed.GetBowerFeed(this.FeedId))
            {
                var p = feed.TryGetPackage(this.PackageName);
                if (p != null)
                {
                    txtRepositoryUrl.Value = p.RepositoryUrl;
                }
            }
        }

        var save = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () =>
            {
                // New packages take their name from the hidden input's value, and existing ones
                // from the query string. The cast is valid because of the branch above.
                DB.BowerPackages_CreateOrUpdatePackage(this.FeedId, string.IsNullOrEmpty(this.PackageName) ? ((AhHiddenInput)ctlPackageName).Value : this.PackageName, txtRepositoryUrl.Value);
                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
            new SlimFormField("Package name:", ctlPackageName),
            new SlimFormField("Repository URL:", txtRepositoryUrl),
            new ActionButtonContainer(save, new CloseModalButtonLink())
        );
    }

    [AjaxMethod]
    private static object FindPackages(int feedId, string name)
    {
        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewPackages, feedId, null))
            throw new SecurityException();

        using (var feed = BowerFeed.GetBowerFeed(feedId))
        {
            // Searches with a limit of 50, drops local packages and projects each remaining
            // package to short keys: n for the name and rurl for the repository URL.
            return feed.Search(name, 50)
                .Where(p => !p.IsLocal)
                .Select(p => new { n = p.Name, rurl = p.RepositoryUrl });
        }
    }

    protected override void AddSideBySideResources()
    {
        // Adds the page's JavaScript file from its control path.
        this.IncludeClientResource(JavascriptResource.FromControlPath("/Pages/Bower/Packages/PullBowerPackagePage.cs.js"));
    }
}
