// Stand-in for the maker's extensibility library: the extension manager that finds the components
// (file systems, variable functions, ...) the program and its extensions provide.
using System.ComponentModel;
using System.Reflection;

namespace Privobex.Extensibility;

/// <summary>
/// Finds components: the public, non-abstract classes of the program's own assemblies that derive
/// from a given base class. Extension packages are not loaded by this stand-in, so
/// <see cref="GetExtensions"/> lists none.
/// </summary>
public static class ExtensionsManager
{
    private static readonly Lock syncLock = new();
    private static Type[]? componentTypes;

    /// <summary>
    /// The major version of this library; extensions built for another one are not offered.
    /// </summary>
    public static int SdkMajorVersion => typeof(ExtensionsManager).Assembly.GetName().Version!.Major;

    /// <summary>
    /// Completes once the components are known.
    /// </summary>
    public static Task WaitForInitializationAsync()
    {
        GetComponentTypes();
        return Task.CompletedTask;
    }

    public static IReadOnlyList<PrivobexExtension> GetExtensions() => [];

    public static IEnumerable<ExtensionComponent> GetComponentsByBaseClass<TBase>(ExtensionComponentFilterOptions options = ExtensionComponentFilterOptions.None)
    {
        return GetComponentTypes()
            .Where(t => t.IsSubclassOf(typeof(TBase)))
            .Select(t => new ExtensionComponent(t, typeof(TBase)));
    }

    /// <summary>
    /// Forgets the components found so far; the next call looks for them again.
    /// </summary>
    public static void Reload()
    {
        using (syncLock.EnterScope())
        {
            componentTypes = null;
        }
    }

    private static Type[] GetComponentTypes()
    {
        using (syncLock.EnterScope())
        {
            return componentTypes ??= [.. AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(GetExportedTypes)
                .Where(t => t.IsClass && !t.IsAbstract)];
        }
    }

    private static IEnumerable<Type> GetExportedTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetExportedTypes();
        }
        catch
        {
            return [];
        }
    }
}

/// <summary>
/// A component class, named and described by its [DisplayName] and [Description].
/// </summary>
public sealed class ExtensionComponent(Type componentType, Type componentBaseType)
{
    public Type ComponentType { get; } = componentType;
    /// <summary>
    /// The base class the component was looked up by.
    /// </summary>
    public Type ComponentBaseType { get; } = componentBaseType;
    public string? Name => this.ComponentType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
    public string? Description => this.ComponentType.GetCustomAttribute<DescriptionAttribute>()?.Description;
}

public enum ExtensionComponentFilterOptions
{
    None
}

/// <summary>
/// An installed extension package and whether its assembly loaded.
/// </summary>
public sealed class PrivobexExtension(string name, Version version, Assembly? assembly, ExtensionLoadResult loadResult)
{
    public string Name { get; } = name;
    public string DisplayName => this.Name;
    public Version Version { get; } = version;
    public Assembly? Assembly { get; } = assembly;
    public string? Description { get; init; }
    public string? IconUrl { get; init; }
    public ExtensionLoadResult LoadResult { get; } = loadResult;
    /// <summary>
    /// The extension package file.
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// The component classes of the extension's assembly, each under the nearest base class it
    /// takes from outside that assembly.
    /// </summary>
    public IEnumerable<ExtensionComponent> AllComponents =>
        from t in this.Assembly?.GetExportedTypes() ?? []
        where t.IsClass && !t.IsAbstract && t.BaseType is not null && t.BaseType != typeof(object)
        let baseType = GetOuterBaseType(t)
        where baseType is not null
        select new ExtensionComponent(t, baseType);

    private Type? GetOuterBaseType(Type type)
    {
        var baseType = type.BaseType;
        while (baseType is not null && baseType.Assembly == this.Assembly)
            baseType = baseType.BaseType;
        return baseType == typeof(object) ? null : baseType;
    }
}

public sealed class ExtensionLoadResult(bool loaded, IReadOnlyList<Exception> loadExceptions)
{
    public bool Loaded { get; } = loaded;
    public IReadOnlyList<Exception> LoadExceptions { get; } = loadExceptions;
}

/// <summary>
/// Where a host keeps its extension packages and unpacks them.
/// </summary>
public interface IExtensionsManagerHost
{
    string ExtensionsPath { get; }
    string ExtensionsTempPath { get; }
}
