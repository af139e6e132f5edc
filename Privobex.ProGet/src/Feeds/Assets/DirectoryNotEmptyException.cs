/*
 * Reports that a directory is not empty as an HTTP 400 error with a fixed message.
 */
using Privobex.Web;

namespace Privobex.ProGet.Feeds.Assets;

public sealed class DirectoryNotEmptyException() : HttpException(400, "The directory is not empty.");
