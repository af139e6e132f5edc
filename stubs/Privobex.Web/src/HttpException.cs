// Stand-in for the maker's web framework: an error that carries the HTTP status code to answer with.
namespace Privobex.Web;

public class HttpException : Exception
{
    /// <summary>
    /// An error without its own status code is answered with 500.
    /// </summary>
    public HttpException(string? message)
        : this(500, message)
    {
    }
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

    public int GetHttpCode() => this.HttpCode;

    /// <summary>
    /// A 400 (Bad Request) error with the message.
    /// </summary>
    public static HttpException BadRequest(string? message) => new(400, message);
}
