using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// ToList runs the enumeration before returning. Callers get a list they can index and walk
    /// more than once, the same shape as the IList from the async twin.
    /// </summary>
    public static IList<Tables.ScheduledTasks_Extended> ScheduledTasks_GetScheduledTasks(string Value0 = null)
        => Context.Default.ScheduledTasks_GetScheduledTasks(Value0).ToList();

    public static Task<IList<Tables.ScheduledTasks_Extended>> ScheduledTasks_GetScheduledTasksAsync(string Value0 = null)
        => Context.Default.ScheduledTasks_GetScheduledTasksAsync(Value0);

    /// <summary>
    /// Every optional argument defaults to null and is still sent. Null is passed to the procedure
    /// as a value, not left out, so what null means for each field is up to the procedure.
    /// </summary>
    public static void ScheduledTasks_UpdateScheduledTask(int? ScheduledTask_Id, string ScheduledTask_Text = null, YNIndicator? Checked = null, string cronExpression = null, YNIndicator? active = null)
        => Context.Default.ScheduledTasks_UpdateScheduledTask(ScheduledTask_Id, ScheduledTask_Text, Checked, cronExpression, active);

    public static Task ScheduledTasks_UpdateScheduledTaskAsync(int? ScheduledTask_Id, string ScheduledTask_Text = null, YNIndicator? Checked = null, string cronExpression = null, YNIndicator? active = null)
        => Context.Default.ScheduledTasks_UpdateScheduledTaskAsync(ScheduledTask_Id, ScheduledTask_Text, Checked, cronExpression, active);

    partial class Context
    {
        /// <summary>
        /// This call takes two codes (ScheduledTaskType_Code, typeCode), two cron strings
        /// (DefaultCronExpression, cron) and two YNIndicator flags (Value2, enabled). Each goes to
        /// its own @ parameter. All are optional and pairs share a type, so named arguments are the
        /// way to keep values out of the wrong slot.
        /// </summary>
        public void ScheduledTasks_CreateScheduledTask(string ScheduledTaskType_Code = null, string DefaultCronExpression = null, YNIndicator? Value2 = null, int? Feed_Id = null, int? connectorId = null, string Value5 = null, string typeCode = null, string cron = null, YNIndicator? enabled = null)
        {
            this.ExecuteNonQuery("ScheduledTasks_CreateScheduledTask", ArgFactory.ScheduledTasks_CreateScheduledTask(ScheduledTaskType_Code, DefaultCronExpression, Value2, Feed_Id, connectorId, Value5, typeCode, cron, enabled));
        }
        public Task ScheduledTasks_CreateScheduledTaskAsync(string ScheduledTaskType_Code = null, string DefaultCronExpression = null, YNIndicator? Value2 = null, int? Feed_Id = null, int? connectorId = null, string Value5 = null, string typeCode = null, string cron = null, YNIndicator? enabled = null)
        {
            return this.ExecuteNonQueryAsync("ScheduledTasks_CreateScheduledTask", ArgFactory.ScheduledTasks_CreateScheduledTask(ScheduledTaskType_Code, DefaultCronExpression, Value2, Feed_Id, connectorId, Value5, typeCode, cron, enabled));
        }
        /// <summary>
        /// The sequence from EnumerateTable is returned without ToList. The static DB wrapper is
        /// what materializes it.
        /// </summary>
        public IEnumerable<Tables.ScheduledTasks_Extended> ScheduledTasks_GetScheduledTasks(string Value0 = null)
        {
            return this.EnumerateTable<Tables.ScheduledTasks_Extended>("ScheduledTasks_GetScheduledTasks", ArgFactory.ScheduledTasks_GetScheduledTasks(Value0));
        }
        public Task<IList<Tables.ScheduledTasks_Extended>> ScheduledTasks_GetScheduledTasksAsync(string Value0 = null)
        {
            return this.ExecuteTableAsync<Tables.ScheduledTasks_Extended>("ScheduledTasks_GetScheduledTasks", ArgFactory.ScheduledTasks_GetScheduledTasks(Value0));
        }
        public void ScheduledTasks_UpdateScheduledTask(int? ScheduledTask_Id, string ScheduledTask_Text = null, YNIndicator? Checked = null, string cronExpression = null, YNIndicator? active = null)
        {
            this.ExecuteNonQuery("ScheduledTasks_UpdateScheduledTask", ArgFactory.ScheduledTasks_UpdateScheduledTask(ScheduledTask_Id, ScheduledTask_Text, Checked, cronExpression, active));
        }
        public Task ScheduledTasks_UpdateScheduledTaskAsync(int? ScheduledTask_Id, string ScheduledTask_Text = null, YNIndicator? Checked = null, string cronExpression = null, YNIndicator? active = null)
        {
            return this.ExecuteNonQueryAsync("ScheduledTasks_UpdateScheduledTask", ArgFactory.ScheduledTasks_UpdateScheduledTask(ScheduledTask_Id, ScheduledTask_Text, Checked, cronExpression, active));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// connectorId, typeCode, cron and enabled from the Context signature arrive here as
            /// Connector_Id, Type_Code, Cron and Enabled_Indicator. Only their position links them.
            /// </summary>
            public static GenericDbParameter[] ScheduledTasks_CreateScheduledTask(
                string ScheduledTaskType_Code = null,
                string DefaultCronExpression = null,
                YNIndicator? Value2 = null,
                int? Feed_Id = null,
                int? Connector_Id = null,
                string Value5 = null,
                string Type_Code = null,
                string Cron = null,
                YNIndicator? Enabled_Indicator = null)
            {
                // The YNIndicator slots, @Value2 and @Enabled_Indicator, are declared
                // AnsiStringFixedLength rather than an integer type. Keep that DbType when moving
                // or adding indicator parameters.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ScheduledTaskType_Code", DbType.String, -1, ParameterDirection.Input, ScheduledTaskType_Code),
                    new GenericDbParameter("@DefaultCronExpression", DbType.String, -1, ParameterDirection.Input, DefaultCronExpression),
                    new GenericDbParameter("@Value2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value2),
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Connector_Id", DbType.Int32, -1, ParameterDirection.Input, Connector_Id),
                    new GenericDbParameter("@Value5", DbType.String, -1, ParameterDirection.Input, Value5),
                    new GenericDbParameter("@Type_Code", DbType.String, -1, ParameterDirection.Input, Type_Code),
                    new GenericDbParameter("@Cron", DbType.String, -1, ParameterDirection.Input, Cron),
                    new GenericDbParameter("@Enabled_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Enabled_Indicator),
                };
            }
            public static GenericDbParameter[] ScheduledTasks_GetScheduledTasks(
                string Value0 = null)
            {
                // @Value0 is always present in the array, even when Value0 is null.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Value0", DbType.String, -1, ParameterDirection.Input, Value0),
                };
            }
            /// <summary>
            /// Checked and Active_Indicator are the two YNIndicator slots, both declared
            /// AnsiStringFixedLength. The lowercase cronExpression and active from the Context
            /// signature map onto CronExpression and Active_Indicator by position.
            /// </summary>
            public static GenericDbParameter[] ScheduledTasks_UpdateScheduledTask(
                int? ScheduledTask_Id,
                string ScheduledTask_Text = null,
                YNIndicator? Checked = null,
                string CronExpression = null,
                YNIndicator? Active_Indicator = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@ScheduledTask_Id", DbType.Int32, -1, ParameterDirection.Input, ScheduledTask_Id),
                    new GenericDbParameter("@ScheduledTask_Text", DbType.String, -1, ParameterDirection.Input, ScheduledTask_Text),
                    new GenericDbParameter("@Checked", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Checked),
                    new GenericDbParameter("@CronExpression", DbType.String, -1, ParameterDirection.Input, CronExpression),
                    new GenericDbParameter("@Active_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Active_Indicator),
                };
            }
        }
    }
}
