using System.Data;
using Privobex.Data;
using DbType = System.Data.DbType;
using ParameterDirection = System.Data.ParameterDirection;

namespace Privobex.ProGet.Data;

partial class DB
{
    public static void CreateBackup(string FileStream, string Value1, YNIndicator? Value2)
        => Context.Default.CreateBackup(FileStream, Value1, Value2);

    public static Task CreateBackupAsync(string FileStream, string Value1, YNIndicator? Value2)
        => Context.Default.CreateBackupAsync(FileStream, Value1, Value2);

    partial class Context
    {
        public void CreateBackup(string FileStream, string Value1, YNIndicator? Value2)
        {
            // The procedure's result is not read; only its effect on the database matters to this
            // call.
            this.ExecuteNonQuery("CreateBackup", ArgFactory.CreateBackup(FileStream, Value1, Value2));
        }
        public Task CreateBackupAsync(string FileStream, string Value1, YNIndicator? Value2)
        {
            return this.ExecuteNonQueryAsync("CreateBackup", ArgFactory.CreateBackup(FileStream, Value1, Value2));
        }

        private static partial class ArgFactory
        {
            public static GenericDbParameter[] CreateBackup(
                string FileStream,
                string Value1,
                YNIndicator? Value2)
            {
                return new GenericDbParameter[]
                {
                    new GenericDbParameter("@FileStream", DbType.String, -1, ParameterDirection.Input, FileStream),
                    new GenericDbParameter("@Value1", DbType.String, -1, ParameterDirection.Input, Value1),
                    new GenericDbParameter("@Value2", DbType.AnsiStringFixedLength, -1, ParameterDirection.Input, Value2),
                };
            }
        }
    }
}
