/*
 * Reports a missing asset as an HTTP 404 error with a fixed message.
 */
using Privobex.Web;

namespace Privobex.ProGet.Feeds.Assets;

public sealed class AssetNotFoundException() : HttpException(404, "The specified asset was not found.");
