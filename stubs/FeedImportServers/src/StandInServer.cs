// Stand-in for the outside servers the feed importers import from, which can't be had here: a
// small HTTP server on 127.0.0.1 that checks basic authentication, records each request and hands
// it to the server it stands in for.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FeedImportServers;

public abstract class StandInServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string? authorization;

    /// <param name="userName">When given, requests must carry basic authentication with this user and password.</param>
    protected StandInServer(string? userName, string? password)
    {
        if (userName != null)
            this.authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        this.Url = $"http://127.0.0.1:{port}/";
        this.listener.Prefixes.Add(this.Url);
        this.listener.Start();
        _ = Task.Run(this.ServeAsync);
    }

    public string Url { get; }
    /// <summary>
    /// The path and query of every request answered, in order.
    /// </summary>
    public List<string> Requests { get; } = [];

    public void Dispose() => this.listener.Close();

    /// <summary>
    /// Answers one authenticated request; a request it does not know gets 404.
    /// </summary>
    protected abstract void Answer(HttpListenerRequest request, HttpListenerResponse response);

    protected static void WriteJson(HttpListenerResponse response, object value) => WriteBytes(response, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));

    protected static void WriteBytes(HttpListenerResponse response, string contentType, byte[] bytes)
    {
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    private async Task ServeAsync()
    {
        while (this.listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await this.listener.GetContextAsync();
            }
            catch (Exception) when (!this.listener.IsListening)
            {
                return;
            }

            using var response = context.Response;
            lock (this.Requests)
                this.Requests.Add(context.Request.Url!.PathAndQuery);
            try
            {
                // The scheme name is matched without regard to case, as HTTP has it.
                if (this.authorization != null && !(context.Request.Headers["Authorization"]?.Split(' ', 2) is [var scheme, var token] && scheme.Equals("basic", StringComparison.OrdinalIgnoreCase) && token == this.authorization))
                    response.StatusCode = 401;
                else
                    this.Answer(context.Request, response);
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.OutputStream.Write(Encoding.UTF8.GetBytes(ex.Message));
            }
        }
    }
}
