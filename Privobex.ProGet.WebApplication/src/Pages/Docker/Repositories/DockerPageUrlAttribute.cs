/*
 * Marks a page class with the URL suffix that routes requests to it and builds its links.
 */
using System;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    internal sealed class DockerPageUrlAttribute(string relativeUrl) : Attribute
    {
        public string RelativeUrl { get; } = relativeUrl;
    }
}
