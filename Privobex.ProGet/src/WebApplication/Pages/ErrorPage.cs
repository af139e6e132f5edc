/*
 * Renders an error page for a WebError. The error is either passed straight to the constructor or
 * fetched from a cache using the optional CachedErrorKey query argument. When an error is found,
 * its status code is set on the response and its title and exception message are shown, with a
 * link to the error log page. When none is found, a generic "Unexpected Error" block showing "-"
 * is rendered instead.
 */
using Privobex.Licensing;
using Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages;

[CanonicalUrl("/error")]
[LicenseNotRequired]
internal sealed class ErrorPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Set only by the constructor that takes an error. It stays null when the page is created from
    /// its URL.
    /// </summary>
    private readonly WebError? error;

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
    /// Puts the cache key into the query string, so a separate request can load the same error
    /// through GetErrorInfo.
    /// </summary>
    public static string BuildUrl(string? cachedErrorKey)
        => HttpArgumentProvider.BuildUrl<ErrorPage>(Arg(nameof(CachedErrorKey), cachedErrorKey));

    protected override void CreateChildControls()
    {
        var error = this.GetErrorInfo();
        if (error == null)
        {
            this.Title = "Unexpected Error";
            this.MainContent.Add(
                new Banner("Unexpected Error"),
                new ContentContainer(
                    new Div(
                        new Div("-")
                    ) { Class = "error-message-container" }
                )
            );
            return;
        }

        // The numeric status also goes into the heading. For example, a 404 error sets response
        // status 404 and shows "(404) " followed by the error title.
        this.Context.Response.StatusCode = (int)error.StatusCode;
        this.Title = error.Title;

        this.MainContent.Add(
            new Banner("Unexpected Error"),
            new ContentContainer(
                new Div(
                    new H2($"({(int)error.StatusCode}) {error.Title}"),
                    new Div(error.Exception?.Message ?? "-"),
                    new Div(
                        new P("For more information, visit the ", new A(DiagnosticCenterPage.BuildUrl(), "Error Log Page"), ".")
                    )
                ) { Class = "error-message-container" }
            )
        );
    }

    /// <summary>
    /// A cache key takes precedence over the constructor error. With no key, the field is returned
    /// as is, and it can be null, which is why the caller checks for null.
    /// </summary>
    private WebError GetErrorInfo() => this.CachedErrorKey == null ? this.error! : WebError.GetFromCache(this.CachedErrorKey);

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
