/*
 * Health probe at /health26, reachable without a license or authentication. It runs a fixed chain
 * of checks and reports only the first failure as a 500 with an "ERROR:" line. If every check
 * passes, it writes "OK" with the default status.
 */
using Privobex.Licensing;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Service;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

[LicenseNotRequired]
[CanonicalUrl("/health26")]
[AuthenticationNotRequired]
internal sealed class HealthHandler26 : IHttpHandler
{
    public void ProcessRequest(AhHttpContext context)
    {
        string? errorMessage;

        // Order matters: if the database is down and the license is also invalid, only the
        // database message is returned.
        if (DatabaseMan.DatabaseUnavailable)
        {
            errorMessage = "ERROR: Database is not available";
        }
        else if (!LicensingInformation.Current.IsValid)
        {
            errorMessage = "ERROR: Product license is not valid";
        }
        else if (ProGetServiceMessengerServer.HasStuckExecution())
        {
            errorMessage = "ERROR: An execution is likely stuck";
        }
        else if (FeedReplicationRunner.HasReplicationError)
        {
            errorMessage = "ERROR: A replication job has failed";
        }
        else if (ProGetServiceMessengerServer.HasStuckTaskRunner())
        {
            errorMessage = "ERROR: A task runner has stalled";
        }
        else
        {
            errorMessage = null;
        }

        // A null message means no check failed.
        if (errorMessage != null)
        {
            context.Response.StatusCode = 500; //Internal Error
            context.Response.Write(errorMessage);
        }
        else
        {
            context.Response.Write("OK");
        }
    }
}
