// Stand-in for the licensing, verification and checkout services: a loopback HTTP server that answers
// `{base}?action=...` with the `{ok, data, error:{message}}` envelope. It refuses every licence request
// (check, activation, trial, consumption, licence by session) and every verification, keeps every checkout
// session unpaid, so that no key is ever issued, and lists no products.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ApiServer;

/// <summary>
/// Picks a loopback port by briefly opening a TcpListener on port 0, then starts an HttpListener on
/// that port. If the start fails it tries again with a new port, and a fifth failure is thrown.
/// Each request is then answered on its own task. The created checkout sessions sit in a concurrent
/// map that those tasks share, so get_license can tell a session it issued from an unknown one.
/// </summary>
public sealed class StandInApiServer : IDisposable
{
    private static readonly Dictionary<string, string> Refusals = new()
    {
        ["check_license"] = "License check refused: this stand-in server knows no license keys.",
        ["activate_license"] = "Activation refused: this stand-in server knows no license keys.",
        ["request_trial"] = "Trial refused: this stand-in server grants no trials.",
        ["consume_usage"] = "Usage refused: this stand-in server grants no usage.",
        ["send_verification_code"] = "Verification refused: this stand-in server sends no codes.",
        ["verify_code"] = "Verification refused: this stand-in server verifies no codes.",
    };

    private readonly HttpListener _listener;
    private readonly ConcurrentDictionary<string, bool> _unpaidSessions = new();

    /// <summary>Starts listening on 127.0.0.1 and a free port.</summary>
    public StandInApiServer()
    {
        for (var attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                listener.Close();
                continue;
            }
            _listener = listener;
            BaseAddress = $"http://127.0.0.1:{port}/api/index.php";
            break;
        }
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The address to put before <c>?action=...</c>.</summary>
    public string BaseAddress { get; }

    public void Stop()
    {
        if (_listener.IsListening)
            _listener.Stop();
        _listener.Close();
    }

    public void Dispose() => Stop();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var action = context.Request.QueryString["action"] ?? string.Empty;
        var session = context.Request.QueryString["session_id"] ?? string.Empty;
        try
        {
            switch (action)
            {
                case "ping":
                    Write(context, new { ok = true, data = new { service = "stand-in" } });
                    break;
                case "get_products":
                    Write(context, new { ok = true, data = Array.Empty<object>() });
                    break;
                case "create_checkout_session":
                    var id = "cs_standin_" + Guid.NewGuid().ToString("N");
                    _unpaidSessions[id] = true;
                    Write(context, new { ok = true, data = new { session_id = id, url = $"{BaseAddress}?action=checkout&session_id={id}", payment_status = "unpaid" } });
                    break;
                case "checkout":
                    Write(context, $"Stand-in checkout: session {session} is unpaid. No payment can be made here, so no license key is issued.", "text/plain");
                    break;
                case "get_license":
                    Refuse(context, _unpaidSessions.ContainsKey(session)
                        ? $"Checkout session {session} is unpaid; no license key has been issued."
                        : "Unknown checkout session.");
                    break;
                default:
                    Refuse(context, Refusals.TryGetValue(action, out var message) ? message : $"Unknown action '{action}'.");
                    break;
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { }
    }

    private static void Refuse(HttpListenerContext context, string message) =>
        Write(context, new { ok = false, error = new { message } });

    private static void Write(HttpListenerContext context, object body) =>
        Write(context, JsonSerializer.Serialize(body), "application/json");

    private static void Write(HttpListenerContext context, string text, string contentType)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.ContentType = contentType + "; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
