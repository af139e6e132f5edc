// Stand-in for the maker's web framework: the attributes that give pages and handlers their URLs,
// and the interfaces a handler uses to take part in authentication and authorization.
namespace Privobex.Web.PageFree;

/// <summary>
/// The URL path a page or handler is served at; exact match, any letter case.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CanonicalUrlAttribute(string urlTemplate) : Attribute
{
    public string CanonicalUrl { get; } = urlTemplate;
}

/// <summary>
/// Another URL path of a page: served directly when <see cref="RedirectType"/> is
/// <see cref="RedirectType.None"/>, otherwise redirected to the page's canonical URL.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class AlternateUrlAttribute(string url) : Attribute
{
    public string Url { get; } = url;
    public RedirectType RedirectType { get; set; }
    public bool CopyQueryString { get; set; }
}

public enum RedirectType
{
    None,
    Permanent,
    Temporary,
    Temporary_307 = Temporary,
    TemporaryRedirect = Temporary,
    PreserveMethod = Temporary,
    Redirect301 = Permanent,
    PermanentRedirect = Permanent
}

/// <summary>
/// Routes the request paths that match a regular expression: the prefix followed by the suffix
/// pattern, anchored at both ends; or one whole pattern as given. The handler is created with its
/// parameterless constructor and reads the path itself.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class RegexUrlAttribute : Attribute
{
    public RegexUrlAttribute(string pattern)
    {
        this.Pattern = pattern;
        this.Prefix = string.Empty;
    }
    public RegexUrlAttribute(string prefix, string suffixPattern)
    {
        this.Prefix = prefix.TrimStart('^');
        this.Pattern = "^" + this.Prefix + suffixPattern + (suffixPattern.EndsWith('$') ? string.Empty : "$");
    }

    public string Prefix { get; }
    public string Pattern { get; }
}

/// <summary>
/// Routes by the regular expression the type's static UrlRegex() returns (see
/// <see cref="IPageFreeRegexHandler"/>); the pattern given here is used only by a type without one.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CanonicalRegexUrlAttribute(string? pattern = null) : Attribute
{
    public string? Pattern { get; } = pattern;
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class PageTitleAttribute(string title) : Attribute
{
    public string Title { get; } = title;
}

/// <summary>
/// Marks a page shown in a modal dialog, with its size in pixels.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ModalPageAttribute : Attribute
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int MinimumWidth { get; set; }
    public int MinimumHeight { get; set; }
    public bool RemoveTitle { get; set; }
}

/// <summary>
/// Marks the static method of a module that returns its page map (see <see cref="PageFreeHandlerMap"/>).
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class GeneratedPageFreeHandlerAttribute : Attribute
{
}

/// <summary>
/// Requests to a handler marked with this run as the anonymous user.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AuthenticationNotRequiredAttribute : Attribute
{
}

/// <summary>
/// A handler that decides per instance whether the request needs an authenticated user.
/// </summary>
public interface IAuthenticationRequired
{
    bool AuthenticationRequired { get; }
}
