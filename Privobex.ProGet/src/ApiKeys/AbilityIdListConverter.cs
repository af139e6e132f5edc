namespace Privobex.ProGet.ApiKeys
{
    /// <summary>
    /// Names the converter of the former "abilities" value of a feed API key, which
    /// <see cref="FeedApiKeyOptions"/> still reads into its feed id list through a serialized alias.
    /// </summary>
    internal sealed class AbilityIdListConverter
    {
    }
}
