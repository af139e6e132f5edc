/*
 * Carries one file's Link along with its updated date and size, both kept as strings.
 */
using Privobex.ProGet.WebApplication.UnifiedFeedBrowsing.UI;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class MavenPackage
    {
        public Link File { get; set; }
        public string UpdatedDate { get; set; }
        public string Size { get; set; }
    }
}
