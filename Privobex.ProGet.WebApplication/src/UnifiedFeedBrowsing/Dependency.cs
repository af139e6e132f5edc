/*
 * Holds a dependency's version and its links. The write-only Link setter replaces Links with a
 * one-element array, or with null when given null.
 */
using System.Collections.Generic;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class Dependency
    {
        public IEnumerable<Link> Links { get; set; }
        public string Version { get; set; }
        public Link Link
        {
            set => this.Links = value == null ? null : new[] { value };
        }
    }
}
