namespace Privobex.LilDb;

[Flags]
public enum LilDbOpenOptions
{
    None = 0,

    /// <summary>
    /// Skips the integrity check when opening an existing database.
    /// </summary>
    SkipIntegrityCheck = 1
}
