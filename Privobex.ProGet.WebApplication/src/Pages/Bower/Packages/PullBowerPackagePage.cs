/*
 * Modal form that adds a Bower package to a feed by recording its name and the repository URL from
 * another registry. With no PackageName argument, the name is picked on the client. A
 * document-ready script receives the ids of a hidden name input and the URL input, plus an Ajax
 * URL for FindPackages, which searches the feed for non-local packages. With a PackageName, the
 * name is fixed and the URL is prefilled from the feed when found. Save writes through
 * BowerPackages_CreateOrUpdatePackage.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Bower;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Bower.Packages;

[ModalPage(Width = 640, Height = 300)]
[PageTitle("Pull Bower Package")]
[CanonicalUrl("/bower-packages/add-packages/pull")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
internal sealed class PullBowerPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? PackageName { get; set; }

    int? IScopedByFeed.FeedId => FeedId;

    public static string BuildUrl(int feedId, string? packageName = null) => HttpArgumentProvider.BuildUrl<PullBowerPackagePage>(Arg("FeedId", feedId), Arg("PackageName", packageName));

    protected override void CreateChildControls()
    {
        Element ctlPackageName;

        // The id is fixed so that the client script, which receives it as repositoryUrlInputId,
        // can find the input.
        var txtRepositoryUrl = new AhTextInput
        {
            ID = "txtRepositoryUrl",
            Required = true
        };

        if (string.IsNullOrEmpty(this.PackageName))
        {
            // Hidden input whose value the client script fills with the chosen name; its id is
            // passed to the script as nameInputId.
            ctlPackageName = new AhHiddenInput { ID = "ctlPackageName" };

            this.HeadContent.Add(new Privobex.Web.Controls.RenderJQueryDocReadyDelegator(w =>
            {
                w.Write("PullBowerPackagePage.Init(");
                // Writes a JSON object as the only Init argument, so the output reads
                // PullBowerPackagePage.Init({...});
                PrivobexLib.Util.JavaScript.WriteJson(
                    w,
                    new
                    {
                        nameInputId = ctlPackageName.ID,
                        autoCompleteUrl = Privobex.Web.Handlers.Ajax.GetUrl(new Func<int, string, object>(FindPackages)),
                        feedId = this.FeedId,
                        repositoryUrlInputId = txtRepositoryUrl.ID
                    }
                );
                w.Write(");");
            }));
        }
        else
        {
            ctlPackageName = new Div(this.PackageName);

            // The feed is disposed after the lookup; if no package is returned, the URL input
            // stays empty for the user to fill.
            using (var feed = BowerFeed.GetBowerFeed(this.FeedId))
            {
                var package = feed.TryGetPackage(this.PackageName);
                if (package != null)
                    txtRepositoryUrl.Value = package.RepositoryUrl;
            }
        }

        var submitButton = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () =>
            {
                // The cast holds because the hidden input was created exactly when PackageName is
                // empty, the same test used here.
                DB.BowerPackages_CreateOrUpdatePackage(this.FeedId, string.IsNullOrEmpty(this.PackageName) ? ((AhHiddenInput)ctlPackageName).Value : this.PackageName, txtRepositoryUrl.Value);
                CloseModalWindow(false);
            }
        };

        this.MainContent.Add(
            new SlimFormField("Package name:", ctlPackageName),
            new SlimFormField("Repository URL:", txtRepositoryUrl),
            new ActionButtonContainer(
                submitButton,
                new CloseModalButtonLink()
            )
        );
    }

    [Privobex.Web.Handlers.AjaxMethod]
    private static object FindPackages(int feedId, string name)
    {
        // The Ajax endpoint checks authorization itself, requiring ManageFeeds on the requested
        // feed and throwing SecurityException otherwise.
        if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeeds, feedId))
            throw new System.Security.SecurityException();
        // Takes at most 50 search hits, drops local packages, and returns name and repositoryUrl
        // pairs for the autocomplete.
        using (var feed = BowerFeed.GetBowerFeed(feedId))
            return feed.Search(name, 50).Where(p => !p.IsLocal).Select(p => new { name = p.Name, repositoryUrl = p.RepositoryUrl });
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/bower/packages/pullbowerpackagepage.cs.js"));
    }
}
