using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Extensions.UserDirectories;

/// <summary>
/// Creates user directories from their stored configuration.
/// </summary>
public static class Factory
{
    /// <summary>
    /// Throws when no directory has the id.
    /// </summary>
    public static UserDirectory CreateUserDirectory(int userDirectoryId)
    {
        var directory = DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == userDirectoryId)
            ?? throw new ArgumentException($"User directory {userDirectoryId} was not found.", nameof(userDirectoryId));

        return CreateUserDirectory(directory);
    }

    /// <summary>
    /// Throws when the configuration is empty or names a type that is not loaded.
    /// </summary>
    public static UserDirectory CreateUserDirectory(Data.Tables.UserDirectories directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        return Persistence.DeserializeFromPersistedObjectXml<UserDirectory>(directory.UserDirectory_Configuration, throwOnError: true)
            ?? throw new FormatException("The configuration is empty.");
    }
}
