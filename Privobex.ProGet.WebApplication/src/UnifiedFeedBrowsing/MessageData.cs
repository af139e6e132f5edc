/*
 * A message shown with a package listing: its text and a class value.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class MessageData
    {
        public string Class { get; set; }
        public string Text { get; set; }
    }
}
