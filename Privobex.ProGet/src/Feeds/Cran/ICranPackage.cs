/*
 * Exposes a CRAN package's path, extension and field dictionary, and builds its metadata view from
 * those fields: display properties and blocks are empty, and dependency groups come from the
 * Depends, Imports and Suggests fields.
 */
using System.Text.RegularExpressions;

namespace Privobex.ProGet.Feeds.Cran;

public partial interface ICranPackage : IPackageMetadata
{
    string Path { get; }
    string Extension { get; }
    Dictionary<string, string> Data { get; }

    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayProperties => [];
    IReadOnlyList<TitledItem<FormattedText>> IPackageMetadata.DisplayBlocks => [];

    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups
    {
        get
        {
            // A missing field becomes an empty group. Entries are split on commas, trimmed, and
            // blank ones dropped, so "R (>= 3.5), utils" yields two dependencies.
            DisplayableDependencyGroup fromProperty(string property) => new(property, (this.Data.GetValueOrDefault(property) ?? string.Empty).Split([','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(v => new Dependency(v)));
            return [fromProperty("Depends"), fromProperty("Imports"), fromProperty("Suggests")];
        }
    }

    private sealed partial class Dependency : IDisplayableDependency
    {
        public Dependency(string value)
        {
            // For "R (>= 3.5.0)" the name is "R" and the version is ">= 3.5.0". Text that does not
            // fit the pattern, such as a name containing a space, is kept whole as the name with
            // an empty version.
            var m = DependencyRegex().Match(value);
            if (m.Success)
            {
                this.DisplayName = m.Groups[1].Value;
                this.DisplayVersion = m.Groups[2].Value ?? string.Empty;
            }
            else
            {
                this.DisplayName = value;
                this.DisplayVersion = string.Empty;
            }
        }

        public string DisplayName { get; }
        public string DisplayVersion { get; }

        [GeneratedRegex(@"^(?<1>[^\(\s]+)\s*(\((?<2>[^\)]+)\))?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
        private static partial Regex DependencyRegex();
    }
}
