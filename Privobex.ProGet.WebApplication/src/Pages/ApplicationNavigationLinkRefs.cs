/*
 * Identifies application navigation links; None is -1, so Home is 0.
 */
namespace Privobex.ProGet.WebApplication.Pages
{
    internal enum ApplicationNavigationLinkRefs
    {
        None = -1,

        Home,
        BrowsePackages,
        AddPackage,
        Administration
    }
}
