/*
 * Produces a database export: a header, a 32-byte SHA-256 slot, then Brotli-compressed JSON with
 * an "info" object and one entry per canonical table. ExportDatabaseAsync picks SQL Server or
 * PostgreSQL by whether the PostgreSQL connection string is set, and both paths feed
 * ExportTablesAsync through a per-table command factory. Once the compressed body is complete, it
 * seeks back, hashes everything after the slot and writes the digest into it, so the output stream
 * must be seekable and readable.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace Privobex.ProGet.Data;

public static class DatabaseExporter
{
    public static async Task ExportDatabaseAsync(Stream output, CancellationToken cancellationToken)
    {
        // The header comes first so the hash slot sits at a fixed offset, header length, where it
        // is later overwritten.
        output.Write(DatabaseImporter.Header.ToByteArray());

        // Placeholder hash
        output.Write(new byte[32]);

        var timestamp = DateTime.UtcNow;

        // leaveOpen is true so the output stays usable after the compressor is disposed. The
        // writer is disposed before the Brotli stream, so JSON is flushed before compression is
        // finalized.
        using (var brotli = new BrotliStream(output, CompressionLevel.Optimal, true))
        using (var writer = new Utf8JsonWriter(brotli, new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            writer.WriteStartObject("info");
            writer.WriteString("product", PrivobexLib.ApplicationName);
            writer.WriteString("version", PrivobexLib.ApplicationVersion.ToString());
            writer.WriteString("timestamp", timestamp);
            // An empty or null PostgreSQL connection string selects SQL Server, the same test used
            // for the table export below.
            writer.WriteString("database", string.IsNullOrEmpty(SharedConfig.PostgresConnectionString) ? "sqlserver" : "postgresql");
            writer.WriteEndObject();

            writer.WriteStartObject("tables");
            if (string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
            {
                await ExportSqlServerDatabaseAsync(writer, SharedConfig.ConnectionString, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await ExportPostgreSqlDatabaseAsync(writer, SharedConfig.PostgresConnectionString, cancellationToken).ConfigureAwait(false);
            }
            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        // This runs only after both disposals, so the compressed body is complete before it is
        // hashed.
        output.Position = DatabaseImporter.Header.ToByteArray().Length + 32;

        // HashData reads from the current position to the end of the stream, covering only the
        // compressed body and excluding the header and hash slot.
        var hashed = SHA256.HashData(output);
        output.Position = DatabaseImporter.Header.ToByteArray().Length;
        output.Write(hashed);
    }

    private static async Task ExportSqlServerDatabaseAsync(Utf8JsonWriter writer, string connectionString, CancellationToken cancellationToken)
    {
        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Commands on this connection must carry the transaction, which is why the factory passes
        // it. ReadUncommitted takes no shared locks while reading.
        using var transaction = conn.BeginTransaction(IsolationLevel.ReadUncommitted);
        await ExportTablesAsync(writer, t => new SqlCommand("SELECT * FROM [" + t + "]", conn, transaction), cancellationToken).ConfigureAwait(false);
    }

    private static async Task ExportPostgreSqlDatabaseAsync(Utf8JsonWriter writer, string connectionString, CancellationToken cancellationToken)
    {
        using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await ExportTablesAsync(writer, t => new NpgsqlCommand("SELECT * FROM \"" + t + "\"", conn), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes, for each canonical table, an object keyed by the table name holding "columns" (name
    /// and CLR type) and "data" (one array per row). Table order follows the canonical list.
    /// </summary>
    private static async Task ExportTablesAsync(Utf8JsonWriter writer, Func<string, DbCommand> getCommand, CancellationToken cancellationToken)
    {
        foreach (var table in DatabaseImporter.CanonicalTableList)
        {
            using var cmd = getCommand(table);
            // SequentialAccess requires each row's columns to be read in ascending order, which
            // the inner loop keeps.
            using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, cancellationToken).ConfigureAwait(false);
            writer.WriteStartObject(table);
            var fields = reader.FieldCount;

            writer.WriteStartArray("columns");
            for (int i = 0; i < fields; i++)
            {
                writer.WriteStartObject();
                writer.WriteString("name", reader.GetName(i));
                // The full CLR type name, such as System.Int32, is recorded.
                writer.WriteString("type", reader.GetFieldType(i).FullName);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WriteStartArray("data");
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                writer.WriteStartArray();
                for (int i = 0; i < fields; i++)
                {
                    var v = reader.GetValue(i);
                    // Any value type not listed here throws, ending the whole export partway
                    // through.
                    if (v == null || Convert.IsDBNull(v))
                        writer.WriteNullValue();
                    else if (v is int intVal)
                        writer.WriteNumberValue(intVal);
                    else if (v is long longVal)
                        writer.WriteNumberValue(longVal);
                    else if (v is string strVal)
                        writer.WriteStringValue(strVal);
                    else if (v is DateTime dtVal)
                        writer.WriteStringValue(dtVal);
                    else if (v is byte[] bytes)
                        writer.WriteBase64StringValue(bytes);
                    else if (v is Guid guidVal)
                        writer.WriteStringValue(guidVal.ToString());
                    else if (v is bool boolVal)
                        writer.WriteBooleanValue(boolVal);
                    else if (v is decimal decVal)
                        writer.WriteNumberValue(decVal);
                    else
                        throw new NotImplementedException("Data type " + v.GetType().Name + " not implemented for export.");
                }

                // Once 16 MiB (16 × 1024 × 1024 bytes) is buffered, it is pushed into the Brotli
                // stream, bounding writer memory on large tables.
                if (writer.BytesPending >= 16777216)
                    writer.Flush();

                writer.WriteEndArray();
            }
            writer.WriteEndArray();

            writer.WriteEndObject();
        }
    }
}
