// Stand-in for the maker's web framework: the page map that routes a request path to the page or
// handler type serving it.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree;

/// <summary>
/// Creates the handler for one route.
/// </summary>
public abstract class HandlerFactory
{
    /// <summary>
    /// Returns the handler for the request, or null when this route does not match it.
    /// </summary>
    public abstract IHttpAsyncHandler? GetHandler(GetHandlerParams args);

    internal static IHttpAsyncHandler CreateInstance(Type type) => (IHttpAsyncHandler)Activator.CreateInstance(type, nonPublic: true)!;
}

/// <summary>
/// A new <typeparamref name="T"/> for every request.
/// </summary>
public class HandlerFactory<T> : HandlerFactory where T : IHttpAsyncHandler
{
    public override IHttpAsyncHandler? GetHandler(GetHandlerParams args) => CreateInstance(typeof(T));
}

/// <summary>
/// A new <typeparamref name="T"/> for every request whose path matches the pattern.
/// </summary>
public class RegexHandlerFactory<T>(string pattern) : HandlerFactory where T : IHttpAsyncHandler
{
    private readonly Regex regex = new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public override IHttpAsyncHandler? GetHandler(GetHandlerParams args) => this.regex.IsMatch(args.Url) ? CreateInstance(typeof(T)) : null;
}

/// <summary>
/// Matches the path with <typeparamref name="T"/>'s own UrlRegex() (else its CanonicalRegexUrl
/// pattern) and creates it from the match.
/// </summary>
public class CanonicalRegexHandlerFactory<T> : HandlerFactory where T : IPageFreeRegexHandler
{
    private readonly Regex regex = T.UrlRegex()
        ?? new Regex(
            typeof(T).GetCustomAttribute<CanonicalRegexUrlAttribute>()?.Pattern ?? throw new InvalidOperationException(typeof(T).FullName + " has no URL regex."),
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        );

    public override IHttpAsyncHandler? GetHandler(GetHandlerParams args)
    {
        var match = this.regex.Match(args.Url);
        return match.Success ? T.Create(match) : null;
    }
}

/// <summary>
/// Redirects to another URL (307 for temporary, 301 for permanent redirects).
/// </summary>
public sealed class AlternateHandlerFactory(string url, RedirectType redirectType, bool copyQueryString) : HandlerFactory
{
    public override IHttpAsyncHandler? GetHandler(GetHandlerParams args)
    {
        return new RedirectHandler(url, redirectType == RedirectType.Temporary ? 307 : 301, copyQueryString);
    }
}

/// <summary>
/// Routes a request: first the exact paths (any letter case), then the conditional routes in
/// order; the first route that returns a handler wins.
/// </summary>
public abstract class PageFreeHandler2 : Handler
{
    private Dictionary<string, HandlerFactory>? simpleHandlers;
    private HandlerFactory[]? conditionalUrls;

    protected abstract Dictionary<string, HandlerFactory> GetSimpleHandlers();
    protected abstract HandlerFactory[] GetConditionalUrls();

    public override IHttpAsyncHandler? GetHttpHandler(GetHandlerParams args)
    {
        this.simpleHandlers ??= this.GetSimpleHandlers();
        this.conditionalUrls ??= this.GetConditionalUrls();

        if (this.simpleHandlers.TryGetValue(args.Url, out var factory))
            return factory.GetHandler(args);

        foreach (var conditional in this.conditionalUrls)
        {
            var handler = conditional.GetHandler(args);
            if (handler != null)
                return handler;
        }

        return null;
    }
}

/// <summary>
/// The page map of an assembly, built from its types' URL attributes: exact paths from
/// <see cref="CanonicalUrlAttribute"/> and <see cref="AlternateUrlAttribute"/>; then every
/// <see cref="Handler"/> subclass with a parameterless constructor; then the
/// <see cref="RegexUrlAttribute"/> routes and the <see cref="CanonicalRegexUrlAttribute"/> routes,
/// each in order of type name. Handlers are created anew for every request.
/// </summary>
public class PageFreeHandler(Assembly assembly) : PageFreeHandler2
{
    private static readonly MethodInfo CreateRegexFactoryMethod = typeof(PageFreeHandler).GetMethod(nameof(CreateRegexFactory), BindingFlags.NonPublic | BindingFlags.Static)!;

