// Stand-in for the maker's web framework: the scripts, styles and other files pages include.
using System.Reflection;

namespace Privobex.Web.ClientResources;

/// <summary>
/// A file a page uses, at a URL path, with the resources it needs loaded before it. A resource
/// of an assembly is read from the assembly's embedded resources, else from the file at that
/// path under the application directory.
/// </summary>
public class ClientResource
{
    public ClientResource(Assembly assembly, string path, ClientResource[]? dependencies = null)
        : this(path, dependencies)
    {
        this.Assembly = assembly;
    }
    protected ClientResource(string path, ClientResource[]? dependencies)
    {
        this.Path = path ?? throw new ArgumentNullException(nameof(path));
        this.Dependencies = dependencies ?? [];
    }

    public Assembly? Assembly { get; }
    public string Path { get; }
    public IReadOnlyList<ClientResource> Dependencies { get; }

    public Stream Open(ClientResourceManager manager) => manager.Open(this);

    /// <summary>
    /// Writes the tag that loads the resource into the page head; a plain resource writes none.
    /// </summary>
    protected internal virtual void WriteHtml(SlimHtmlTextWriter writer)
    {
    }

    public override bool Equals(object? obj) => obj is ClientResource r && r.GetType() == this.GetType() && string.Equals(r.Path, this.Path, StringComparison.OrdinalIgnoreCase);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Path);
    public override string ToString() => this.Path;
}

public class StylesheetResource : ClientResource
{
    public StylesheetResource(string url, ClientResource[]? dependencies = null) : base(url, dependencies) { }
    public StylesheetResource(Assembly assembly, string path, ClientResource[]? dependencies = null) : base(assembly, path, dependencies) { }

    protected internal override void WriteHtml(SlimHtmlTextWriter writer)
    {
        writer.WriteStartTag("link");
        writer.WriteAttribute("rel", "stylesheet");
        writer.WriteAttribute("href", this.Path);
        writer.WriteEndTag();
    }
}

public class JavascriptResource : ClientResource
{
    public JavascriptResource(string url, ClientResource[]? dependencies = null) : base(url, dependencies) { }
    public JavascriptResource(Assembly assembly, string path, ClientResource[]? dependencies = null) : base(assembly, path, dependencies) { }
    /// <summary>
    /// The script served at the given site path, next to the page or control that uses it.
    /// </summary>
    public static JavascriptResource FromControlPath(string path) => new(path);

    protected internal override void WriteHtml(SlimHtmlTextWriter writer)
    {
        writer.WriteStartTag("script");
        writer.WriteAttribute("type", "text/javascript");
        writer.WriteAttribute("src", this.Path);
        writer.WriteEndTag();
    }
}

/// <summary>
/// The resources a page includes, each once, every resource after its dependencies.
/// </summary>
public sealed class ClientResourceManager
{
    private readonly List<ClientResource> resources = [];

    public IReadOnlyList<ClientResource> Resources => this.resources;

    public void Include(ClientResource resource)
    {
        if (this.resources.Contains(resource))
            return;

        foreach (var dependency in resource.Dependencies)
            this.Include(dependency);

        this.resources.Add(resource);
    }

    public Stream Open(ClientResource resource)
    {
        var relative = resource.Path.TrimStart('/');
        if (resource.Assembly != null)
        {
            var suffix = "." + relative.Replace('/', '.');
            var name = resource.Assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (name != null)
                return resource.Assembly.GetManifestResourceStream(name)!;
        }

        var file = System.IO.Path.Combine(AppContext.BaseDirectory, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));
        if (!File.Exists(file))
            throw new FileNotFoundException("Client resource not found: " + resource.Path, file);

        return File.OpenRead(file);
    }
}

public static class ClientResourceExtensions
{
    /// <summary>
    /// The URL path of the resources that sit beside a type: its namespace below ".WebApplication."
    /// (else its full name) as folders, lower case, with ".cs" appended; e.g.
    /// "X.WebApplication.Pages.LogInPage" gives "/pages/loginpage.cs".
    /// </summary>
    public static string GetResourcePath(this Type type)
    {
        var fullName = type.FullName!;
        var index = fullName.IndexOf(".WebApplication.", StringComparison.Ordinal);
        if (index >= 0)
            fullName = fullName[(index + ".WebApplication.".Length)..];

        return "/" + (fullName.Replace('.', '/').Replace('+', '.') + ".cs").ToLowerInvariant();
    }
    /// <summary>
    /// The script that sits beside the page's type (see GetResourcePath).
    /// </summary>
    public static JavascriptResource GetJsClientResource(this PageFree.SimplePageBase page) => new(page.GetType().GetResourcePath() + ".js");
}
