using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    partial class Context
    {
        /// <summary>
        /// The sync and async forms send the same procedure name and the same ArgFactory array. A
        /// parameter change therefore belongs in ArgFactory alone.
        /// </summary>
        public void TemporaryFiles_DeleteFile(string File_Name)
        {
            this.ExecuteNonQuery("TemporaryFiles_DeleteFile", ArgFactory.TemporaryFiles_DeleteFile(File_Name));
        }
        public Task TemporaryFiles_DeleteFileAsync(string File_Name)
        {
            return this.ExecuteNonQueryAsync("TemporaryFiles_DeleteFile", ArgFactory.TemporaryFiles_DeleteFile(File_Name));
        }
        public IEnumerable<Tables.TemporaryFiles> TemporaryFiles_GetFiles(string File_Name = null)
        {
            return this.EnumerateTable<Tables.TemporaryFiles>("TemporaryFiles_GetFiles", ArgFactory.TemporaryFiles_GetFiles(File_Name));
        }
        public Task<IList<Tables.TemporaryFiles>> TemporaryFiles_GetFilesAsync(string File_Name = null)
        {
            return this.ExecuteTableAsync<Tables.TemporaryFiles>("TemporaryFiles_GetFiles", ArgFactory.TemporaryFiles_GetFiles(File_Name));
        }
        /// <summary>
        /// The name and the content go in one call. Content_Bytes is a VarBinaryInput sent as
        /// DbType.Binary.
        /// </summary>
        public void TemporaryFiles_WriteFile(string File_Name, VarBinaryInput Content_Bytes)
        {
            this.ExecuteNonQuery("TemporaryFiles_WriteFile", ArgFactory.TemporaryFiles_WriteFile(File_Name, Content_Bytes));
        }
        public Task TemporaryFiles_WriteFileAsync(string File_Name, VarBinaryInput Content_Bytes)
        {
            return this.ExecuteNonQueryAsync("TemporaryFiles_WriteFile", ArgFactory.TemporaryFiles_WriteFile(File_Name, Content_Bytes));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] TemporaryFiles_DeleteFile(
                string File_Name)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@File_Name", DbType.String, -1, ParameterDirection.Input, File_Name),
                };
            }
            public static GenericDbParameter[] TemporaryFiles_GetFiles(
                string File_Name = null)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@File_Name", DbType.String, -1, ParameterDirection.Input, File_Name),
                };
            }
            public static GenericDbParameter[] TemporaryFiles_WriteFile(
                string File_Name,
                VarBinaryInput Content_Bytes)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@File_Name", DbType.String, -1, ParameterDirection.Input, File_Name),
                    new GenericDbParameter("@Content_Bytes", DbType.Binary, -1, ParameterDirection.Input, Content_Bytes),
                };
            }
        }
    }
}
