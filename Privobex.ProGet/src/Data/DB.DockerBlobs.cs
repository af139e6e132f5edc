using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    /// <summary>
    /// Per its name, a null FeedIdOrNullIfUsingCommonBlobStorage stands for common blob storage,
    /// not a feed. The upload is identified by Upload_Id.
    /// </summary>
    public static void DockerBlobs_CompleteUpload(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id)
        => Context.Default.DockerBlobs_CompleteUpload(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id);

    public static Task DockerBlobs_CompleteUploadAsync(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id)
        => Context.Default.DockerBlobs_CompleteUploadAsync(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id);

    /// <summary>
    /// BytesReceived_Count is a long so blob sizes beyond the int range fit. Cached_Indicator and
    /// DockerBlob_Id are optional and default to null.
    /// </summary>
    public static int? DockerBlobs_CreateOrUpdateBlob(int? FeedIdOrNullIfUsingCommonBlobStorage, string Blob_Digest, long? BytesReceived_Count, string Media_Type, YNIndicator? Cached_Indicator = null, int? DockerBlob_Id = null)
        => Context.Default.DockerBlobs_CreateOrUpdateBlob(FeedIdOrNullIfUsingCommonBlobStorage, Blob_Digest, BytesReceived_Count, Media_Type, Cached_Indicator, DockerBlob_Id);

    public static Task<int?> DockerBlobs_CreateOrUpdateBlobAsync(int? FeedIdOrNullIfUsingCommonBlobStorage, string Blob_Digest, long? BytesReceived_Count, string Media_Type, YNIndicator? Cached_Indicator = null, int? DockerBlob_Id = null)
        => Context.Default.DockerBlobs_CreateOrUpdateBlobAsync(FeedIdOrNullIfUsingCommonBlobStorage, Blob_Digest, BytesReceived_Count, Media_Type, Cached_Indicator, DockerBlob_Id);

    /// <summary>
    /// Delete and IncrementDownloadCount take a plain Feed_Id, not
    /// FeedIdOrNullIfUsingCommonBlobStorage, and identify the blob by Feed_Id together with
    /// Blob_Digest.
    /// </summary>
    public static void DockerBlobs_DeleteBlob(int? Feed_Id, string Blob_Digest)
        => Context.Default.DockerBlobs_DeleteBlob(Feed_Id, Blob_Digest);

    public static Task DockerBlobs_DeleteBlobAsync(int? Feed_Id, string Blob_Digest)
        => Context.Default.DockerBlobs_DeleteBlobAsync(Feed_Id, Blob_Digest);

    /// <summary>
    /// Looks up by digest alone, with no feed argument, unlike the feed-scoped calls.
    /// </summary>
    public static Tables.DockerBlobs DockerBlobs_GetBlob(string DockerBlob_Digest)
        => Context.Default.DockerBlobs_GetBlob(DockerBlob_Digest);

    public static Task<Tables.DockerBlobs> DockerBlobs_GetBlobAsync(string DockerBlob_Digest)
        => Context.Default.DockerBlobs_GetBlobAsync(DockerBlob_Digest);

    /// <summary>
    /// Looks up by numeric id instead of by digest.
    /// </summary>
    public static Tables.DockerBlobs DockerBlobs_GetBlobFromId(int? Blob_Id)
        => Context.Default.DockerBlobs_GetBlobFromId(Blob_Id);

    public static Task<Tables.DockerBlobs> DockerBlobs_GetBlobFromIdAsync(int? Blob_Id)
        => Context.Default.DockerBlobs_GetBlobFromIdAsync(Blob_Id);

    public static IList<Tables.DockerBlobs> DockerBlobs_GetBlobs(int? Feed_Id, string Blob_Digest = null)
        => Context.Default.DockerBlobs_GetBlobs(Feed_Id, Blob_Digest).ToList();

    public static Task<IList<Tables.DockerBlobs>> DockerBlobs_GetBlobsAsync(int? Feed_Id, string Blob_Digest = null)
        => Context.Default.DockerBlobs_GetBlobsAsync(Feed_Id, Blob_Digest);

    /// <summary>
    /// Both filters default to null and are always sent, so the procedure receives two parameters
    /// even when none is given.
    /// </summary>
    public static IList<Tables.DockerBlobUploads> DockerBlobs_GetUploads(int? Feed_Id = null, string Upload_Id = null)
        => Context.Default.DockerBlobs_GetUploads(Feed_Id, Upload_Id).ToList();

    public static Task<IList<Tables.DockerBlobUploads>> DockerBlobs_GetUploadsAsync(int? Feed_Id = null, string Upload_Id = null)
        => Context.Default.DockerBlobs_GetUploadsAsync(Feed_Id, Upload_Id);

    public static void DockerBlobs_IncrementDownloadCount(int? Feed_Id, string Blob_Digest)
        => Context.Default.DockerBlobs_IncrementDownloadCount(Feed_Id, Blob_Digest);

    public static Task DockerBlobs_IncrementDownloadCountAsync(int? Feed_Id, string Blob_Digest)
        => Context.Default.DockerBlobs_IncrementDownloadCountAsync(Feed_Id, Blob_Digest);

    /// <summary>
    /// BytesWritten is a long. Additional_Data and HashState are byte arrays passed as given; a
    /// null array is not replaced here.
    /// </summary>
    public static void DockerBlobs_RecordChunkUpload(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id, long? BytesWritten, byte[] Additional_Data, byte[] HashState)
        => Context.Default.DockerBlobs_RecordChunkUpload(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id, BytesWritten, Additional_Data, HashState);

    public static Task DockerBlobs_RecordChunkUploadAsync(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id, long? BytesWritten, byte[] Additional_Data, byte[] HashState)
        => Context.Default.DockerBlobs_RecordChunkUploadAsync(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id, BytesWritten, Additional_Data, HashState);

    /// <summary>
    /// PackageEntries is a non-generic IEnumerable, handed through without being enumerated or
    /// checked in this class.
    /// </summary>
    public static void DockerBlobs_RecordScanData(int? DockerBlob_Id, string BlobInfo_Configuration, System.Collections.IEnumerable PackageEntries)
        => Context.Default.DockerBlobs_RecordScanData(DockerBlob_Id, BlobInfo_Configuration, PackageEntries);

    public static Task DockerBlobs_RecordScanDataAsync(int? DockerBlob_Id, string BlobInfo_Configuration, System.Collections.IEnumerable PackageEntries)
        => Context.Default.DockerBlobs_RecordScanDataAsync(DockerBlob_Id, BlobInfo_Configuration, PackageEntries);

    /// <summary>
    /// StartUpload, RecordChunkUpload and CompleteUpload all take the same
    /// FeedIdOrNullIfUsingCommonBlobStorage and Upload_Id pair. The calls for one upload pass the
    /// same two values.
    /// </summary>
    public static void DockerBlobs_StartUpload(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id)
        => Context.Default.DockerBlobs_StartUpload(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id);

    public static Task DockerBlobs_StartUploadAsync(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id)
        => Context.Default.DockerBlobs_StartUploadAsync(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id);

    partial class Context
    {
        public void DockerBlobs_CompleteUpload(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id)
        {
            this.ExecuteNonQuery("DockerBlobs_CompleteUpload", ArgFactory.DockerBlobs_CompleteUpload(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id));
        }
        public Task DockerBlobs_CompleteUploadAsync(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id)
        {
            return this.ExecuteNonQueryAsync("DockerBlobs_CompleteUpload", ArgFactory.DockerBlobs_CompleteUpload(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id));
        }
        public int? DockerBlobs_CreateOrUpdateBlob(int? FeedIdOrNullIfUsingCommonBlobStorage, string Blob_Digest, long? BytesReceived_Count, string Media_Type, YNIndicator? Cached_Indicator = null, int? DockerBlob_Id = null)
        {
            // 5 is the position of @DockerBlob_Id in the ArgFactory array, the only InputOutput
            // entry there. Adding or reordering parameters there means changing this index here
            // and in the async call.
            return this.ExecuteScalar<int?>("DockerBlobs_CreateOrUpdateBlob", ArgFactory.DockerBlobs_CreateOrUpdateBlob(FeedIdOrNullIfUsingCommonBlobStorage, Blob_Digest, BytesReceived_Count, Media_Type, Cached_Indicator, DockerBlob_Id), 5);
        }
        public Task<int?> DockerBlobs_CreateOrUpdateBlobAsync(int? FeedIdOrNullIfUsingCommonBlobStorage, string Blob_Digest, long? BytesReceived_Count, string Media_Type, YNIndicator? Cached_Indicator = null, int? DockerBlob_Id = null)
        {
            // Uses the same index 5 as the synchronous call.
            return this.ExecuteScalarAsync<int?>("DockerBlobs_CreateOrUpdateBlob", ArgFactory.DockerBlobs_CreateOrUpdateBlob(FeedIdOrNullIfUsingCommonBlobStorage, Blob_Digest, BytesReceived_Count, Media_Type, Cached_Indicator, DockerBlob_Id), 5);
        }
        public void DockerBlobs_DeleteBlob(int? Feed_Id, string Blob_Digest)
        {
            this.ExecuteNonQuery("DockerBlobs_DeleteBlob", ArgFactory.DockerBlobs_DeleteBlob(Feed_Id, Blob_Digest));
        }
        public Task DockerBlobs_DeleteBlobAsync(int? Feed_Id, string Blob_Digest)
        {
            return this.ExecuteNonQueryAsync("DockerBlobs_DeleteBlob", ArgFactory.DockerBlobs_DeleteBlob(Feed_Id, Blob_Digest));
        }
        public Tables.DockerBlobs DockerBlobs_GetBlob(string DockerBlob_Digest)
        {
            return this.ExecuteRow<Tables.DockerBlobs>("DockerBlobs_GetBlob", ArgFactory.DockerBlobs_GetBlob(DockerBlob_Digest));
        }
        public Task<Tables.DockerBlobs> DockerBlobs_GetBlobAsync(string DockerBlob_Digest)
        {
            return this.ExecuteRowAsync<Tables.DockerBlobs>("DockerBlobs_GetBlob", ArgFactory.DockerBlobs_GetBlob(DockerBlob_Digest));
        }
        public Tables.DockerBlobs DockerBlobs_GetBlobFromId(int? Blob_Id)
        {
            return this.ExecuteRow<Tables.DockerBlobs>("DockerBlobs_GetBlobFromId", ArgFactory.DockerBlobs_GetBlobFromId(Blob_Id));
        }
        public Task<Tables.DockerBlobs> DockerBlobs_GetBlobFromIdAsync(int? Blob_Id)
        {
            return this.ExecuteRowAsync<Tables.DockerBlobs>("DockerBlobs_GetBlobFromId", ArgFactory.DockerBlobs_GetBlobFromId(Blob_Id));
        }
        public IEnumerable<Tables.DockerBlobs> DockerBlobs_GetBlobs(int? Feed_Id, string Blob_Digest = null)
        {
            return this.EnumerateTable<Tables.DockerBlobs>("DockerBlobs_GetBlobs", ArgFactory.DockerBlobs_GetBlobs(Feed_Id, Blob_Digest));
        }
        public Task<IList<Tables.DockerBlobs>> DockerBlobs_GetBlobsAsync(int? Feed_Id, string Blob_Digest = null)
        {
            return this.ExecuteTableAsync<Tables.DockerBlobs>("DockerBlobs_GetBlobs", ArgFactory.DockerBlobs_GetBlobs(Feed_Id, Blob_Digest));
        }
        public IEnumerable<Tables.DockerBlobUploads> DockerBlobs_GetUploads(int? Feed_Id = null, string Upload_Id = null)
        {
            return this.EnumerateTable<Tables.DockerBlobUploads>("DockerBlobs_GetUploads", ArgFactory.DockerBlobs_GetUploads(Feed_Id, Upload_Id));
        }
        public Task<IList<Tables.DockerBlobUploads>> DockerBlobs_GetUploadsAsync(int? Feed_Id = null, string Upload_Id = null)
        {
            return this.ExecuteTableAsync<Tables.DockerBlobUploads>("DockerBlobs_GetUploads", ArgFactory.DockerBlobs_GetUploads(Feed_Id, Upload_Id));
        }
        public void DockerBlobs_IncrementDownloadCount(int? Feed_Id, string Blob_Digest)
        {
            this.ExecuteNonQuery("DockerBlobs_IncrementDownloadCount", ArgFactory.DockerBlobs_IncrementDownloadCount(Feed_Id, Blob_Digest));
        }
        public Task DockerBlobs_IncrementDownloadCountAsync(int? Feed_Id, string Blob_Digest)
        {
            return this.ExecuteNonQueryAsync("DockerBlobs_IncrementDownloadCount", ArgFactory.DockerBlobs_IncrementDownloadCount(Feed_Id, Blob_Digest));
        }
        public void DockerBlobs_RecordChunkUpload(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id, long? BytesWritten, byte[] Additional_Data, byte[] HashState)
        {
            // Forwards every chunk argument unchanged; no size or hash checks happen in this
            // class.
            this.ExecuteNonQuery("DockerBlobs_RecordChunkUpload", ArgFactory.DockerBlobs_RecordChunkUpload(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id, BytesWritten, Additional_Data, HashState));
        }
        public Task DockerBlobs_RecordChunkUploadAsync(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id, long? BytesWritten, byte[] Additional_Data, byte[] HashState)
        {
            return this.ExecuteNonQueryAsync("DockerBlobs_RecordChunkUpload", ArgFactory.DockerBlobs_RecordChunkUpload(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id, BytesWritten, Additional_Data, HashState));
        }
        public void DockerBlobs_RecordScanData(int? DockerBlob_Id, string BlobInfo_Configuration, System.Collections.IEnumerable PackageEntries)
        {
            this.ExecuteNonQuery("DockerBlobs_RecordScanData", ArgFactory.DockerBlobs_RecordScanData(DockerBlob_Id, BlobInfo_Configuration, PackageEntries));
        }
        public Task DockerBlobs_RecordScanDataAsync(int? DockerBlob_Id, string BlobInfo_Configuration, System.Collections.IEnumerable PackageEntries)
        {
            return this.ExecuteNonQueryAsync("DockerBlobs_RecordScanData", ArgFactory.DockerBlobs_RecordScanData(DockerBlob_Id, BlobInfo_Configuration, PackageEntries));
        }
        public void DockerBlobs_StartUpload(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id)
        {
            this.ExecuteNonQuery("DockerBlobs_StartUpload", ArgFactory.DockerBlobs_StartUpload(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id));
        }
        public Task DockerBlobs_StartUploadAsync(int? FeedIdOrNullIfUsingCommonBlobStorage, string Upload_Id)
        {
            return this.ExecuteNonQueryAsync("DockerBlobs_StartUpload", ArgFactory.DockerBlobs_StartUpload(FeedIdOrNullIfUsingCommonBlobStorage, Upload_Id));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] DockerBlobs_CompleteUpload(
                int? FeedIdOrNullIfUsingCommonBlobStorage,
                string Upload_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedIdOrNullIfUsingCommonBlobStorage", DbType.Int32, -1, ParameterDirection.Input, FeedIdOrNullIfUsingCommonBlobStorage),
                    new GenericDbParameter("@Upload_Id", DbType.String, -1, ParameterDirection.Input, Upload_Id),
                };
            }
            /// <summary>
            /// The parameter order here fixes index 5 for DockerBlob_Id, which both Context callers
            /// pass to ExecuteScalar. Arguments bind by position, so callers must pass them in this
            /// order.
            /// </summary>
            public static GenericDbParameter[] DockerBlobs_CreateOrUpdateBlob(
                int? FeedIdOrNullIfUsingCommonBlobStorage,
                string Blob_Digest,
                long? BytesReceived_Count,
                string Media_Type,
                YNIndicator? Cached_Indicator = null,
                int? DockerBlob_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedIdOrNullIfUsingCommonBlobStorage", DbType.Int32, -1, ParameterDirection.Input, FeedIdOrNullIfUsingCommonBlobStorage),
                    new GenericDbParameter("@Blob_Digest", DbType.String, -1, ParameterDirection.Input, Blob_Digest),
                    new GenericDbParameter("@BytesReceived_Count", DbType.Int64, -1, ParameterDirection.Input, BytesReceived_Count),
                    new GenericDbParameter("@Media_Type", DbType.String, -1, ParameterDirection.Input, Media_Type),
                    new GenericDbParameter("@Cached_Indicator", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Cached_Indicator),
                    new GenericDbParameter("@DockerBlob_Id", DbType.Int32, -1, ParameterDirection.InputOutput, DockerBlob_Id),
                };
            }
            public static GenericDbParameter[] DockerBlobs_DeleteBlob(
                int? Feed_Id,
                string Blob_Digest)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Blob_Digest", DbType.String, -1, ParameterDirection.Input, Blob_Digest),
                };
            }
            public static GenericDbParameter[] DockerBlobs_GetBlob(
                string DockerBlob_Digest)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerBlob_Digest", DbType.String, -1, ParameterDirection.Input, DockerBlob_Digest),
                };
            }
            public static GenericDbParameter[] DockerBlobs_GetBlobFromId(
                int? Blob_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Blob_Id", DbType.Int32, -1, ParameterDirection.Input, Blob_Id),
                };
            }
            public static GenericDbParameter[] DockerBlobs_GetBlobs(
                int? Feed_Id,
                string Blob_Digest = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Blob_Digest", DbType.String, -1, ParameterDirection.Input, Blob_Digest),
                };
            }
            public static GenericDbParameter[] DockerBlobs_GetUploads(
                int? Feed_Id = null,
                string Upload_Id = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Upload_Id", DbType.String, -1, ParameterDirection.Input, Upload_Id),
                };
            }
            public static GenericDbParameter[] DockerBlobs_IncrementDownloadCount(
                int? Feed_Id,
                string Blob_Digest)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@Feed_Id", DbType.Int32, -1, ParameterDirection.Input, Feed_Id),
                    new GenericDbParameter("@Blob_Digest", DbType.String, -1, ParameterDirection.Input, Blob_Digest),
                };
            }
            public static GenericDbParameter[] DockerBlobs_RecordChunkUpload(
                int? FeedIdOrNullIfUsingCommonBlobStorage,
                string Upload_Id,
                long? BytesWritten,
                byte[] Additional_Data,
                byte[] HashState)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedIdOrNullIfUsingCommonBlobStorage", DbType.Int32, -1, ParameterDirection.Input, FeedIdOrNullIfUsingCommonBlobStorage),
                    new GenericDbParameter("@Upload_Id", DbType.String, -1, ParameterDirection.Input, Upload_Id),
                    new GenericDbParameter("@BytesWritten", DbType.Int64, -1, ParameterDirection.Input, BytesWritten),
                    new GenericDbParameter("@Additional_Data", DbType.Binary, -1, ParameterDirection.Input, Additional_Data),
                    new GenericDbParameter("@HashState", DbType.Binary, -1, ParameterDirection.Input, HashState),
                };
            }
            public static GenericDbParameter[] DockerBlobs_RecordScanData(
                int? DockerBlob_Id,
                string BlobInfo_Configuration,
                System.Collections.IEnumerable PackageEntries)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@DockerBlob_Id", DbType.Int32, -1, ParameterDirection.Input, DockerBlob_Id),
                    new GenericDbParameter("@BlobInfo_Configuration", DbType.String, -1, ParameterDirection.Input, BlobInfo_Configuration),
                    new GenericDbParameter("@PackageEntries", PackageEntries),
                };
            }
            public static GenericDbParameter[] DockerBlobs_StartUpload(
                int? FeedIdOrNullIfUsingCommonBlobStorage,
                string Upload_Id)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FeedIdOrNullIfUsingCommonBlobStorage", DbType.Int32, -1, ParameterDirection.Input, FeedIdOrNullIfUsingCommonBlobStorage),
                    new GenericDbParameter("@Upload_Id", DbType.String, -1, ParameterDirection.Input, Upload_Id),
                };
            }
        }
    }
}
