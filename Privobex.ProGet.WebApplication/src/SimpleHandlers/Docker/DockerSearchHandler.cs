/*
 * Declares a Docker search handler type with no members and no base class.
 */
using Privobex.ProGet.Data.Tables;
using System.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Docker
{
    internal sealed class DockerSearchHandler
    {
    }
}
