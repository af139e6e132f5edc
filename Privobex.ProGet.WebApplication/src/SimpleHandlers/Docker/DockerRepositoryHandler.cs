/*
 * Routes /repositories/... URLs by splitting the path into an optional scope, a repository name
 * and an optional trailing action. It then dispatches to the images, auth or plain repository
 * action based on that action. It returns false for URLs outside /repositories/ or too short, and
 * true once an action returns. Each action method throws NotSupportedException for any HTTP method
 * it does not list.
 */
using System;
using Privobex.ProGet.Data.Tables;
using System.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Docker
{
    internal sealed class DockerRepositoryHandler : DockerHandlerBase
    {
        /// <summary>
        /// Example: "/repositories/lib/app/images" drops its "/repositories" prefix and splits into
        /// "", "lib", "app", "images" because at most 4 parts are kept.
        /// </summary>
        public override bool ProcessRequest(HttpContext context, string url, Feeds feed)
        {
            if (!url.StartsWith("/repositories/", StringComparison.OrdinalIgnoreCase))
                return false;

            // The limit of 4 keeps anything past the third segment joined in parts[3]; for
            // example, "/repositories/a/b/c/d" gives "", "a", "b", "c/d".
            var parts = url.Substring("/repositories".Length).TrimEnd('/').Split(new[] { '/' }, 4);
            // "/repositories/" trims to an empty string, which splits into one part and is
            // declined.
            if (parts.Length < 2)
                return false;

            string scopeName = null, repositoryName;

            if (parts.Length == 2)
            {
                // Two parts mean a bare repository, such as "/repositories/app".
                repositoryName = parts[1];
            }
            else if (parts.Length == 3 && (string.Equals(parts[2], "images", StringComparison.OrdinalIgnoreCase) || string.Equals(parts[2], "auth", StringComparison.OrdinalIgnoreCase)))
            {
                // Three parts ending in images or auth carry no scope, such as
                // "/repositories/app/images".
                repositoryName = parts[1];
            }
            else
            {
                // Any other shape uses the first two segments as scope and repository, such as
                // "/repositories/lib/app".
                scopeName = parts[1];
                repositoryName = parts[2];
            }

            if (parts.Length > 2)
            {
                // For "/repositories/lib/app" the last part is "app" itself, so that URL falls
                // through to the plain repository action.
                var last = parts[parts.Length - 1];
                if (string.Equals(last, "images", StringComparison.OrdinalIgnoreCase))
                {
                    HandleRepositoryImagesAction(context, scopeName, repositoryName);
                }
                else if (string.Equals(last, "auth", StringComparison.OrdinalIgnoreCase))
                {
                    HandleRepositoryAuthorizationAction(context, scopeName, repositoryName);
                }
                else
                {
                    HandleRepositoryAction(context, scopeName, repositoryName);
                }
            }
            else
            {
                // A bare "/repositories/app" goes to the authorization action, which accepts only
                // PUT.
                HandleRepositoryAuthorizationAction(context, scopeName, repositoryName);
            }

            return true;
        }
        /// <summary>
        /// Accepts only PUT and DELETE.
        /// </summary>
        private static void HandleRepositoryAction(HttpContext context, string scopeName, string repositoryName)
        {
            switch (context.Request.HttpMethod)
            {
                case "PUT":
                    break;

                case "DELETE":
                    break;

                default:
                    throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Accepts only PUT and GET.
        /// </summary>
        private static void HandleRepositoryImagesAction(HttpContext context, string scopeName, string repositoryName)
        {
            switch (context.Request.HttpMethod)
            {
                case "PUT":
                    break;
                case "GET":
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
        private static void HandleRepositoryAuthorizationAction(HttpContext context, string scopeName, string repositoryName)
        {
            switch (context.Request.HttpMethod)
            {
                case "PUT":
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
