// Stand-in for the maker's web framework: a handler that checks the current user's privileges itself.
namespace Privobex.Web;

/// <summary>
/// A handler whose own type decides whether the current user may use it.
/// </summary>
public interface IPrivilegesValidator
{
    void ValidatePrivileges();
}
