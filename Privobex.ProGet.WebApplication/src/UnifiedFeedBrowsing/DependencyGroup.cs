/*
 * Pairs a title with the dependencies listed under it, for grouped display.
 */
using System.Collections.Generic;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class DependencyGroup
    {
        public string Title { get; set; }
        public IEnumerable<Dependency> Dependencies { get; set; }
    }
}
