using System.Runtime.CompilerServices;
using Privobex.Configuration;
using Privobex.ProGet.Configuration;

namespace Privobex.ProGet;

// The members that the [ConfigTable<ConfigSource>] attribute stands for: the cached settings table,
// and in each section typed forms of its ReadValue and WriteValue.
public static partial class ProGetConfig
{
    private static readonly ConfigTable<ConfigSource> oi = new();

    public static partial class Storage
    {
        /// <summary>
        /// The key defaults to the name of the calling member, so a property getter that calls
        /// ReadValue&lt;int&gt;() reads the setting named after that property. Renaming the
        /// property changes the key it reads, and calling through another helper would pass that
        /// helper's name instead. The unqualified ReadValue(key) binds to the untyped overload of
        /// this same section, because name lookup stops at the innermost class that declares
        /// ReadValue. That is why each section carries its own copy of this pair rather than
        /// sharing one in ProGetConfig.
        /// </summary>
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        /// <summary>
        /// In a setter the caller name is the property name, so the setter writes under the same
        /// key its getter reads. Unlike ReadValue, T has no struct constraint here, so a nullable
        /// property passes its value to Format as it is.
        /// </summary>
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Updates
    {
        /// <summary>
        /// This is the same pair as in Storage. Each copy must stay inside its own section, because
        /// anywhere else it would bind to that section's untyped ReadValue and WriteValue.
        /// </summary>
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class ServiceUrls
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Retention
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Web
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Api
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Feeds
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Diagnostics
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Extensions
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Onboarding
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Service
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Smtp
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Saml
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Replication
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class WhiteLabel
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Licensing
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }

    public static partial class Proxy
    {
        private static T? ReadValue<T>([CallerMemberName] string? key = null) where T : struct => ConfigTable<ConfigSource>.Parse<T>(ReadValue(key));
        private static void WriteValue<T>(T value, [CallerMemberName] string? key = null) => WriteValue(ConfigTable<ConfigSource>.Format(value), key);
    }
}
