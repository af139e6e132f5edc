/*
 * Names the URL suffix that selects a page type and ends its generated links.
 */
namespace Privobex.ProGet.WebApplication.Pages.Packages;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
internal sealed class PackagePageUrlAttribute(string relativeUrl) : Attribute
{
    public string RelativeUrl { get; } = relativeUrl;
}
