// Stand-in for an Axis camera's VAPIX snapshot and MJPEG endpoints, for development and tests; not a camera.
// Command-line host for AxisCameraStubServer; runs until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;

namespace AxisCameraStub;

internal static class Program
{
    private const string Usage = "usage: AxisCameraStub [--port <n>] [--user <u>] [--password <p>] [--frames <dir>]";

    public static async Task<int> Main(string[] args)
    {
        // Defaults match the app's default camera credentials.
        var port = 18080;
        var user = "admin";
        var password = "CHANGE_ME";
        var frames = Path.Combine(AppContext.BaseDirectory, "frames");

        for (var i = 0; i < args.Length; i += 2)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--port" when int.TryParse(value, out var p) && p is >= 0 and <= 65535: port = p; break;
                case "--user" when value is not null: user = value; break;
                case "--password" when value is not null: password = value; break;
                case "--frames" when value is not null: frames = value; break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }

        var stop = new TaskCompletionSource();
        void OnSignal(PosixSignalContext c) { c.Cancel = true; stop.TrySetResult(); }
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

        await using var server = await AxisCameraStubServer.StartAsync(port, user, password, frames);
        Console.WriteLine($"Axis camera stub listening on http://127.0.0.1:{server.Port}/ (user '{user}', frames {Path.GetFullPath(frames)})");
        await stop.Task;
        return 0;
    }
}
