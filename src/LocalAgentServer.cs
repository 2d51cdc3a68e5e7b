/*
 * Serves HTTP on loopback at the configured port from one background thread, handling one request
 * at a time. The hardware path calls the supplied factory on each request, so every response is a
 * newly built snapshot. The health path reports version and port, OPTIONS answers preflight, and
 * any other path gets a JSON 404. Dispose clears the running flag before stopping the listener, so
 * the blocked accept call ends the loop without surfacing an error.
 */
using Newtonsoft.Json;
using System.Net;
using System.Text;

namespace PCGCAgent;

internal sealed class LocalAgentServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HardwareSnapshot> _snapshotFactory;
    private Thread? _thread;
    /// <summary>
    /// Set before the listener starts and cleared before it stops. The loop and its exception
    /// filter both read it.
    /// </summary>
    private bool _running;

    public LocalAgentServer(Func<HardwareSnapshot> snapshotFactory)
    {
        _snapshotFactory = snapshotFactory;
        _listener.Prefixes.Add($"http://127.0.0.1:{AgentConfig.LocalPort}/");
    }

    /// <summary>
    /// A second call while running returns early, so the listener and thread are started only once.
    /// </summary>
    public void Start()
    {
        if (_running)
        {
            return;
        }

        _running = true;
        _listener.Start();
        _thread = new Thread(ListenLoop)
        {
            IsBackground = true,
            Name = "PCGC Local Agent Server"
        };
        _thread.Start();
    }

    /// <summary>
    /// GetContext blocks until a request arrives. Stopping the listener makes it throw, and because
    /// the flag is already cleared, the first catch absorbs that and the loop ends. Other
    /// exceptions are absorbed so that one failing request does not stop the server.
    /// </summary>
    private void ListenLoop()
    {
        while (_running)
        {
            try
            {
                var context = _listener.GetContext();
                Handle(context);
            }
            catch when (!_running)
            {
            }
            catch
            {
            }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        // Headers are added before any branch, so preflight, 404 and data responses all carry
        // them.
        AddCors(context.Response);

        if (context.Request.HttpMethod == "OPTIONS")
        {
            context.Response.StatusCode = 204;
            context.Response.Close();
            return;
        }

        // Slashes are trimmed and case is folded, so "/Hardware/" and "hardware" reach the same
        // branch.
        var path = context.Request.Url?.AbsolutePath.Trim('/').ToLowerInvariant() ?? "";
        if (path == "health")
        {
            WriteJson(context.Response, new
            {
                ok = true,
                version = AgentConfig.Version,
                port = AgentConfig.LocalPort
            });
            return;
        }

        if (path == "hardware")
        {
            WriteJson(context.Response, _snapshotFactory());
            return;
        }

        context.Response.StatusCode = 404;
        WriteJson(context.Response, new { ok = false, error = "not_found" });
    }

    private static void AddCors(HttpListenerResponse response)
    {
        response.Headers["Access-Control-Allow-Origin"] = "https://agent-web.example";
        response.Headers["Access-Control-Allow-Methods"] = "GET, OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        response.Headers["Cache-Control"] = "no-store";
    }

    private static void WriteJson(HttpListenerResponse response, object payload)
    {
        var json = JsonConvert.SerializeObject(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json; charset=utf-8";
        // The length is set before the body is written; Close then ends the response.
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }

    public void Dispose()
    {
        _running = false;
        try
        {
            _listener.Stop();
        }
        catch
        {
        }

        try
        {
            _listener.Close();
        }
        catch
        {
        }
    }
}
