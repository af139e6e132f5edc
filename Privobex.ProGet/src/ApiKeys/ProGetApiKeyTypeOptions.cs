/*
 * Option records, one per kind of API key, which are matched by type when keys are saved and
 * classified.
 */
namespace Privobex.ProGet.ApiKeys;

public abstract record ApiKeyTypeOptions;

public sealed record SystemApiKeyOptions(bool AllowFullControl, bool AllowFeedsApi, bool AllowSbomApi, bool AllowSbomUpload) : ApiKeyTypeOptions;

public sealed record PersonalApiKeyOptions (string ImpersonateUser) : ApiKeyTypeOptions;
