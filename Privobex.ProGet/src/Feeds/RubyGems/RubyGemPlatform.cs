/*
 * Parses RubyGems platform strings such as "x86_64-linux" into a CPU, an OS and an optional OS
 * version, and joins them back into the dash-separated form. Parse splits the text into at most
 * three parts and normalizes the CPU. It then either takes an explicit numeric version as is or
 * hands the OS token to ParseOS, which maps it to a canonical name and pulls a version from the
 * matching pattern. The nested converter maps the same three values to and from the @cpu, @os and
 * @version instance variables of a Ruby Gem::Platform object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.RubyGems;

/// <summary>
/// Returns platform information; taken from https://github.com/rubygems/rubygems/blob/master/lib/rubygems/platform.rb.
/// </summary>
public sealed partial class RubyGemPlatform (string cpu, string os, string version)
{
    /// <summary>
    /// Gets the processor architecture.
    /// </summary>
    public string CPU { get; } = cpu;
    /// <summary>
    /// Gets the operating system.
    /// </summary>
    public string OS { get; } = os;
    /// <summary>
    /// Gets the version of the operating system.
    /// </summary>
    public string Version { get; } = version;

    public static RubyGemPlatform Parse(string s)
    {
        ArgumentException.ThrowIfNullOrEmpty(s);

        // The limit of three keeps any further dashes inside the last token, so "a-b-c-d" splits
        // into "a", "b" and "c-d".
        var tokens = s.Split('-', 3).ToList();

        var cpu = tokens[0];
        tokens.RemoveAt(0);

        // A single-token input like "ruby" is taken as the OS with no CPU.
        if (tokens.Count == 0)
        {
            tokens.Add(cpu);
            cpu = string.Empty;
        }

        // The pattern is not anchored, so a CPU such as "i386" or "i686" becomes "x86".
        if (IsX86().IsMatch(cpu))
        {
            cpu = "x86";
        }

        // A third token counts as the version only when it is a number or a two-part number, and
        // then OS normalization is skipped; "universal-darwin-8" gives CPU "universal", OS
        // "darwin" and version "8". A third token that fails the check is dropped.
        if (tokens.Count == 2 && CommandLine().IsMatch(tokens[1]))
        {
            return new RubyGemPlatform(cpu, tokens[0], tokens[1]);
        }

        // A single-token input like "ruby" has its one token here as the OS.
        var os = tokens[0];
        // Stays null when ParseOS finds no version, so Version can be null despite its declared
        // type.
        string? version = null;

        ParseOS(ref os, ref version, ref cpu);

        return new RubyGemPlatform(cpu, os, version!);
    }

    public string[] ToArray() => [this.CPU, this.OS, this.Version];
    /// <summary>
    /// Null or empty parts are skipped, so a platform without a version prints as "x86_64-linux"
    /// with no trailing dash.
    /// </summary>
    public override string ToString() => string.Join('-', this.ToArray().Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// Tests the OS token against each case in order and takes the first hit. The order matters
    /// because unanchored patterns match anywhere, and exact checks such as "java" come before
    /// their regex forms so the version stays null. An optional group that captured nothing yields
    /// an empty string, so "darwin" alone gives version "" rather than null.
    /// </summary>
    private static void ParseOS(ref string os, ref string? version, ref string cpu)
    {
        Match match;

        if ((match = Aix().Match(os)).Success)
        {
            os = "aix";
            version = match.Groups[1].Value;
        }
        else if (os.Contains("cygwin"))
        {
            os = "cygwin";
        }
        else if ((match = Darwin().Match(os)).Success)
        {
            os = "darwin";
            version = match.Groups[1].Value;
        }
        else if (os == "macruby")
        {
            os = "macruby";
        }
        else if ((match = FreeBSD().Match(os)).Success)
        {
            os = "freebsd";
            version = match.Groups[1].Value;
        }
        else if ((match = Hpux().Match(os)).Success)
        {
            os = "hpux";
            version = match.Groups[1].Value;
        }
        else if (os is "java" or "jruby")
        {
            os = "java";
        }
        else if ((match = Java().Match(os)).Success)
        {
            os = "java";
            version = match.Groups[1].Value;
        }
        else if ((match = Dalvik().Match(os)).Success)
        {
            os = "dalvik";
            version = match.Groups[1].Value;
        }
        else if (os == "dotnet")
        {
            os = "dotnet";
        }
        else if ((match = DotNet().Match(os)).Success)
        {
            os = "dotnet";
            version = match.Groups[1].Value;
        }
        else if (os == "linux")
        {
            os = "linux";
        }
        else if (os == "mingw32")
        {
            os = "mingw32";
        }
        else if ((match = MsWin().Match(os)).Success)
        {
            // For "mswin32_80" the OS becomes "mswin32" and the version "80"; a bare "mswin32"
            // with no CPU also gets the CPU x86.
            os = match.Groups[1].Value;
            version = match.Groups[3].Value;
            if (string.IsNullOrEmpty(cpu) && os.EndsWith("32"))
                cpu = "x86";
        }
        else if (os == "netbsdelf")
        {
            os = "netbsdelf";
        }
        else if ((match = OpenBSD().Match(os)).Success)
        {
            os = "openbsd";
            version = match.Groups[1].Value;
        }
        else if ((match = Bitrig().Match(os)).Success)
        {
            os = "bitrig";
            version = match.Groups[1].Value;
        }
        else if ((match = Solaris().Match(os)).Success)
        {
            os = "solaris";
            version = match.Groups[1].Value;
        }
        else if ((match = Test().Match(os)).Success)
        {
            os = match.Groups[1].Value;
            version = match.Groups[2].Value;
        }
        else
        {
            // Any unrecognized token becomes "unknown", and the original text is lost.
            os = "unknown";
        }
    }

    /// <summary>
    /// Anchored at both ends so that only values like "8" or "10.5" count as an explicit version.
    /// </summary>
    [GeneratedRegex(@"^\d+(\.\d+)?$", RegexOptions.ExplicitCapture)]
    private static partial Regex CommandLine();
    [GeneratedRegex("i\\d86")]
    private static partial Regex IsX86();
    [GeneratedRegex("aix(\\d+)?")]
    private static partial Regex Aix();
    [GeneratedRegex("darwin(\\d+)?")]
    private static partial Regex Darwin();
    [GeneratedRegex("freebsd(\\d+)?")]
    private static partial Regex FreeBSD();
    [GeneratedRegex("hpux(\\d+)?")]
    private static partial Regex Hpux();
    [GeneratedRegex(@"java([\d\.]*)")]
    private static partial Regex Java();
    [GeneratedRegex(@"^dalvik(\d+)?$")]
    private static partial Regex Dalvik();
    [GeneratedRegex(@"^dotnet([\d\.]*)")]
    private static partial Regex DotNet();
    [GeneratedRegex("(mswin\\d+)(_(\\d+))?")]
    private static partial Regex MsWin();
    [GeneratedRegex("openbsd(\\d+\\.\\d+)?")]
    private static partial Regex OpenBSD();
    [GeneratedRegex("bitrig(\\d+\\.\\d+)?")]
    private static partial Regex Bitrig();
    [GeneratedRegex("solaris(\\d+\\.\\d+)?")]
    private static partial Regex Solaris();
    [GeneratedRegex("^(\\w+_platform)(\\d+)?")]
    private static partial Regex Test();

    internal static readonly IRubyObjectConverter Marshaller = new PlatformConverter();

    private sealed class PlatformConverter : IRubyObjectConverter
    {
        public string ClassName => "Gem::Platform";
        public Type ManagedType => typeof(RubyGemPlatform);

        public object Read(IReadOnlyDictionary<string, object?> variables)
        {
            // A missing CPU or OS variable becomes an empty string, while a missing version stays
            // null.
            return new RubyGemPlatform((string?)variables.GetValueOrDefault("@cpu") ?? string.Empty, (string?)variables.GetValueOrDefault("@os") ?? string.Empty, (string?)variables.GetValueOrDefault("@version")!);
        }

        public void Write(object value, IDictionary<string, object?> variables)
        {
            var platform = (RubyGemPlatform)value;
            variables["@cpu"] = platform.CPU;
            variables["@os"] = platform.OS;
            variables["@version"] = platform.Version;
        }
    }
}
