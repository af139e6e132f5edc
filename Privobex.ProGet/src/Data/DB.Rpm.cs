using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Always runs against Context.Default; to use any other context, call the Context instance
    /// method instead.
    /// </summary>
    public static void Rpm_SetRepositoryDataDirty(int? Feed_Id)
        => Context.Default.Rpm_SetRepositoryDataDirty(Feed_Id);

    public static Task Rpm_SetRepositoryDataDirtyAsync(int? Feed_Id)
        => Context.Default.Rpm_SetRepositoryDataDirtyAsync(Feed_Id);

    partial class Context
    {
        public IEnumerable<Tables.RpmRepositoryData> Rpm_GetRepositoryData(int? Feed_Id)
        {
            // The sequence from EnumerateTable is returned as is, with no ToList, so materializing
            // it is left to the caller. The async form returns an IList instead.
            return this.EnumerateTable<Tables.RpmRepositoryData>("Rpm_GetRepositoryData", ArgFactory.Rpm_GetRepositoryData(Feed_Id));
        }
        public Task<IList<Tables.RpmRepositoryData>> Rpm_GetRepositoryDataAsync(int? Feed_Id)
        {
            // The procedure name is repeated in the sync method, so rename the string in both
            // places together.
            return this.ExecuteTableAsync<Tables.RpmRepositoryData>("Rpm_GetRepositoryData", ArgFactory.Rpm_GetRepositoryData(Feed_Id));
        }
        /// <summary>
        /// The two hashes share a type, and so do the two lengths, so swapping either pair still
        /// compiles. Keep compressed before uncompressed, as in the ArgFactory list.
        /// </summary>
        public void Rpm_SetRepositoryData(int? Feed_Id, string Value1, byte[] CompressedSHA256, byte[] UncompressedSHA256, long? CompressedLength, long? UncompressedLength)
        {
            this.ExecuteNonQuery("Rpm_SetRepositoryData", ArgFactory.Rpm_SetRepositoryData(Feed_Id, Value1, CompressedSHA256, UncompressedSHA256, CompressedLength, UncompressedLength));
        }
        public Task Rpm_SetRepositoryDataAsync(int? Feed_Id, string Value1, byte[] CompressedSHA256, byte[] UncompressedSHA256, long? CompressedLength, long? UncompressedLength)
        {
            return this.ExecuteNonQueryAsync("Rpm_SetRepositoryData", ArgFactory.Rpm_SetRepositoryData(Feed_Id, Value1, CompressedSHA256, UncompressedSHA256, CompressedLength, UncompressedLength));
        }
        public void Rpm_SetRepositoryDataDirty(int? Feed_Id)
        {
            this.ExecuteNonQuery("Rpm_SetRepositoryDataDirty", ArgFactory.Rpm_SetRepositoryDataDirty(Feed_Id));
        }
        public Task Rpm_SetRepositoryDataDirtyAsync(int? Feed_Id)
        {
            return this.ExecuteNonQueryAsync("Rpm_SetRepositoryDataDirty", ArgFactory.Rpm_SetRepositoryDataDirty(Feed_Id));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] Rpm_GetRepositoryData(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            public static GenericDbParameter[] Rpm_SetRepositoryData(
                int? Feed_Id,
                string Value1,
                byte[] CompressedSHA256,
                byte[] UncompressedSHA256,
                long? CompressedLength,
                long? UncompressedLength)
            {
                // Hashes are bound as Binary and lengths as Int64. A null length is passed on as
                // null, not replaced by zero.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@CompressedSHA256", DbType.Binary, -1, ParameterDirection.Input, CompressedSHA256),
                    new GenericDbParameter("@UncompressedSHA256", DbType.Binary, -1, ParameterDirection.Input, UncompressedSHA256),
                    new GenericDbParameter("@CompressedLength", DbType.Int64, -1, ParameterDirection.Input, CompressedLength),
                    new GenericDbParameter("@UncompressedLength", DbType.Int64, -1, ParameterDirection.Input, UncompressedLength),
                };
            }
            public static GenericDbParameter[] Rpm_SetRepositoryDataDirty(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
        }
    }
}
