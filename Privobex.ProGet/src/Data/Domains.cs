/*
 * Defines the fixed set of feed-type code strings and converts them to and from the Feeds.FeedType
 * enum, package-URL type names, feed implementation classes and display names. Each converter is
 * its own switch over the same constants, so a new feed type needs an entry in every switch and in
 * the values list to be handled everywhere. Lookups by code, enum value and package-URL type are
 * exact, case-sensitive matches that yield null on no match. GetName throws on an unknown code,
 * and the name parsers compare ignoring case. Several conversions fold more than one code into one
 * result, so a round trip can end on a different code than it began with.
 */
#pragma warning disable 1591
// ReSharper disable MemberCanBeMadeStatic.Global

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Policies;
using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;

namespace Privobex.ProGet.Data
{
    namespace Domains
    {
        /// <summary>
        /// Codes are plain strings. Where a Description attribute is present it holds the display
        /// name; otherwise the display name equals the code. GetName and TryParseName repeat these
        /// names by hand rather than reading the attributes.
        /// </summary>
        [DbDataDomain]
        public static class FeedTypes
        {
            [Description("NuGet")]
            public const string NuGet = "NuGet";
            public const string Chocolatey = "Chocolatey";
            [Description("npm")]
            public const string Npm = "npm";
            public const string Bower = "Bower";
            /// <summary>
            /// The code "Maven" is displayed as "Maven (Legacy)", while the code "Maven2" takes the
            /// display name "Maven". Debian and Debian2 below follow the same pattern.
            /// </summary>
            [Description("Maven (Legacy)")]
            public const string Maven = "Maven";
            [Description("Maven")]
            public const string Maven2 = "Maven2";
            public const string Universal = "Universal";
            [Description("PowerShell")]
            public const string PowerShell = "PowerShell";
            public const string Docker = "Docker";
            [Description("RubyGems")]
            public const string RubyGems = "RubyGems";
            [Description("VSIX")]
            public const string Vsix = "VSIX";
            public const string Asset = "Asset";
            [Description("Debian (Legacy)")]
            public const string Debian = "Debian";
            [Description("Debian")]
            public const string Debian2 = "Debian2";
            [Description("PyPI")]
            public const string Pypi = "PyPI";
            public const string Helm = "Helm";
            [Description("RPM")]
            public const string Rpm = "RPM";
            public const string Conda = "Conda";
            [Description("Alpine")]
            public const string Apk = "APK";
            [Description("CRAN")]
            public const string Cran = "CRAN";
            [Description("Dart/Flutter")]
            public const string Pub = "Pub";
            public const string Terraform = "Terraform";
            public const string Cargo = "Cargo";
            public const string Composer = "Composer";
            public const string Conan = "Conan";
            [Description("OpenVSX")]
            public const string OpenVsx = "OpenVsx";
            /// <summary>
            /// These three codes are the ones ToType maps to the same NuGetFeed class. Comparison
            /// is ordinal and case-sensitive, so "nuget" returns false.
            /// </summary>
            public static bool IsNuGetType(string code)
            {
                return code == NuGet || code == Chocolatey || code == PowerShell;
            }
            /// <summary>
            /// Any enum value without an arm, including a value cast from an out-of-range integer,
            /// returns null rather than throwing.
            /// </summary>
            public static string? FromFeedType(Feeds.FeedType feedType)
            {
                return feedType switch
                {
                    Feeds.FeedType.Apk => Apk,
                    Feeds.FeedType.Asset => Asset,
                    Feeds.FeedType.Bower => Bower,
                    Feeds.FeedType.Chocolatey => Chocolatey,
                    Feeds.FeedType.Conda => Conda,
                    Feeds.FeedType.Cran => Cran,
                    Feeds.FeedType.Debian => Debian,
                    Feeds.FeedType.Debian2 => Debian2,
                    Feeds.FeedType.Docker => Docker,
                    Feeds.FeedType.Helm => Helm,
                    Feeds.FeedType.Maven => Maven,
                    Feeds.FeedType.Maven2 => Maven2,
                    Feeds.FeedType.Npm => Npm,
                    Feeds.FeedType.NuGet => NuGet,
                    Feeds.FeedType.PowerShell => PowerShell,
                    Feeds.FeedType.Pub => Pub,
                    Feeds.FeedType.Pypi => Pypi,
                    Feeds.FeedType.Rpm => Rpm,
                    Feeds.FeedType.RubyGems => RubyGems,
                    Feeds.FeedType.Universal => Universal,
                    Feeds.FeedType.Vsix => Vsix,
                    Feeds.FeedType.Terraform => Terraform,
                    Feeds.FeedType.Cargo => Cargo,
                    Feeds.FeedType.Composer => Composer,
                    Feeds.FeedType.Conan => Conan,
                    Feeds.FeedType.OpenVsx => OpenVsx,
                    _ => null
                };
            }
            /// <summary>
            /// Matches the code exactly and case-sensitively, so "npm" maps to Feeds.FeedType.Npm
            /// but "NPM" returns null. A null argument also falls to the discard arm and returns
            /// null.
            /// </summary>
            public static Feeds.FeedType? ToFeedType(string feedType)
            {
                return feedType switch
                {
                    Apk => Feeds.FeedType.Apk,
                    Asset => Feeds.FeedType.Asset,
                    Bower => Feeds.FeedType.Bower,
                    Chocolatey => Feeds.FeedType.Chocolatey,
                    Conda => Feeds.FeedType.Conda,
                    Cran => Feeds.FeedType.Cran,
                    Debian => Feeds.FeedType.Debian,
                    Debian2 => Feeds.FeedType.Debian2,
                    Docker => Feeds.FeedType.Docker,
                    Helm => Feeds.FeedType.Helm,
                    Maven => Feeds.FeedType.Maven,
                    Maven2 => Feeds.FeedType.Maven2,
                    Npm => Feeds.FeedType.Npm,
                    NuGet => Feeds.FeedType.NuGet,
                    PowerShell => Feeds.FeedType.PowerShell,
                    Pub => Feeds.FeedType.Pub,
                    Pypi => Feeds.FeedType.Pypi,
                    Rpm => Feeds.FeedType.Rpm,
                    RubyGems => Feeds.FeedType.RubyGems,
                    Universal => Feeds.FeedType.Universal,
                    Vsix => Feeds.FeedType.Vsix,
                    Terraform => Feeds.FeedType.Terraform,
                    Cargo => Feeds.FeedType.Cargo,
                    Composer => Feeds.FeedType.Composer,
                    Conan => Feeds.FeedType.Conan,
                    OpenVsx => Feeds.FeedType.OpenVsx,
                    _ => null
                };
            }
            /// <summary>
            /// Goes through the string code first. An enum value that FromFeedType cannot map
            /// becomes null, and the string overload also turns that into null.
            /// </summary>
            public static string? ToPUrlPackageType(Feeds.FeedType feedType)
            {
                return ToPUrlPackageType(FromFeedType(feedType));
            }
            /// <summary>
            /// Asset, Bower and Docker have no arm and return null, as do null and unknown codes.
            /// Several codes collapse to one type: NuGet, Chocolatey and PowerShell all give
            /// "nuget", and both Maven codes give "maven". The Npm arm returns the constant itself
            /// because its code "npm" is already the package-URL type.
            /// </summary>
            public static string? ToPUrlPackageType(string? feedType)
            {
                return feedType switch
                {
                    Apk => "apk",
                    Chocolatey or NuGet or PowerShell => "nuget",
                    Conda => "conda",
                    Cran => "cran",
                    Debian or Debian2 => "deb",
                    Helm => "helm",
                    Maven or Maven2 => "maven",
                    Npm => Npm,
                    Pypi => "pypi",
                    Rpm => "rpm",
                    RubyGems => "gem",
                    Universal => "upack",
                    Vsix => "vsix",
                    Pub => "pub",
                    Terraform => "terraform",
                    Cargo => "cargo",
                    Composer => "composer",
                    Conan => "conan",
                    OpenVsx => "vscode-extension",
                    _ => null
                };
            }
            /// <summary>
            /// Where several codes share one package-URL type, this picks a single code: "nuget"
            /// gives NuGet, "deb" gives Debian2 and "maven" gives Maven2. For example, Chocolatey
            /// becomes "nuget" through ToPUrlPackageType and then NuGet here. Matching is
            /// case-sensitive, so "NuGet" returns null.
            /// </summary>
            public static string? FromPUrlPackageType(string purlPackageType)
            {
                return purlPackageType switch
                {
                    "apk" => Apk,
                    "nuget" => NuGet,
                    "conda" => Conda,
                    "cran" => Cran,
                    "deb" => Debian2,
                    "helm" => Helm,
                    "maven" => Maven2,
                    Npm => Npm,
                    "pypi" => Pypi,
                    "rpm" => Rpm,
                    "gem" => RubyGems,
                    "upack" => Universal,
                    "vsix" => Vsix,
                    "pub" => Pub,
                    "terraform" => Terraform,
                    "cargo" => Cargo,
                    "conan" => Conan,
                    "composer" => Composer,
                    "vscode-extension" => OpenVsx,
                    _ => null
                };
            }
            /// <summary>
            /// Returns the feed implementation class for a code. Chocolatey, NuGet and PowerShell
            /// share NuGetFeed, while each legacy code keeps its own class, separate from its newer
            /// counterpart. Unknown or null codes return null.
            /// </summary>
            public static Type? ToType(string code)
            {
                return code switch
                {
                    Apk => typeof(Feeds.Apk.ApkFeed),
                    Asset => typeof(Feeds.Assets.AssetFeed),
                    Bower => typeof(Feeds.Bower.BowerFeed),
                    Chocolatey => typeof(Feeds.NuGet.NuGetFeed),
                    Conda => typeof(Feeds.Conda.CondaFeed),
                    Cran => typeof(Feeds.Cran.CranFeed),
                    Debian => typeof(Feeds.Debian.DebianFeed),
                    Debian2 => typeof(Feeds.Debian2.Debian2Feed),
                    Docker => typeof(Feeds.Docker.DockerFeed),
                    Helm => typeof(Feeds.Helm.HelmFeed),
                    Maven => typeof(Feeds.Maven.MavenFeed),
                    Maven2 => typeof(Feeds.Maven2.Maven2Feed),
                    Npm => typeof(Feeds.Npm.NpmFeed),
                    NuGet => typeof(Feeds.NuGet.NuGetFeed),
                    PowerShell => typeof(Feeds.NuGet.NuGetFeed),
                    Pub => typeof(Feeds.Pub.PubFeed),
                    Pypi => typeof(Feeds.Pypi.PypiFeed),
                    Rpm => typeof(Feeds.Rpm.RpmFeed),
                    RubyGems => typeof(Feeds.RubyGems.RubyGemsFeed),
                    Universal => typeof(Feeds.Universal.UPackFeed),
                    Vsix => typeof(Feeds.Vsix.VsixFeed),
                    Terraform => typeof(Feeds.Terraform.TerraformFeed),
                    Cargo => typeof(Feeds.Cargo.CargoFeed),
                    Conan => typeof(Feeds.Conan.ConanFeed),
                    Composer => typeof(Feeds.Composer.ComposerFeed),
                    OpenVsx => typeof(Feeds.OpenVsx.OpenVsxFeed),
                    _ => null
                };
            }
            /// <summary>
            /// Hands out the shared read-only collection itself, so callers see every code in
            /// declaration order but cannot add or remove entries.
            /// </summary>
            public static IEnumerable<string> GetValues()
            {
                return values;
            }
            /// <summary>
            /// Copies the codes into a new array on each call, so changing the result does not
            /// affect the shared list.
            /// </summary>
            public static string[] ToArray()
            {
                return values.ToArray();
            }
            /// <summary>
            /// Maps a code to its display name. Most arms return the code itself. Maven2 returns
            /// the value of the Maven constant, so its display name is "Maven", and Debian2
            /// likewise returns "Debian". An unknown code, or null, reaches the discard arm and
            /// throws ArgumentOutOfRangeException, so this method does not return null.
            /// </summary>
            public static string? GetName(string code)
            {
                return code switch
                {
                    NuGet => NuGet,
                    Chocolatey => Chocolatey,
                    Npm => Npm,
                    Bower => Bower,
                    Maven => "Maven (Legacy)",
                    Maven2 => Maven,
                    Universal => Universal,
                    PowerShell => PowerShell,
                    Docker => Docker,
                    RubyGems => RubyGems,
                    Vsix => Vsix,
                    Asset => Asset,
                    Debian => "Debian (Legacy)",
                    Debian2 => Debian,
                    Pypi => Pypi,
                    Helm => Helm,
                    Rpm => Rpm,
                    Conda => Conda,
                    Apk => "Alpine",
                    Cran => Cran,
                    Pub => "Dart/Flutter",
                    Terraform => Terraform,
                    Cargo => Cargo,
                    Composer => Composer,
                    Conan => Conan,
                    OpenVsx => "OpenVSX",
                    _ => throw new ArgumentOutOfRangeException(nameof(code))
                };
            }
            /// <summary>
            /// Calls GetName only for its exception: an unknown code throws
            /// ArgumentOutOfRangeException, and the name it returns is discarded.
            /// </summary>
            public static void Validate(string code)
            {
                GetName(code);
            }

