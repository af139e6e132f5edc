/*
 * Builds hyperlinks to the security labs site that open in a new tab and carry fixed tracking
 * query parameters. The static helpers cover vulnerability detail pages and the home page.
 */
using System;
using System.Linq;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    public class PrivobexSecurityLabsLinks : A
    {
        private const string utm_bits = "utm_source=proget&utm_medium=product&utm_campaign=proget23_preview";

        public PrivobexSecurityLabsLinks(string relativeDocsPath, string text, params object[] content)
            : base(content.Where(c => c != null))
        {
            // A path containing "://" is treated as absolute and used unchanged; anything else is
            // prefixed with the site base URL.
            var baseUrl = relativeDocsPath.Contains("://")
                ? ""
                : "https://security.vendor.example/";

            this.Href = baseUrl + relativeDocsPath + "?" + utm_bits;
            this.Target = "_blank";

            // With null text, the link keeps only the content passed in.
            if (text != null)
                this.InnerText = text;
        }

        public static PrivobexSecurityLabsLinks PgvdVulnerability(string pgvdIdText)
        {
            return new PrivobexSecurityLabsLinks("vulnerability/details/" + pgvdIdText, pgvdIdText);
        }
        public static PrivobexSecurityLabsLinks Home(string text = "Privobex Security Labs")
        {
            // An empty path makes the link point at the base URL itself.
            return new PrivobexSecurityLabsLinks("", text);
        }
    }
}
