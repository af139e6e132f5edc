/*
 * Holds one parsed dependent record: a package in a source feed and the dependent package, its
 * version, optional feed, URL and comments.
 */
using Privobex.ProGet.Feeds;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Dependencies
{
    internal sealed class PackageDependent
    {
        public Feed Feed { get; set; }
        public Feed DependentFeed { get; set; }
        public string DependentUrl { get; set; }
        /// <summary>
        /// These empty-string defaults apply only when a property is never assigned, and
        /// MapDependent sets every property, so GroupName, DependentGroupName and Comments can
        /// still be null.
        /// </summary>
        public string GroupName { get; set; } = string.Empty;
        public string PackageName { get; set; }
        public string Version { get; set; }
        public string DependentPackageName { get; set; }
        public string DependentGroupName { get; set; } = string.Empty;
        public string DependentVersion { get; set; }
        public string Comments { get; set; } = string.Empty;
    }
}
