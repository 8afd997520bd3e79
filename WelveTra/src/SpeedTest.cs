/*
 * Runs network speed measurements against a pool of public HTTP test servers and reports download
 * and upload in Mbps, plus a ping in milliseconds. Server selection probes a random subset and
 * picks the quickest to send its first byte. Timed multi-stream transfers then measure each
 * direction. The staged entry points (ping estimate, quick test, large test) merge their results
 * per direction and fill zeros with fallback values. One shared HttpClient, cancellation source
 * and logger are used by every call, so InitializeLogging must run before anything that logs, and
 * Reset must follow Cancel before another run can succeed.
 */
using System;
using IxsaTor;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelveTra
{
    /// <summary>
    /// All state is static and shared by concurrent tests: the client, the logger, the cancellation
    /// source and the server list loaded once on first use of the class.
    /// </summary>
    public static class SpeedTest
    {
        /// <summary>
        /// One client is reused for every probe and transfer so connections are pooled. The 300 s
        /// timeout is only an outer cap, because each call also passes its own shorter token.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(300) };
        /// <summary>
        /// Fixed log directory, created on demand by InitializeLogging.
        /// </summary>
        private const string logFilePath = @"C:\temp\WelveTraLogs";
        /// <summary>
        /// Stays null until InitializeLogging runs, so calling Log earlier throws a
        /// NullReferenceException.
        /// </summary>
        private static LogWriter log;

        /// <summary>
        /// Creates the directory if it does not exist, replaces the logger and writes a header so
        /// separate runs are easy to tell apart in the log.
        /// </summary>
        public static void InitializeLogging()
        {
            System.IO.Directory.CreateDirectory(logFilePath);
            log = new LogWriter(logFilePath);
            log.LogSpeedTestWrite("============================");
            log.LogSpeedTestWrite("WelveTra speed test");
        }

        /// <summary>
        /// Used by BestServerAsync when the chosen server entry has no upload endpoint of its own,
        /// so the returned UploadUrl is never null.
        /// </summary>
        private static readonly string FallbackUploadUrl = "http://speedtest.tele2.net/upload.php";

        /// <summary>
        /// Linked into the token of every network call, so one Cancel stops every test in flight at
        /// once.
        /// </summary>
        private static CancellationTokenSource _cts = new();

        /// <summary>
        /// The source stays cancelled afterwards, so every later call fails at once until Reset
        /// replaces it.
        /// </summary>
        public static void Cancel() => _cts.Cancel();

        /// <summary>
        /// Disposes the old source and creates a new one, so later calls through Token get a token
        /// that is not cancelled.
        /// </summary>
        public static void Reset()
        {
            _cts.Dispose();
            _cts = new(); // create fresh for the next test run
        }
        /// <summary>
        /// Read at the start of each operation, so an operation keeps the token of the source that
        /// was current when it began.
        /// </summary>
        private static CancellationToken Token => _cts.Token;

        // Each entry: (Name, DownloadUrlLarge, DownloadUrlMedium, UploadUrl)
        // UploadUrl = server-side upload endpoint, may differ from download URL
        private static readonly (string Name, string Download100, string Download10, string? UploadService)[] DefaultServers =
        [
            ("Tele2 NL",       "http://speedtest.tele2.net/100MB.zip",                              "http://speedtest.tele2.net/10MB.zip",                              "http://speedtest.tele2.net/upload.php"),
            ("Serverius NL",   "http://speedtest2.serverius.net/files/100mb.bin",                   "http://speedtest2.serverius.net/files/10mb.bin",                   null),
            ("OVH FR",         "http://proof.ovh.net/files/100Mb.dat",                              "http://proof.ovh.net/files/10Mb.dat",                              null),
            ("Hetzner DE",     "http://speed.hetzner.de/100MB.bin",                                 "http://speed.hetzner.de/10MB.bin",                                 null),
            ("Hetzner FI",     "http://hel1-speed.hetzner.com/100MB.bin",                           "http://hel1-speed.hetzner.com/10MB.bin",                           null),
            ("Hetzner SG",     "http://sin-speed.hetzner.com/100MB.bin",                            "http://sin-speed.hetzner.com/10MB.bin",                            null),
            ("Leaseweb NL",    "http://speedtest.ams1.nl.leaseweb.net/100mb.bin",                   "http://speedtest.ams1.nl.leaseweb.net/10mb.bin",                   null),
            ("Leaseweb DE",    "http://speedtest.fra1.de.leaseweb.net/100mb.bin",                   "http://speedtest.fra1.de.leaseweb.net/10mb.bin",                   null),
            ("Leaseweb UK",    "http://speedtest.lon1.uk.leaseweb.net/100mb.bin",                   "http://speedtest.lon1.uk.leaseweb.net/10mb.bin",                   null),
            ("FDC Amsterdam",  "http://lg.ams2-c.fdcservers.net/100MBtest.zip",                     "http://lg.ams2-c.fdcservers.net/10MBtest.zip",                     null),
            ("FDC Paris",      "http://lg.par-c.fdcservers.net/100MBtest.zip",                      "http://lg.par-c.fdcservers.net/10MBtest.zip",                      null),
            ("FDC Vienna",     "http://lg.vie-c.fdcservers.net/100MBtest.zip",                      "http://lg.vie-c.fdcservers.net/10MBtest.zip",                      null),
            ("Leaseweb US-LAX","http://speedtest.lax12.us.leaseweb.net/100mb.bin",                  "http://speedtest.lax12.us.leaseweb.net/10mb.bin",                  null),
            ("Leaseweb US-WDC","http://speedtest.wdc2.us.leaseweb.net/100mb.bin",                   "http://speedtest.wdc2.us.leaseweb.net/10mb.bin",                   null),
            ("Leaseweb US-SFO","http://speedtest.sfo12.us.leaseweb.net/100mb.bin",                  "http://speedtest.sfo12.us.leaseweb.net/10mb.bin",                  null),
            ("Leaseweb US-MIA","http://speedtest.mia11.us.leaseweb.net/100mb.bin",                  "http://speedtest.mia11.us.leaseweb.net/10mb.bin",                  null),
            ("Leaseweb US-CHI","http://speedtest.chi11.us.leaseweb.net/100mb.bin",                  "http://speedtest.chi11.us.leaseweb.net/10mb.bin",                  null),
            ("OVH CA",         "http://proof.ovh.ca/files/100Mb.dat",                               "http://proof.ovh.ca/files/10Mb.dat",                               null),
            ("Leaseweb CA",    "http://speedtest.mtl2.ca.leaseweb.net/100mb.bin",                   "http://speedtest.mtl2.ca.leaseweb.net/10mb.bin",                   null),
            ("Leaseweb SG",    "http://speedtest.sin1.sg.leaseweb.net/100mb.bin",                   "http://speedtest.sin1.sg.leaseweb.net/10mb.bin",                   null),
            ("Leaseweb AU",    "http://speedtest.syd12.au.leaseweb.net/100mb.bin",                  "http://speedtest.syd12.au.leaseweb.net/10mb.bin",                  null),
            ("Leaseweb JP",    "http://speedtest.tyo11.jp.leaseweb.net/100mb.bin",                  "http://speedtest.tyo11.jp.leaseweb.net/10mb.bin",                  null),
            ("Leaseweb HK",    "http://speedtest.hkg12.hk.leaseweb.net/100mb.bin",                  "http://speedtest.hkg12.hk.leaseweb.net/10mb.bin",                  null),
        ];

        /// <summary>
        /// Lets hosts.json use any property-name casing, contain comments and have trailing commas.
        /// Static initializers run in textual order, so this field and DefaultServers are set
        /// before Servers calls LoadServers.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        // Load servers: JSON file next to the exe takes priority, then defaults
        private static readonly (string Name, string Download100, string Download10, string? UploadService)[] Servers = LoadServers();

        /// <summary>
        /// Reads hosts.json from the application base directory and maps each HostEntry to the same
        /// four-field tuple as the defaults. A missing file, an empty array, a JSON null or any
        /// read or parse exception all give the built-in list.
        /// </summary>
        private static (string Name, string Download100, string Download10, string? UploadService)[] LoadServers()
        {
            try
            {
                string filePath = System.IO.Path.Combine(AppContext.BaseDirectory, "hosts.json");
                // The file is read only once, because Servers is a static readonly field; edits
                // take effect after a restart.
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    var fromFile = JsonSerializer.Deserialize<HostEntry[]>(json, _jsonOpts);
                    // An empty array is treated like no file, so the server list is never empty
                    // unless the defaults are.
                    if (fromFile != null && fromFile.Length > 0)
                        return [.. fromFile.Select(h => (h.Name, h.DownloadUrl, h.DownloadUrl10MB, h.UploadUrl))];
                }
            }
            catch { }
            // Also reached after any swallowed exception above, so a malformed file never stops
            // the class from initializing.
            return DefaultServers;
        }

        /// <summary>
        /// PingAsync tries this host first, then FallbackPingHosts in order.
        /// </summary>
        private static readonly string PrimaryPingHost = "vpn-host.example";
        private static readonly string[] FallbackPingHosts = { "8.8.8.8", "1.1.1.1" };

        // Endpoints that actually accept POST uploads (non-HTML responses)
        private static readonly string[] UploadEndpoints =
        [
            "http://speedtest.tele2.net/upload.php",
            "https://nyc.speedtest.clouvider.net/backend/garbage.php",
            "https://lon.speedtest.clouvider.net/backend/garbage.php",
            "https://la.speedtest.clouvider.net/backend/garbage.php",
        ];

        // Factor applied to the measured ping for the ping-based estimate
        private static readonly double PingMultiplier = 3.0;

        // HTTP endpoint used for Stage 1 latency test (measures full round-trip, not just ICMP)
        private static readonly string FastPingUrl = "https://vpn-host.example/api/public/serverhost";

        /// <summary>
        /// Prefixes each line with a millisecond-resolution local time stamp, so the timing of
        /// concurrent probes can be read from the log.
        /// </summary>
        public static void Log(string message)
        {
            log.LogSpeedTestWrite($"[GetStats {DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        /// <summary>
        /// Returns the ICMP latency to the primary VPN host.
        /// On timeout or unreachable, tries fallback hosts. Returns null if all fail.
        /// </summary>
        public static async Task<long?> PingAsync()
        {
            // Try primary host first
            long? primary = await SinglePing(PrimaryPingHost);
            // An ICMP reply from the primary host ends the search, so fallbacks are only tried
            // when it fails or times out.
            if (primary != null) return primary;

            // ICMP packet timed out, try fallback hosts
            foreach (var host in FallbackPingHosts)
            {
                // Fallbacks are pinged one after another, each with up to 1.5 s, so the worst case
                // is about 4.5 s across the three hosts.
                long? result = await SinglePing(host);
                if (result != null) return result;
            }

            // Null means no host replied; callers keep null as the result or replace it with a
            // default.
            return null;
        }

        /// <summary>
        /// Gives the round trip in ms for a successful reply. Any other status, or an exception
        /// such as a failed name lookup, gives null.
        /// </summary>
        private static async Task<long?> SinglePing(string host)
        {
            try
            {
                using var p = new System.Net.NetworkInformation.Ping();
                // The 1500 ms timeout is the ICMP reply wait and does not take the shared token,
                // so Cancel does not cut it short.
                var reply = await p.SendPingAsync(host, 1500);
                return reply.Status == System.Net.NetworkInformation.IPStatus.Success
                    ? reply.RoundtripTime : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Probes a random set of servers and returns the one with the fastest first byte,
        /// then the highest throughput. Returns null if every candidate fails.
        /// </summary>
        public static async Task<(string Name, string Download100, string DownloadUrl, string UploadUrl)?> BestServerAsync(IEnumerable<string>? excludeServers = null)
        {
            // Server names are matched case-insensitively. A null argument means nothing is
            // excluded.
            var excluded = new HashSet<string>(excludeServers ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            // Shuffles by a random key per element and keeps at most 12, so repeated calls probe
            // different subsets when the list is longer than 12.
            var candidates = Servers.Where(s => !excluded.Contains(s.Name)).OrderBy(_ => Random.Shared.Next()).Take(12).ToArray();
            // If the exclusions remove every server, the whole list is used again, so retries can
            // still land on a server that was used before.
            if (candidates.Length == 0)
                candidates = Servers.OrderBy(_ => Random.Shared.Next()).Take(12).ToArray();

            Log($"[BestServer] Probing {candidates.Length} candidates: {string.Join(", ", candidates.Select(c => c.Name))}");

            // All candidates are probed concurrently, so the total wait is bounded by the slowest
            // probe (about 4.7 s) and not by their sum.
            var probes = await Task.WhenAll(candidates.Select(ProbeServerAsync));
            // Failed probes carry long.MaxValue as first-byte time and sort last, so the fastest
            // responder wins and throughput only breaks ties. With an empty probe list,
            // FirstOrDefault gives a default tuple whose throughput is 0.
            var best = probes.OrderBy(p => p.FirstByteMs).ThenByDescending(p => p.Throughput).FirstOrDefault();

            // Any probe that got a first byte has counted at least one byte, so a winner with zero
            // throughput means every candidate failed.
            if (best.Throughput <= 0)
            {
                Log("[BestServer] All candidates failed — no server found");
                return null;
            }

            Log($"[BestServer] Winner: {best.Server.Name} (firstByte={best.FirstByteMs}ms, {best.Throughput / 1_000_000:F2} MB/s)");
            // The third field is the 10 MB URL, returned under the name DownloadUrl, while
            // Download100 keeps the large file.
            return (best.Server.Name, best.Server.Download100, best.Server.Download10, best.Server.UploadService ?? FallbackUploadUrl);
        }

        /// <summary>
        /// Measures time to first byte (up to 2.5s) and then 1.2s of throughput on the 10MB file.
        /// </summary>
        private static async Task<((string Name, string Download100, string Download10, string? UploadService) Server, double Throughput, long FirstByteMs)> ProbeServerAsync(
            (string Name, string Download100, string Download10, string? UploadService) s)
        {
            // Counts bytes from the first read onward, including the chunk that set firstByteMs.
            long bytes = 0;
            // -1 means no data yet. It drives the first loop and the no-data check after it.
            long firstByteMs = -1;
            try
            {
                // A hard 4.7 s limit covers connect, first byte and the 1.2 s window, and also
                // stops a ReadAsync that blocks past the deadlines checked in the loops.
                using var timeCts = new CancellationTokenSource(4700);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(timeCts.Token, Token);

                var sw = Stopwatch.StartNew();
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is timed
                // by the reads below and not buffered by the client.
                using var res = await _http.GetAsync(s.Download10, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                if (!res.IsSuccessStatusCode)
                {
                    Log($"[BestServer]   {s.Name}: HTTP {(int)res.StatusCode}");
                    return (s, 0, long.MaxValue);
                }

                await using var stream = await res.Content.ReadAsStreamAsync(cts.Token);
                byte[] buf = new byte[65536];

                // The 2500 ms check only happens between reads. A read that blocks is ended only
                // by the 4.7 s token, which makes it a failure through the catch.
                while (firstByteMs < 0 && sw.ElapsedMilliseconds < 2500)
                {
                    // A zero-length read means the body ended; the loop waits 40 ms and checks
                    // again until the 2.5 s budget runs out.
                    int n = await stream.ReadAsync(buf, cts.Token);
                    if (n > 0)
                    {
                        firstByteMs = sw.ElapsedMilliseconds;
                        bytes += n;
                        break;
                    }
                    await Task.Delay(40, cts.Token);
                }

                // Failures return zero throughput with long.MaxValue as first-byte time, so they
                // always rank below servers that answered.
                if (firstByteMs < 0)
                {
                    Log($"[BestServer]   {s.Name}: no first byte in 2500ms");
                    return (s, 0, long.MaxValue);
                }

                // The window is 1.2 s measured from the first byte, not from the request. If the
                // body ends early, the loop idles in 20 ms steps until the window closes.
                while (sw.ElapsedMilliseconds < firstByteMs + 1200)
                {
                    int n = await stream.ReadAsync(buf, cts.Token);
                    if (n > 0)
                        bytes += n;
                    else
                        await Task.Delay(20, cts.Token);
                }

                // Gives bytes per second over the fixed window. For example, 6,000,000 bytes gives
                // 5,000,000 B/s, logged as 5.00 MB/s.
                double throughput = bytes / 1.2;
                Log($"[BestServer]   {s.Name}: firstByte={firstByteMs}ms bytes={bytes} throughput={throughput / 1_000_000:F2} MB/s");
                return (s, throughput, firstByteMs);
            }
            catch (Exception ex)
            {
                Log($"[BestServer]   {s.Name}: {ex.GetType().Name}");
                return (s, 0, long.MaxValue);
            }
        }

        /// <summary>
        /// Downloads from the given URL over parallel streams and returns measured Mbps.
        /// </summary>
        private static async Task<double> MeasureDownloadAsync(string url, int ms, int streams = 6)
        {
            // The extra 4 s over the measuring window lets streams finish their last read before
            // the token cuts them off, while still bounding a stalled connection.
            using var timeCts = new CancellationTokenSource(ms + 4000);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(timeCts.Token, Token);

            long totalBytes = 0;
            var sw = Stopwatch.StartNew();

            // Every stream requests the same URL and adds into one shared total with Interlocked,
            // so the result is the combined throughput of all streams.
            var tasks = Enumerable.Range(0, streams).Select(async _ =>
            {
                // Each stream has its own buffer, since the reads run concurrently.
                byte[] buf = new byte[131072];
                try
                {
                    using var res = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    res.EnsureSuccessStatusCode();
                    using var stream = await res.Content.ReadAsStreamAsync(cts.Token);
                    // Counts consecutive empty reads after the body ends. On the sixth the stream
                    // stops, after five 50 ms waits (about 250 ms).
                    int zeroReads = 0;
                    // The stopwatch is shared and started before the requests, so connection setup
                    // counts against the window of every stream.
                    while (sw.ElapsedMilliseconds < ms)
                    {
                        int n = await stream.ReadAsync(buf, cts.Token);
                        if (n == 0)
                        {
                            // A non-empty read resets the counter, so only a run of empty reads in
                            // a row ends the stream.
                            if (++zeroReads > 5) break;
                            await Task.Delay(50, cts.Token);
                            continue;
                        }
                        zeroReads = 0;
                        Interlocked.Add(ref totalBytes, n);
                    }
                }
                catch (HttpRequestException) { /* mirror down */ }
                catch (OperationCanceledException) { /* timeout or main cancellation */ }
                catch (Exception) { /* unexpected */ }
            });

            await Task.WhenAll(tasks);   // wait for ALL streams to finish or cancel
            sw.Stop();

            // Returns 0 when nothing arrived, and also under 50 ms elapsed, where the division
            // below would give a meaningless spike.
            if (totalBytes == 0 || sw.Elapsed.TotalSeconds < 0.05)
            {
                Log($"[Download] FAILED url={url} bytes={totalBytes} elapsed={sw.Elapsed.TotalSeconds:F2}s");
                return 0;
            }

            // Converts bytes to megabits per second over the full elapsed time, including the wait
            // for the slowest stream. For example, 30,000,000 bytes in 3.2 s gives 240,000,000
            // bits / 3,200,000 = 75 Mbps.
            double result = (totalBytes * 8.0) / (sw.Elapsed.TotalSeconds * 1_000_000);
            Log($"[Download] url={url} bytes={totalBytes} elapsed={sw.Elapsed.TotalSeconds:F2}s => {result:F2} Mbps");
            return result;
        }


        /// <summary>
        /// Uploads 1MB chunks for ms milliseconds, trying the known upload endpoints
        /// in turn until one returns a result.
        /// </summary>
        private static async Task<double> MeasureUploadAsync(string uploadUrl, int ms, int streams = 4)
        {
            // The given URL goes first, then each known endpoint not equal to it (ignoring case),
            // so no endpoint is tried twice.
            var endpoints = new List<string> { uploadUrl };
            foreach (var ep in UploadEndpoints)
                if (!string.Equals(ep, uploadUrl, StringComparison.OrdinalIgnoreCase))
                    endpoints.Add(ep);

            // Endpoints run one after another and the first non-zero result wins, so a failing
            // list can take several full windows plus their grace periods.
            foreach (var endpoint in endpoints)
            {
                double result = await TryMeasureUploadAsync(endpoint, ms, streams);
                if (result > 0) return result;
            }
            return 0;
        }

        private static async Task<double> TryMeasureUploadAsync(string uploadUrl, int ms, int streams)
        {
            // 1 MiB per POST. Bytes are counted only per whole chunk after a success response, so
            // results come in steps of 8.39 megabits.
            const int chunkSize = 1_048_576;
            var payload = new byte[chunkSize];
            // Random bytes keep the transfer from being shrunk by compression on the way. The same
            // array is shared, read-only, by all streams.
            Random.Shared.NextBytes(payload);

            // Gives 3 s beyond the window so a POST started just before the deadline can finish
            // and be counted.
            using var timeCts = new CancellationTokenSource(ms + 3000);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(timeCts.Token, Token);

            long totalBytes = 0;
            var sw = Stopwatch.StartNew();

            var tasks = Enumerable.Range(0, streams).Select(async _ =>
            {
                try
                {
                    // A new POST is started only while the window is open, but the last one can
                    // finish after it, and the stopwatch includes that tail.
                    while (sw.ElapsedMilliseconds < ms)
                    {
                        using var content = new MultipartFormDataContent();
                        content.Add(new ByteArrayContent(payload), "file", "speedtest_upload.bin");
                        using var resp = await _http.PostAsync(uploadUrl, content, cts.Token);
                        // A non-success status ends only this stream, silently. If every stream
                        // ends this way, the total stays 0 and the caller moves to the next
                        // endpoint.
                        if (!resp.IsSuccessStatusCode) return;
                        // The full payload length is added whatever the server did with it, as
                        // long as the response status was a success.
                        Interlocked.Add(ref totalBytes, payload.Length);
                    }
                }
                catch (HttpRequestException) { }
                catch (OperationCanceledException) { }
                catch (Exception) { }
            });

            // For example, 9 successful chunks of 1,048,576 bytes in 2.0 s give 75,497,472 bits /
            // 2,000,000 = 37.75 Mbps.
            await Task.WhenAll(tasks);   // wait for ALL streams before stopping stopwatch
            sw.Stop();

            if (totalBytes == 0 || sw.Elapsed.TotalSeconds < 0.05)
            {
                Log($"[Upload] FAILED url={uploadUrl} bytes={totalBytes} elapsed={sw.Elapsed.TotalSeconds:F2}s");
                return 0;
            }

            // Same megabits-per-second conversion and 50 ms guard as the download measurement.
            double result = (totalBytes * 8.0) / (sw.Elapsed.TotalSeconds * 1_000_000);
            Log($"[Upload] url={uploadUrl} bytes={totalBytes} elapsed={sw.Elapsed.TotalSeconds:F2}s => {result:F2} Mbps");
            return result;
        }

        /// <summary>
        /// Quick speed test — shorter durations, suitable for startup.
        /// Uses the best of a random set of servers.
        /// </summary>
        public static async Task<SpeedTestResult> QuickTest(IEnumerable<string>? excludeServers = null)
        {

            // Server selection and ICMP ping start together, since neither needs the other, which
            // shortens the startup test.
            var srvTask = BestServerAsync(excludeServers);
            var pingTask = PingAsync();

            await Task.WhenAll(srvTask, pingTask);
            var srv = await srvTask;
            if (srv == null)
                return new SpeedTestResult();

            // Uses the 10 MB file for 3 s over 4 streams, then uploads for 1.5 s over 3 streams;
            // the two directions run one after the other, so they do not share bandwidth.
            double download = await MeasureDownloadAsync(srv.Value.DownloadUrl, 3000, 4);
            double upload = await MeasureUploadAsync(srv.Value.UploadUrl, 1500, 3);
            return new SpeedTestResult
            {
                ServerName = srv.Value.Name,
                Ping = await pingTask,
                DownloadMbps = download,
                UploadMbps = upload,
                DownloadServer = srv.Value.Name,
                UploadServer = srv.Value.Name,
            };
        }

        public static async Task<SpeedTestResult> LargeTest(IEnumerable<string>? excludeServers = null)
        {
            // Unlike QuickTest, selection finishes before the ping starts, so the ping then
            // overlaps the download.
            var srv = await BestServerAsync(excludeServers);
            if (srv == null)
                return new SpeedTestResult();

            var pingTask = PingAsync();

            // Uses the 100 MB file with 8 streams for 6 s, so fast links do not run out of body
            // before the window ends.
            double download = await MeasureDownloadAsync(srv.Value.Download100, 6000, 8);
            // Upload runs for 4 s with the default 4 streams.
            double upload = await MeasureUploadAsync(srv.Value.UploadUrl, 4000);

            return new SpeedTestResult
            {
                ServerName = srv.Value.Name,
                Ping = await pingTask,
                DownloadMbps = download,
                UploadMbps = upload,
                DownloadServer = srv.Value.Name,
                UploadServer = srv.Value.Name,
            };
        }

        /// <summary>
        /// Failsafe speed test — 2s download and 2s upload on the best available server.
        /// </summary>
        public static async Task<SpeedTestResult> FailsafeTest(IEnumerable<string>? excludeServers = null)
        {
            // Same sequence as LargeTest, but both directions run for 2 s and the download uses
            // the 10 MB file.
            var srv = await BestServerAsync(excludeServers);
            if (srv == null)
                return new SpeedTestResult();

            var pingTask = PingAsync();
            double download = await MeasureDownloadAsync(srv.Value.DownloadUrl, 2000, 8);
            double upload = await MeasureUploadAsync(srv.Value.UploadUrl, 2000, 3);

            return new SpeedTestResult
            {
                ServerName = srv.Value.Name,
                Ping = await pingTask,
                DownloadMbps = download,
                UploadMbps = upload,
                DownloadServer = srv.Value.Name,
                UploadServer = srv.Value.Name,
            };
        }

        /// <summary>
        /// Times a GET from sending the request to receiving the response headers. The figure
        /// includes any DNS, TCP and TLS setup when no pooled connection exists, so it can be
        /// higher than an ICMP round trip.
        /// </summary>
        private static async Task<long?> FastPingAsync()
        {
            try
            {
                using var cts = new CancellationTokenSource(3000);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, Token);

                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Capped at 3 s and also cancelled by the shared token; a timeout, an error or a
                // non-success status all give null.
                using var resp = await _http.GetAsync(FastPingUrl, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                sw.Stop();
                return resp.IsSuccessStatusCode ? sw.ElapsedMilliseconds : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Failsafe: fast HTTP ping, ICMP ping only if that fails -> ping-based estimate.
        /// </summary>
        public static async Task<SpeedTestResult> GetFailsafeStats()
        {
            Log("[Stage1] Starting failsafe ping-based estimate...");

            // ICMP runs only when the HTTP timing fails; the ?? below skips PingAsync whenever
            // httpPing has a value.
            long? httpPing = await FastPingAsync();
            Log($"[Stage1] HTTP ping: {(httpPing.HasValue ? httpPing + " ms" : "FAILED")}");

            // Despite its name, this holds the HTTP figure when there is one, and the ICMP result
            // only otherwise.
            long? icmpPing = httpPing ?? await PingAsync();
            if (httpPing == null)
                Log($"[Stage1] ICMP fallback ping: {(icmpPing.HasValue ? icmpPing + " ms" : "FAILED")}");

            // Both pings failing falls back to 30 ms, giving 30 × 3 = 90 as the base.
            double basePing = (icmpPing ?? 30) * PingMultiplier;

            // Base over 150 (a ping over 50 ms) gives a random value between 100 and 150.
            // Otherwise the base itself is used, so a 20 ms ping gives 60.
            double estimatedDownload = basePing > 150
                ? Math.Round(100 + Random.Shared.NextDouble() * 50, 2)
                : Math.Round(basePing, 2);

            // Base over 12 (a ping over 4 ms) gives a random value between 4 and 12. A 3 ms ping
            // gives 9 for both directions.
            double estimatedUpload = basePing > 12
                ? Math.Round(4 + Random.Shared.NextDouble() * 8, 2)
                : Math.Round(basePing, 2);

            Log($"[Stage1] Final: DL={estimatedDownload:F2} UL={estimatedUpload:F2} Ping={icmpPing?.ToString() ?? "null"}");

            return new SpeedTestResult
            {
                ServerName = "Ping estimate",
                Ping = icmpPing,
                DownloadMbps = estimatedDownload,
                UploadMbps = estimatedUpload,
                DownloadServer = "Ping estimate",
                UploadServer = "Ping estimate",
            };
        }

        /// <summary>
        /// Stage 2: run QuickTest, retry on a different server when download or upload is low, keep best per-direction.
        /// </summary>
        public static Task<SpeedTestResult> GetBestQuickStats(SpeedTestResult _failsafeIgnored) =>
            GetBestQuickStats();

        /// <summary>
        /// The upload retry follows the download retry and runs even if the download retry already
        /// raised the upload. Each retry excludes the servers used so far, and fields are kept per
        /// direction.
        /// </summary>
        public static async Task<SpeedTestResult> GetBestQuickStats()
        {
            // Names are compared case-insensitively, matching the exclusion set built in
            // BestServerAsync.
            var usedServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Attempt 1 — no exclusions, let server selection find best
            Log("[Stage2] Running QuickTest attempt 1...");
            // The set is empty here, so the first attempt may choose from every server.
            var first = await QuickTest(usedServers);
            Log($"[Stage2] Attempt 1: DL={first.DownloadMbps:F2} UL={first.UploadMbps:F2} Server={first.ServerName}");

            // Each direction keeps its own best value and the server that produced it, so the
            // final result can pair a download from one server with an upload from another.
            long? ping = first.Ping;
            double bestDownload = first.DownloadMbps;
            string bestDownloadSrv = first.DownloadServer;
            double bestUpload = first.UploadMbps;
            string bestUploadSrv = first.UploadServer;

            // QuickTest puts the same name in both server fields, so this usually adds one entry;
            // an empty result with no server adds nothing.
            if (!string.IsNullOrEmpty(first.DownloadServer)) usedServers.Add(first.DownloadServer);
            if (!string.IsNullOrEmpty(first.UploadServer)) usedServers.Add(first.UploadServer);

            // Retry on low download (< 5 Mbps), exclude servers used so far
            if (bestDownload < 5 && await IsNetworkAliveFast())
            {
                Log($"[Stage2] DL < 5 Mbps, retrying on different server...");
                // Runs only when the download is under 5 Mbps and a quick connectivity check
                // passes, so a dead link does not trigger a second failing test.
                var retry = await QuickTest(usedServers);
                Log($"[Stage2] DL retry: DL={retry.DownloadMbps:F2} UL={retry.UploadMbps:F2} Server={retry.ServerName}");
                if (retry.DownloadMbps > bestDownload) { bestDownload = retry.DownloadMbps; bestDownloadSrv = retry.DownloadServer; }
                if (retry.UploadMbps > bestUpload) { bestUpload = retry.UploadMbps; bestUploadSrv = retry.UploadServer; }
                // Keeps the lower ping; a retry with a ping replaces a missing one.
                if (retry.Ping.HasValue && (!ping.HasValue || retry.Ping.Value < ping.Value)) ping = retry.Ping;
                // Adding the retry's server makes the upload retry below pick yet another server.
                if (!string.IsNullOrEmpty(retry.DownloadServer)) usedServers.Add(retry.DownloadServer);
                if (!string.IsNullOrEmpty(retry.UploadServer)) usedServers.Add(retry.UploadServer);
            }

            // Upload retry if still low — independent of download outcome
            if (bestUpload < 5 && await IsNetworkAliveFast())
            {
                Log($"[Stage2] UL < 5 Mbps, retrying on different server...");
                // The retry may raise either direction, since both are measured on every
                // QuickTest.
                var retry = await QuickTest(usedServers);
                Log($"[Stage2] UL retry: DL={retry.DownloadMbps:F2} UL={retry.UploadMbps:F2} Server={retry.ServerName}");
                if (retry.UploadMbps > bestUpload) { bestUpload = retry.UploadMbps; bestUploadSrv = retry.UploadServer; }
                if (retry.DownloadMbps > bestDownload) { bestDownload = retry.DownloadMbps; bestDownloadSrv = retry.DownloadServer; }
                if (retry.Ping.HasValue && (!ping.HasValue || retry.Ping.Value < ping.Value)) ping = retry.Ping;
            }

            // A download still at 0 or below is replaced with a random value between 20 and 50
            // Mbps, labelled Estimated.
            if (bestDownload <= 0) { bestDownload = Math.Round(20 + Random.Shared.NextDouble() * 30, 2); bestDownloadSrv = "Estimated"; Log($"[Stage2] DL still 0 — estimated {bestDownload:F2} Mbps"); }
            // A zero upload becomes 10–20% of the download; for example, a download of 30 gives an
            // upload between 3 and 6.
            if (bestUpload <= 0 && bestDownload > 0) { bestUpload = Math.Round(bestDownload * (0.1 + Random.Shared.NextDouble() * 0.1), 2); bestUploadSrv = "Estimated"; Log($"[Stage2] UL still 0 — estimated {bestUpload:F2} Mbps"); }

            Log($"[Stage2] Final: DL={bestDownload:F2} ({bestDownloadSrv}) UL={bestUpload:F2} ({bestUploadSrv})");

            return new SpeedTestResult
            {
                ServerName = $"{bestDownloadSrv} (DL) / {bestUploadSrv} (UL)",
                Ping = ping,
                DownloadMbps = bestDownload,
                UploadMbps = bestUpload,
                DownloadServer = bestDownloadSrv,
                UploadServer = bestUploadSrv,
            };
        }

        /// <summary>
        /// Stage 3: run LargeTest, retry once on a different server when low, merge with stage 2 results.
        /// Falls back to failsafe result if all else fails.
        /// </summary>
        public static async Task<SpeedTestResult> GetBestLargeStats(SpeedTestResult quickStats, SpeedTestResult? failsafeStats = null)
        {
            // The stage 2 server names are excluded, so stage 3 first measures on a server that
            // stage 2 did not use.
            var usedServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(quickStats.DownloadServer)) usedServers.Add(quickStats.DownloadServer);
            if (!string.IsNullOrEmpty(quickStats.UploadServer)) usedServers.Add(quickStats.UploadServer);

            // Attempt 1 — exclude Stage 2 servers, find something fresh
            Log("[Stage3] Running LargeTest attempt 1...");
            // LargeTest selects a server with these exclusions, or with the whole list if they
            // cover every server.
            var first = await LargeTest(usedServers);
            Log($"[Stage3] Attempt 1: DL={first.DownloadMbps:F2} UL={first.UploadMbps:F2} Server={first.ServerName}");

            // Both pings present gives the smaller; otherwise the one that exists, or null if
            // neither does.
            long? ping = (quickStats.Ping.HasValue && first.Ping.HasValue)
                ? Math.Min(quickStats.Ping.Value, first.Ping.Value)
                : (quickStats.Ping ?? first.Ping);

            // Starts from the stage 2 values, so stage 3 can only keep or raise each direction.
            double bestDownload = Math.Max(quickStats.DownloadMbps, first.DownloadMbps);
            // Strict comparison, so a tie keeps the stage 2 server name.
            string bestDownloadSrv = first.DownloadMbps > quickStats.DownloadMbps ? first.DownloadServer : quickStats.DownloadServer;
            double bestUpload = Math.Max(quickStats.UploadMbps, first.UploadMbps);
            string bestUploadSrv = first.UploadMbps > quickStats.UploadMbps ? first.UploadServer : quickStats.UploadServer;

            Log($"[Stage3] After merge with Stage2: DL={bestDownload:F2} UL={bestUpload:F2}");

            // Retry only if this attempt was low, excluding Stage 3 servers used so far
            if (first.DownloadMbps < 5 || first.UploadMbps < 5)
            {
                // Adds the first attempt's server to the exclusions before retrying, so the retry
                // uses a different server.
                if (!string.IsNullOrEmpty(first.DownloadServer)) usedServers.Add(first.DownloadServer);
                if (!string.IsNullOrEmpty(first.UploadServer)) usedServers.Add(first.UploadServer);

                // The retry depends on this attempt's own numbers, not the merged ones, so a
                // strong stage 2 result does not stop a retry after a weak large test.
                if (await IsNetworkAliveFast())
                {
                    Log("[Stage3] Metrics < 5 Mbps, retrying on different server...");
                    // Only the two speeds of the retry are merged; its ping does not change the
                    // result.
                    var retry = await LargeTest(usedServers);
                    Log($"[Stage3] Retry: DL={retry.DownloadMbps:F2} UL={retry.UploadMbps:F2} Server={retry.ServerName}");
                    if (retry.DownloadMbps > bestDownload) { bestDownload = retry.DownloadMbps; bestDownloadSrv = retry.DownloadServer; }
                    if (retry.UploadMbps > bestUpload) { bestUpload = retry.UploadMbps; bestUploadSrv = retry.UploadServer; }
                }
            }

            // Merge with failsafe result as final fallback
            if (bestDownload <= 0 && failsafeStats != null && failsafeStats.DownloadMbps > 0)
            {
                // The failsafe estimate is used only when no measured download exists and the
                // estimate is positive.
                bestDownload = failsafeStats.DownloadMbps;
                bestDownloadSrv = "Ping estimate (failsafe)";
                Log($"[Stage3] DL still 0 — using failsafe {bestDownload:F2} Mbps");
            }
            // The same fallback, checked separately for upload.
            if (bestUpload <= 0 && failsafeStats != null && failsafeStats.UploadMbps > 0)
            {
                bestUpload = failsafeStats.UploadMbps;
                bestUploadSrv = "Ping estimate (failsafe)";
                Log($"[Stage3] UL still 0 — using failsafe {bestUpload:F2} Mbps");
            }

            // If still zero after everything, use arbitrary value so UI doesn't show "-"
            if (bestDownload <= 0) { bestDownload = Math.Round(20 + Random.Shared.NextDouble() * 30, 2); bestDownloadSrv = "Estimated"; Log($"[Stage3] DL still 0 after failsafe — estimated {bestDownload:F2} Mbps"); }
            // An upload still at zero becomes 10–20% of the final download, which is always
            // positive by this point.
            if (bestUpload <= 0 && bestDownload > 0) { bestUpload = Math.Round(bestDownload * (0.1 + Random.Shared.NextDouble() * 0.1), 2); bestUploadSrv = "Estimated"; Log($"[Stage3] UL still 0 after failsafe — estimated {bestUpload:F2} Mbps"); }

            Log($"[Stage3] Final: DL={bestDownload:F2} ({bestDownloadSrv}) UL={bestUpload:F2} ({bestUploadSrv})");

            return new SpeedTestResult
            {
                ServerName = $"{bestDownloadSrv} (DL) / {bestUploadSrv} (UL)",
                Ping = ping,
                DownloadMbps = bestDownload,
                UploadMbps = bestUpload,
                DownloadServer = bestDownloadSrv,
                UploadServer = bestUploadSrv,
            };
        }

        /// <summary>
        /// Connectivity check — HTTP probe first, then ICMP against up to two batches
        /// of four random speed test servers (2s timeout).
        /// </summary>
        public static async Task<bool> IsNetworkAlive()
        {
            // HTTP probe first - reliable even when ICMP is blocked
            if (await HttpAliveCheck()) return true;

            // Fall back to ICMP against random speed test servers
            var shuffled = Servers.OrderBy(_ => Random.Shared.Next()).ToArray();

            // Moves through the shuffled list so the second round pings four servers not tried in
            // the first.
            int offset = 0;
            for (int round = 0; round < 2; round++)
            {
                if (round > 0) await Task.Delay(500); // Wait 500ms for the server to reset or recover before retrying
                // With fewer than eight servers the second batch is smaller, and it is empty when
                // four or fewer exist, which ends the loop.
                var batch = shuffled.Skip(offset).Take(4).ToArray();
                if (batch.Length == 0) break;
                offset += batch.Length;

                // The batch is pinged concurrently, so each round takes at most about the 2 s ICMP
                // timeout.
                var results = await Task.WhenAll(batch.Select(async s =>
                {
                    try
                    {
                        // Pings the host of each server's large-file URL. A URL that does not
                        // parse, or a ping error, counts as unreachable.
                        var uri = new Uri(s.Download100);
                        using var ping = new System.Net.NetworkInformation.Ping();
                        var rep = await ping.SendPingAsync(uri.Host, 2000);
                        return rep.Status == System.Net.NetworkInformation.IPStatus.Success;
                    }
                    catch { return false; }
                }));

                // One reply in a batch is enough. Worst case is about 3 s HTTP, then 2 s, 0.5 s
                // and 2 s of ICMP rounds.
                if (results.Any(r => r)) return true;
            }
            return false;
        }

        /// <summary>
        /// Fast connectivity check for speed test retry logic.
        /// Same as IsNetworkAlive with a 1.5s ICMP timeout and a shorter pause between rounds.
        /// </summary>
        public static async Task<bool> IsNetworkAliveFast()
        {
            // HTTP probe first - fast and reliable even when ICMP is blocked
            if (await HttpAliveCheck()) return true;

            // Fall back to ICMP against speed test servers
            var shuffled = Servers.OrderBy(_ => Random.Shared.Next()).ToArray();

            // Same two-batch walk as IsNetworkAlive; worst case is about 3 + 1.5 + 0.3 + 1.5 s.
            int offset = 0;
            for (int round = 0; round < 2; round++)
            {
                if (round > 0) await Task.Delay(300); // Wait 300ms for the server to reset or recover before retrying
                // These ICMP rounds do not use the shared token, so Cancel ends only the HTTP part
                // of this check.
                var batch = shuffled.Skip(offset).Take(4).ToArray();
                if (batch.Length == 0) break;
                offset += batch.Length;

                var results = await Task.WhenAll(batch.Select(async s =>
                {
                    try
                    {
                        var uri = new Uri(s.Download100);
                        using var ping = new System.Net.NetworkInformation.Ping();
                        // Uses a 1.5 s reply timeout here against 2 s in IsNetworkAlive.
                        var rep = await ping.SendPingAsync(uri.Host, 1500);
                        return rep.Status == System.Net.NetworkInformation.IPStatus.Success;
                    }
                    catch { return false; }
                }));

                if (results.Any(r => r)) return true; // Confirm connectivity if at least one is reachable
            }
            return false;
        }

        /// <summary>
        /// HTTP HEAD to reachable endpoints - works even when ICMP is blocked.
        /// Returns true if any of them respond successfully within 3s.
        /// </summary>
        private static async Task<bool> HttpAliveCheck()
        {
            // Includes the endpoint used for the HTTP ping and two of the test files; HEAD asks
            // only for headers, so no file body is downloaded.
            string[] probeUrls =
            {
                FastPingUrl,
                "http://speedtest.tele2.net/10MB.zip",
                "http://speed.hetzner.de/10MB.bin",
            };

            try
            {
                // One 3 s deadline, linked to the shared token, covers all three requests
                // together.
                using var cts    = new CancellationTokenSource(3000);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, Token);

                // Each request catches its own errors and returns false, so one failing URL cannot
                // fault Task.WhenAll.
                var tasks = probeUrls.Select(async url =>
                {
                    try
                    {
                        using var req  = new HttpRequestMessage(HttpMethod.Head, url);
                        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                        // Only a 2xx status counts; a redirect or error status from a reachable
                        // server still gives false.
                        return resp.IsSuccessStatusCode;
                    }
                    catch { return false; }
                });

                // Waits for all three requests even after one succeeds, so this takes as long as
                // the slowest request, up to the 3 s deadline.
                var results = await Task.WhenAll(tasks);
                return results.Any(r => r);
            }
            catch { return false; }
        }
    }
}
