namespace Privobex.ProGet.ApiKeys;

/// <summary>
/// Kind of an API key, decided by its options: System keys manage the instance, Feed keys use
/// certain feeds, Personal keys impersonate a user, Other keys are the legacy form.
/// </summary>
public enum ApiKeyType
{
    Other,
    System,
    Feed,
    Personal
}
