/*
 * Shows a "no symbols here" help page for request paths that start with /symbols and end in one
 * segment without further slashes, such as /symbols/abc. The generated regex routes a match to a
 * new instance of the page, and CreateChildControls renders fixed guidance text. Visiting the page
 * in a browser is not how symbols are fetched, so the response carries status 404 while still
 * showing the help content.
 */
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Errors;

[CanonicalRegexUrl]
[PageTitle("No Symbols Here")]
internal sealed partial class SymbolsErrorPage : ProGetSimplePage, IPrivilegesValidator, IPageFreeRegexHandler
{
    /// <summary>
    /// Atomic group (?&gt;[^/]+) needs at least one non-slash character after /symbols or its
    /// optional slash, so a trailing second slash or a deeper path does not match; case is ignored.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^/symbols/?(?>[^/]+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.ExplicitCapture | System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    public static partial System.Text.RegularExpressions.Regex UrlRegex();
    public static string BuildUrl()
    {
        return "/symbols";
    }
    /// <summary>
    /// Empty body, so the page adds no privilege check of its own and anyone who reaches the URL
    /// sees the help text.
    /// </summary>
    public void ValidatePrivileges()
    {
    }

    protected override void CreateChildControls()
    {
        // Set before any content is added; the body is still rendered, so clients get the help
        // text together with a 404 code.
        this.Context.Response.StatusCode = 404;
        this.MainContent.Add(
            new WhiteBox(
                new Div(new Img { Src = "/resources/images/controls/not-the-symbols.jpg" }) { Style = "margin:20px 0; text-align:center;" },
                new P("If you've visited this page to verify that symbols/sources are serving correctly, you'll need to do this from Visual Studio. Take a look at the ", PrivobexDocsLink.SymbolServer("Symbol and Source Server", null), " documentation to get steps on how to do this, and troubleshoot why it might not be working."),
                new P("If you've visited this URL to diagnose why they ", new I("aren't"), " serving correctly, here are some tips: "),
                new Ol(
                    new Li(
                        "Navigate to the package's page in ProGet (making sure it's the same version you're using in Visual Studio), and check the \"Symbols\" tab.",
                        new Ul(
                            new Li("If they are not available, then they weren't indexed."),
                            new Li("Make absolute certain they are in the .nukpg file, in the packages folder on disk"),
                            new Li("Download the package with symbols, and make sure you see them")
                        )
                    ),
                    new Li(
                        "The Symbols tab will list the indexed symbols.",
                        new Ul(
                            new Li("If the .pdb file you expect isn't there, then it wasn't indexed (see above)."),
                            new Li("Use a tool like fiddler to monitor traffic between Visual Studio and ProGet; you should see requests with GUIDs going to ProGet")
                        )
                    ),
                    new Li(
                        "If you're still stuck, check out our ",
                        PrivobexDocsLink.SupportOptions("Support Options", null),
                        " to learn about how to get in touch with our engineers, so we can help."
                    )
                )
                {
                    Style = "margin:20px"
                },
                new P("Good luck!")
            )
            {
                Style = "margin:20px auto; width: 680px"
            }
        );
    }

    /// <summary>
    /// Called by the regex routing; the match is not used because the page renders the same content
    /// for every matching path.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(System.Text.RegularExpressions.Match match) => new SymbolsErrorPage();
}
