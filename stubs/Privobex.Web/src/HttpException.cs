// Stand-in for the maker's web framework: an error that carries the HTTP status code to answer with.
namespace Privobex.Web;

public class HttpException : Exception
{
    public HttpException(int httpCode, string? message)
        : base(message)
    {
        this.HttpCode = httpCode;
    }
    public HttpException(int httpCode, string? message, Exception? innerException)
        : base(message, innerException)
    {
        this.HttpCode = httpCode;
    }

    public int HttpCode { get; }
}
