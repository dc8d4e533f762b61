// STAND-IN: this is not the product's licence server, which cannot be had here. It answers the
// two endpoints LicenseService calls (POST /wp-json/agc/v1/activate and /check) on 127.0.0.1 and
// refuses every key the way the server's standard error body does. It never grants a licence.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AccessibleGameControls.Stubs;

public sealed class StandInLicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public int Port { get; }

    public StandInLicenseServer(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { await Answer(ctx); } catch { }
        }
    }

    private static async Task Answer(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url?.AbsolutePath.TrimEnd('/') ?? string.Empty;
        bool known = path is "/wp-json/agc/v1/activate" or "/wp-json/agc/v1/check";
        if (!known || ctx.Request.HttpMethod != "POST")
        {
            await Write(ctx, known ? 405 : 404, Refusal(known ? "method_not_allowed" : "rest_no_route", "No route for this request."));
            return;
        }

        string? key = null;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
        {
            try { key = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.GetProperty("license_key").GetString(); }
            catch { }
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {path} refused (key {(string.IsNullOrEmpty(key) ? "missing" : "given")})");
        await Write(ctx, 404, Refusal("license_not_found", "This licence key is not known."));
    }

    private static object Refusal(string error, string message) => new
    {
        success = false,
        status = "invalid",
        error,
        message,
        modules = Array.Empty<string>(),
        device_count = 0,
        machine_limit = 0,
        limit_reached = false,
        license_type = "standard",
    };

    private static async Task Write(HttpListenerContext ctx, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
