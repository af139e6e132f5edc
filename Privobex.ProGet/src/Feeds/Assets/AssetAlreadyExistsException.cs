/*
 * Signals that an asset being created already exists, reported as an HTTP 400 error with a fixed
 * message.
 */
using Privobex.Web;

namespace Privobex.ProGet.Feeds.Assets
{
    public sealed class AssetAlreadyExistsException : HttpException
    {
        public AssetAlreadyExistsException() 
            : base(400, "The specified asset already exists.") 
        { 
        }
    }
}
