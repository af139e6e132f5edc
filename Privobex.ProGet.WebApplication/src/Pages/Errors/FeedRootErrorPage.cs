/*
 * Renders a 404 explanation page for the bare feed roots /nuget, /npm and /bower, with or without
 * a trailing slash. The first path segment picks the feed-type wording, and the request URL itself
 * is reused to show what a feed URL looks like.
 */
using System.Text.RegularExpressions;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.Pages.Errors;

[AlternateUrl("/nuget/")]
[AlternateUrl("/npm")]
[AlternateUrl("/npm/")]
[AlternateUrl("/bower")]
[AlternateUrl("/bower/")]
[CanonicalUrl("/nuget")]
[PageTitle("Nothing to See Here")]
internal sealed class FeedRootErrorPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => "/nuget";

    public void ValidatePrivileges()
    {
    }

    protected override void CreateChildControls()
    {
        // The status is set before any content is built, so the response reports not found while
        // the explanatory text is still rendered.
        base.Context.Response.StatusCode = 404;

        // Example: "/NPM/" yields the segment "NPM", which the case-insensitive switch maps to
        // "npm"; any unlisted segment falls back to "various".
        string feedType = Regex.Match(base.Context.Request.Url.AbsolutePath, "^/(?<1>[^/]+)", RegexOptions.ExplicitCapture).Groups[1].Value.Switch(StringComparer.OrdinalIgnoreCase)
            .Case("nuget", "NuGet")
            .Case("npm", "npm")
            .Case("bower", "Bower")
            .Default("various")
        .End();

        this.MainContent.Add(
            new WhiteBox(
                new H1("Nothing to See Here"),
                new P("This URL is just the root for all of your " + feedType + " feeds, and is not meant to be used or browsed to directly."),
                new P("To access one of your " + feedType + " feeds, use a URL like this:"),
                new P(base.Context.Request.Url.ToString().TrimEnd('/') + "/FeedName")
            )
            {
                Style = "margin:20px auto; width: 680px",
                IsIdRequired = false
            }
        );
    }
}
