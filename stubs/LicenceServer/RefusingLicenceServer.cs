// Stand-in for the licence server (a Keygen-style licence API that cannot be had here). It
// listens on 127.0.0.1 and answers every call with a refusal in that API's shape: validate-key
// says valid:false with a code and a detail, and every other call gets an error with a detail.
// It never grants a licence.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace LicenceServer;

public sealed class RefusingLicenceServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public RefusingLicenceServer(int port)
    {
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>The calls received, as "METHOD path".</summary>
    public List<string> Requests { get; } = [];

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            var path = context.Request.Url!.AbsolutePath;
            lock (Requests)
                Requests.Add($"{context.Request.HttpMethod} {path}");
            var validate = path.EndsWith("/licenses/actions/validate-key", StringComparison.Ordinal);
            JsonNode answer = validate
                ? new JsonObject
                {
                    ["meta"] = new JsonObject
                    {
                        ["valid"] = false,
                        ["code"] = "NOT_FOUND",
                        ["detail"] = "does not exist"
                    },
                    ["data"] = null
                }
                : new JsonObject
                {
                    ["errors"] = new JsonArray(new JsonObject
                    {
                        ["title"] = "Unauthorized",
                        ["detail"] = "You must be authenticated to complete the request",
                        ["code"] = "TOKEN_INVALID"
                    })
                };
            var body = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.StatusCode = validate ? 200 : 401;
            context.Response.ContentType = "application/vnd.api+json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
