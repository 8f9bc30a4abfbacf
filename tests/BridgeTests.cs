/*
 * Each test starts the bridge in a fresh temp directory, sends it JSON commands on stdin and
 * checks the JSON events it writes back on stdout. Stdout lines go both into Stdout, for checks
 * after the run, and into a blocking queue that NextLine and Expect read in order. Expect waits
 * for the very next line, so each test must know the exact sequence of events a command produces.
 * Dispose kills whatever is still running and deletes the directory along with its clip cache.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Xunit;

/// <summary>Runs the real bridge as a child process and speaks its NDJSON protocol.</summary>
internal sealed class Bridge : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("xcfa-test-").FullName;
    public readonly string Cache;
    public readonly Process Process;
    /// <summary>
    /// Stdout keeps only non-null lines; stderr lines that are empty are dropped.
    /// </summary>
    public readonly ConcurrentQueue<string> Stdout = new(), Stderr = new();
    /// <summary>
    /// Gets every stdout line plus one null when stdout closes, so a reader can tell the end of
    /// output apart from a slow line.
    /// </summary>
    private readonly BlockingCollection<string?> events = new();

    /// <summary>
    /// With exec, sh replaces itself with dotnet, so Process is the bridge itself rather than a
    /// shell waiting on it.
    /// </summary>
    public Bridge(string command = "exec dotnet XcfaBridge.dll")
    {
        Cache = Path.Combine(Dir, "cache");
        var start = new ProcessStartInfo("sh", ["-c", command])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Putting the clip cache inside Dir gives each test an empty cache and removes it in
        // Dispose.
        start.Environment["XCFA_CLIP_CACHE"] = Cache;
        Process = Process.Start(start)!;
        Process.OutputDataReceived += (_, e) => { if (e.Data != null) Stdout.Enqueue(e.Data); events.Add(e.Data); };
        Process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) Stderr.Enqueue(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public void Send(object command) => SendLine(JsonSerializer.Serialize(command));

    public void SendLine(string line) { Process.StandardInput.WriteLine(line); Process.StandardInput.Flush(); }

    /// <summary>The next stdout line, or null at end of output; fails after 60 s.</summary>
    public string? NextLine()
    {
        // The 60 s limit covers ffmpeg work inside the bridge; a null taken here means stdout has
        // ended, not a timeout.
        Assert.True(events.TryTake(out var line, 60_000), "no output from the bridge in time");
        return line;
    }

    public JsonElement Expect(string name)
    {
        var line = NextLine();
        Assert.NotNull(line);
        var root = JsonDocument.Parse(line).RootElement;
        Assert.Equal(name, root.GetProperty("event").GetString());
        return root;
    }

    public string Wav(string name, double seconds)
    {
        var path = Path.Combine(Dir, name);
        // Makes a 440 Hz sine tone of the given length; ffmpeg picks the format from the file
        // extension.
        Process.Start("ffmpeg", ["-v", "error", "-nostdin", "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", path])!
            .WaitForExit();
        return path;
    }

    public JsonElement Configure()
    {
        var model = Path.Combine(Dir, "model.bin");
        // The renderer's Prepare only reads this file, so any 1024 bytes are enough.
        File.WriteAllBytes(model, new byte[1024]);
        Send(new { cmd = "configure", modelPath = model, height = 64 });
        return Expect("ready");
    }

    public void Dispose()
    {
        // Killing the whole tree also reaches processes that sh started without exec.
        if (!Process.HasExited) Process.Kill(entireProcessTree: true);
        Directory.Delete(Dir, true);
    }
}

public class BridgeTests
{
    [Fact]
    public void ConfigureRendersAndCachesClips()
    {
        using var bridge = new Bridge();
        var rest = bridge.Configure().GetProperty("rest").GetString()!;
        Assert.StartsWith(bridge.Cache, rest);
        // 0x89 followed by "PNG" is how every PNG file begins.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(rest)[..4]);

        var wav = bridge.Wav("a.wav", 1.5);
        var first = Path.Combine(bridge.Dir, "first.webm");
        bridge.Send(new { cmd = "render", id = "1", audio = wav, @out = first });
        var rendered = bridge.Expect("rendered");
        Assert.True(rendered.GetProperty("ok").GetBoolean());
        Assert.False(rendered.GetProperty("cached").GetBoolean());
        // A 1.5 s tone has to give a clip of 1.5 s, give or take 0.05 s.
        Assert.InRange(rendered.GetProperty("durationS").GetDouble(), 1.45, 1.55);
        Assert.True(File.Exists(first));

        // A configure that fails to prepare keeps the earlier model, height and cache key.
        bridge.Send(new { cmd = "configure", modelPath = Path.Combine(bridge.Dir, "model.bin"), height = 0 });
        bridge.Expect("error");
        bridge.Send(new { cmd = "render", id = "2", audio = wav, @out = Path.Combine(bridge.Dir, "second.webm") });
        Assert.True(bridge.Expect("rendered").GetProperty("cached").GetBoolean());

        bridge.Send(new { cmd = "quit" });
        // Null here means the bridge closed stdout after quit and wrote nothing more.
        Assert.Null(bridge.NextLine());
        bridge.Process.WaitForExit();
        Assert.All(bridge.Stdout, line => JsonDocument.Parse(line).RootElement.GetProperty("event"));
        Assert.NotEmpty(bridge.Stderr);
        // Every ffmpeg stderr line the bridge passes on must carry this prefix, and stderr must
        // carry nothing else.
        Assert.All(bridge.Stderr, line => Assert.StartsWith("[ffmpeg] ", line));
    }

    [Fact]
    public void ErrorsAreReportedAndReadingGoesOn()
    {
        using var bridge = new Bridge();
        var wav = bridge.Wav("a.wav", 0.5);
        bridge.Send(new { cmd = "render", id = "early", audio = wav, @out = Path.Combine(bridge.Dir, "early.webm") });
        Assert.Equal("model not warmed", bridge.Expect("rendered").GetProperty("error").GetString());

        bridge.Send(new { cmd = "configure", modelPath = Path.Combine(bridge.Dir, "missing.bin") });
        bridge.Expect("error");
        bridge.SendLine("not json");
        bridge.Expect("error");
        // Nothing may be written back for an unknown command, because the next line read has to be
        // "ready".
        bridge.Send(new { cmd = "unknown" });
        bridge.Configure();

        bridge.Send(new { cmd = "render", id = "missing", audio = Path.Combine(bridge.Dir, "missing.wav"), @out = Path.Combine(bridge.Dir, "m.webm") });
        var failed = bridge.Expect("rendered");
        Assert.False(failed.GetProperty("ok").GetBoolean());
        Assert.NotEmpty(failed.GetProperty("error").GetString()!);
    }

    [Fact]
    public void PrewarmFillsTheClipCache()
    {
        using var bridge = new Bridge();
        bridge.Configure();
        var wav = bridge.Wav("a.wav", 0.5);
        bridge.Send(new { cmd = "prewarm", audio = new[] { wav, bridge.Wav("b.wav", 0.7) } });
        var warmed = bridge.Expect("prewarmed");
        Assert.Equal(2, warmed.GetProperty("count").GetInt32());
        // Both files were rendered by the time the event was sent, so "left" reaches 0.
        Assert.Equal(0, warmed.GetProperty("left").GetInt32());

        bridge.Send(new { cmd = "render", id = "1", audio = wav, @out = Path.Combine(bridge.Dir, "a.webm") });
        Assert.True(bridge.Expect("rendered").GetProperty("cached").GetBoolean());
    }

    [Fact]
    public void CancelledRenderIsSkipped()
    {
        using var bridge = new Bridge();
        var wav = bridge.Wav("a.wav", 0.5);
        bridge.Send(new { cmd = "cancel", id = "c" });
        // The bridge is never configured, so only the id of d's reply is checked, not whether it
        // succeeded.
        bridge.Send(new { cmd = "render", id = "c", audio = wav, @out = Path.Combine(bridge.Dir, "c.webm") });
        bridge.Send(new { cmd = "render", id = "d", audio = wav, @out = Path.Combine(bridge.Dir, "d.webm") });
        Assert.Equal("c", bridge.Expect("cancelled").GetProperty("id").GetString());
        Assert.Equal("d", bridge.Expect("rendered").GetProperty("id").GetString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void QuitOrEndOfInputFinishesQueuedRenders(bool quit)
    {
        using var bridge = new Bridge();
        bridge.Configure();
        bridge.Send(new { cmd = "render", id = "1", audio = bridge.Wav("a.wav", 0.5), @out = Path.Combine(bridge.Dir, "a.webm") });
        // Both ways of ending input still have to let the queued render finish and let the process
        // exit with code 0.
        if (quit) bridge.Send(new { cmd = "quit" });
        else bridge.Process.StandardInput.Close();
        Assert.True(bridge.Expect("rendered").GetProperty("ok").GetBoolean());
        Assert.True(bridge.Process.WaitForExit(30_000));
        Assert.Equal(0, bridge.Process.ExitCode);
    }

    [Fact]
    public async Task BridgeExitsWhenItsParentGoesAway()
    {
        // sh starts the bridge in the background on sh's own stdin, prints its pid and waits.
        using var bridge = new Bridge("exec 3<&0; dotnet XcfaBridge.dll <&3 3<&- & echo $!; wait");
        // The first stdout line is the pid that sh echoes, not an event.
        int pid = int.Parse(bridge.NextLine()!);
        try
        {
            // One error reply shows the bridge is up and reading before its parent is killed.
            bridge.SendLine("not json");
            bridge.Expect("error");
            // Only sh is killed. The test still holds the write end of the bridge's stdin, so no
            // end of input arrives, and only the bridge's own check on its parent can end it.
            bridge.Process.Kill();
            // Its stdout ends only when the bridge itself has exited.
            Assert.Null(await Task.Run(bridge.NextLine).WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally { try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } }
    }
}
