/*
 * Declares how RubyGems API responses are written: a content type, plus methods that write one
 * gem, several gems, or version lists with optional dependencies to a TextWriter.
 */
using System.Collections.Generic;
using System.IO;
using Privobex.ProGet.Feeds.RubyGems;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    interface IRubyGemsApiFormatter
    {
        string ContentType { get; }
        void WriteGem(RubyGemsFeed feed, TextWriter writer, ISlimRubyGemInfo gem);
        void WriteGems(RubyGemsFeed feed, TextWriter writer, IEnumerable<ISlimRubyGemInfo> gems);
        void WriteVersions(TextWriter writer, IEnumerable<ISlimRubyGemVersionInfo> gems, bool includeDependencies);
    }
}
