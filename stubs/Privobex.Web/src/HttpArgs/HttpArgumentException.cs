// Stand-in for the maker's web framework: an error in one argument of the request (a value that
// is missing, invalid or names nothing), answered with 400.
namespace Privobex.Web.HttpArgs;

public sealed class HttpArgumentException(string argumentName, string? message) : HttpException(400, message)
{
    public string ArgumentName { get; } = argumentName;
}
