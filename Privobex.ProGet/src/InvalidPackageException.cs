#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// A package file or manifest that cannot be read as a package of its feed type.
/// </summary>
public sealed class InvalidPackageException : Exception
{
    public InvalidPackageException()
        : base("The file is not a valid package.")
    {
    }

    public InvalidPackageException(string message)
        : base(message)
    {
    }

    public InvalidPackageException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
