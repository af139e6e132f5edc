/*
 * Plain settings holder with four optional text values identifying a project and feed, plus one
 * flag, each marked to be kept when serialized.
 */
using Privobex.Serialization;

namespace Privobex.ProGet.FeedImporters.Azure
{
    [SlimSerializable]
    public sealed class AzureImportOptions
    {
        [Persistent]
        public string? Project { get; set; }
        [Persistent]
        public string? ProjectId { get; set; }
        [Persistent]
        public string? FeedId { get; set; }
        [Persistent]
        public string? FeedName { get; set; }
        [Persistent]
        public bool SetPublishedDate { get; set; }
    }
}
