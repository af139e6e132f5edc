// Stand-in for the maker's web framework: forms authentication (an encrypted ticket in a cookie)
// and the tickets it uses, protected with ASP.NET Core data protection.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;

namespace Privobex.Web.Security;

public static class AhAuthentication
{
    /// <summary>
    /// Lifetime of the tickets SetAuthCookie issues.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);
    private static readonly Lazy<IDataProtector> protector = new(() => DataProtectionProvider.Create("Privobex.Web").CreateProtector("AhAuthentication"));

    public const string FormsCookieName = ".AHAUTH";

    public static string Encrypt(AhAuthenticationTicket ticket)
    {
        var text = string.Join(
            "\n",
            ticket.Version.ToString(CultureInfo.InvariantCulture),
            ticket.Name,
            ticket.IssueDate.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
            ticket.Expiration.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
            ticket.IsPersistent ? "1" : "0",
            ticket.UserData,
            ticket.CookiePath
        );

        return Convert.ToBase64String(protector.Value.Protect(Encoding.UTF8.GetBytes(text))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    /// <summary>
    /// Reads a ticket Encrypt wrote. Throws FormatException for text that is not a ticket and
    /// ArgumentException for a ticket that fails to decrypt.
    /// </summary>
    public static AhAuthenticationTicket Decrypt(string encryptedTicket)
    {
        ArgumentException.ThrowIfNullOrEmpty(encryptedTicket);

        var base64 = encryptedTicket.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        byte[] data;
        try
        {
            data = protector.Value.Unprotect(Convert.FromBase64String(base64));
        }
        catch (CryptographicException ex)
        {
            throw new ArgumentException("The ticket could not be decrypted.", nameof(encryptedTicket), ex);
        }

        var parts = Encoding.UTF8.GetString(data).Split('\n');
        if (parts.Length != 7)
            throw new FormatException("The ticket is malformed.");

        return new AhAuthenticationTicket(
            int.Parse(parts[0], CultureInfo.InvariantCulture),
            parts[1],
            new DateTime(long.Parse(parts[2], CultureInfo.InvariantCulture), DateTimeKind.Utc),
            new DateTime(long.Parse(parts[3], CultureInfo.InvariantCulture), DateTimeKind.Utc),
            parts[4] == "1",
            parts[5],
            parts[6]
        );
    }

    /// <summary>
    /// Signs the user in for the current request's client: sets the forms cookie.
    /// </summary>
    public static void SetAuthCookie(string userName, bool createPersistentCookie)
    {
        var context = AhHttpContext.Current ?? throw new InvalidOperationException("There is no current request.");
        var ticket = new AhAuthenticationTicket(userName, createPersistentCookie, (int)Timeout.TotalMinutes);
        context.Response.Cookies.Add(new AhHttpCookie(FormsCookieName, Encrypt(ticket)) { Expires = createPersistentCookie ? ticket.Expiration : null });
    }
    /// <summary>
    /// Signs the current request's client out: removes the forms cookie.
    /// </summary>
    public static void SignOut()
    {
        var context = AhHttpContext.Current ?? throw new InvalidOperationException("There is no current request.");
        context.Response.Cookies.Add(new AhHttpCookie(FormsCookieName, null));
    }

    internal static AhAuthenticationTicket? GetTicket(AhHttpContext context)
    {
        var value = context.Request.Cookies[FormsCookieName]?.Value;
        if (string.IsNullOrEmpty(value))
            return null;

        try
        {
            return Decrypt(value);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return null;
        }
    }
}

public sealed class AhAuthenticationTicket
{
    public AhAuthenticationTicket(int version, string name, DateTime issueDate, DateTime expiration, bool isPersistent, string userData, string cookiePath)
    {
        this.Version = version;
        this.Name = name;
        this.IssueDate = issueDate;
        this.Expiration = expiration;
        this.IsPersistent = isPersistent;
        this.UserData = userData;
        this.CookiePath = cookiePath;
    }
    /// <summary>
    /// A version 2 ticket for <paramref name="name"/> that expires after <paramref name="timeout"/>
    /// minutes.
    /// </summary>
    public AhAuthenticationTicket(string name, bool isPersistent, int timeout)
        : this(2, name, DateTime.UtcNow, DateTime.UtcNow.AddMinutes(timeout), isPersistent, string.Empty, "/")
    {
    }

    public int Version { get; }
    public string Name { get; }
    public DateTime IssueDate { get; }
    public DateTime Expiration { get; }
    public bool IsPersistent { get; }
    public string UserData { get; }
    public string CookiePath { get; }
    public bool Expired => DateTime.UtcNow > this.Expiration.ToUniversalTime();
}
