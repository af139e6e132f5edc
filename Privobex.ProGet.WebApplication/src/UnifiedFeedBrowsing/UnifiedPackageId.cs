/*
 * Identifies a package by an optional group, a name and an optional version, as parsed from a
 * browse URL.
 */
using System;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class UnifiedPackageId
    {
        public string Group { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
