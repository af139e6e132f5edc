using System;

namespace Privobex.ProGet.WebApplication.Data
{
    /// <summary>
    /// Contains definition data for all tables and columns.
    /// </summary>
    public class TableDefs
    {
        /// <summary>
        /// Contains definition data for the ApiKeyEnvironment_Vw view.
        /// Mapped to the view ApiKeyEnvironment_Vw.
        /// </summary>
        public abstract class ApiKeyEnvironments
        {
            /// <summary>
            /// The definition for the ApiKey_Value column.
            /// </summary>
            public const string ApiKey_Value = "ApiKey_Value";
            /// <summary>
            /// The definition for the Environment_Id column.
            /// </summary>
            public const string Environment_Id = "Environment_Id";

            /// <summary>
            /// A private constructor on an abstract class means this type is never instantiated or
            /// subclassed from outside. It only groups the column-name constants and the nested Row
            /// type.
            /// </summary>
            private ApiKeyEnvironments() { }

            /// <summary>
            /// Represents a row of data in the ApiKeyEnvironment_Vw view.
            /// </summary>
            public sealed class Row
            {
                /// <summary>
                /// Setters store values as given, with no trimming, length check or null check.
                /// </summary>
                private string _ApiKey_Value;
                private int _Environment_Id;

                /// <summary>
                /// Gets or sets the value of the ApiKey_Value field.
                /// </summary>
                public string ApiKey_Value
                {
                    get { return _ApiKey_Value; }
                    set
                    {
                        _ApiKey_Value = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Environment_Id field.
                /// </summary>
                public int Environment_Id
                {
                    get { return _Environment_Id; }
                    set
                    {
                        _Environment_Id = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the ApiKey_Vw view.
        /// Mapped to the view ApiKey_Vw.
        /// </summary>
        public abstract class ApiKeys
        {
            /// <summary>
            /// The definition for the ApiKey_Value column.
            /// </summary>
            public const string ApiKey_Value = "ApiKey_Value";
            /// <summary>
            /// The definition for the ApiKey_Description column.
            /// </summary>
            public const string ApiKey_Description = "ApiKey_Description";
            /// <summary>
            /// The definition for the ModifiedBy_User_Name column.
            /// </summary>
            public const string ModifiedBy_User_Name = "ModifiedBy_User_Name";
            /// <summary>
            /// The definition for the ModifiedOn_Date column.
            /// </summary>
            public const string ModifiedOn_Date = "ModifiedOn_Date";
            /// <summary>
            /// The definition for the CreatedBy_User_Name column.
            /// </summary>
            public const string CreatedBy_User_Name = "CreatedBy_User_Name";
            /// <summary>
            /// The definition for the CreatedOn_Date column.
            /// </summary>
            public const string CreatedOn_Date = "CreatedOn_Date";

            /// <summary>
            /// Not constructible and not inheritable outside this class. Reference the constants as
            /// ApiKeys.ApiKey_Value and so on.
            /// </summary>
            private ApiKeys() { }

            /// <summary>
            /// Represents a row of data in the ApiKey_Vw view.
            /// </summary>
            public sealed class Row
            {
                /// <summary>
                /// ApiKey_Value is also the key column in ApiKeyEnvironments. Both constants hold
                /// the same string, so lookups by name match across the two views.
                /// </summary>
                private string _ApiKey_Value;
                private string _ApiKey_Description;
                private string _ModifiedBy_User_Name;
                private DateTime _ModifiedOn_Date;
                private string _CreatedBy_User_Name;
                private DateTime _CreatedOn_Date;

                /// <summary>
                /// Gets or sets the value of the ApiKey_Value field.
                /// </summary>
                public string ApiKey_Value
                {
                    get { return _ApiKey_Value; }
                    set
                    {
                        _ApiKey_Value = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the ApiKey_Description field.
                /// </summary>
                public string ApiKey_Description
                {
                    get { return _ApiKey_Description; }
                    set
                    {
                        _ApiKey_Description = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the ModifiedBy_User_Name field.
                /// </summary>
                public string ModifiedBy_User_Name
                {
                    get { return _ModifiedBy_User_Name; }
                    set
                    {
                        _ModifiedBy_User_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the ModifiedOn_Date field.
                /// </summary>
                public DateTime ModifiedOn_Date
                {
                    get { return _ModifiedOn_Date; }
                    set
                    {
                        _ModifiedOn_Date = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the CreatedBy_User_Name field.
                /// </summary>
                public string CreatedBy_User_Name
                {
                    get { return _CreatedBy_User_Name; }
                    set
                    {
                        _CreatedBy_User_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the CreatedOn_Date field.
                /// </summary>
                public DateTime CreatedOn_Date
                {
                    get { return _CreatedOn_Date; }
                    set
                    {
                        _CreatedOn_Date = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the Configuration table.
        /// Mapped to the table Configuration.
        /// </summary>
        public abstract class Configuration
        {
            /// <summary>
            /// The definition for the Scope_Name column.
            /// </summary>
            public const string Scope_Name = "Scope_Name";
            /// <summary>
            /// The definition for the Key_Name column.
            /// </summary>
            public const string Key_Name = "Key_Name";
            /// <summary>
            /// The definition for the Value_Text column.
            /// </summary>
            public const string Value_Text = "Value_Text";

            /// <summary>
            /// Holds only constants and the Row type. The constant values equal the column names,
            /// so renaming a constant's value changes which column is read or written.
            /// </summary>
            private Configuration() { }

            /// <summary>
            /// Represents a row of data in the Configuration table.
            /// </summary>
            public sealed class Row
            {
                private string _Scope_Name;
                private string _Key_Name;
                private string _Value_Text;

                /// <summary>
                /// Gets or sets the value of the Scope_Name field.
                /// </summary>
                public string Scope_Name
                {
                    get { return _Scope_Name; }
                    set
                    {
                        _Scope_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Key_Name field.
                /// </summary>
                public string Key_Name
                {
                    get { return _Key_Name; }
                    set
                    {
                        _Key_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Value_Text field.
                /// </summary>
                public string Value_Text
                {
                    get { return _Value_Text; }
                    set
                    {
                        _Value_Text = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the ConnectorFilters table.
        /// Mapped to the table ConnectorFilters.
        /// </summary>
        public abstract class ConnectorFilters
        {
            /// <summary>
            /// The definition for the Connector_Id column.
            /// </summary>
            public const string Connector_Id = "Connector_Id";
            /// <summary>
            /// The definition for the Filter_Sequence column.
            /// </summary>
            public const string Filter_Sequence = "Filter_Sequence";
            /// <summary>
            /// The definition for the Allow_Indicator column.
            /// </summary>
            public const string Allow_Indicator = "Allow_Indicator";
            /// <summary>
            /// The definition for the Rule_Text column.
            /// </summary>
            public const string Rule_Text = "Rule_Text";

            /// <summary>
            /// Not instantiable. Only the constants and the nested Row are used.
            /// </summary>
            private ConnectorFilters() { }

            /// <summary>
            /// Represents a row of data in the ConnectorFilters table.
            /// </summary>
            public sealed class Row
            {
                /// <summary>
                /// Connector_Id here matches the Connector_Id constant in Connectors, so both
                /// tables can be joined by the same column-name string.
                /// </summary>
                private int _Connector_Id;
                private int _Filter_Sequence;
                private string _Allow_Indicator;
                private string _Rule_Text;

                /// <summary>
                /// Gets or sets the value of the Connector_Id field.
                /// </summary>
                public int Connector_Id
                {
                    get { return _Connector_Id; }
                    set
                    {
                        _Connector_Id = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Filter_Sequence field.
                /// </summary>
                public int Filter_Sequence
                {
                    get { return _Filter_Sequence; }
                    set
                    {
                        _Filter_Sequence = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Allow_Indicator field.
                /// </summary>
                public string Allow_Indicator
                {
                    get { return _Allow_Indicator; }
                    set
                    {
                        _Allow_Indicator = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Rule_Text field.
                /// </summary>
                public string Rule_Text
                {
                    get { return _Rule_Text; }
                    set
                    {
                        _Rule_Text = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the Connectors_Vw view.
        /// Mapped to the view Connectors_Vw.
        /// </summary>
        public abstract class Connectors
        {
            /// <summary>
            /// The definition for the Connector_Id column.
            /// </summary>
            public const string Connector_Id = "Connector_Id";
            /// <summary>
            /// The definition for the Connector_Name column.
            /// </summary>
            public const string Connector_Name = "Connector_Name";
            /// <summary>
            /// The definition for the Connector_Url column.
            /// </summary>
            public const string Connector_Url = "Connector_Url";

            /// <summary>
            /// Not instantiable. It exists to hold the column names of Connectors_Vw.
            /// </summary>
            private Connectors() { }

            /// <summary>
            /// Represents a row of data in the Connectors_Vw view.
            /// </summary>
            public sealed class Row
            {
                private int _Connector_Id;
                private string _Connector_Name;
                private string _Connector_Url;

                /// <summary>
                /// Gets or sets the value of the Connector_Id field.
                /// </summary>
                public int Connector_Id
                {
                    get { return _Connector_Id; }
                    set
                    {
                        _Connector_Id = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Connector_Name field.
                /// </summary>
                public string Connector_Name
                {
                    get { return _Connector_Name; }
                    set
                    {
                        _Connector_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Connector_Url field.
                /// </summary>
                public string Connector_Url
                {
                    get { return _Connector_Url; }
                    set
                    {
                        _Connector_Url = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the Environments table.
        /// Mapped to the table Environments.
        /// </summary>
        public abstract class Environments
        {
            /// <summary>
            /// The definition for the Environment_Id column.
            /// </summary>
            public const string Environment_Id = "Environment_Id";
            /// <summary>
            /// The definition for the Environment_Name column.
            /// </summary>
            public const string Environment_Name = "Environment_Name";
            /// <summary>
            /// The definition for the Active_Indicator column.
            /// </summary>
            public const string Active_Indicator = "Active_Indicator";
            /// <summary>
            /// The definition for the Display_Sequence column.
            /// </summary>
            public const string Display_Sequence = "Display_Sequence";

            /// <summary>
            /// Not instantiable. It holds only the constants and the Row type.
            /// </summary>
            private Environments() { }

            /// <summary>
            /// Represents a row of data in the Environments table.
            /// </summary>
            public sealed class Row
            {
                private int _Environment_Id;
                private string _Environment_Name;
                private string _Active_Indicator;
                private int _Display_Sequence;

                /// <summary>
                /// Gets or sets the value of the Environment_Id field.
                /// </summary>
                public int Environment_Id
                {
                    get { return _Environment_Id; }
                    set
                    {
                        _Environment_Id = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Environment_Name field.
                /// </summary>
                public string Environment_Name
                {
                    get { return _Environment_Name; }
                    set
                    {
                        _Environment_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Active_Indicator field.
                /// </summary>
                public string Active_Indicator
                {
                    get { return _Active_Indicator; }
                    set
                    {
                        _Active_Indicator = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Display_Sequence field.
                /// </summary>
                public int Display_Sequence
                {
                    get { return _Display_Sequence; }
                    set
                    {
                        _Display_Sequence = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the EventOccurenceDetails view.
        /// Mapped to the view EventOccurenceDetails.
        /// </summary>
        public abstract class EventOccurenceDetails
        {
            /// <summary>
            /// The definition for the EventOccurence_Id column.
            /// </summary>
            public const string EventOccurence_Id = "EventOccurence_Id";
            /// <summary>
            /// The definition for the Event_Code column.
            /// </summary>
            public const string Event_Code = "Event_Code";
            /// <summary>
            /// The definition for the Detail_Name column.
            /// </summary>
            public const string Detail_Name = "Detail_Name";
            /// <summary>
            /// The definition for the Detail_Value column.
            /// </summary>
            public const string Detail_Value = "Detail_Value";

            /// <summary>
            /// Not instantiable. Only the constants and the Row type are used.
            /// </summary>
            private EventOccurenceDetails() { }

            /// <summary>
            /// Represents a row of data in the EventOccurenceDetails view.
            /// </summary>
            public sealed class Row
            {
                private int _EventOccurence_Id;
                private string _Event_Code;
                private string _Detail_Name;
                /// <summary>
                /// No conversion happens on set, so the runtime type stays whatever the data reader
                /// supplied.
                /// </summary>
                private object _Detail_Value;

                /// <summary>
                /// Gets or sets the value of the EventOccurence_Id field.
                /// </summary>
                public int EventOccurence_Id
                {
                    get { return _EventOccurence_Id; }
                    set
                    {
                        _EventOccurence_Id = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Event_Code field.
                /// </summary>
                public string Event_Code
                {
                    get { return _Event_Code; }
                    set
                    {
                        _Event_Code = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Detail_Name field.
                /// </summary>
                public string Detail_Name
                {
                    get { return _Detail_Name; }
                    set
                    {
                        _Detail_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Detail_Value field.
                /// </summary>
                public object Detail_Value
                {
                    get { return _Detail_Value; }
                    set
                    {
                        _Detail_Value = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the EventOccurences_Vw view.
        /// Mapped to the view EventOccurences_Vw.
        /// </summary>
        public abstract class EventOccurences
        {
            /// <summary>
            /// The definition for the EventOccurence_Id column.
            /// </summary>
            public const string EventOccurence_Id = "EventOccurence_Id";
            /// <summary>
            /// The definition for the Event_Code column.
            /// </summary>
            public const string Event_Code = "Event_Code";
            /// <summary>
            /// The definition for the User_Name column.
            /// </summary>
            public const string User_Name = "User_Name";
            /// <summary>
            /// The definition for the Occurence_Date column.
            /// </summary>
            public const string Occurence_Date = "Occurence_Date";

            /// <summary>
            /// Not instantiable. It groups the EventOccurences_Vw column names.
            /// </summary>
            private EventOccurences() { }

            /// <summary>
            /// Represents a row of data in the EventOccurences_Vw view.
            /// </summary>
            public sealed class Row
            {
                private int _EventOccurence_Id;
                private string _Event_Code;
                private string _User_Name;
                private DateTime _Occurence_Date;

                /// <summary>
                /// Gets or sets the value of the EventOccurence_Id field.
                /// </summary>
                public int EventOccurence_Id
                {
                    get { return _EventOccurence_Id; }
                    set
                    {
                        _EventOccurence_Id = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Event_Code field.
                /// </summary>
                public string Event_Code
                {
                    get { return _Event_Code; }
                    set
                    {
                        _Event_Code = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the User_Name field.
                /// </summary>
                public string User_Name
                {
                    get { return _User_Name; }
                    set
                    {
                        _User_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Occurence_Date field.
                /// </summary>
                public DateTime Occurence_Date
                {
                    get { return _Occurence_Date; }
                    set
                    {
                        _Occurence_Date = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the EventTypeDetails view.
        /// Mapped to the view EventTypeDetails.
        /// </summary>
        public abstract class EventTypeDetails
        {
            /// <summary>
            /// The definition for the Event_Code column.
            /// </summary>
            public const string Event_Code = "Event_Code";
            /// <summary>
            /// The definition for the Detail_Name column.
            /// </summary>
            public const string Detail_Name = "Detail_Name";
            /// <summary>
            /// The definition for the Detail_Type column.
            /// </summary>
            public const string Detail_Type = "Detail_Type";
            /// <summary>
            /// The definition for the Detail_Sequence column.
            /// </summary>
            public const string Detail_Sequence = "Detail_Sequence";

            /// <summary>
            /// Not instantiable. It groups the EventTypeDetails column names.
            /// </summary>
            private EventTypeDetails() { }

            /// <summary>
            /// Represents a row of data in the EventTypeDetails view.
            /// </summary>
            public sealed class Row
            {
                private string _Event_Code;
                private string _Detail_Name;
                private string _Detail_Type;
                private int _Detail_Sequence;

                /// <summary>
                /// Gets or sets the value of the Event_Code field.
                /// </summary>
                public string Event_Code
                {
                    get { return _Event_Code; }
                    set
                    {
                        _Event_Code = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Detail_Name field.
                /// </summary>
                public string Detail_Name
                {
                    get { return _Detail_Name; }
                    set
                    {
                        _Detail_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Detail_Type field.
                /// </summary>
                public string Detail_Type
                {
                    get { return _Detail_Type; }
                    set
                    {
                        _Detail_Type = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Detail_Sequence field.
                /// </summary>
                public int Detail_Sequence
                {
                    get { return _Detail_Sequence; }
                    set
                    {
                        _Detail_Sequence = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the EventTypes table.
        /// Mapped to the table EventTypes.
        /// </summary>
        public abstract class EventTypes
        {
            /// <summary>
            /// The definition for the Event_Code column.
            /// </summary>
            public const string Event_Code = "Event_Code";
            /// <summary>
            /// The definition for the Event_Description column.
            /// </summary>
            public const string Event_Description = "Event_Description";

            /// <summary>
            /// Not instantiable. It holds the EventTypes column names.
            /// </summary>
            private EventTypes() { }

            /// <summary>
            /// Represents a row of data in the EventTypes table.
            /// </summary>
            public sealed class Row
            {
                private string _Event_Code;
                private string _Event_Description;

                /// <summary>
                /// Gets or sets the value of the Event_Code field.
                /// </summary>
                public string Event_Code
                {
                    get { return _Event_Code; }
                    set
                    {
                        _Event_Code = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Event_Description field.
                /// </summary>
                public string Event_Description
                {
                    get { return _Event_Description; }
                    set
                    {
                        _Event_Description = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the Groups_Vw view.
        /// Mapped to the view Groups_Vw.
        /// </summary>
        public abstract class Groups
        {
            /// <summary>
            /// The definition for the Group_Name column.
            /// </summary>
            public const string Group_Name = "Group_Name";

            /// <summary>
            /// Not instantiable. It holds the single Groups_Vw column name.
            /// </summary>
            private Groups() { }

            /// <summary>
            /// Represents a row of data in the Groups_Vw view.
            /// </summary>
            public sealed class Row
            {
                private string _Group_Name;

                /// <summary>
                /// Gets or sets the value of the Group_Name field.
                /// </summary>
                public string Group_Name
                {
                    get { return _Group_Name; }
                    set
                    {
                        _Group_Name = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the UserGroups table.
        /// Mapped to the table UserGroups.
        /// </summary>
        public abstract class UserGroups
        {
            /// <summary>
            /// The definition for the User_Name column.
            /// </summary>
            public const string User_Name = "User_Name";
            /// <summary>
            /// The definition for the Group_Name column.
            /// </summary>
            public const string Group_Name = "Group_Name";

            /// <summary>
            /// Not instantiable. It holds the UserGroups column names.
            /// </summary>
            private UserGroups() { }

            /// <summary>
            /// Represents a row of data in the UserGroups table.
            /// </summary>
            public sealed class Row
            {
                private string _User_Name;
                private string _Group_Name;

                /// <summary>
                /// Gets or sets the value of the User_Name field.
                /// </summary>
                public string User_Name
                {
                    get { return _User_Name; }
                    set
                    {
                        _User_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Group_Name field.
                /// </summary>
                public string Group_Name
                {
                    get { return _Group_Name; }
                    set
                    {
                        _Group_Name = value;
                    }
                }
            }
        }

        /// <summary>
        /// Contains definition data for the Users view.
        /// Mapped to the view Users.
        /// </summary>
        public abstract class Users
        {
            /// <summary>
            /// The definition for the User_Name column.
            /// </summary>
            public const string User_Name = "User_Name";
            /// <summary>
            /// The definition for the Display_Name column.
            /// </summary>
            public const string Display_Name = "Display_Name";
            /// <summary>
            /// The definition for the Email_Address column.
            /// </summary>
            public const string Email_Address = "Email_Address";
            /// <summary>
            /// The definition for the Salt_Bytes column.
            /// </summary>
            public const string Salt_Bytes = "Salt_Bytes";
            /// <summary>
            /// The definition for the Password_Bytes column.
            /// </summary>
            public const string Password_Bytes = "Password_Bytes";

            /// <summary>
            /// Not instantiable. It holds the Users column names.
            /// </summary>
            private Users() { }

            /// <summary>
            /// Represents a row of data in the Users view.
            /// </summary>
            public sealed class Row
            {
                private string _User_Name;
                private string _Display_Name;
                private string _Email_Address;
                /// <summary>
                /// Both byte arrays are null until set. No length is enforced here.
                /// </summary>
                private byte[] _Salt_Bytes;
                private byte[] _Password_Bytes;

                /// <summary>
                /// Gets or sets the value of the User_Name field.
                /// </summary>
                public string User_Name
                {
                    get { return _User_Name; }
                    set
                    {
                        _User_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Display_Name field.
                /// </summary>
                public string Display_Name
                {
                    get { return _Display_Name; }
                    set
                    {
                        _Display_Name = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Email_Address field.
                /// </summary>
                public string Email_Address
                {
                    get { return _Email_Address; }
                    set
                    {
                        _Email_Address = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Salt_Bytes field.
                /// </summary>
                public byte[] Salt_Bytes
                {
                    get { return _Salt_Bytes; }
                    set
                    {
                        _Salt_Bytes = value;
                    }
                }
                /// <summary>
                /// Gets or sets the value of the Password_Bytes field.
                /// </summary>
                public byte[] Password_Bytes
                {
                    get { return _Password_Bytes; }
                    set
                    {
                        _Password_Bytes = value;
                    }
                }
            }
        }
    }
}