            /// <summary>
            /// Returns null for an empty, null or unrecognised name instead of throwing; the
            /// exception built by the private overload is dropped.
            /// </summary>
            public static string? TryParseName(string? name)
            {
                return TryParseName(name, out _);
            }

            /// <summary>
            /// The private overload sets error whenever it returns null, so the null-forgiving
            /// operator matches what that overload does. The caller receives ArgumentNullException
            /// for an empty or null name and ArgumentException for an unrecognised one.
            /// </summary>
            public static string ParseName(string? name)
            {
                return TryParseName(name, out var error) ?? throw error!;
            }

            /// <summary>
            /// Reverses GetName, matching display names case-insensitively. It accepts display
            /// names, not codes, for renamed types: "Alpine" parses to Apk but "APK" returns null,
            /// and "Maven2" returns null because only "Maven (Legacy)" and "Maven" are checked.
            /// Codes whose display name differs from the code only in letter case still parse, so
            /// "OpenVsx" matches "OpenVSX".
            /// </summary>
            private static string? TryParseName(string? name, out Exception? error)
            {
                if (string.IsNullOrEmpty(name))
                {
                    // An empty string gets the same ArgumentNullException as null, because
                    // IsNullOrEmpty covers both.
                    error = new ArgumentNullException(nameof(name));
                    return null;
                }

                // Checks run top to bottom and the first match wins. For example, "maven" skips
                // "Maven (Legacy)", then matches the Maven constant and yields the code Maven2.
                // The legacy code itself is reached only through its full "(Legacy)" name.
                var value =
                    name.Equals("NuGet", StringComparison.OrdinalIgnoreCase) ? NuGet :
                    name.Equals(Chocolatey, StringComparison.OrdinalIgnoreCase) ? Chocolatey :
                    name.Equals(Npm, StringComparison.OrdinalIgnoreCase) ? Npm :
                    name.Equals(Bower, StringComparison.OrdinalIgnoreCase) ? Bower :
                    name.Equals("Maven (Legacy)", StringComparison.OrdinalIgnoreCase) ? Maven :
                    name.Equals(Maven, StringComparison.OrdinalIgnoreCase) ? Maven2 :
                    name.Equals(Universal, StringComparison.OrdinalIgnoreCase) ? Universal :
                    name.Equals(PowerShell, StringComparison.OrdinalIgnoreCase) ? PowerShell :
                    name.Equals(Docker, StringComparison.OrdinalIgnoreCase) ? Docker :
                    name.Equals(RubyGems, StringComparison.OrdinalIgnoreCase) ? RubyGems :
                    name.Equals(Vsix, StringComparison.OrdinalIgnoreCase) ? Vsix :
                    name.Equals(Asset, StringComparison.OrdinalIgnoreCase) ? Asset :
                    name.Equals("Debian (Legacy)", StringComparison.OrdinalIgnoreCase) ? Debian :
                    name.Equals(Debian, StringComparison.OrdinalIgnoreCase) ? Debian2 :
                    name.Equals(Pypi, StringComparison.OrdinalIgnoreCase) ? Pypi :
                    name.Equals(Helm, StringComparison.OrdinalIgnoreCase) ? Helm :
                    name.Equals(Rpm, StringComparison.OrdinalIgnoreCase) ? Rpm :
                    name.Equals(Conda, StringComparison.OrdinalIgnoreCase) ? Conda :
                    name.Equals("Alpine", StringComparison.OrdinalIgnoreCase) ? Apk :
                    name.Equals(Cran, StringComparison.OrdinalIgnoreCase) ? Cran :
                    name.Equals("Dart/Flutter", StringComparison.OrdinalIgnoreCase) ? Pub :
                    name.Equals(Terraform, StringComparison.OrdinalIgnoreCase) ? Terraform :
                    name.Equals(Cargo, StringComparison.OrdinalIgnoreCase) ? Cargo :
                    name.Equals(Composer, StringComparison.OrdinalIgnoreCase) ? Composer :
                    name.Equals(Conan, StringComparison.OrdinalIgnoreCase) ? Conan :
                    name.Equals("OpenVSX", StringComparison.OrdinalIgnoreCase) ? OpenVsx :
                    null;

                // No ternary branch matched, so the name is not any known display name.
                if (value == null)
                {
                    error = new ArgumentException("Domain name " + name + " is not valid.");
                    return null;
                }
                error = null;
                return value;
            }

            /// <summary>
            /// The codes in declaration order, wrapped once in a read-only view and shared by
            /// GetValues. ToArray copies from it. It lists the same codes that GetName and
            /// TryParseName handle.
            /// </summary>
            private static readonly ReadOnlyCollection<string> values = Array.AsReadOnly(new[]
            {
                NuGet, Chocolatey, Npm, Bower, Maven, Maven2, Universal, PowerShell, Docker, RubyGems, Vsix, Asset, Debian, Debian2,
                Pypi, Helm, Rpm, Conda, Apk, Cran, Pub, Terraform, Cargo, Composer, Conan, OpenVsx
            });
        }
    }
}
