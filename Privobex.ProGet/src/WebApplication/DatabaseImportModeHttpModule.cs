/*
 * Sends each request to the import status handler by replacing the context's handler at request
 * start, and switches off integrated authentication, returning no integrated user name.
 */
#nullable enable

using System.Threading.Tasks;
using Privobex.Web;
using Privobex.ProGet.WebApplication.SimpleHandlers;

namespace Privobex.ProGet.WebApplication;

internal sealed class DatabaseImportModeHttpModule : PrivobexHttpModule
{
    protected override bool IntegratedAuthenticationEnabled => false;

    protected override string? GetIntegratedAuthenticationUserName(AhHttpApplication app, string? logonUser) => null;

    protected override Task BeginRequestAsync(AhHttpApplication app)
    {
        app.Context.Handler = new DatabaseImportStatusHandler();
        return Task.CompletedTask;
    }
}
