// Stand-in for the maker's extensibility library: credentials for a resource (a server, a share,
// a feed) that administrators create by type on the credentials pages.
namespace Privobex.Extensibility.Credentials;

/// <summary>
/// The base of every credential type offered on the "create credential" page; each type is named
/// by its [DisplayName] and matched by its [ScriptAlias].
/// </summary>
public abstract class ResourceCredentials : SecureCredentials
{
}
