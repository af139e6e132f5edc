/*
 * Holds the settings for a general API key: a user name to impersonate and six flags, each
 * allowing one group of API calls such as feed management or SBOM upload.
 */
using System;
using Privobex.Serialization;

namespace Privobex.ProGet.ApiKeys
{
    /// <summary>
    /// It derives from ApiKeyTypeOptions and adds no members beyond its positional properties.
    /// </summary>
    [Serializable]
    public sealed record OtherApiKeyOptions(
        [property:SerializedName("impersonateUser")] string ImpersonateUser,
        [property: SerializedName("allowSystemAndNativeApi")] bool AllowSystemAndNativeApi,
        [property: SerializedName("allowFeedManagementApi")] bool AllowFeedManagementApi,
        [property: SerializedName("allowPackagePromotionApi")] bool AllowPackagePromotionApi,
        [property: SerializedName("allowRepackagingApi")] bool AllowRepackagingApi,
        [property: SerializedName("allowSbomApi")] bool AllowSbomApi,
        [property: SerializedName("allowSbomUpload")] bool AllowSbomUpload
    ) : ApiKeyTypeOptions { }
}
