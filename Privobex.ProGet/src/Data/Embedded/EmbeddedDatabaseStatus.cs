namespace Privobex.ProGet.Data.Embedded;

/// <summary>
/// State of the embedded PostgreSQL server as reported by pg_ctl status.
/// </summary>
public enum EmbeddedDatabaseStatus
{
    /// <summary>
    /// The server is running; pages also call this state Online or Running.
    /// </summary>
    OK,
    Stopped,
    Error,
    Online = OK,
    Running = OK
}
