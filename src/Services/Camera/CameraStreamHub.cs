/*
 * Shares live camera frames among tiles. Subscribe keys subscribers by camera id, resolution and
 * transport, and starts one Upstream for each new key. Disposing the returned handle removes that
 * subscriber and stops the Upstream once none remain. Each Upstream runs a background loop: it
 * streams MJPEG when MJPEG is preferred, falls back to timed snapshots when the stream fails or
 * ends, and tries MJPEG again after a fixed window. Every JPEG is decoded, frozen and passed to
 * all subscribers with a measured frame rate. The hub's lock guards the upstream table, each
 * Upstream locks its own subscriber list, and callbacks run on a copy of that list with no lock
 * held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PriraLix.Models;

namespace PriraLix.Services.Camera
{
    public sealed class LiveFramePacket
    {
        public BitmapSource Image { get; init; } = null!;
        public int Fps { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        /// <summary>
        /// Publish always sets this to "MJPEG" or "JPEG"; the default applies only when a packet is
        /// built without it.
        /// </summary>
        public string Transport { get; init; } = "MJPEG";
    }

    /// <summary>
    /// Live frames for the camera tiles. Tiles that show the same camera at the same resolution
    /// and transport share one upstream connection, which the last subscriber to leave closes.
    /// </summary>
    public sealed class CameraStreamHub : IDisposable
    {
        private readonly AxisVapixClient _vapix;
        private readonly object _lock = new();
        /// <summary>
        /// Keys compare case-insensitively, so "cam-153|…" and "CAM-153|…" share one upstream.
        /// </summary>
        private readonly Dictionary<string, Upstream> _upstreams = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by Dispose under _lock and checked by Subscribe under the same lock, so no upstream
        /// is created after disposal.
        /// </summary>
        private bool _disposed;

        public CameraStreamHub(AxisVapixClient vapix)
        {
            _vapix = vapix;
        }

        public IDisposable Subscribe(CameraInfo camera, string resolution, int fps, int compression, bool preferMjpeg,
            Action<LiveFramePacket> onFrame, Action<string> onError)
        {
            // The key leaves out fps and compression. A later subscriber asking for another rate
            // joins the existing upstream and receives the first subscriber's settings. For
            // example, CAM-153 at 640x360 with MJPEG gives "CAM-153|640x360|MJPEG".
            var key = $"{camera.Id}|{resolution}|{(preferMjpeg ? "MJPEG" : "JPEG")}";
            var sub = new Subscriber(onFrame, onError);
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (!_upstreams.TryGetValue(key, out var up))
                {
                    // Constructing an Upstream starts its loop immediately. The loop runs on the
                    // thread pool, so no network work happens while the lock is held.
                    up = new Upstream(_vapix, camera, resolution, fps, compression, preferMjpeg);
                    _upstreams[key] = up;
                }
                // Add runs under the hub lock, so Unsubscribe cannot take this upstream out of the
                // table and stop it between the lookup and the Add.
                up.Add(sub);
            }
            // The handle captures the key and subscriber, and its release runs at most once
            // however often it is disposed.
            return new Subscription(() => Unsubscribe(key, sub));
        }

        private void Unsubscribe(string key, Subscriber sub)
        {
            Upstream? closing = null;
            lock (_lock)
            {
                // A missing key means Dispose has already cleared the table and stopped the
                // upstream, so there is nothing left to do.
                if (_upstreams.TryGetValue(key, out var up) && up.RemoveAndIsEmpty(sub))
                {
                    _upstreams.Remove(key);
                    closing = up;
                }
            }
            // Stop runs after the lock is released. The upstream has already left the table, so a
            // new Subscribe for the same key starts a fresh upstream.
            closing?.Stop();
        }

        public void Dispose()
        {
            List<Upstream> all;
            lock (_lock)
            {
                _disposed = true;
                // Upstreams are copied and the table cleared under the lock, then stopped outside
                // it; later Unsubscribe calls find no key and do nothing.
                all = _upstreams.Values.ToList();
                _upstreams.Clear();
            }
            foreach (var up in all) up.Stop();
        }

        private sealed record Subscriber(Action<LiveFramePacket> OnFrame, Action<string> OnError);

        private sealed class Subscription : IDisposable
        {
            private Action? _release;
            public Subscription(Action release) => _release = release;
            /// <summary>
            /// Exchange swaps in null atomically, so concurrent or repeated Dispose calls invoke
            /// the release only once.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
        }

        private sealed class Upstream
        {
            // After an MJPEG failure, snapshots carry the tile this long before MJPEG is tried again.
            private static readonly TimeSpan MjpegRetryAfter = TimeSpan.FromSeconds(30);
            /// <summary>
            /// Pause after an unexpected failure before the loop starts over, so a camera that
            /// keeps failing is not retried in a tight loop.
            /// </summary>
            private const int ErrorPauseMs = 3000;

            private readonly AxisVapixClient _vapix;
            private readonly CameraInfo _camera;
            private readonly string _resolution;
            private readonly int _fps;
            private readonly int _compression;
            private readonly bool _preferMjpeg;
            private readonly List<Subscriber> _subs = new();
            /// <summary>
            /// Stop cancels this source, and RunAsync disposes it once the loop exits; Stop
            /// therefore tolerates a source that is already disposed.
            /// </summary>
            private readonly CancellationTokenSource _cts = new();
            /// <summary>
            /// This clock, _framesInWindow and _measuredFps are updated only in Publish, without
            /// any lock.
            /// </summary>
            private readonly Stopwatch _fpsClock = Stopwatch.StartNew();
            private int _framesInWindow;
            private int _measuredFps;

            public Upstream(AxisVapixClient vapix, CameraInfo camera, string resolution, int fps, int compression, bool preferMjpeg)
            {
                _vapix = vapix;
                _camera = camera;
                _resolution = resolution;
                // A requested rate of 0 or less becomes 1, which also keeps the 1000 / _fps in
                // PollSnapshotsAsync from dividing by zero.
                _fps = Math.Max(1, fps);
                _compression = compression;
                _preferMjpeg = preferMjpeg;
                // The returned task is discarded, so RunAsync must catch its own exceptions; the
                // loop runs until Stop cancels the token.
                _ = Task.Run(() => RunAsync(_cts.Token));
            }

            public void Add(Subscriber sub)
            {
                lock (_subs) _subs.Add(sub);
            }

            public bool RemoveAndIsEmpty(Subscriber sub)
            {
                lock (_subs)
                {
                    _subs.Remove(sub);
                    return _subs.Count == 0;
                }
            }

            public void Stop()
            {
                try { _cts.Cancel(); } catch (ObjectDisposedException) { }
            }

            /// <summary>
            /// Each pass tries MJPEG first when it is preferred, reporting why the stream ended,
            /// then polls snapshots. With MJPEG preferred the poll lasts 30 s before the next MJPEG
            /// attempt; otherwise it runs without end. Any other error is reported to subscribers
            /// and followed by a 3 s pause.
            /// </summary>
            private async Task RunAsync(CancellationToken ct)
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        if (_preferMjpeg)
                        {
                            try
                            {
                                await _vapix.StreamMjpegAsync(_camera, _resolution, _fps, _compression, jpeg => Publish(jpeg, "MJPEG"), ct);
                                // A stream that returns because the token was cancelled is a
                                // normal stop, not an error.
                                if (ct.IsCancellationRequested) break;
                                RaiseError("MJPEG: la cámara cerró el flujo");
                            }
                            catch (Exception ex) when (!ct.IsCancellationRequested)
                            {
                                // Exceptions raised after cancellation skip this filter and reach
                                // the outer catches, which end the loop.
                                RaiseError("MJPEG: " + ex.Message);
                            }
                        }
                        // Reached after any end or failure of MJPEG, so the tile keeps receiving
                        // snapshots while MJPEG is down.
                        await PollSnapshotsAsync(_preferMjpeg ? MjpegRetryAfter : Timeout.InfiniteTimeSpan, ct);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                    catch (Exception ex)
                    {
                        RaiseError(ex.Message);
                        try { await Task.Delay(ErrorPauseMs, ct); } catch (OperationCanceledException) { break; }
                    }
                }
                // Disposed only here, once the loop no longer uses the token.
                _cts.Dispose();
            }

            private async Task PollSnapshotsAsync(TimeSpan duration, CancellationToken ct)
            {
                var window = Stopwatch.StartNew();
                // Target period from the rate, using integer division: 5 fps gives 200 ms and 30
                // fps gives 33 ms.
                int periodMs = 1000 / _fps;
                while (!ct.IsCancellationRequested && (duration == Timeout.InfiniteTimeSpan || window.Elapsed < duration))
                {
                    var t0 = Stopwatch.GetTimestamp();
                    // The cache is bypassed, or the 1.2 s snapshot cache would repeat frames.
                    var jpeg = await _vapix.FetchSnapshotAsync(_camera, _resolution, _compression, 4000, allowCache: false, ct: ct);
                    Publish(jpeg, "JPEG");
                    // Only the rest of the period is slept. At 5 fps, a fetch that took 120 ms
                    // leaves 80 ms; a fetch slower than 200 ms starts the next one at once.
                    int left = periodMs - (int)Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
                    if (left > 0) await Task.Delay(left, ct);
                }
            }

            private void Publish(byte[] jpeg, string transport)
            {
                BitmapSource image;
                try
                {
                    using var ms = new MemoryStream(jpeg);
                    // Frozen so the tiles can use it from their own dispatcher threads.
                    image = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    image.Freeze();
                }
                catch (Exception ex)
                {
                    // A frame that fails to decode is reported and dropped without counting
                    // towards the rate, and the stream carries on.
                    RaiseError("JPEG inválido: " + ex.Message);
                    return;
                }

                _framesInWindow++;
                // The rate is recomputed roughly once a second: 12 frames over 1050 ms gives
                // round(11.43) = 11. Packets carry 0 until the first second has passed.
                if (_fpsClock.ElapsedMilliseconds >= 1000)
                {
                    _measuredFps = (int)Math.Round(_framesInWindow * 1000.0 / _fpsClock.ElapsedMilliseconds);
                    _framesInWindow = 0;
                    _fpsClock.Restart();
                }

                var pkt = new LiveFramePacket
                {
                    Image = image,
                    Fps = _measuredFps,
                    Width = image.PixelWidth,
                    Height = image.PixelHeight,
                    Transport = transport
                };
                // Frames go to a copy of the list, so a callback can unsubscribe without the _subs
                // lock held, and a subscriber that throws does not stop the others.
                foreach (var sub in Snapshot())
                {
                    try { sub.OnFrame(pkt); } catch { }
                }
            }

            /// <summary>
            /// Each current subscriber receives the message, and exceptions from their handlers are
            /// swallowed.
            /// </summary>
            private void RaiseError(string message)
            {
                foreach (var sub in Snapshot())
                {
                    try { sub.OnError(message); } catch { }
                }
            }

            private List<Subscriber> Snapshot()
            {
                lock (_subs) return _subs.ToList();
            }
        }
    }
}
