/*
 * Declares a class-only marker attribute and an exception carrying a redirect URL for failed
 * secured-task validation.
 */
namespace Privobex.ProGet.WebApplication
{
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class SandboxProhibitedAttribute : Attribute
    {
    }
    internal sealed class SecuredTaskValidationException : Exception
    {
        public SecuredTaskValidationException(string redirectUrl)
        {
            this.RedirectUrl = redirectUrl;
        }

        public string RedirectUrl { get; }
    }
}
