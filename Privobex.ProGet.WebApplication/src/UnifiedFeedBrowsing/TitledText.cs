/*
 * A titled block of formatted text, used for the extra information sections on a package page.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class TitledText
    {
        public string Title { get; set; }
        public FormattedText Text { get; set; }
    }
}
