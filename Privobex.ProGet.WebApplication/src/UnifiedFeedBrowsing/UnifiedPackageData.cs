/*
 * One row of a package listing: version, title, description and its format, tags, image, details
 * URL and flags.
 */
using System;
using System.Collections.Generic;
using Privobex.Serialization;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class UnifiedPackageData
    {
        public string Version { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public TextFormat DescriptionTextFormat { get; set; }
        public IEnumerable<string> Tags { get; set; }
        public bool Virtual { get; set; }
        /// <summary>
        /// Defaults to true, so listings that never set it show packages as local.
        /// </summary>
        public bool Local { get; set; } = true;
        public string ImageUrl { get; set; }
        public string DetailsUrl { get; set; }
    }
}