    protected override Dictionary<string, HandlerFactory> GetSimpleHandlers()
    {
        var result = new Dictionary<string, HandlerFactory>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in this.GetRoutedTypes())
        {
            var canonical = type.GetCustomAttribute<CanonicalUrlAttribute>();
            if (canonical != null && IsHandlerType(type))
                result.TryAdd(canonical.CanonicalUrl, new TypeHandlerFactory(type));
        }

        foreach (var type in this.GetRoutedTypes())
        {
            var canonical = type.GetCustomAttribute<CanonicalUrlAttribute>();
            foreach (var alternate in type.GetCustomAttributes<AlternateUrlAttribute>())
            {
                if (alternate.RedirectType == RedirectType.None || canonical == null)
                {
                    if (IsHandlerType(type))
                        result.TryAdd(alternate.Url, new TypeHandlerFactory(type));
                }
                else
                {
                    result.TryAdd(alternate.Url, new AlternateHandlerFactory(canonical.CanonicalUrl, alternate.RedirectType, alternate.CopyQueryString));
                }
            }
        }

        return result;
    }
    protected override HandlerFactory[] GetConditionalUrls()
    {
        var result = new List<HandlerFactory>();

        foreach (var type in this.GetRoutedTypes())
        {
            if (typeof(Handler).IsAssignableFrom(type) && !typeof(PageFreeHandler2).IsAssignableFrom(type) && !typeof(IHttpAsyncHandler).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) != null)
                result.Add(new DelegatingHandlerFactory((Handler)Activator.CreateInstance(type, nonPublic: true)!));
        }

        foreach (var type in this.GetRoutedTypes())
        {
            if (!IsHandlerType(type))
                continue;

            foreach (var regexUrl in type.GetCustomAttributes<RegexUrlAttribute>())
                result.Add(new TypeHandlerFactory(type, new Regex(regexUrl.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)));
        }

        foreach (var type in this.GetRoutedTypes())
        {
            if (type.IsDefined(typeof(CanonicalRegexUrlAttribute), false) && typeof(IPageFreeRegexHandler).IsAssignableFrom(type))
                result.Add((HandlerFactory)CreateRegexFactoryMethod.MakeGenericMethod(type).Invoke(null, null)!);
        }

        return [.. result];
    }

    /// <summary>
    /// Finds the URL of <paramref name="type"/>: its canonical URL, else the prefix of its first
    /// regex route.
    /// </summary>
    internal static string? GetUrl(Type type)
    {
        return type.GetCustomAttribute<CanonicalUrlAttribute>()?.CanonicalUrl
            ?? type.GetCustomAttributes<RegexUrlAttribute>().FirstOrDefault()?.Prefix;
    }

    private IEnumerable<Type> GetRoutedTypes()
    {
        return assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters)
            .OrderBy(t => t.FullName, StringComparer.Ordinal);
    }
    private static bool IsHandlerType(Type type)
    {
        return typeof(IHttpAsyncHandler).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) != null;
    }
    private static HandlerFactory CreateRegexFactory<T>() where T : IPageFreeRegexHandler => new CanonicalRegexHandlerFactory<T>();

    private sealed class TypeHandlerFactory(Type type, Regex? regex = null) : HandlerFactory
    {
        public override IHttpAsyncHandler? GetHandler(GetHandlerParams args)
        {
            if (regex != null && !regex.IsMatch(args.Url))
                return null;

            return CreateInstance(type);
        }
    }
    private sealed class DelegatingHandlerFactory(Handler handler) : HandlerFactory
    {
        public override IHttpAsyncHandler? GetHandler(GetHandlerParams args) => handler.GetHttpHandler(args);
    }
}

/// <summary>
/// The page map of the assembly that creates it (the web application's module), built from its
/// URL attributes as <see cref="PageFreeHandler"/> describes.
/// </summary>
public sealed class PageFreeHandlerMap : PageFreeHandler
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PageFreeHandlerMap()
        : base(Assembly.GetCallingAssembly())
    {
    }
}
