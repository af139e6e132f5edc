/*
 * Enumerates three ways a link box icon is given: class, content or image.
 */
using System.Web;
using Privobex.Web;
using Privobex.Serialization;

namespace Privobex.ProGet.WebApplication.Controls._ToPrivobexLib
{
    public enum LinkBoxIconType
    {
        Class,
        Content,
        Image
    }
}
