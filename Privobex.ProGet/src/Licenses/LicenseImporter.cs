/*
 * Downloads or reads a Brotli-compressed JSON stream of license records and writes each one to the
 * database as a license with a single built-in file. The web entry point only fetches the stream
 * and hands it to ImportLicenseDatabaseAsync. There, records are read one at a time and each is
 * imported inside one transaction, which is committed after the last record.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ProGet.Data.TableTypes;

#nullable enable
namespace Privobex.ProGet.Licenses;

public static class LicenseImporter
{
    public static async Task ImportLicenseDatabaseFromWebAsync(CancellationToken cancellationToken = default)
    {
        var client = SDK.CreateHttpClient();
        using var stream = await client.GetStreamAsync("https://cdn.vendor.example/pgdb/pgld.ah", cancellationToken).ConfigureAwait(false);
        if (stream == null)
            return;

        await ImportLicenseDatabaseAsync(stream).ConfigureAwait(false);
    }

    public static async Task ImportLicenseDatabaseAsync(Stream stream)
    {
        // Disposing the Brotli stream also disposes the stream that was passed in, because
        // leaveOpen is not set.
        using var brotliStream = new BrotliStream(stream, CompressionMode.Decompress);
        using var db = new Privobex.ProGet.Data.DB.Context();

        db.BeginTransaction();

        // Records are deserialized lazily while the stream is still being read, so a large file is
        // never held in memory at once; null entries are skipped.
        await foreach (var license in JsonSerializer.DeserializeAsyncEnumerable(brotliStream, PgldJsonContext.Default.PgldLicense).ConfigureAwait(false))
        {
            if (license is null)
                continue;

            var contents = PrivobexLib.UTF8Encoding.GetBytes(license.Text);
            // The hash is computed over the same UTF-8 bytes that are stored as the file contents,
            // so the two always match.
            var hash = LicenseMan.CalculateLicenseFileHash(new MemoryStream(contents));

            await db.Licenses_ImportLicenseAsync<ImportLicenseFileEntry>(
                license.Id,
                license.Name,
                string.Join(',', license.Urls.Select(LicenseMan.TrimLicenseUrl)),
                new ParamsReadOnlyList<ImportLicenseFileEntry>(new ImportLicenseFileEntry
                {
                    File_Description_Text = "Built in",
                    File_Hash_Bytes = hash,
                    File_Contents_Bytes = contents
                })
            ).ConfigureAwait(false);
        }

        db.CommitTransaction();
    }
}
