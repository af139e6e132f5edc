// Stands in for Privobex.PrivobexLib from the maker's core library: the running application's name
// and version, shared constants, and the helpers of PrivobexLib.Util that callers import with
// `using static`.
using System.Text.Json;

namespace Privobex;

public static class PrivobexLib
{
    /// <summary>
    /// Set by the application at start.
    /// </summary>
    public static string ApplicationName { get; set; } = "Application";
    public static Version ApplicationVersion { get; set; } = new(0, 0);
    /// <summary>
    /// UTF-8 without a byte order mark.
    /// </summary>
    public static System.Text.UTF8Encoding UTF8Encoding { get; } = new(false);
    public static Task NullTask => Task.CompletedTask;
    public static bool IsWindows => OperatingSystem.IsWindows();

    /// <summary>
    /// The operating system's name for people: on Linux the PRETTY_NAME of /etc/os-release when it
    /// has one, else the runtime's OS description.
    /// </summary>
    public static async Task<string> GetFriendlyOSNameAsync()
    {
        if (OperatingSystem.IsLinux() && File.Exists("/etc/os-release"))
        {
            foreach (var line in await File.ReadAllLinesAsync("/etc/os-release").ConfigureAwait(false))
            {
                if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                    return line["PRETTY_NAME=".Length..].Trim('"');
            }
        }

        return System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }

    public static class Util
    {
        public static T? Coalesce<T>(params T?[] values) where T : class => values.FirstOrDefault(v => v is not null);
        public static string? CoalesceStr(string? value, params string?[] values) => value.CoalesceString(values);
        public static string? NullIf(string? value, string? nullValue) => AH.NullIf(value, nullValue);
        public static T? NullIf<T>(T value, T nullValue) where T : struct => AH.NullIf(value, nullValue);

        /// <summary>
        /// Picks a result by value: Switch&lt;string, string&gt;(x).Case("a", "b").Default("c").End().
        /// </summary>
        public static Switcher<TIn, TOut> Switch<TIn, TOut>(TIn value, IEqualityComparer<TIn>? comparer = null) => new(value, comparer ?? EqualityComparer<TIn>.Default);

        public sealed class Switcher<TIn, TOut>(TIn value, IEqualityComparer<TIn> comparer)
        {
            private bool matched;
            private TOut? result;

            public Switcher<TIn, TOut> Case(TIn test, TOut result)
            {
                if (!this.matched && comparer.Equals(value, test))
                {
                    this.matched = true;
                    this.result = result;
                }

                return this;
            }
            public Switcher<TIn, TOut> Default(TOut result) => this.matched ? this : this.Case(value, result);
            /// <summary>
            /// The result of the first matching case, else the default (or the type's default).
            /// </summary>
            public TOut End() => this.result!;
        }

        /// <summary>
        /// Values written as JSON for scripts in pages; public fields too (a tuple's items).
        /// </summary>
        public static class JavaScript
        {
            private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

            public static string ToJson(object? value) => JsonSerializer.Serialize(value, Options);
            public static void WriteJson(TextWriter writer, object? value) => writer.Write(ToJson(value));
        }
    }
}
