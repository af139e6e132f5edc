using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;

namespace Privobex.ProGet.FeedImporters;

/// <summary>
/// Imports packages into a feed through a saved import service connection. The connection is read
/// from the stored credential when the execution runs, so the execution record holds only its id.
/// </summary>
public sealed class FeedImportExecution : ManualExecution
{
    private FeedImportExecutionContext? context;

    [Persistent]
    public int FeedId { get; set; }
    [Persistent]
    public int CredentialsId { get; set; }
    [Persistent]
    public object? ImportOptions { get; set; }

    public override ActiveExecutionStatus GetProgress() => this.context?.GetProgress();

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        var credential = DB.Credentials_GetCredential(this.CredentialsId) ?? throw new ExecutionFailureException($"Credentials (id={this.CredentialsId}) not found.");
        if (Persistence.DeserializeFromPersistedObjectXml(credential.Configuration_Xml) is not FeedImportService service)
            throw new ExecutionFailureException($"Credentials (id={this.CredentialsId}) are not an import service connection.");

        using var feed = Feed.GetFeed(this.FeedId);
        this.context = new FeedImportExecutionContext(feed, this.ImportOptions, context.Log, context.CancellationToken);
        await service.ExecuteImportAsync(this.context).ConfigureAwait(false);
    }
}
