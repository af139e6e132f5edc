using System.Data.SQLite;

namespace Privobex.ProGet.Feeds;

/// <summary>
/// An open local index file of a connector: a SQLite database with a "Configuration" table of
/// key/value pairs next to the index's own tables. Disposing closes the file.
/// </summary>
public abstract class CachedIndexFile : IDisposable
{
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

    public void Dispose()
    {
        this.Connection.Dispose();
        GC.SuppressFinalize(this);
    }
}
