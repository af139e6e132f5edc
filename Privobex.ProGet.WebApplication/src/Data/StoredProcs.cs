/*
 * Provides one static factory method per stored-procedure wrapper class, each named after its
 * class. A method passes its arguments unchanged, in the same order, to the matching constructor
 * and returns the new object, whose parameters the constructor has already registered. Type names
 * are fully qualified because the StoredProcedures namespace is not imported here. Values that the
 * procedures write back are read from the returned object's properties, not from these methods.
 */
namespace Privobex.ProGet.WebApplication.Data
{
    public static class StoredProcs
    {
        /// <summary>
        /// Takes the key value, description and environment id string; nothing is read back from
        /// this wrapper.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.ApiKeys_CreateOrUpdateApiKey ApiKeys_CreateOrUpdateApiKey(string ApiKey_Value, string ApiKey_Description, string EnvironmentIdList_CSV)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.ApiKeys_CreateOrUpdateApiKey(ApiKey_Value, ApiKey_Description, EnvironmentIdList_CSV);
        }

        /// <summary>
        /// Needs only the key value.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.ApiKeys_DeleteApiKey ApiKeys_DeleteApiKey(string ApiKey_Value)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.ApiKeys_DeleteApiKey(ApiKey_Value);
        }

        /// <summary>
        /// Takes no arguments.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Configuration_GetConfiguration Configuration_GetConfiguration()
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Configuration_GetConfiguration();
        }

        /// <summary>
        /// After execution, read the output through the returned object's Value_Text property.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Configuration_GetValue Configuration_GetValue(string Scope_Name, string Key_Name, string Value_Text)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Configuration_GetValue(Scope_Name, Key_Name, Value_Text);
        }

        /// <summary>
        /// Value_Text is also InputOutput here and can be read back from the returned object.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Configuration_SetValue Configuration_SetValue(string Scope_Name, string Key_Name, string Value_Text)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Configuration_SetValue(Scope_Name, Key_Name, Value_Text);
        }

        /// <summary>
        /// The Filter_Sequence passed here is both sent and readable back from the returned object.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_AddFilter Connectors_AddFilter(int? Connector_Id, string Allow_Indicator, string Rule_Text, int? Filter_Sequence)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_AddFilter(Connector_Id, Allow_Indicator, Rule_Text, Filter_Sequence);
        }

        /// <summary>
        /// Connector_Id is passed in and can be read back from the returned object after execution.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_CreateOrUpdateConnector Connectors_CreateOrUpdateConnector(int? Connector_Id, string Connector_Name, string Connector_Url, string ConnectorFilters_Xml)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_CreateOrUpdateConnector(Connector_Id, Connector_Name, Connector_Url, ConnectorFilters_Xml);
        }

        /// <summary>
        /// Takes only the input connector id.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_DeleteConnector Connectors_DeleteConnector(int? Connector_Id)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_DeleteConnector(Connector_Id);
        }

        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_GetConnector Connectors_GetConnector(int? Connector_Id)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_GetConnector(Connector_Id);
        }

        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_GetConnectors Connectors_GetConnectors()
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_GetConnectors();
        }

        /// <summary>
        /// The three ids are all input-only; nothing is read back.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_ResequenceFilter Connectors_ResequenceFilter(int? Connector_Id, int? Filter_Sequence, int? New_Filter_Sequence)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Connectors_ResequenceFilter(Connector_Id, Filter_Sequence, New_Filter_Sequence);
        }

        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Events_GetEventOccurence Events_GetEventOccurence(int? EventOccurence_Id)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Events_GetEventOccurence(EventOccurence_Id);
        }

        /// <summary>
        /// Both arguments are input-only integers.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Events_GetEventOccurences Events_GetEventOccurences(int? Application_Id, int? Event_Count)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Events_GetEventOccurences(Application_Id, Event_Count);
        }

        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_CreateGroup Users_CreateGroup(string Group_Name)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_CreateGroup(Group_Name);
        }

        /// <summary>
        /// Groups go in as a single Xml string.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_CreateOrUpdateUser Users_CreateOrUpdateUser(string User_Name, string Display_Name, string Email_Address, string Groups_Xml)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_CreateOrUpdateUser(User_Name, Display_Name, Email_Address, Groups_Xml);
        }

        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_DeleteGroup Users_DeleteGroup(string Group_Name)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_DeleteGroup(Group_Name);
        }

        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_DeleteUser Users_DeleteUser(string User_Name)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_DeleteUser(User_Name);
        }

        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_GetGroups Users_GetGroups()
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_GetGroups();
        }

        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_GetUser Users_GetUser(string User_Name)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_GetUser(User_Name);
        }

        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_GetUsers Users_GetUsers()
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_GetUsers();
        }

        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_GetUsersInGroup Users_GetUsersInGroup(string Group_Name)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_GetUsersInGroup(Group_Name);
        }

        /// <summary>
        /// The password is passed through to a 20-character non-Unicode parameter.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_SetPassword Users_SetPassword(string User_Name, string Password_Text)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_SetPassword(User_Name, Password_Text);
        }

        /// <summary>
        /// The Validated_Indicator passed here is sent in, and the procedure's value is read from
        /// the returned object's property.
        /// </summary>
        public static Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_ValidateLogin Users_ValidateLogin(string User_Name, string Password_Text, string Validated_Indicator)
        {
            return new Privobex.ProGet.WebApplication.Data.StoredProcedures.Users_ValidateLogin(User_Name, Password_Text, Validated_Indicator);
        }
    }
}
