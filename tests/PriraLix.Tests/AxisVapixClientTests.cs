/*
 * Runs AxisVapixClient against AxisCameraStubServer, which each test starts on a free loopback
 * port and disposes afterwards. The tests cover snapshot fetches through Digest, the failure count
 * that makes the client omit a camera, and MJPEG streaming. Because the server is started with
 * port 0, Cam builds addresses from the port it reports.
 */
using AxisCameraStub;
using PriraLix.Models;
using PriraLix.Services.Camera;

namespace PriraLix.Tests;

/// <summary>The camera client against the stand-in camera on loopback, behind HTTP Digest.</summary>
public class AxisVapixClientTests : IAsyncLifetime
{
    private static readonly string FramesDir = Path.Combine(AppContext.BaseDirectory, "frames");
    private readonly AxisVapixClient _client = new();
    private AxisCameraStubServer _stub = null!;

    public async Task InitializeAsync() => _stub = await AxisCameraStubServer.StartAsync(0, "admin", "CHANGE_ME", FramesDir);

    public async Task DisposeAsync()
    {
        _client.Dispose();
        await _stub.DisposeAsync();
    }

    /// <summary>
    /// Every Cam points at the same server; the ids only label cameras for the client's per-camera
    /// state, and the default password is the one the server was started with.
    /// </summary>
    private CameraInfo Cam(string id, string password = "CHANGE_ME") =>
        new() { Id = id, Ip = $"127.0.0.1:{_stub.Port}", Usuario = "admin", Password = password };

    [Fact]
    public async Task SnapshotThroughDigestReturnsTheFrame()
    {
        var jpeg = await _client.FetchSnapshotAsync(Cam("CAM-153"), allowCache: false);

        // The server answers with placeholder.jpg from FramesDir, so the bytes must match exactly;
        // allowCache: false makes the request actually reach the server.
        Assert.Equal(File.ReadAllBytes(Path.Combine(FramesDir, "placeholder.jpg")), jpeg);
        Assert.True(await _client.ProbeConnectivityAsync(Cam("CAM-187")));
    }

    [Fact]
    public async Task WrongPasswordFailsAndThreeFailuresOmitTheCamera()
    {
        var cam = Cam("CAM-220", "wrong");
        // Omission is checked before each failure: it stays false before the first, second and
        // third attempts and becomes true only after the third failure.
        for (int i = 0; i < 3; i++)
        {
            Assert.False(_client.IsCameraOmitted(cam.Id, force: false));
            await Assert.ThrowsAnyAsync<Exception>(() => _client.FetchSnapshotAsync(cam, allowCache: false));
        }

        Assert.True(_client.IsCameraOmitted(cam.Id, force: false));
        // With force: true the camera is reported as not omitted even after three failures.
        Assert.False(_client.IsCameraOmitted(cam.Id, force: true));
        Assert.False(await _client.ProbeConnectivityAsync(cam));

        // One good answer clears the failures.
        await _client.FetchSnapshotAsync(Cam("CAM-220"), allowCache: false);
        Assert.False(_client.IsCameraOmitted(cam.Id, force: false));
    }

    [Fact]
    public async Task MjpegStreamDeliversFramesUntilCancelled()
    {
        var frames = new List<byte[]>();
        // The 15 s timeout only bounds a stream that hangs. Normally the callback cancels after
        // the third frame, and the resulting OperationCanceledException is swallowed.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            await _client.StreamMjpegAsync(Cam("CAM-087"), "480x270", 10, 38, jpeg =>
            {
                frames.Add(jpeg);
                if (frames.Count >= 3) cts.Cancel();
            }, cts.Token);
        }
        catch (OperationCanceledException) { }

        Assert.True(frames.Count >= 3);
        Assert.All(frames, f => Assert.True(AxisVapixClient.IsValidJpeg(f)));
        Assert.Equal(File.ReadAllBytes(Path.Combine(FramesDir, "placeholder.jpg")), frames[0]);
    }
}
