using System.Net.Http.Headers;

namespace Privobex.ProGet.ScheduledTasks.Maven;

/// <summary>
/// Downloads a file while it is being read: every block read from <see cref="ReadStream"/> is also
/// written to the local file, and disposing finishes the download into the file before closing it.
/// </summary>
internal sealed class BackgroundDownloader : IDisposable
{
    private readonly HttpClient client;
    private readonly HttpResponseMessage response;
    private readonly CopyingStream stream;

    private BackgroundDownloader(HttpClient client, HttpResponseMessage response, Stream source, FileStream file)
    {
        this.client = client;
        this.response = response;
        this.stream = new CopyingStream(source, file);
    }

    public Stream ReadStream => this.stream;

    /// <summary>
    /// Starts the request and creates (or replaces) the local file; a response other than success
    /// throws <see cref="HttpRequestException"/> with its status code.
    /// </summary>
    public static async Task<BackgroundDownloader> StartAsync(string url, string fileName, string? basicAuthToken)
    {
        var client = new HttpClient();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (basicAuthToken != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basicAuthToken);

            var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            try
            {
                response.EnsureSuccessStatusCode();
                var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                return new BackgroundDownloader(client, response, source, File.Create(fileName));
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        this.stream.Dispose();
        this.response.Dispose();
        this.client.Dispose();
    }

    private sealed class CopyingStream(Stream source, FileStream file) : Stream
    {
        private bool disposed;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => this.Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            int read = source.Read(buffer);
            file.Write(buffer[..read]);
            return read;
        }

        public override void Flush()
        {
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && !this.disposed)
            {
                this.disposed = true;
                // Whatever the reader left unread still belongs in the local file.
                try
                {
                    source.CopyTo(file);
                }
                finally
                {
                    source.Dispose();
                    file.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }
}
