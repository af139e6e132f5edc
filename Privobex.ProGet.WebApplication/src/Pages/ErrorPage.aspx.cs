/*
 * Shows an error page for a WebError, which is either passed to the constructor or fetched from a
 * cache by a key in the query string. Rendering sets the HTTP status code and page title from the
 * error. It then shows the status, the title, the exception message and a link to the error log
 * page.
 */
using Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages;

[Privobex.Licensing.LicenseNotRequired]
[CanonicalUrl("/error")]
internal sealed class ErrorPage : ProGetSimplePage, IPrivilegesValidator
{
    private readonly WebError error;

    /// <summary>
    /// With this constructor the error field stays null, so rendering relies on CachedErrorKey
    /// being set.
    /// </summary>
    public ErrorPage()
    {
    }
    public ErrorPage(WebError error)
    {
        this.error = error;
    }

    [QueryStringArgument(IsOptional = true)]
    public string? CachedErrorKey { get; set; }

    /// <summary>
    /// Puts the cache key into the query string, where CachedErrorKey reads it back on the next
    /// request.
    /// </summary>
    public static string BuildUrl(string cachedErrorKey) => HttpArgumentProvider.BuildUrl<ErrorPage>(Arg(nameof(CachedErrorKey), cachedErrorKey));

    protected override void CreateChildControls()
    {
        var error = this.GetErrorInfo();

        // Sets the response to the error's own status, for example 404, rather than the default
        // success code.
        this.Context.Response.StatusCode = (int)error.StatusCode;
        this.Title = error.Title;

        this.MainContent.Add(
            new Banner("Unexpected Error"),
            new ContentContainer(
                new Div(
                    new H2($"({(int)error.StatusCode}) {error.Title}"),
                    new Div(error.Exception?.Message ?? "-"),
                    new Div(
                        new P(
                            "For more information, visit the ",
                            new A(DiagnosticCenterPage.BuildUrl(), "Error Log Page"),
                            "."
                            )
                    )
                )
                {
                    Class = "error-message-container"
                }
            )
        );

    }

    private WebError GetErrorInfo()
    {
        // A cache key, when present, takes precedence over any error given to the constructor.
        if (this.CachedErrorKey == null)
            return this.error;
        else
            return WebError.GetFromCache(this.CachedErrorKey);
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
