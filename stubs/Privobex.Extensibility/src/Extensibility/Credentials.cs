// Stand-in for the maker's extensibility library: stored credentials (SecureCredentials) and
// credentials for connecting to a remote service by URL (ServiceCredentials).
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.Extensibility;

/// <summary>
/// Credentials saved in the Credentials table as persisted object XML.
/// </summary>
public abstract class SecureCredentials
{
    public abstract RichDescription GetDescription();
}

/// <summary>
/// Credentials of a remote service reached at <see cref="ServiceUrl"/>. Messages logged on them go
/// to the diagnostics center.
/// </summary>
public abstract class ServiceCredentials : SecureCredentials, ILogSink
{
    [Persistent]
    public virtual string? ServiceUrl { get; set; }

    public abstract RichDescription GetServiceDescription();
    public abstract RichDescription GetCredentialDescription();
    public abstract ValueTask<ValidationResults?> ValidateAsync(CancellationToken cancellationToken = default);

    public override RichDescription GetDescription() => this.GetServiceDescription();

    void ILogSink.Log(IMessage message) => Logger.Log(message);

    /// <summary>
    /// The host name of <see cref="ServiceUrl"/>; false when it is not an absolute URL.
    /// </summary>
    protected bool TryGetServiceUrlHostName(out string hostName)
    {
        hostName = Uri.TryCreate(this.ServiceUrl, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;
        return hostName.Length > 0;
    }
}
