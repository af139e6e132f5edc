using System;
using System.Net;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication
{
    /// <summary>
    /// An error shown by ErrorPage, either directly or, when the page cannot be rendered in the
    /// failed request, after a redirect that names it by its cache key.
    /// </summary>
    internal sealed class WebError
    {
        public WebError(HttpStatusCode statusCode, string title, Exception exception)
        {
            this.StatusCode = statusCode;
            this.Title = title;
            this.Exception = exception;
        }

        public HttpStatusCode StatusCode { get; }
        public string Title { get; }
        public Exception Exception { get; }

        /// <summary>
        /// Keeps the error for ten minutes and returns the key to read it back with.
        /// </summary>
        public static string AddToCache(WebError error)
        {
            var key = Guid.NewGuid().ToString("N");
            AhHttpContext.Current!.Cache.Add("WebError:" + key, error, DateTime.UtcNow.AddMinutes(10));
            return key;
        }
        public static WebError GetFromCache(string key)
        {
            return AhHttpContext.Current?.Cache["WebError:" + key] as WebError
                ?? throw new HttpException(404, "The error is no longer available.");
        }
    }
}
