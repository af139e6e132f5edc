using System.Collections.Generic;

namespace Privobex.ProGet.Feeds.Helm
{
    /// <summary>
    /// Provides functionality to compare two instances of <see cref="IHelmChart"/> for equality.
    /// </summary>
    public sealed class ChartComparer : IEqualityComparer<IHelmChart>
    {
        public static readonly ChartComparer Instance = new();

        /// <summary>
        /// Determines whether two <see cref="IHelmChart"/> instances are equal.
        /// </summary>
        /// <param name="x">The first <see cref="IHelmChart"/> instance.</param>
        /// <param name="y">The second <see cref="IHelmChart"/> instance.</param>
        /// <returns>True if the instances are equal; otherwise, false.</returns>
        public bool Equals(IHelmChart x, IHelmChart y)
        {
            // Covers both arguments being null as well as the same instance.
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;

            var xId = x.PUrl.Id;
            var yId = y.PUrl.Id;

            // When both charts carry an Id, only the Id decides equality; otherwise the whole PUrl
            // is compared.
            if (xId != null && yId != null)
                return xId == yId;

            return x.PUrl.Equals(y.PUrl);
        }

        /// <summary>
        /// Returns the hash code for the specified <see cref="IHelmChart"/> instance.
        /// </summary>
        /// <param name="obj">The <see cref="IHelmChart"/> instance.</param>
        /// <returns>An integer hash code.</returns>
        public int GetHashCode([System.Diagnostics.CodeAnalysis.DisallowNull] IHelmChart obj)
        {
            // Hashes the Id when present, matching Equals; otherwise hashes the full PUrl.
            var id = obj.PUrl.Id;
            return id != null ? id.GetHashCode() : obj.PUrl.GetHashCode();
        }
    }
}
