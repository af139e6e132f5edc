/*
 * Wraps SQL Server stored procedures, one class per procedure, each deriving from
 * WrappedSqlServerStoredProc. A constructor takes the procedure's arguments and registers each one
 * through AddParam, giving its name, DbType, size and direction. Classes with an InputOutput
 * parameter expose a read-only property that reads that parameter back with GetParamVal.
 * AnsiString is non-Unicode text and String is Unicode; a size of -1 is the unbounded (max)
 * length, and 0 is passed for the fixed-size Int32 and Xml types.
 */
using System;
using Privobex.Data;
using System.Data;
using Privobex.ProGet.WebApplication.Data;

namespace Privobex.ProGet.WebApplication.Data.StoredProcedures
{
    /// <summary>
    /// Represents the ApiKeys_CreateOrUpdateApiKey stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class ApiKeys_CreateOrUpdateApiKey : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// The key value is non-Unicode text up to 50 characters, and the description is unbounded
        /// Unicode. The environment ids travel as a single unbounded non-Unicode string. No
        /// parameter is read back.
        /// </summary>
        public ApiKeys_CreateOrUpdateApiKey(string ApiKey_Value, string ApiKey_Description, string EnvironmentIdList_CSV)
        {
            this.AddParam("@ApiKey_Value", DbType.AnsiString, 50, ParameterDirection.Input, ApiKey_Value);
            this.AddParam("@ApiKey_Description", DbType.String, -1, ParameterDirection.Input, ApiKey_Description);
            this.AddParam("@EnvironmentIdList_CSV", DbType.AnsiString, -1, ParameterDirection.Input, EnvironmentIdList_CSV);
        }
    }

    /// <summary>
    /// Represents the ApiKeys_DeleteApiKey stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class ApiKeys_DeleteApiKey : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Identifies the key by the same 50-character non-Unicode parameter that the
        /// create-or-update class uses.
        /// </summary>
        public ApiKeys_DeleteApiKey(string ApiKey_Value)
        {
            this.AddParam("@ApiKey_Value", DbType.AnsiString, 50, ParameterDirection.Input, ApiKey_Value);
        }
    }

    /// <summary>
    /// Represents the Configuration_GetConfiguration stored procedure.	
	/// <remarks>Retrieves all configuration values in the system.</remarks>
	/// </summary>
    public class Configuration_GetConfiguration : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Takes no arguments, so no parameters are registered.
        /// </summary>
        public Configuration_GetConfiguration()
        {
        }
    }

    /// <summary>
    /// Represents the Configuration_GetValue stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Configuration_GetValue : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Scope and key are non-Unicode names of up to 250 characters. Value_Text is sent in and
        /// also comes back, so read the result through the property below.
        /// </summary>
        public Configuration_GetValue(string Scope_Name, string Key_Name, string Value_Text)
        {
            this.AddParam("@Scope_Name", DbType.AnsiString, 250, ParameterDirection.Input, Scope_Name);
            this.AddParam("@Key_Name", DbType.AnsiString, 250, ParameterDirection.Input, Key_Name);
            this.AddParam("@Value_Text", DbType.AnsiString, -1, ParameterDirection.InputOutput, Value_Text);
        }

        public string Value_Text
        {
            get { return this.GetParamVal<string>("@Value_Text"); }
        }
    }

    /// <summary>
    /// Represents the Configuration_SetValue stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Configuration_SetValue : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Uses the same three parameters, sizes and directions as Configuration_GetValue,
        /// including Value_Text as InputOutput.
        /// </summary>
        public Configuration_SetValue(string Scope_Name, string Key_Name, string Value_Text)
        {
            this.AddParam("@Scope_Name", DbType.AnsiString, 250, ParameterDirection.Input, Scope_Name);
            this.AddParam("@Key_Name", DbType.AnsiString, 250, ParameterDirection.Input, Key_Name);
            this.AddParam("@Value_Text", DbType.AnsiString, -1, ParameterDirection.InputOutput, Value_Text);
        }

        public string Value_Text
        {
            get { return this.GetParamVal<string>("@Value_Text"); }
        }
    }

    /// <summary>
    /// Represents the Connectors_AddFilter stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Connectors_AddFilter : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Allow_Indicator is a single fixed-length non-Unicode character and Rule_Text is up to
        /// 250 characters. Filter_Sequence is InputOutput and is read back through the property
        /// below.
        /// </summary>
        public Connectors_AddFilter(int? Connector_Id, string Allow_Indicator, string Rule_Text, int? Filter_Sequence)
        {
            this.AddParam("@Connector_Id", DbType.Int32, 0, ParameterDirection.Input, Connector_Id);
            this.AddParam("@Allow_Indicator", DbType.AnsiStringFixedLength, 1, ParameterDirection.Input, Allow_Indicator);
            this.AddParam("@Rule_Text", DbType.AnsiString, 250, ParameterDirection.Input, Rule_Text);
            this.AddParam("@Filter_Sequence", DbType.Int32, 0, ParameterDirection.InputOutput, Filter_Sequence);
        }

        public int? Filter_Sequence
        {
            get { return this.GetParamVal<int?>("@Filter_Sequence"); }
        }
    }

    /// <summary>
    /// Represents the Connectors_CreateOrUpdateConnector stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Connectors_CreateOrUpdateConnector : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Connector_Id is InputOutput and is read back through the property. The name is Unicode
        /// up to 100 characters and the URL is non-Unicode up to 250. All filters arrive as one Xml
        /// parameter.
        /// </summary>
        public Connectors_CreateOrUpdateConnector(int? Connector_Id, string Connector_Name, string Connector_Url, string ConnectorFilters_Xml)
        {
            this.AddParam("@Connector_Id", DbType.Int32, 0, ParameterDirection.InputOutput, Connector_Id);
            this.AddParam("@Connector_Name", DbType.String, 100, ParameterDirection.Input, Connector_Name);
            this.AddParam("@Connector_Url", DbType.AnsiString, 250, ParameterDirection.Input, Connector_Url);
            this.AddParam("@ConnectorFilters_Xml", DbType.Xml, 0, ParameterDirection.Input, ConnectorFilters_Xml);
        }

        public int? Connector_Id
        {
            get { return this.GetParamVal<int?>("@Connector_Id"); }
        }
    }

    /// <summary>
    /// Represents the Connectors_DeleteConnector stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Connectors_DeleteConnector : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Only identifies the connector as an input; nothing is read back.
        /// </summary>
        public Connectors_DeleteConnector(int? Connector_Id)
        {
            this.AddParam("@Connector_Id", DbType.Int32, 0, ParameterDirection.Input, Connector_Id);
        }
    }

    /// <summary>
    /// Represents the Connectors_GetConnector stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Connectors_GetConnector : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Takes only the input id; any rows come from the procedure's result, not from a
        /// parameter.
        /// </summary>
        public Connectors_GetConnector(int? Connector_Id)
        {
            this.AddParam("@Connector_Id", DbType.Int32, 0, ParameterDirection.Input, Connector_Id);
        }
    }

    /// <summary>
    /// Represents the Connectors_GetConnectors stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Connectors_GetConnectors : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Takes no arguments, so no parameters are registered.
        /// </summary>
        public Connectors_GetConnectors()
        {
        }
    }

    /// <summary>
    /// Represents the Connectors_ResequenceFilter stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Connectors_ResequenceFilter : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Registers three input-only Int32 parameters: the connector, the filter's current
        /// sequence and the sequence to move it to.
        /// </summary>
        public Connectors_ResequenceFilter(int? Connector_Id, int? Filter_Sequence, int? New_Filter_Sequence)
        {
            this.AddParam("@Connector_Id", DbType.Int32, 0, ParameterDirection.Input, Connector_Id);
            this.AddParam("@Filter_Sequence", DbType.Int32, 0, ParameterDirection.Input, Filter_Sequence);
            this.AddParam("@New_Filter_Sequence", DbType.Int32, 0, ParameterDirection.Input, New_Filter_Sequence);
        }
    }

    /// <summary>
    /// Represents the Events_GetEventOccurence stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Events_GetEventOccurence : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Registers a single input Int32 id, with size 0 as for every Int32 parameter here.
        /// </summary>
        public Events_GetEventOccurence(int? EventOccurence_Id)
        {
            this.AddParam("@EventOccurence_Id", DbType.Int32, 0, ParameterDirection.Input, EventOccurence_Id);
        }
    }

    /// <summary>
    /// Represents the Events_GetEventOccurences stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Events_GetEventOccurences : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Both parameters are input-only Int32 values.
        /// </summary>
        public Events_GetEventOccurences(int? Application_Id, int? Event_Count)
        {
            this.AddParam("@Application_Id", DbType.Int32, 0, ParameterDirection.Input, Application_Id);
            this.AddParam("@Event_Count", DbType.Int32, 0, ParameterDirection.Input, Event_Count);
        }
    }

    /// <summary>
    /// Represents the Users_CreateGroup stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Users_CreateGroup : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// The group name is non-Unicode text up to 50 characters, the same size that
        /// Users_DeleteGroup and Users_GetUsersInGroup use.
        /// </summary>
        public Users_CreateGroup(string Group_Name)
        {
            this.AddParam("@Group_Name", DbType.AnsiString, 50, ParameterDirection.Input, Group_Name);
        }
    }

    /// <summary>
    /// Represents the Users_CreateOrUpdateUser stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Users_CreateOrUpdateUser : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// User_Name is Unicode up to 255 characters, while the display name and email address are
        /// non-Unicode. Group memberships go in as one Xml parameter.
        /// </summary>
        public Users_CreateOrUpdateUser(string User_Name, string Display_Name, string Email_Address, string Groups_Xml)
        {
            this.AddParam("@User_Name", DbType.String, 255, ParameterDirection.Input, User_Name);
            this.AddParam("@Display_Name", DbType.AnsiString, 100, ParameterDirection.Input, Display_Name);
            this.AddParam("@Email_Address", DbType.AnsiString, 250, ParameterDirection.Input, Email_Address);
            this.AddParam("@Groups_Xml", DbType.Xml, 0, ParameterDirection.Input, Groups_Xml);
        }
    }

    /// <summary>
    /// Represents the Users_DeleteGroup stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Users_DeleteGroup : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Uses the same 50-character group name parameter as Users_CreateGroup.
        /// </summary>
        public Users_DeleteGroup(string Group_Name)
        {
            this.AddParam("@Group_Name", DbType.AnsiString, 50, ParameterDirection.Input, Group_Name);
        }
    }

    /// <summary>
    /// Represents the Users_DeleteUser stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Users_DeleteUser : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Uses the same 255-character Unicode user name parameter as the other Users_ classes.
        /// </summary>
        public Users_DeleteUser(string User_Name)
        {
            this.AddParam("@User_Name", DbType.String, 255, ParameterDirection.Input, User_Name);
        }
    }

    /// <summary>
    /// Represents the Users_GetGroups stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Users_GetGroups : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Takes no arguments, so no parameters are registered.
        /// </summary>
        public Users_GetGroups()
        {
        }
    }

    /// <summary>
    /// Represents the Users_GetUser stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Users_GetUser : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Takes only the user name, as an input.
        /// </summary>
        public Users_GetUser(string User_Name)
        {
            this.AddParam("@User_Name", DbType.String, 255, ParameterDirection.Input, User_Name);
        }
    }

    /// <summary>
    /// Represents the Users_GetUsers stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Users_GetUsers : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Takes no arguments, so no parameters are registered.
        /// </summary>
        public Users_GetUsers()
        {
        }
    }

    /// <summary>
    /// Represents the Users_GetUsersInGroup stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Users_GetUsersInGroup : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Takes only the group name, as an input.
        /// </summary>
        public Users_GetUsersInGroup(string Group_Name)
        {
            this.AddParam("@Group_Name", DbType.AnsiString, 50, ParameterDirection.Input, Group_Name);
        }
    }

    /// <summary>
    /// Represents the Users_SetPassword stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Users_SetPassword : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// The password is non-Unicode with size 20, alongside the 255-character Unicode user name.
        /// </summary>
        public Users_SetPassword(string User_Name, string Password_Text)
        {
            this.AddParam("@User_Name", DbType.String, 255, ParameterDirection.Input, User_Name);
            this.AddParam("@Password_Text", DbType.AnsiString, 20, ParameterDirection.Input, Password_Text);
        }
    }

    /// <summary>
    /// Represents the Users_ValidateLogin stored procedure.	
	/// <remarks>No remarks.</remarks>
	/// </summary>
    public class Users_ValidateLogin : WrappedSqlServerStoredProc
    {
        /// <summary>
        /// Same user name and password parameters as Users_SetPassword. Validated_Indicator is a
        /// one-character fixed-length value that is sent in and read back through the property.
        /// </summary>
        public Users_ValidateLogin(string User_Name, string Password_Text, string Validated_Indicator)
        {
            this.AddParam("@User_Name", DbType.String, 255, ParameterDirection.Input, User_Name);
            this.AddParam("@Password_Text", DbType.AnsiString, 20, ParameterDirection.Input, Password_Text);
            this.AddParam("@Validated_Indicator", DbType.AnsiStringFixedLength, 1, ParameterDirection.InputOutput, Validated_Indicator);
        }

        public string Validated_Indicator
        {
            get { return this.GetParamVal<string>("@Validated_Indicator"); }
        }
    }
}
