/*
 * Runs a long-lived worker that reads one JSON command per line from stdin and writes JSON event
 * lines to stdout. The main loop parses commands and updates shared session state: the prepared
 * model, the FFmpeg path, the model key and the output height. Render and prewarm requests go into
 * two concurrent queues, with one semaphore permit released per item. A single render thread takes
 * one permit at a time and always checks the render queue before the prewarm queue. Clips are
 * cached on disk under a hash of the audio bytes, model key and height. A "quit" command or stdin
 * EOF sets closing, and the thread exits once both queues are empty.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using XcfaRenderer;

/// <summary>
/// XcfaBridge: renderer worker for the host player, speaking NDJSON over stdin/stdout.
///
/// Protocol (one JSON object per line):
///   <- {"cmd":"configure","modelPath":"...","height":360,"ffmpeg":"ffmpeg"}
///   <- {"cmd":"render","id":"1","audio":"/abs/in.wav","out":"/abs/out.webm"}
///   <- {"cmd":"prewarm","audio":["/abs/a.wav","/abs/b.wav"]}
///   <- {"cmd":"cancel","id":"1"}
///   <- {"cmd":"quit"}
///   -> {"event":"ready","prepMs":12,"rest":"/abs/rest.png"}   (model decoded + warmed)
///   -> {"event":"prewarmed","count":12,"left":5}
///   -> {"event":"rendered","id":"1","ok":true,"renderMs":123,"durationS":1.5,"cached":false,"out":"/abs/out.webm"}
///   -> {"event":"rendered","id":"1","ok":false,"error":"..."}
///   -> {"event":"cancelled","id":"1"}
///   -> {"event":"error","message":"..."}
///
/// Design notes:
///   - A SINGLE render thread owns Renderer.PreparedModel (its caches + FFmpeg pipes are NOT
///     thread-safe). Requests queue; one request runs at a time.
///   - stdout carries ONLY protocol lines; diagnostics go to stderr (prefixed [ffmpeg]).
///   - stdin EOF (host died) or a "quit" command => graceful shutdown.
///   - Renders are cached on disk by (model, audio, height): the same demo replays instantly.
/// </summary>
internal class Program
{
    private static void Main(string[] args)
    {
        var stdout = Console.Out;
        // Shared by both threads so each event is written as a whole line without interleaving.
        var outGate = new object();

        // --- render session state (set by the main loop, used by the render thread) ---
        Renderer.PreparedModel? prepared = null;
        string ffmpeg = "ffmpeg";
        // Stays empty until a configure succeeds; it is part of every cache key and of the
        // rest-frame name.
        string modelKey = "";           // file name + size, cache namespace
        int outHeight = 480;
        // Guards prepared, modelKey and outHeight so a job reads all three from the same configure.
        var sessionGate = new object();
        // The XCFA_CLIP_CACHE environment variable overrides the default folder under the temp
        // directory.
        string clipCache = Environment.GetEnvironmentVariable("XCFA_CLIP_CACHE")
            ?? Path.Combine(Path.GetTempPath(), "xcfa-clip-cache");
        Directory.CreateDirectory(clipCache);

        // out_ is the destination path the host asked for; its extension also selects the cache
        // entry's extension.
        var queue = new System.Collections.Concurrent.ConcurrentQueue<(string id, string audio, string out_)>();
        var warmQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Starts at zero, so the render thread blocks until a command or shutdown releases a
        // permit.
        var work = new SemaphoreSlim(0);
        bool closing = false;

        // --- render thread: warms the model, then drains the queue ---
        string clipExt = OperatingSystem.IsMacOS() ? ".mov" : ".webm";
        int warmed = 0;
        // An id marked here is only acted on when its job is dequeued; marking an id that never
        // reaches the render queue leaves the entry in place.
        var cancelled = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
        void Send(object payload)
        {
            // Flushes after each line so the host sees the event at once rather than when a buffer
            // fills.
            lock (outGate) { stdout.WriteLine(JsonSerializer.Serialize(payload)); stdout.Flush(); }
        }
        (Renderer.PreparedModel? model, string key, int height) Session()
        {
            lock (sessionGate) return (prepared, modelKey, outHeight);
        }
        string Key(string audioPath, string key, int height)
        {
            // cache key: audio content + model + height
            using var sha = SHA1.Create();
            // Hashes the whole audio file, then the tail, e.g. "model.bin|52428800|360", so a
            // change in model or height gives a new key.
            var bytes = File.ReadAllBytes(audioPath);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
            var tail = Encoding.UTF8.GetBytes($"{key}|{height}");
            sha.TransformFinalBlock(tail, 0, tail.Length);
            return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
        }
        var renderThread = new Thread(() =>
        {
            while (true)
            {
                work.Wait();
                // Render jobs are checked first, so prewarming only uses permits that have no
                // render job waiting.
                if (!queue.TryDequeue(out var job))
                {
                    // no render waiting: use the time to warm more audio into the clip cache
                    if (warmQueue.TryDequeue(out var wav) && Session() is (Renderer.PreparedModel warmModel, var warmKey, var warmHeight))
                    {
                        try
                        {
                            var dst = Path.Combine(clipCache, Key(wav, warmKey, warmHeight) + clipExt);
                            if (!File.Exists(dst))
                            {
                                // Renders into a unique temp name and then moves it in, so a
                                // failed render never leaves a partial file under the cache name.
                                var tmp = Path.Combine(Path.GetTempPath(), $"warm-{Guid.NewGuid():N}{clipExt}");
                                warmModel.Render(wav, tmp, new RenderOptions
                                {
                                    RemoveBg = true, Height = warmHeight, Ffmpeg = ffmpeg
                                });
                                File.Move(tmp, dst, overwrite: true);
                            }
                            // Counts items whose clip already existed as well, and reports every
                            // 16th one (16, 32, …) plus the one that empties the queue; a thrown
                            // error skips the increment.
                            if (Interlocked.Increment(ref warmed) % 16 == 0 || warmQueue.IsEmpty)
                                Send(new { @event = "prewarmed", count = warmed, left = warmQueue.Count });
                        }
                        catch (Exception ex) { Send(new { @event = "error", message = "prewarm: " + ex.Message }); }
                        continue;
                    }
                    // The extra permit released by quit or EOF ends here once both queues are
                    // empty; otherwise the loop waits again.
                    if (closing && queue.IsEmpty && warmQueue.IsEmpty) return;
                    continue;
                }
                if (cancelled.TryRemove(job.id, out _))
                {
                    Send(new { @event = "cancelled", id = job.id });
                    continue;
                }
                // Takes a local copy so the whole job uses one model, key and height even if configure
                // replaces them meanwhile.
                var (p, key, height) = Session();
                if (p == null) { Send(new { @event = "rendered", id = job.id, ok = false, error = "model not warmed" }); continue; }
                try
                {
                    var sw = Stopwatch.StartNew();
                    var pcm = AudioFeatures.LoadPcm(job.audio, ffmpeg);     // clip length, cheap
                    // Treats the PCM as 16000 samples per second, e.g. 24000 samples gives 1.5 s.
                    var audioSec = pcm.Length / 16000.0;
                    // Warm entries use clipExt, so a prewarmed clip is only a hit for outputs with
                    // that same extension.
                    var cached = Path.Combine(clipCache, Key(job.audio, key, height) + Path.GetExtension(job.out_));
                    bool hit = File.Exists(cached);
                    if (hit)
                    {
                        File.Copy(cached, job.out_, overwrite: true);
                    }
                    else
                    {
                        p.Render(job.audio, job.out_, new RenderOptions
                        {
                            RemoveBg = true, Height = height, Ffmpeg = ffmpeg
                        });
                        // temp+move so a crashed copy can't leave a half-written clip
                        var tmp = cached + ".tmp";
                        // The rendered output is copied to a .tmp name first; the move then puts
                        // the finished file under the cache name in one step.
                        File.Copy(job.out_, tmp, overwrite: true);
                        File.Move(tmp, cached, overwrite: true);
                    }
                    // renderMs covers loading the PCM, hashing and the copy or render.
                    Send(new { @event = "rendered", id = job.id, ok = true, renderMs = sw.ElapsedMilliseconds,
                        durationS = audioSec, cached = hit, @out = job.out_ });
                }
                catch (Exception ex) { Send(new { @event = "rendered", id = job.id, ok = false, error = ex.Message }); }
            }
        })
        { IsBackground = false, Name = "xcfa-bridge-render" };
        renderThread.Start();

        // --- read loop ---
        string? line;
        // Exit if the parent process goes away without sending "quit" (crash / force-kill /
        // orphaned child re-parented).
        XcfaRenderer.Encoder.LogSink = text => Console.Error.WriteLine("[ffmpeg] " + text);  // ffmpeg stderr -> our stderr (kept off the protocol pipe)
        // /proc/self/stat is "pid (comm) state ppid ...". comm may contain spaces/parens,
        // so split only what follows the last ')'.
        int ParentPid()
        {
            try
            {
                var stat = File.ReadAllText($"/proc/{Environment.ProcessId}/stat");
                // For "123 (my app) S 1 …", skipping ") " leaves "S 1 …", and item 1 is the parent
                // id 1; any parse failure gives 0.
                int close = stat.LastIndexOf(')') + 2; try { return int.Parse(stat[close..].Split(' ')[1]); } catch { return 0; }
            }
            catch { return 0; }
        }

        // Where /proc is absent, the read throws and 0 is returned, so no parent watch is set up.
        int ppid = ParentPid();
        // Passes a callback that ends the process with exit code 0, without waiting for the render
        // thread.
        if (ppid > 0) ProcessWatchdog.WatchParent(ppid, null, () => Environment.Exit(0));

        while ((line = Console.In.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                // A missing cmd or missing required field throws and is reported as an error
                // event; unknown commands match no case and are ignored.
                switch (root.GetProperty("cmd").GetString())
                {
                    case "configure":
                        // This assignment happens before modelPath is read, so a configure that
                        // fails later still changes the FFmpeg path.
                        ffmpeg = root.TryGetProperty("ffmpeg", out var fp) ? fp.GetString() ?? "ffmpeg" : "ffmpeg";
                        {
                        var modelPath = root.GetProperty("modelPath").GetString()!;
                        // A present but non-integer height throws; an absent one falls back to
                        // 480.
                        var height = root.TryGetProperty("height", out var hp) ? hp.GetInt32() : 480;
                        var key = Path.GetFileName(modelPath) + "|" + new FileInfo(modelPath).Length;
                        var sw = Stopwatch.StartNew();
                        // Runs on the reading thread, so no further commands are read until
                        // preparation finishes.
                        var model = Renderer.Prepare(modelPath, "preview" + clipExt, new RenderOptions
                        {
                            RemoveBg = true, Height = height, Ffmpeg = ffmpeg
                        });
                        // Only a successful preparation replaces the session, all three at once.
                        lock (sessionGate) { prepared = model; modelKey = key; outHeight = height; }
                        // static idle frame, no audio needed
                        var restPath = Path.Combine(clipCache, $"rest-{Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(modelKey + "|" + outHeight))).ToLowerInvariant()}.png");
                        // The rest frame is keyed by model and height and is written only if
                        // missing, so the ready event may point at a file from an earlier run.
                        if (!File.Exists(restPath)) File.WriteAllBytes(restPath, prepared.GetStaticFramePng());
                        Send(new { @event = "ready", prepMs = sw.ElapsedMilliseconds, rest = restPath });
                        }
                        break;
                    case "render":
                        queue.Enqueue((root.GetProperty("id").GetString()!,
                            root.GetProperty("audio").GetString()!,
                            root.GetProperty("out").GetString()!));
                        // One permit per job keeps the semaphore count equal to the queued items.
                        work.Release();
                        break;
                    case "prewarm":
                        // low-priority background cache fill: the host knows the whole track list
                        foreach (var w in root.GetProperty("audio").EnumerateArray())
                        {
                            warmQueue.Enqueue(w.GetString()!);
                            // One permit per path, matching the single dequeue each permit allows
                            // on the render thread.
                            work.Release();
                        }
                        break;
                    case "cancel":
                        cancelled[root.GetProperty("id").GetString()!] = true;
                        break;
                    case "quit":
                        closing = true;
                        work.Release();
                        // Waits until the render thread has drained both queues before the process
                        // returns.
                        renderThread.Join();
                        return;
                }
            }
            catch (Exception ex) { Send(new { @event = "error", message = ex.Message }); }
        }
        // stdin EOF => host is gone: let the render thread drain, then stop
        closing = true; work.Release();
        // Same drain as quit: the extra permit lets the thread reach its exit check after the
        // remaining work.
        renderThread.Join();
    }
}
