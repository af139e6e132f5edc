using System.ComponentModel;
using System.Security;
using Privobex.Documentation;

namespace Privobex.ProGet.Extensions.UserDirectories;

/// <summary>
/// A domain user name and password saved for the older Active Directory user directory. Such
/// credentials can still be listed and read but no longer be edited.
/// </summary>
[DisplayName("Legacy Domain Username & Password")]
public sealed class LegacyUsernameCredential : SecureCredentials
{
    [Persistent]
    public string? UserName { get; set; }
    [Persistent(Encrypted = true)]
    public SecureString? Password { get; set; }

    public override RichDescription GetDescription() => new(this.UserName ?? string.Empty);
}
