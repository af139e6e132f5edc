using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Every argument defaults to null. An omitted one is still sent, as a null parameter value,
    /// rather than failing to compile.
    /// </summary>
    public static void ChunkedUploads_AddPart(int? feedId = null, string uploadId = null, int? bytesReceived = null, byte[] additionalData = null)
        => Context.Default.ChunkedUploads_AddPart(feedId, uploadId, bytesReceived, additionalData);

    public static Task ChunkedUploads_AddPartAsync(int? feedId = null, string uploadId = null, int? bytesReceived = null, byte[] additionalData = null)
        => Context.Default.ChunkedUploads_AddPartAsync(feedId, uploadId, bytesReceived, additionalData);

    public static Tables.ChunkedUploads ChunkedUploads_GetUpload(int? Feed_Id, string ChunkedUpload_Id)
        => Context.Default.ChunkedUploads_GetUpload(Feed_Id, ChunkedUpload_Id);

    public static Task<Tables.ChunkedUploads> ChunkedUploads_GetUploadAsync(int? Feed_Id, string ChunkedUpload_Id)
        => Context.Default.ChunkedUploads_GetUploadAsync(Feed_Id, ChunkedUpload_Id);

    /// <summary>
    /// ToList reads the whole result, so the sync caller gets an IList like the async overload.
    /// </summary>
    public static IList<Tables.ChunkedUploads> ChunkedUploads_GetUploads(int? Feed_Id)
        => Context.Default.ChunkedUploads_GetUploads(Feed_Id).ToList();

    public static Task<IList<Tables.ChunkedUploads>> ChunkedUploads_GetUploadsAsync(int? Feed_Id)
        => Context.Default.ChunkedUploads_GetUploadsAsync(Feed_Id);

    public static void ChunkedUploads_StartUpload(int? feedId = null, string uploadId = null, long? totalSize = null, DateTime? startDate = null, byte[] additionalData = null, int? partSize = null)
        => Context.Default.ChunkedUploads_StartUpload(feedId, uploadId, totalSize, startDate, additionalData, partSize);

    public static Task ChunkedUploads_StartUploadAsync(int? feedId = null, string uploadId = null, long? totalSize = null, DateTime? startDate = null, byte[] additionalData = null, int? partSize = null)
        => Context.Default.ChunkedUploads_StartUploadAsync(feedId, uploadId, totalSize, startDate, additionalData, partSize);

    partial class Context
    {
        public void ChunkedUploads_AddPart(int? feedId = null, string uploadId = null, int? bytesReceived = null, byte[] additionalData = null)
        {
            // The Context arguments map onto ArgFactory's Feed_Id, Upload_Id, BytesReceived and
            // Additional_Data by position, not by name. feedId and bytesReceived are both int?, so
            // reordering either list swaps them without a compile error.
            this.ExecuteNonQuery("ChunkedUploads_AddPart", ArgFactory.ChunkedUploads_AddPart(feedId, uploadId, bytesReceived, additionalData));
        }
        public Task ChunkedUploads_AddPartAsync(int? feedId = null, string uploadId = null, int? bytesReceived = null, byte[] additionalData = null)
        {
            return this.ExecuteNonQueryAsync("ChunkedUploads_AddPart", ArgFactory.ChunkedUploads_AddPart(feedId, uploadId, bytesReceived, additionalData));
        }
        public void ChunkedUploads_DeleteUpload(int? Feed_Id, string Upload_Id)
        {
            this.ExecuteNonQuery("ChunkedUploads_DeleteUpload", ArgFactory.ChunkedUploads_DeleteUpload(Feed_Id, Upload_Id));
        }
        public Task ChunkedUploads_DeleteUploadAsync(int? Feed_Id, string Upload_Id)
        {
            return this.ExecuteNonQueryAsync("ChunkedUploads_DeleteUpload", ArgFactory.ChunkedUploads_DeleteUpload(Feed_Id, Upload_Id));
        }
        public Tables.ChunkedUploads ChunkedUploads_GetUpload(int? Feed_Id, string ChunkedUpload_Id)
        {
            return this.ExecuteRow<Tables.ChunkedUploads>("ChunkedUploads_GetUpload", ArgFactory.ChunkedUploads_GetUpload(Feed_Id, ChunkedUpload_Id));
        }
        public Task<Tables.ChunkedUploads> ChunkedUploads_GetUploadAsync(int? Feed_Id, string ChunkedUpload_Id)
        {
            return this.ExecuteRowAsync<Tables.ChunkedUploads>("ChunkedUploads_GetUpload", ArgFactory.ChunkedUploads_GetUpload(Feed_Id, ChunkedUpload_Id));
        }
        /// <summary>
        /// No argument is taken, so the call sends no feed or upload filter.
        /// </summary>
        public IEnumerable<Tables.ChunkedUploadParts> ChunkedUploads_GetUploadParts()
        {
            return this.EnumerateTable<Tables.ChunkedUploadParts>("ChunkedUploads_GetUploadParts", ArgFactory.ChunkedUploads_GetUploadParts());
        }
        public Task<IList<Tables.ChunkedUploadParts>> ChunkedUploads_GetUploadPartsAsync()
        {
            return this.ExecuteTableAsync<Tables.ChunkedUploadParts>("ChunkedUploads_GetUploadParts", ArgFactory.ChunkedUploads_GetUploadParts());
        }
        public IEnumerable<Tables.ChunkedUploads> ChunkedUploads_GetUploads(int? Feed_Id)
        {
            return this.EnumerateTable<Tables.ChunkedUploads>("ChunkedUploads_GetUploads", ArgFactory.ChunkedUploads_GetUploads(Feed_Id));
        }
        public Task<IList<Tables.ChunkedUploads>> ChunkedUploads_GetUploadsAsync(int? Feed_Id)
        {
            return this.ExecuteTableAsync<Tables.ChunkedUploads>("ChunkedUploads_GetUploads", ArgFactory.ChunkedUploads_GetUploads(Feed_Id));
        }
        public void ChunkedUploads_StartUpload(int? feedId = null, string uploadId = null, long? totalSize = null, DateTime? startDate = null, byte[] additionalData = null, int? partSize = null)
        {
            this.ExecuteNonQuery("ChunkedUploads_StartUpload", ArgFactory.ChunkedUploads_StartUpload(feedId, uploadId, totalSize, startDate, additionalData, partSize));
        }
        public Task ChunkedUploads_StartUploadAsync(int? feedId = null, string uploadId = null, long? totalSize = null, DateTime? startDate = null, byte[] additionalData = null, int? partSize = null)
        {
            return this.ExecuteNonQueryAsync("ChunkedUploads_StartUpload", ArgFactory.ChunkedUploads_StartUpload(feedId, uploadId, totalSize, startDate, additionalData, partSize));
        }

        private static partial class ArgFactory
        {
            /// <summary>
            /// BytesReceived is Int32, while Total_Size in StartUpload is Int64. One part can
            /// report at most 2,147,483,647 bytes, but an upload total such as 5,000,000,000 still
            /// fits.
            /// </summary>
            public static GenericDbParameter[] ChunkedUploads_AddPart(
                int? Feed_Id = null,
                string Upload_Id = null,
                int? BytesReceived = null,
                byte[] Additional_Data = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Upload_Id", DbType.String, -1, ParameterDirection.Input, Upload_Id),
                    new GenericDbParameter("@BytesReceived", DbType.Int32, -1, ParameterDirection.Input, BytesReceived),
                    new GenericDbParameter("@Additional_Data", DbType.Binary, -1, ParameterDirection.Input, Additional_Data),
                };
            }
            public static GenericDbParameter[] ChunkedUploads_DeleteUpload(
                int? Feed_Id,
                string Upload_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Upload_Id", DbType.String, -1, ParameterDirection.Input, Upload_Id),
                };
            }
            public static GenericDbParameter[] ChunkedUploads_GetUpload(
                int? Feed_Id,
                string ChunkedUpload_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@ChunkedUpload_Id", DbType.String, -1, ParameterDirection.Input, ChunkedUpload_Id),
                };
            }
            public static GenericDbParameter[] ChunkedUploads_GetUploadParts()
            {
                // Array.Empty returns one shared zero-length array, so no array is allocated per
                // call.
                return System.Array.Empty<GenericDbParameter>();
            }
            public static GenericDbParameter[] ChunkedUploads_GetUploads(
                int? Feed_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                };
            }
            /// <summary>
            /// Order matters: the Context calls this positionally with six arguments. Feed_Id and
            /// Part_Size are both int?, so moving one compiles and sends the wrong value.
            /// </summary>
            public static GenericDbParameter[] ChunkedUploads_StartUpload(
                int? Feed_Id = null,
                string Upload_Id = null,
                long? Total_Size = null,
                DateTime? Start_Date = null,
                byte[] Additional_Data = null,
                int? Part_Size = null)
            {
                // Total_Size is Int64 and Part_Size is Int32, matching the long? and int?
                // arguments taken by StartUpload.
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Upload_Id", DbType.String, -1, ParameterDirection.Input, Upload_Id),
                    new GenericDbParameter("@Total_Size", DbType.Int64, -1, ParameterDirection.Input, Total_Size),
                    new GenericDbParameter("@Start_Date", DbType.DateTime, -1, ParameterDirection.Input, Start_Date),
                    new GenericDbParameter("@Additional_Data", DbType.Binary, -1, ParameterDirection.Input, Additional_Data),
                    new GenericDbParameter("@Part_Size", DbType.Int32, -1, ParameterDirection.Input, Part_Size),
                };
            }
        }
    }
}
