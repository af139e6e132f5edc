using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// These static members forward to Context.Default, so callers need no context of their own.
    /// Arguments go through in the same order.
    /// </summary>
    public static int? Webhooks_CreateOrUpdateWebhook(int? Feed_Id, string Value1, string Event, string Url, string Method, string Value5, byte[] Value6, byte[] Value7, YNIndicator? Checked, int? Webhook_Id = null)
        => Context.Default.Webhooks_CreateOrUpdateWebhook(Feed_Id, Value1, Event, Url, Method, Value5, Value6, Value7, Checked, Webhook_Id);

    public static Task<int?> Webhooks_CreateOrUpdateWebhookAsync(int? Feed_Id, string Value1, string Event, string Url, string Method, string Value5, byte[] Value6, byte[] Value7, YNIndicator? Checked, int? Webhook_Id = null)
        => Context.Default.Webhooks_CreateOrUpdateWebhookAsync(Feed_Id, Value1, Event, Url, Method, Value5, Value6, Value7, Checked, Webhook_Id);

    public static void Webhooks_DeleteWebhook(int? Webhook_Id)
        => Context.Default.Webhooks_DeleteWebhook(Webhook_Id);

    public static Task Webhooks_DeleteWebhookAsync(int? Webhook_Id)
        => Context.Default.Webhooks_DeleteWebhookAsync(Webhook_Id);

    /// <summary>
    /// The Context method returns an IEnumerable; ToList reads every row before returning, so
    /// callers get an IList as the async form gives.
    /// </summary>
    public static IList<Tables.Webhooks> Webhooks_GetWebhooks(int? Feed_Id = null)
        => Context.Default.Webhooks_GetWebhooks(Feed_Id).ToList();

    public static Task<IList<Tables.Webhooks>> Webhooks_GetWebhooksAsync(int? Feed_Id = null)
        => Context.Default.Webhooks_GetWebhooksAsync(Feed_Id);

    partial class Context
    {
        public int? Webhooks_CreateOrUpdateWebhook(int? Feed_Id, string Value1, string Event, string Url, string Method, string Value5, byte[] Value6, byte[] Value7, YNIndicator? Checked, int? Webhook_Id = null)
        {
            // The trailing 9 matches the zero-based position of @Webhook_Id, the InputOutput
            // parameter, in the factory's ten-item array. Keep the two in step if that array
            // changes.
            return this.ExecuteScalar<int?>("Webhooks_CreateOrUpdateWebhook", ArgFactory.Webhooks_CreateOrUpdateWebhook(Feed_Id, Value1, Event, Url, Method, Value5, Value6, Value7, Checked, Webhook_Id), 9);
        }
        public Task<int?> Webhooks_CreateOrUpdateWebhookAsync(int? Feed_Id, string Value1, string Event, string Url, string Method, string Value5, byte[] Value6, byte[] Value7, YNIndicator? Checked, int? Webhook_Id = null)
        {
            return this.ExecuteScalarAsync<int?>("Webhooks_CreateOrUpdateWebhook", ArgFactory.Webhooks_CreateOrUpdateWebhook(Feed_Id, Value1, Event, Url, Method, Value5, Value6, Value7, Checked, Webhook_Id), 9);
        }
        public void Webhooks_DeleteWebhook(int? Webhook_Id)
        {
            this.ExecuteNonQuery("Webhooks_DeleteWebhook", ArgFactory.Webhooks_DeleteWebhook(Webhook_Id));
        }
        public Task Webhooks_DeleteWebhookAsync(int? Webhook_Id)
        {
            return this.ExecuteNonQueryAsync("Webhooks_DeleteWebhook", ArgFactory.Webhooks_DeleteWebhook(Webhook_Id));
        }
        public IEnumerable<Tables.Webhooks> Webhooks_GetWebhooks(int? Feed_Id = null)
        {
            return this.EnumerateTable<Tables.Webhooks>("Webhooks_GetWebhooks", ArgFactory.Webhooks_GetWebhooks(Feed_Id));
        }
        public Task<IList<Tables.Webhooks>> Webhooks_GetWebhooksAsync(int? Feed_Id = null)
        {
            return this.ExecuteTableAsync<Tables.Webhooks>("Webhooks_GetWebhooks", ArgFactory.Webhooks_GetWebhooks(Feed_Id));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Webhooks_CreateOrUpdateWebhook(
                int? Feed_Id,
                string Value1,
                string Event,
                string Url,
                string Method,
                string Value5,
                byte[] Value6,
                byte[] Value7,
                YNIndicator? Checked,
                int? Webhook_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Event", DbType.String, -1, ParameterDirection.Input, Event),
                    new GenericDbParameter("@Url", DbType.String, -1, ParameterDirection.Input, Url),
                    new GenericDbParameter("@Method", DbType.String, -1, ParameterDirection.Input, Method),
                    new GenericDbParameter("@Value5", DbType.String, -1, ParameterDirection.Input, Value5),
                    new GenericDbParameter("@Value6", DbType.Binary, -1, ParameterDirection.Input, Value6),
                    new GenericDbParameter("@Value7", DbType.Binary, -1, ParameterDirection.Input, Value7),
                    new GenericDbParameter("@Checked", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Checked),
                    new GenericDbParameter("@Webhook_Id", DbType.Int32, -1, ParameterDirection.InputOutput, Webhook_Id),
                };
            }
            public static GenericDbParameter[] Webhooks_DeleteWebhook(
                int? Webhook_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Webhook_Id", DbType.Int32, -1, ParameterDirection.Input, Webhook_Id),
                };
            }
            /// <summary>
            /// A null Feed_Id is still sent as a parameter, and null is the default for both
            /// webhook getters above.
            /// </summary>
            public static GenericDbParameter[] Webhooks_GetWebhooks(
                int? Feed_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
        }
    }
}
