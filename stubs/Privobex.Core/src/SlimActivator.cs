// Stands in for Privobex.SlimActivator of the maker's core library: creates an instance of a type
// through its public parameterless constructor.
namespace Privobex;

public static class SlimActivator
{
    public static object CreateInstance(Type type) => Activator.CreateInstance(type)!;
}
