/*
 * Exception whose only payload is a redirect URL; the base message is left at its default.
 */
using System;

namespace Privobex.ProGet.WebApplication.Pages
{
    internal sealed class PageTaskValidationException : Exception
    {
        public PageTaskValidationException(string redirectUrl)
        {
            this.RedirectUrl = redirectUrl;
        }

        public string RedirectUrl { get; }
    }
}
