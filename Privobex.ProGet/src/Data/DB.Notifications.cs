using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Fire-and-forget insert; nothing comes back, not even the new notification's id.
    /// </summary>
    public static void Notifications_AddNotification(string Subject_Text, string Body_Text)
        => Context.Default.Notifications_AddNotification(Subject_Text, Body_Text);

    public static Task Notifications_AddNotificationAsync(string Subject_Text, string Body_Text)
        => Context.Default.Notifications_AddNotificationAsync(Subject_Text, Body_Text);

    public static void Notifications_DeleteNotification(int? Notification_Id)
        => Context.Default.Notifications_DeleteNotification(Notification_Id);

    public static Task Notifications_DeleteNotificationAsync(int? Notification_Id)
        => Context.Default.Notifications_DeleteNotificationAsync(Notification_Id);

    /// <summary>
    /// Reads a single row by id through ExecuteRow.
    /// </summary>
    public static Tables.Notifications Notifications_GetNotification(int? Notification_Id)
        => Context.Default.Notifications_GetNotification(Notification_Id);

    public static Task<Tables.Notifications> Notifications_GetNotificationAsync(int? Notification_Id)
        => Context.Default.Notifications_GetNotificationAsync(Notification_Id);

    /// <summary>
    /// Both filters default to null and are sent as null parameters, so the procedure decides what
    /// an omitted count or read filter means. ToList fully reads the result before returning.
    /// </summary>
    public static IList<Tables.Notifications> Notifications_GetNotifications(int? Notification_Count = null, YNIndicator? IncludeRead_Indicator = null)
        => Context.Default.Notifications_GetNotifications(Notification_Count, IncludeRead_Indicator).ToList();

    /// <summary>
    /// The async path already yields an IList, so no ToList is applied.
    /// </summary>
    public static Task<IList<Tables.Notifications>> Notifications_GetNotificationsAsync(int? Notification_Count = null, YNIndicator? IncludeRead_Indicator = null)
        => Context.Default.Notifications_GetNotificationsAsync(Notification_Count, IncludeRead_Indicator);

    /// <summary>
    /// Read_Indicator is nullable and is passed through unchanged.
    /// </summary>
    public static void Notifications_SetReadIndicator(int? Notification_Id, YNIndicator? Read_Indicator)
        => Context.Default.Notifications_SetReadIndicator(Notification_Id, Read_Indicator);

    public static Task Notifications_SetReadIndicatorAsync(int? Notification_Id, YNIndicator? Read_Indicator)
        => Context.Default.Notifications_SetReadIndicatorAsync(Notification_Id, Read_Indicator);

    partial class Context
    {
        public void Notifications_AddNotification(string Subject_Text, string Body_Text)
        {
            this.ExecuteNonQuery("Notifications_AddNotification", ArgFactory.Notifications_AddNotification(Subject_Text, Body_Text));
        }
        public Task Notifications_AddNotificationAsync(string Subject_Text, string Body_Text)
        {
            return this.ExecuteNonQueryAsync("Notifications_AddNotification", ArgFactory.Notifications_AddNotification(Subject_Text, Body_Text));
        }
        public void Notifications_DeleteNotification(int? Notification_Id)
        {
            this.ExecuteNonQuery("Notifications_DeleteNotification", ArgFactory.Notifications_DeleteNotification(Notification_Id));
        }
        public Task Notifications_DeleteNotificationAsync(int? Notification_Id)
        {
            return this.ExecuteNonQueryAsync("Notifications_DeleteNotification", ArgFactory.Notifications_DeleteNotification(Notification_Id));
        }
        /// <summary>
        /// ExecuteRow maps one row to Tables.Notifications; the sync and async overloads share the
        /// procedure name.
        /// </summary>
        public Tables.Notifications Notifications_GetNotification(int? Notification_Id)
        {
            return this.ExecuteRow<Tables.Notifications>("Notifications_GetNotification", ArgFactory.Notifications_GetNotification(Notification_Id));
        }
        public Task<Tables.Notifications> Notifications_GetNotificationAsync(int? Notification_Id)
        {
            return this.ExecuteRowAsync<Tables.Notifications>("Notifications_GetNotification", ArgFactory.Notifications_GetNotification(Notification_Id));
        }
        /// <summary>
        /// Returns the enumerable from EnumerateTable directly. The static wrapper is what turns it
        /// into a list.
        /// </summary>
        public IEnumerable<Tables.Notifications> Notifications_GetNotifications(int? Notification_Count = null, YNIndicator? IncludeRead_Indicator = null)
        {
            return this.EnumerateTable<Tables.Notifications>("Notifications_GetNotifications", ArgFactory.Notifications_GetNotifications(Notification_Count, IncludeRead_Indicator));
        }
        public Task<IList<Tables.Notifications>> Notifications_GetNotificationsAsync(int? Notification_Count = null, YNIndicator? IncludeRead_Indicator = null)
        {
            return this.ExecuteTableAsync<Tables.Notifications>("Notifications_GetNotifications", ArgFactory.Notifications_GetNotifications(Notification_Count, IncludeRead_Indicator));
        }
        /// <summary>
        /// KeepNotification_Count is the number of notifications the procedure is asked to keep,
        /// passed as a nullable Int32. This method is reached through Context, not through a static
        /// wrapper.
        /// </summary>
        public void Notifications_PurgeOldNotifications(int? KeepNotification_Count)
        {
            this.ExecuteNonQuery("Notifications_PurgeOldNotifications", ArgFactory.Notifications_PurgeOldNotifications(KeepNotification_Count));
        }
        public Task Notifications_PurgeOldNotificationsAsync(int? KeepNotification_Count)
        {
            return this.ExecuteNonQueryAsync("Notifications_PurgeOldNotifications", ArgFactory.Notifications_PurgeOldNotifications(KeepNotification_Count));
        }
        public void Notifications_SetReadIndicator(int? Notification_Id, YNIndicator? Read_Indicator)
        {
            this.ExecuteNonQuery("Notifications_SetReadIndicator", ArgFactory.Notifications_SetReadIndicator(Notification_Id, Read_Indicator));
        }
        public Task Notifications_SetReadIndicatorAsync(int? Notification_Id, YNIndicator? Read_Indicator)
        {
            return this.ExecuteNonQueryAsync("Notifications_SetReadIndicator", ArgFactory.Notifications_SetReadIndicator(Notification_Id, Read_Indicator));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// Subject and body go out as DbType.String, which is Unicode, with size -1 like every
            /// other parameter here.
            /// </summary>
            public static GenericDbParameter[] Notifications_AddNotification(
                string Subject_Text,
                string Body_Text)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Subject_Text", DbType.String, -1, ParameterDirection.Input, Subject_Text),
                    new GenericDbParameter("@Body_Text", DbType.String, -1, ParameterDirection.Input, Body_Text),
                };
            }
            public static GenericDbParameter[] Notifications_DeleteNotification(
                int? Notification_Id)
            {
                // Delete and get build the same single @Notification_Id parameter. They are
                // separate factories, so each can change on its own.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Notification_Id", DbType.Int32, -1, ParameterDirection.Input, Notification_Id),
                };
            }
            public static GenericDbParameter[] Notifications_GetNotification(
                int? Notification_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Notification_Id", DbType.Int32, -1, ParameterDirection.Input, Notification_Id),
                };
            }
            public static GenericDbParameter[] Notifications_GetNotifications(
                int? Notification_Count = null,
                YNIndicator? IncludeRead_Indicator = null)
            {
                // The count is Int32. The read filter is a YNIndicator sent as a fixed-length ANSI
                // string, the same way as the other indicators in this class.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Notification_Count", DbType.Int32, -1, ParameterDirection.Input, Notification_Count),
                    new GenericDbParameter("@IncludeRead_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, IncludeRead_Indicator),
                };
            }
            public static GenericDbParameter[] Notifications_PurgeOldNotifications(
                int? KeepNotification_Count)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@KeepNotification_Count", DbType.Int32, -1, ParameterDirection.Input, KeepNotification_Count),
                };
            }
            public static GenericDbParameter[] Notifications_SetReadIndicator(
                int? Notification_Id,
                YNIndicator? Read_Indicator)
            {
                // The parameter order, id then indicator, matches the method signature. Names, not
                // position, tie them to the procedure.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Notification_Id", DbType.Int32, -1, ParameterDirection.Input, Notification_Id),
                    new GenericDbParameter("@Read_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Read_Indicator),
                };
            }
        }
    }
}
