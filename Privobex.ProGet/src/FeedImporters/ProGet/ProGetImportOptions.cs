/*
 * Holds import settings, a nullable feed name and a published-date flag, tagged with Privobex
 * serialization attributes.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.FeedImporters.ProGet
{
    [SlimSerializable]
    public sealed class ProGetImportOptions
    {
        [Persistent]
        public string? FeedName { get; set; }

        /// <summary>
        /// Defaults to false until it is assigned.
        /// </summary>
        [Persistent]
        public bool SetPublishedDate { get; set; }
    }
}
