/*
 * String constants naming the database tables. Each constant's value matches its own identifier,
 * so code can refer to a table through a compile-checked name instead of repeating the literal.
 */
namespace Privobex.ProGet.WebApplication.Data
{
    public static class TableNames
    {
        public const string ApiKeyEnvironments = "ApiKeyEnvironments";
        public const string ApiKeys = "ApiKeys";
        public const string Configuration = "Configuration";
        public const string ConnectorFilters = "ConnectorFilters";
        public const string Connectors = "Connectors";
        public const string Environments = "Environments";
        public const string EventOccurenceDetails = "EventOccurenceDetails";
        public const string EventOccurences = "EventOccurences";
        public const string EventTypeDetails = "EventTypeDetails";
        public const string EventTypes = "EventTypes";
        public const string Groups = "Groups";
        public const string UserGroups = "UserGroups";
        public const string Users = "Users";
    }
}
