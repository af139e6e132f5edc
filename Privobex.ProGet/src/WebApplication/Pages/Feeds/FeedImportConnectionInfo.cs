/*
 * Serializable record that holds the connection details for a feed import: a credential name or
 * id, service credentials, and importer options, each marked persistent.
 */
using Privobex.ProGet.FeedImporters;
using Privobex.Serialization;
using Privobex.Web.Editors;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[Serializable]
internal sealed record FeedImportConnectionInfo
{
    [Persistent]
    public string? CredentialName { get; set; }
    [Persistent]
    public int? CredentialsId { get; set; }
    [Persistent]
    public FeedImportService? ServiceCredentials { get; set; }

    [Persistent]
    public object? ImportOptions { get; set; }
}
