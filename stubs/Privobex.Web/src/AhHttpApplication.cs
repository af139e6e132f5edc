// Stand-in for the maker's web framework: the application object a module's pipeline steps receive.
namespace Privobex.Web;

public sealed class AhHttpApplication
{
    public AhHttpApplication(AhHttpContext context) => this.Context = context;

    public AhHttpContext Context { get; }
    public AhHttpRequest Request => this.Context.Request;
    public AhHttpResponse Response => this.Context.Response;
}
