/*
 * Describes a selectable package feed: two built-in feed URLs plus a Custom entry. Each has a
 * display name from ToString, and equality is decided by ordinal comparison of the URL.
 */
using System;

#nullable enable

namespace TordeLin
{
    public sealed class HubPackageSource : IEquatable<HubPackageSource>
    {
        public static HubPackageSource[] Values { get; } =
        {
            new HubPackageSource("https://packages.example/upack/Products"),
            new HubPackageSource("https://packages.example/upack/PrereleaseProducts"),
            new HubPackageSource("Custom")
        };

        public HubPackageSource(string url)
        {
            this.Url = url;
        }

        public string Url { get; }
        /// <summary>
        /// Any URL other than the two built-in ones counts as custom, including the placeholder
        /// entry and feeds the user types in.
        /// </summary>
        public bool IsCustom => this.Url is not "https://packages.example/upack/Products"
        and not "https://packages.example/upack/PrereleaseProducts";
        public override string ToString() => this.Url switch
        {
            "https://packages.example/upack/Products" => "Northwind's Production Feed",
            "https://packages.example/upack/PrereleaseProducts" => "Northwind's Prerelease Feed",
            _ => "Custom"
        };
        /// <summary>
        /// A null other gives false, because the URL is compared with a null string.
        /// </summary>
        public bool Equals(HubPackageSource? other) => this.Url.Equals(other?.Url, StringComparison.Ordinal);
        public override bool Equals(object? obj) => this.Equals(obj as HubPackageSource);
        public override int GetHashCode() => this.Url.GetHashCode();
    }
}
