using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// This returns a whole row through ExecuteRow rather than an id. Txt_Name and Text are
    /// adjacent strings, so their order at the call site matters.
    /// </summary>
    public static Tables.FeedUsageInstructions FeedUsageInstructions_CreateOrUpdateUsageInstructions(int? Feed_Id, string Txt_Name, string Text, int? Value3)
        => Context.Default.FeedUsageInstructions_CreateOrUpdateUsageInstructions(Feed_Id, Txt_Name, Text, Value3);

    public static Task<Tables.FeedUsageInstructions> FeedUsageInstructions_CreateOrUpdateUsageInstructionsAsync(int? Feed_Id, string Txt_Name, string Text, int? Value3)
        => Context.Default.FeedUsageInstructions_CreateOrUpdateUsageInstructionsAsync(Feed_Id, Txt_Name, Text, Value3);

    public static void FeedUsageInstructions_DeleteUsageInstruction(int? FeedInstruction_Id)
        => Context.Default.FeedUsageInstructions_DeleteUsageInstruction(FeedInstruction_Id);

    public static Task FeedUsageInstructions_DeleteUsageInstructionAsync(int? FeedInstruction_Id)
        => Context.Default.FeedUsageInstructions_DeleteUsageInstructionAsync(FeedInstruction_Id);

    public static IList<Tables.FeedUsageInstructions> FeedUsageInstructions_GetUsageInstructions(int? feedId, int? Value1 = null)
        => Context.Default.FeedUsageInstructions_GetUsageInstructions(feedId, Value1).ToList();

    public static Task<IList<Tables.FeedUsageInstructions>> FeedUsageInstructions_GetUsageInstructionsAsync(int? feedId, int? Value1 = null)
        => Context.Default.FeedUsageInstructions_GetUsageInstructionsAsync(feedId, Value1);

    partial class Context
    {
        /// <summary>
        /// ExecuteRow yields one row typed as Tables.FeedUsageInstructions.
        /// </summary>
        public Tables.FeedUsageInstructions FeedUsageInstructions_CreateOrUpdateUsageInstructions(int? Feed_Id, string Txt_Name, string Text, int? Value3)
        {
            return this.ExecuteRow<Tables.FeedUsageInstructions>("FeedUsageInstructions_CreateOrUpdateUsageInstructions", ArgFactory.FeedUsageInstructions_CreateOrUpdateUsageInstructions(Feed_Id, Txt_Name, Text, Value3));
        }
        public Task<Tables.FeedUsageInstructions> FeedUsageInstructions_CreateOrUpdateUsageInstructionsAsync(int? Feed_Id, string Txt_Name, string Text, int? Value3)
        {
            return this.ExecuteRowAsync<Tables.FeedUsageInstructions>("FeedUsageInstructions_CreateOrUpdateUsageInstructions", ArgFactory.FeedUsageInstructions_CreateOrUpdateUsageInstructions(Feed_Id, Txt_Name, Text, Value3));
        }
        /// <summary>
        /// An instruction is deleted by its own id alone. No feed id is sent.
        /// </summary>
        public void FeedUsageInstructions_DeleteUsageInstruction(int? FeedInstruction_Id)
        {
            this.ExecuteNonQuery("FeedUsageInstructions_DeleteUsageInstruction", ArgFactory.FeedUsageInstructions_DeleteUsageInstruction(FeedInstruction_Id));
        }
        public Task FeedUsageInstructions_DeleteUsageInstructionAsync(int? FeedInstruction_Id)
        {
            return this.ExecuteNonQueryAsync("FeedUsageInstructions_DeleteUsageInstruction", ArgFactory.FeedUsageInstructions_DeleteUsageInstruction(FeedInstruction_Id));
        }
        public IEnumerable<Tables.FeedUsageInstructions> FeedUsageInstructions_GetUsageInstructions(int? feedId, int? Value1 = null)
        {
            return this.EnumerateTable<Tables.FeedUsageInstructions>("FeedUsageInstructions_GetUsageInstructions", ArgFactory.FeedUsageInstructions_GetUsageInstructions(feedId, Value1));
        }
        public Task<IList<Tables.FeedUsageInstructions>> FeedUsageInstructions_GetUsageInstructionsAsync(int? feedId, int? Value1 = null)
        {
            return this.ExecuteTableAsync<Tables.FeedUsageInstructions>("FeedUsageInstructions_GetUsageInstructions", ArgFactory.FeedUsageInstructions_GetUsageInstructions(feedId, Value1));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] FeedUsageInstructions_CreateOrUpdateUsageInstructions(
                int? Feed_Id,
                string Txt_Name,
                string Text,
                int? Value3)
            {
                // The @Value3 int comes after the two strings. Parameter names must match the
                // database's names exactly.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Txt_Name", DbType.String, -1, ParameterDirection.Input, Txt_Name),
                    new GenericDbParameter("@Text", DbType.String, -1, ParameterDirection.Input, Text),
                    new GenericDbParameter("@Value3", DbType.Int32, -1, ParameterDirection.Input, Value3),
                };
            }
            /// <summary>
            /// FeedInstruction_Id is the only key sent.
            /// </summary>
            public static GenericDbParameter[] FeedUsageInstructions_DeleteUsageInstruction(
                int? FeedInstruction_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedInstruction_Id", DbType.Int32, -1, ParameterDirection.Input, FeedInstruction_Id),
                };
            }
            /// <summary>
            /// Value1 defaults to null here as well as in both wrapper layers. Dropping a default
            /// on one layer changes what omitted calls send.
            /// </summary>
            public static GenericDbParameter[] FeedUsageInstructions_GetUsageInstructions(
                int? Feed_Id,
                int? Value1 = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.Int32, -1, ParameterDirection.Input, Value1),
                };
            }
        }
    }
}
