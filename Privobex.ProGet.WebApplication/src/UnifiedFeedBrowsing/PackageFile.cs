/*
 * One file entry of a package: its link, its last-updated date text and its size text.
 */
namespace Privobex.ProGet.WebApplication.UnifiedFeedBrowsing
{
    internal sealed class PackageFile
    {
        public Link File { get; set; }
        public string UpdatedDate { get; set; }
        public string Size { get; set; }
    }
}
