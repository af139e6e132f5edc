namespace Privobex.ProGet.Feeds.Maven
{
    /// <summary>
    /// Helpers shared by the Maven index writers.
    /// </summary>
    public static class MavenUtil
    {
        /// <summary>
        /// Formats a hash as the lowercase hex text Maven checksum files and indexes use; null
        /// stays null.
        /// </summary>
        public static string? FormatHash(byte[]? hash) => hash is null ? null : Convert.ToHexStringLower(hash);
    }
}
