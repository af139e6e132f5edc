// Stand-in for the maker's web framework: cookies of a request or response.
namespace Privobex.Web;

public sealed class AhHttpCookie
{
    public AhHttpCookie(string name, string? value)
    {
        this.Name = name;
        this.Value = value;
    }

    public string Name { get; }
    public string? Value { get; set; }
    public DateTime? Expires { get; set; }
    public bool HttpOnly { get; set; } = true;
    public string Path { get; set; } = "/";
}

public sealed class AhHttpCookieCollection
{
    private readonly List<AhHttpCookie> cookies;
    private readonly Action<AhHttpCookie>? added;

    internal AhHttpCookieCollection(IEnumerable<AhHttpCookie> cookies, Action<AhHttpCookie>? added = null)
    {
        this.cookies = cookies.ToList();
        this.added = added;
    }

    public AhHttpCookie? this[string name] => this.cookies.LastOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Add(AhHttpCookie cookie)
    {
        this.cookies.Add(cookie);
        this.added?.Invoke(cookie);
    }
}
