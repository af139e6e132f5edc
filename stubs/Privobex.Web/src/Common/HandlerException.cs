// Stand-in for the maker's shared web application code: the error API handlers throw to answer
// with a status code and a message.
using System.Net;
using Privobex.Web;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api;

public sealed class HandlerException : HttpException
{
    public HandlerException(int statusCode, string? message)
        : base(statusCode, message)
    {
    }
    public HandlerException(HttpStatusCode statusCode, string? message)
        : base((int)statusCode, message)
    {
    }
}
