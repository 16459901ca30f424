/*
 * Captures still JPEG frames and MJPEG streams from network cameras over HTTP or HTTPS, answering
 * Digest or Basic authentication challenges. FetchSnapshotAsync first serves a recent cached frame
 * or joins an identical request already running, and otherwise FetchSnapshotCoreAsync tries
 * several snapshot paths and finally pulls one frame out of an MJPEG stream. Every network call
 * goes through SendDigestRequestAsync, which sends an unauthenticated request first and answers a
 * 401 challenge with a second request. Successes and failures feed a per-camera health record that
 * sets a growing back-off window, which IsCameraOmitted reads. The three dictionaries and the
 * single HttpClient are shared by all concurrent callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PriraLix.Models;

namespace PriraLix.Services.Camera
{
    public class AxisVapixClient : IDisposable
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Keyed by "{camera id}_{resolution}", so frames that differ only in compression share one
        /// entry; entries are overwritten but never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, (byte[] Buf, DateTimeOffset At)> _frameCache = new();
        private readonly ConcurrentDictionary<string, CameraHealthState> _healthMap = new();
        /// <summary>
        /// Holds the task of a snapshot fetch that is still running, so concurrent callers for the
        /// same key await one network request instead of starting their own.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<byte[]>> _inFlightSnapshots = new();

        public AxisVapixClient()
        {
            // Redirects are not followed automatically, so SendDigestRequestAsync sees 3xx answers
            // and can switch to HTTPS itself.
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                PooledConnectionLifetime = TimeSpan.FromMinutes(3),
                MaxConnectionsPerServer = 12,
                ConnectTimeout = TimeSpan.FromMilliseconds(3500),
                SslOptions = new System.Net.Security.SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (sender, cert, chain, err) => err == System.Net.Security.SslPolicyErrors.None,
                },
            };

            // This 15 s limit caps each send regardless of the shorter per-call timeouts passed
            // further down.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        }

        public bool IsCameraOmitted(string camId, bool force)
        {
            // A forced call never skips; otherwise the decision rests on the health record's
            // IsDown, and a camera with no record is never skipped.
            if (force) return false;
            return _healthMap.TryGetValue(camId, out var h) && h.IsDown;
        }

        private void RecordSuccess(string camId)
        {
            var h = _healthMap.GetOrAdd(camId, _ => new CameraHealthState());
            h.ConsecutiveErrors = 0;
            // Any success fully clears the back-off window.
            h.SkipUntil = DateTimeOffset.MinValue;
        }

        private void RecordFailure(string camId)
        {
            var h = _healthMap.GetOrAdd(camId, _ => new CameraHealthState());
            h.ConsecutiveErrors++;
            if (h.ConsecutiveErrors >= 3)
            {
                // The back-off starts at the third consecutive failure and grows by 20 s per
                // failure: 3 failures give step 1 and 20 s, 5 give 60 s, and 8 or more reach the
                // 120 s cap.
                var step = Math.Min(6, h.ConsecutiveErrors - 2);
                h.SkipUntil = DateTimeOffset.UtcNow.AddSeconds(Math.Min(120, 20 * step));
            }
        }

        public async Task<byte[]> FetchSnapshotAsync(
            CameraInfo camera,
            string resolution = "1280x720",
            int compression = 25,
            int timeoutMs = 4000,
            bool allowCache = true,
            CancellationToken ct = default)
        {
            // Checked before the cache and in-flight lookups, so a camera without an IP always
            // throws, even if a frame was cached for it earlier.
            if (string.IsNullOrWhiteSpace(camera.Ip))
                throw new InvalidOperationException($"La cámara {camera.Id} no tiene IP asignada.");

            var cacheKey = $"{camera.Id}_{resolution}";
            // A cached frame counts as fresh for 1200 ms; allowCache only turns off this read,
            // because successful fetches still write the cache.
            if (allowCache && _frameCache.TryGetValue(cacheKey, out var cached) && (DateTimeOffset.UtcNow - cached.At).TotalMilliseconds <= 1200)
            {
                return cached.Buf;
            }

            // Joining a running fetch also shares its result or its exception, and it ignores this
            // caller's timeout and cancellation token.
            if (_inFlightSnapshots.TryGetValue(cacheKey, out var inFlight))
            {
                return await inFlight;
            }

            var task = FetchSnapshotCoreAsync(camera, resolution, compression, timeoutMs, cacheKey, ct);
            _inFlightSnapshots[cacheKey] = task;
            try
            {
                return await task;
            }
            finally
            {
                // Removed on success and on failure alike, so a failed fetch is never reused and
                // the next call starts a new request.
                _inFlightSnapshots.TryRemove(cacheKey, out _);
            }
        }

        private async Task<byte[]> FetchSnapshotCoreAsync(CameraInfo camera, string resolution, int compression, int timeoutMs, string cacheKey, CancellationToken ct)
        {
            var ip = camera.Ip.Trim();
            // Missing credentials fall back to fixed defaults, so a request is always sent with
            // some user and password.
            var user = string.IsNullOrWhiteSpace(camera.Usuario) ? "admin" : camera.Usuario;
            var pass = string.IsNullOrWhiteSpace(camera.Password) ? "CHANGE_ME" : camera.Password;

            var candidateUris = new List<string>();
            // Only the path and query of the custom URL are kept; the host used is always
            // camera.Ip.
            if (!string.IsNullOrWhiteSpace(camera.CustomStreamUrl) && Uri.TryCreate(camera.CustomStreamUrl, UriKind.Absolute, out var customUri))
            {
                candidateUris.Add(customUri.PathAndQuery);
            }
            candidateUris.Add($"/axis-cgi/jpg/image.cgi?resolution={resolution}&compression={compression}");
            candidateUris.Add($"/axis-cgi/jpg/image.cgi?compression={compression}");
            candidateUris.Add($"/axis-cgi/jpg/image.cgi?resolution={resolution}&compression={compression}&camera=1");
            candidateUris.Add("/axis-cgi/jpg/image.cgi");

            var useHttps = false;
            Exception? lastErr = null;

            // Distinct drops a custom path that equals one of the built-in ones, so no path is
            // tried twice.
            foreach (var uri in candidateUris.Distinct())
            {
                try
                {
                    var bytes = await RequestDigestBytesAsync(ip, useHttps, uri, user, pass, timeoutMs, ct);
                    // A 200 answer whose body is not a JPEG leaves lastErr unchanged and moves on
                    // to the next path.
                    if (IsValidJpeg(bytes))
                    {
                        RecordSuccess(camera.Id);
                        _frameCache[cacheKey] = (bytes, DateTimeOffset.UtcNow);
                        return bytes;
                    }
                }
                catch (RedirectHttpsException)
                {
                    // Once set, useHttps stays true, so every later candidate and the MJPEG
                    // fallback go straight to HTTPS.
                    useHttps = true;
                    try
                    {
                        var httpsBytes = await RequestDigestBytesAsync(ip, true, uri, user, pass, timeoutMs, ct);
                        if (IsValidJpeg(httpsBytes))
                        {
                            RecordSuccess(camera.Id);
                            _frameCache[cacheKey] = (httpsBytes, DateTimeOffset.UtcNow);
                            return httpsBytes;
                        }
                    }
                    catch (Exception ex2) { lastErr = ex2; }
                }
                catch (Exception ex)
                {
                    lastErr = ex;
                    // The HTTPS retry runs only on the first transport-level failure; after the
                    // switch, failures just record lastErr and the loop moves on.
                    if (!useHttps && (ex is HttpRequestException || ex.Message.Contains("refused", StringComparison.OrdinalIgnoreCase)))
                    {
                        useHttps = true;
                        try
                        {
                            var httpsBytes = await RequestDigestBytesAsync(ip, true, uri, user, pass, timeoutMs, ct);
                            if (IsValidJpeg(httpsBytes))
                            {
                                RecordSuccess(camera.Id);
                                _frameCache[cacheKey] = (httpsBytes, DateTimeOffset.UtcNow);
                                return httpsBytes;
                            }
                        }
                        catch (Exception ex2) { lastErr = ex2; }
                    }
                }
            }

            // Fallback MJPEG stream extraction
            try
            {
                // The stream gets one extra second beyond the snapshot timeout, for example 4000
                // ms becomes 5000 ms.
                var mjpegBytes = await ExtractFirstMjpegFrameAsync(ip, useHttps, user, pass, timeoutMs + 1000, ct);
                if (IsValidJpeg(mjpegBytes))
                {
                    RecordSuccess(camera.Id);
                    _frameCache[cacheKey] = (mjpegBytes, DateTimeOffset.UtcNow);
                    return mjpegBytes;
                }
            }
            catch (Exception ex) { lastErr = ex; }

            // Only a call where every path and the stream fallback failed counts as one failure
            // for the back-off.
            RecordFailure(camera.Id);
            // The caller sees the last error recorded; the generic IOException is used only when
            // no attempt threw, such as when every response was a non-JPEG 200.
            throw lastErr ?? new IOException($"No se pudo capturar imagen de {camera.Id} ({ip})");
        }

        public async Task<bool> ProbeConnectivityAsync(CameraInfo camera, int timeoutMs = 2500)
        {
            try
            {
                // A small, more compressed frame keeps the probe light; bypassing the cache read
                // forces a real request, and a failure here also counts toward the camera's
                // back-off.
                var snap = await FetchSnapshotAsync(camera, "320x240", 40, timeoutMs, allowCache: false);
                return IsValidJpeg(snap);
            }
            catch
            {
                return false;
            }
        }

        public async Task StreamMjpegAsync(
            CameraInfo camera,
            string resolution,
            int fps,
            int compression,
            Action<byte[]> onFrame,
            CancellationToken ct)
        {
            var ip = camera.Ip.Trim();
            var user = string.IsNullOrWhiteSpace(camera.Usuario) ? "admin" : camera.Usuario;
            var pass = string.IsNullOrWhiteSpace(camera.Password) ? "CHANGE_ME" : camera.Password;
            var uri = $"/axis-cgi/mjpg/video.cgi?resolution={resolution}&fps={fps}&compression={compression}";

            var useHttps = false;
            HttpResponseMessage? resp = null;
            try
            {
                // The 6000 ms limit covers only the request inside SendDigestRequestAsync; once
                // headers arrive, the frame loop below ends only on ct or on end of stream.
                resp = await SendDigestRequestAsync(ip, useHttps, uri, user, pass, 6000, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (RedirectHttpsException)
            {
                useHttps = true;
                resp = await SendDigestRequestAsync(ip, true, uri, user, pass, 6000, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch
            {
                // Any other failure of the plain HTTP attempt also gets one HTTPS retry, and
                // errors from that retry reach the caller.
                useHttps = true;
                resp = await SendDigestRequestAsync(ip, true, uri, user, pass, 6000, HttpCompletionOption.ResponseHeadersRead, ct);
            }

            using (resp)
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException($"Stream MJPEG status {(int)resp.StatusCode}");

                // Success is recorded once the stream opens, before any frame has been parsed.
                RecordSuccess(camera.Id);
                await using var stream = await resp.Content.ReadAsStreamAsync(ct);
                var readBuf = new byte[32768];
                // accum holds a partial frame and may span many reads, so a frame split across
                // ReadAsync calls is still put together.
                var accum = new List<byte>(131072);
                bool inFrame = false;

                while (!ct.IsCancellationRequested)
                {
                    var n = await stream.ReadAsync(readBuf, 0, readBuf.Length, ct);
                    if (n <= 0) break;

                    for (int i = 0; i < n; i++)
                    {
                        var b = readBuf[i];
                        if (!inFrame)
                        {
                            // Outside a frame, accum holds at most one pending 0xFF; a following
                            // 0xD8 completes the FF D8 start marker and opens a frame, and any
                            // other byte discards it.
                            if (accum.Count == 1 && accum[0] == 0xFF && b == 0xD8)
                            {
                                accum.Add(b);
                                inFrame = true;
                            }
                            else
                            {
                                accum.Clear();
                                if (b == 0xFF) accum.Add(0xFF);
                            }
                        }
                        else
                        {
                            accum.Add(b);
                            var c = accum.Count;
                            // A frame ends at the first FF D9 pair after its start; c >= 4 keeps
                            // the start marker itself from being read as the end.
                            if (c >= 4 && accum[c - 2] == 0xFF && accum[c - 1] == 0xD9)
                            {
                                var complete = accum.ToArray();
                                accum.Clear();
                                inFrame = false;
                                // onFrame runs synchronously on the read loop with a fresh array,
                                // so a slow callback delays the next read.
                                onFrame(complete);
                            }
                            else if (c > 4_194_304)
                            {
                                accum.Clear();
                                inFrame = false;
                            }
                        }
                    }
                }
            }
        }

        private async Task<byte[]> ExtractFirstMjpegFrameAsync(string ip, bool isHttps, string user, string pass, int timeoutMs, CancellationToken ct)
        {
            // Uses a fixed low resolution and frame rate, whatever resolution the snapshot asked
            // for.
            var uri = "/axis-cgi/mjpg/video.cgi?resolution=640x360&fps=2";
            using var resp = await SendDigestRequestAsync(ip, isHttps, uri, user, pass, timeoutMs, HttpCompletionOption.ResponseHeadersRead, ct);
            if (resp.StatusCode != HttpStatusCode.OK)
                throw new HttpRequestException($"Stream status {(int)resp.StatusCode}");

            await using var stream = await resp.Content.ReadAsStreamAsync(ct);
            var buf = new byte[16384];
            var accum = new List<byte>(65536);
            bool inFrame = false;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // timeoutMs is applied twice: once to the request inside SendDigestRequestAsync and
            // again, fresh, to reading the body here.
            cts.CancelAfter(timeoutMs);

            while (!cts.Token.IsCancellationRequested)
            {
                // When the timer expires, ReadAsync throws a cancellation exception, which the
                // caller records as lastErr.
                var n = await stream.ReadAsync(buf, 0, buf.Length, cts.Token);
                if (n <= 0) break;
                for (int i = 0; i < n; i++)
                {
                    var b = buf[i];
                    if (!inFrame)
                    {
                        if (accum.Count == 1 && accum[0] == 0xFF && b == 0xD8)
                        {
                            accum.Add(b);
                            inFrame = true;
                        }
                        else
                        {
                            accum.Clear();
                            if (b == 0xFF) accum.Add(0xFF);
                        }
                    }
                    else
                    {
                        accum.Add(b);
                        var c = accum.Count;
                        if (c >= 4 && accum[c - 2] == 0xFF && accum[c - 1] == 0xD9)
                            return accum.ToArray();
                    }
                }
            }
            // Reached when the stream ends before a full frame arrives.
            throw new TimeoutException($"Timeout extrayendo frame MJPEG de {ip}");
        }

        private async Task<byte[]> RequestDigestBytesAsync(string ip, bool isHttps, string uri, string user, string pass, int timeoutMs, CancellationToken ct)
        {
            // ResponseContentRead buffers the whole body before the status check, and any non-200
            // answer throws so the caller tries its next option.
            using var resp = await SendDigestRequestAsync(ip, isHttps, uri, user, pass, timeoutMs, HttpCompletionOption.ResponseContentRead, ct);
            if (resp.StatusCode != HttpStatusCode.OK)
                throw new HttpRequestException($"HTTP {(int)resp.StatusCode} en {ip}{uri}");
            return await resp.Content.ReadAsByteArrayAsync(ct);
        }

        private async Task<HttpResponseMessage> SendDigestRequestAsync(
            string ip, bool isHttps, string uri, string user, string pass, int timeoutMs,
            HttpCompletionOption completion, CancellationToken ct)
        {
            var scheme = isHttps ? "https" : "http";
            var fullUrl = $"{scheme}://{ip}{uri}";

            // One linked timer covers both the challenge request and the authenticated request, so
            // their total time shares the single timeoutMs budget.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);

            using var req1 = new HttpRequestMessage(HttpMethod.Get, fullUrl);
            req1.Headers.UserAgent.ParseAdd("PriraLix/1.0");

            // The first request always carries no credentials; it either succeeds directly or
            // brings back the challenge the second request answers.
            var resp = await _http.SendAsync(req1, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (resp.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                // A redirect over plain HTTP becomes RedirectHttpsException, which callers catch
                // to retry over HTTPS; over HTTPS the redirect falls through to the non-401 error
                // below.
                if (!isHttps)
                {
                    resp.Dispose();
                    throw new RedirectHttpsException();
                }
            }

            if (resp.StatusCode == HttpStatusCode.OK)
                return resp;

            if (resp.StatusCode != HttpStatusCode.Unauthorized)
            {
                resp.Dispose();
                throw new HttpRequestException($"HTTP {(int)resp.StatusCode} sin Digest en {fullUrl}");
            }

            // Looks at the parsed header values first, then at the raw header strings, to find a
            // Digest challenge.
            var wwwAuth = resp.Headers.WwwAuthenticate
                .Select(h => $"{h.Scheme} {h.Parameter}")
                .FirstOrDefault(s => s.StartsWith("Digest", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(wwwAuth) && resp.Headers.TryGetValues("WWW-Authenticate", out var rawVals))
            {
                wwwAuth = rawVals.FirstOrDefault(v => v.Contains("Digest", StringComparison.OrdinalIgnoreCase));
            }

            if (string.IsNullOrWhiteSpace(wwwAuth))
            {
                var hasBasic = resp.Headers.WwwAuthenticate.Any(h => h.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase));
                resp.Dispose();

                if (!hasBasic)
                    throw new HttpRequestException("Esquema de autenticación no soportado");

                using var reqBasic = new HttpRequestMessage(HttpMethod.Get, fullUrl);
                var cred = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{pass}"));
                reqBasic.Headers.Authorization = new AuthenticationHeaderValue("Basic", cred);

                // Basic is used only when the server offers it and no Digest challenge was found;
                // the credentials are Base64 of "user:pass".
                return await _http.SendAsync(reqBasic, completion, cts.Token);
            }

            resp.Dispose();

            var p = ParseDigestHeader(wwwAuth);
            string realm = p.GetValueOrDefault("realm", "");
            string nonce = p.GetValueOrDefault("nonce", "");
            string qop = p.GetValueOrDefault("qop", "");
            string opaque = p.GetValueOrDefault("opaque", "");
            string? alg = p.GetValueOrDefault("algorithm", "");

            // Each authenticated request follows a fresh challenge, so the nonce count is always
            // the first use.
            const string nc = "00000001";
            var cnonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

            // HA1 hashes user, realm and password, and HA2 hashes method and path; the same uri
            // string must appear in the header's uri field or the server's hash will not match.
            var ha1 = Md5Hex($"{user}:{realm}:{pass}");
            var ha2 = Md5Hex($"GET:{uri}");
            // A list such as "auth,auth-int" reduces to "auth"; with no qop the shorter response
            // hash without nc and cnonce is used.
            var useQop = qop.Contains("auth", StringComparison.OrdinalIgnoreCase) ? "auth" : qop;
            var cresp = !string.IsNullOrEmpty(useQop)
                ? Md5Hex($"{ha1}:{nonce}:{nc}:{cnonce}:{useQop}:{ha2}")
                : Md5Hex($"{ha1}:{nonce}:{ha2}");

            var sb = new StringBuilder();
            sb.Append($"username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", response=\"{cresp}\"");
            if (!string.IsNullOrEmpty(opaque)) sb.Append($", opaque=\"{opaque}\"");
            // The algorithm is echoed as offered, but the hash computed above is always MD5.
            if (!string.IsNullOrEmpty(alg)) sb.Append($", algorithm=\"{alg}\"");
            if (!string.IsNullOrEmpty(useQop)) sb.Append($", qop={useQop}, nc={nc}, cnonce=\"{cnonce}\"");

            using var req2 = new HttpRequestMessage(HttpMethod.Get, fullUrl);
            req2.Headers.Authorization = new AuthenticationHeaderValue("Digest", sb.ToString());
            req2.Headers.UserAgent.ParseAdd("PriraLix/1.0");

            return await _http.SendAsync(req2, completion, cts.Token);
        }

        private static Dictionary<string, string> ParseDigestHeader(string header)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Quoted values may contain commas; unquoted values stop at a comma or whitespace. For
            // example, realm="cam", nonce="ab,c", qop=auth gives realm=cam, nonce=ab,c and
            // qop=auth.
            var regex = new Regex(@"([a-zA-Z0-9_-]+)\s*=\s*(?:""([^""]*)""|([^,\s]+))");
            foreach (Match m in regex.Matches(Regex.Replace(header, @"^Digest\s+", "", RegexOptions.IgnoreCase)))
            {
                // Keys compare case-insensitively, and a repeated key keeps its last value.
                result[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            }
            return result;
        }

        private static string Md5Hex(string input) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public static bool IsValidJpeg(byte[]? buf) =>
            buf != null && buf.Length > 100 && buf[0] == 0xFF && buf[1] == 0xD8;

        public void Dispose()
        {
            // Disposing the client also releases its handler and pooled connections; the caches
            // and health records stay in memory.
            _http.Dispose();
        }

        /// <summary>
        /// A private marker that lets callers tell a plain-HTTP redirect apart from real failures.
        /// </summary>
        private sealed class RedirectHttpsException : Exception { }
    }
}
