using System.Data;
using System.Data.SQLite;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// An open local index file of a connector: a SQLite database with a "Configuration" table of
/// key/value pairs next to the index's own tables. Disposing closes the file.
/// </summary>
public abstract class CachedIndexFile : IDisposable
{
    private SQLiteTransaction? updateTransaction;

    private protected CachedIndexFile(SQLiteConnection connection, Dictionary<string, string> config, Connector connector)
    {
        this.Connection = connection;
        this.Config = config;
        this.Connector = connector;
    }

    protected SQLiteConnection Connection { get; }
    /// <summary>
    /// The values of the Configuration table as they were when the file was opened, plus those
    /// written since.
    /// </summary>
    protected IReadOnlyDictionary<string, string> Config { get; }
    protected Connector Connector { get; }

    /// <summary>
    /// Stores a configuration value; inside a transaction it is kept only if the transaction
    /// commits.
    /// </summary>
    protected void WriteConfigValue(string key, string value)
    {
        CachedIndexFileMan.WriteConfigValue(this.Connection, key, value);
        ((Dictionary<string, string>)this.Config)[key] = value;
    }

    /// <summary>
    /// True while this instance holds the update lock taken by <see cref="RequestExclusiveLock"/>.
    /// </summary>
    public bool LockTaken => this.updateTransaction != null;

    /// <summary>
    /// Starts an update: takes the file's write lock and opens the transaction that
    /// <see cref="ReleaseExclusiveLock"/> ends. False when another connection is updating the
    /// file.
    /// </summary>
    public bool RequestExclusiveLock(string statusText)
    {
        if (this.updateTransaction != null)
            return true;

        try
        {
            this.updateTransaction = this.Connection.BeginTransaction(IsolationLevel.Serializable);
        }
        catch (SQLiteException ex) when (ex.ResultCode is SQLiteErrorCode.Busy or SQLiteErrorCode.Locked)
        {
            return false;
        }

        this.UpdateStatus(statusText);
        return true;
    }
    /// <summary>
    /// Ends the update, keeping its changes only when <paramref name="saveChanges"/> is true.
    /// </summary>
    public void ReleaseExclusiveLock(bool saveChanges)
    {
        var transaction = this.updateTransaction ?? throw new InvalidOperationException("The index update lock is not held.");
        this.updateTransaction = null;

        if (saveChanges)
            transaction.Commit();
        else
            transaction.Rollback();

        transaction.Dispose();
        this.WriteStatus(null);
    }
    public void UpdateStatus(string statusText)
    {
        this.Connector.LogDebug(statusText);
        this.WriteStatus(statusText);
    }
    /// <summary>
    /// Compacts the file; runs outside an update.
    /// </summary>
    public void Vacuum()
    {
        using var command = new SQLiteCommand("VACUUM;", this.Connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // An update left unfinished (one that threw) ends without its changes.
        if (this.LockTaken)
            this.ReleaseExclusiveLock(false);
        this.Connection.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// This server's ConnectorIndexFiles row of the connector: locked while an update holds the
    /// lock, updated now; a null status text keeps the last one.
    /// </summary>
    private void WriteStatus(string? statusText) => DB.ConnectorIndexFiles_UpdateStatus(this.Connector.ConnectorId, Environment.MachineName, statusText, this.LockTaken);
}
