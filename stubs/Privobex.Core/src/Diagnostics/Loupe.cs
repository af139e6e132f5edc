// Stands in for Privobex.Diagnostics.Loupe from the maker's core library: turns on collection
// with the Loupe agent for as long as the product allows it.
using Gibraltar.Agent;

namespace Privobex.Diagnostics;

public static class Loupe
{
    private static Func<bool>? isEnabled;

    /// <summary>
    /// True while an agent session runs and the check given to Enable still allows collection.
    /// </summary>
    public static bool Enabled => Log.IsSessionStarted && isEnabled?.Invoke() == true;

    /// <summary>
    /// Starts the agent session; <paramref name="isEnabled"/> is asked each time Enabled is read,
    /// so collection stops when it returns false (for example when an expiry passes).
    /// </summary>
    public static void Enable(string product, string application, Version? version, Func<bool> isEnabled)
    {
        Loupe.isEnabled = isEnabled ?? throw new ArgumentNullException(nameof(isEnabled));
        Log.StartSession(product, application, version);
    }
}
