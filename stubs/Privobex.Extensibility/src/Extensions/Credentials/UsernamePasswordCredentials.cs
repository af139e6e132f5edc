// Stand-in for the maker's built-in credential types: a user name and a password.
using System.ComponentModel;
using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Serialization;

namespace Privobex.Extensions.Credentials;

[DisplayName("Username & Password")]
[Description("A user name and password.")]
[ScriptAlias("UsernamePassword")]
public sealed class UsernamePasswordCredentials : ResourceCredentials
{
    [Persistent]
    [DisplayName("User name")]
    public string? UserName { get; set; }

    [Persistent(Encrypted = true)]
    [DisplayName("Password")]
    public SecureString? Password { get; set; }

    public override RichDescription GetDescription() => new(this.UserName ?? string.Empty);
}
