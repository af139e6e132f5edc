/*
 * Names the formats text can take: plain, HTML, Markdown.
 */
namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal enum TextFormat
    {
        Text,
        Html,
        Markdown
    }
}
