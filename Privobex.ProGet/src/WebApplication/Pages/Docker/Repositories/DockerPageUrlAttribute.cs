/*
 * Marks a repository or tag page class with the URL suffix used to route to it and to build links
 * to it.
 */
namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

#nullable enable

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
internal sealed class DockerPageUrlAttribute : Attribute
{
    public DockerPageUrlAttribute(string relativeUrl) => this.RelativeUrl = relativeUrl;
    public string RelativeUrl { get; }
}
