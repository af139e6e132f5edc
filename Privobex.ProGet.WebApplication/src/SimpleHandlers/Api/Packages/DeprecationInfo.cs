/*
 * Holds package deprecation details immutably; the JsonConstructor attribute makes
 * System.Text.Json deserialize through the constructor, matching its parameters to the read-only
 * properties by name.
 */
using System.Text.Json.Serialization;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Packages
{
    internal sealed class DeprecationInfo
    {
        [JsonConstructor]
        public DeprecationInfo(string[] reason, string message, string alternateName, string alternateVersions)
        {
            this.Reason = reason;
            this.Message = message;
            this.AlternateName = alternateName;
            this.AlternateVersions = alternateVersions;
        }

        public string[] Reason { get; }
        public string Message { get; }
        public string AlternateName { get; }
        public string AlternateVersions { get; }
    }
}
