// Stand-in for an Axis camera's VAPIX snapshot and MJPEG endpoints, for development and tests; not a camera.
// Serves JPEG files from a folder behind HTTP Digest auth (qop=auth, MD5), as AxisVapixClient expects.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;

namespace AxisCameraStub;

public sealed class AxisCameraStubServer : IAsyncDisposable
{
    private const string Realm = "AxisCameraStub";
    private const string Boundary = "axisstubframe";
    private static readonly TimeSpan NonceLifetime = TimeSpan.FromMinutes(10);
    private static readonly Regex DigestField = new(@"(\w+)\s*=\s*(?:""([^""]*)""|([^,\s]*))");

    private readonly WebApplication _app;
    private readonly string _user;
    private readonly string _password;
    private readonly string _framesDir;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    // Nonces this server handed out, with issue time; anything else is rejected.
    private readonly ConcurrentDictionary<string, TimeSpan> _nonces = new();
    private int _disposed;

    public int Port { get; private set; }

    private AxisCameraStubServer(WebApplication app, string user, string password, string framesDir)
    {
        _app = app;
        _user = user;
        _password = password;
        _framesDir = Path.GetFullPath(framesDir);
    }

    public static async Task<AxisCameraStubServer> StartAsync(int port, string user, string password, string framesDir)
    {
        // Empty builder: no config files, no logging, just Kestrel on loopback.
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var server = new AxisCameraStubServer(app, user, password, framesDir);
        app.Run(server.HandleAsync);
        try
        {
            await app.StartAsync();
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
        // Port 0 binds a free port; read back the one Kestrel actually got.
        var address = app.Services.GetRequiredService<IServer>().Features
            .GetRequiredFeature<IServerAddressesFeature>().Addresses.First();
        server.Port = new Uri(address).Port;
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        await _app.StopAsync(); // fires ApplicationStopping, which ends open MJPEG streams
        await _app.DisposeAsync();
    }

    private async Task HandleAsync(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value;
        var isSnapshot = path == "/axis-cgi/jpg/image.cgi";
        if (!isSnapshot && path != "/axis-cgi/mjpg/video.cgi")
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        if (!HttpMethods.IsGet(ctx.Request.Method))
        {
            ctx.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
            return;
        }
        if (!IsAuthorized(ctx))
        {
            Challenge(ctx.Response);
            return;
        }
        var frames = ListFrames();
        if (frames.Length == 0)
        {
            ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }
        try
        {
            if (isSnapshot) await SendSnapshotAsync(ctx, frames);
            else await StreamAsync(ctx);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException && ctx.RequestAborted.IsCancellationRequested)
        {
            // Client went away mid-response: normal for a camera, nothing to report.
        }
    }

    private void Challenge(HttpResponse response)
    {
        var now = _clock.Elapsed;
        foreach (var (old, issued) in _nonces)
            if (now - issued > NonceLifetime) _nonces.TryRemove(old, out _);
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _nonces[nonce] = now;
        response.StatusCode = StatusCodes.Status401Unauthorized;
        response.Headers.WWWAuthenticate = $"Digest realm=\"{Realm}\", nonce=\"{nonce}\", qop=\"auth\", algorithm=MD5";
    }

    private bool IsAuthorized(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
        var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in DigestField.Matches(header[7..]))
            f[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        string Get(string key) => f.GetValueOrDefault(key, "");

        // The client signs path+query exactly as it sent them, so compare with the raw request target.
        var uri = ctx.Features.GetRequiredFeature<IHttpRequestFeature>().RawTarget;
        var nonce = Get("nonce");
        if (Get("username") != _user || Get("uri") != uri || Get("qop") != "auth"
            || Get("nc") == "" || Get("cnonce") == ""
            || (Get("algorithm") != "" && !Get("algorithm").Equals("MD5", StringComparison.OrdinalIgnoreCase))
            || !_nonces.TryGetValue(nonce, out var issued) || _clock.Elapsed - issued > NonceLifetime)
            return false;

        var ha1 = Md5Hex($"{_user}:{Realm}:{_password}");
        var ha2 = Md5Hex($"GET:{uri}");
        var expected = Md5Hex($"{ha1}:{nonce}:{Get("nc")}:{Get("cnonce")}:auth:{ha2}");
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(Get("response")));
    }

    private static string Md5Hex(string s) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    // Read on every frame so files added to or removed from the folder show up live.
    private string[] ListFrames() => Directory.Exists(_framesDir)
        ? Directory.EnumerateFiles(_framesDir)
            .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal).ToArray()
        : [];

    private async Task SendSnapshotAsync(HttpContext ctx, string[] frames)
    {
        // "Current" frame: the folder cycles once per second since start, like a slow live camera.
        var index = (int)(_clock.Elapsed.Ticks / TimeSpan.TicksPerSecond % frames.Length);
        var jpeg = await File.ReadAllBytesAsync(frames[index], ctx.RequestAborted);
        ctx.Response.ContentType = "image/jpeg";
        ctx.Response.ContentLength = jpeg.Length;
        await ctx.Response.Body.WriteAsync(jpeg, ctx.RequestAborted);
    }

    private async Task StreamAsync(HttpContext ctx)
    {
        // resolution and compression are accepted but not honoured; fps sets the pace.
        var fps = int.TryParse(ctx.Request.Query["fps"], out var asked) && asked > 0 ? Math.Min(asked, 30) : 2;
        ctx.Response.ContentType = $"multipart/x-mixed-replace; boundary={Boundary}";
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, _app.Lifetime.ApplicationStopping);
        var ct = cts.Token;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / fps));
        var body = ctx.Response.Body;
        try
        {
            for (var i = 0; !ct.IsCancellationRequested; i++)
            {
                var frames = ListFrames();
                if (frames.Length > 0)
                {
                    var jpeg = await File.ReadAllBytesAsync(frames[i % frames.Length], ct);
                    var head = $"--{Boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n";
                    await body.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
                    await body.WriteAsync(jpeg, ct);
                    await body.WriteAsync("\r\n"u8.ToArray(), ct);
                    await body.FlushAsync(ct);
                }
                await timer.WaitForNextTickAsync(ct);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException && ct.IsCancellationRequested)
        {
            // Client disconnected or the server is stopping: end the stream quietly.
        }
    }
}
