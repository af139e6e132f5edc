// Stands in for Privobex.Licensing.ILicenseable from the maker's core library; it sits below the web
// framework so that the framework's own handlers (RedirectHandler) can say they need no licence.
namespace Privobex.Licensing;

/// <summary>
/// A handler that decides for itself whether it needs a valid licence.
/// </summary>
public interface ILicenseable
{
    bool LicenseRequired { get; }
}
