/*
 * Static abstract members let a type supply its SQLite schema version, its setup script and a
 * factory that attaches it to an open connection.
 */
using System.Data.SQLite;
using Privobex.Data;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Feeds;

public interface ICachedIndexFile<TSelf,TConnector>
    where TSelf : ICachedIndexFile<TSelf,TConnector>
    where TConnector : Connector, ILocalIndexFileConnector
{
    static abstract int CurrentSchemaVersion { get; }
    static abstract string InitializeScript { get; }

    static abstract TSelf Attach(SQLiteConnection connection,Dictionary<string, string> config, TConnector connector);

    /// <summary>
    /// Returns false unless overridden, so no upgrade path is reported.
    /// </summary>
    static virtual bool TryUpgrade(SQLiteConnection connection, Dictionary<string, string> config, int fromSchemaVersion) => false;
}
