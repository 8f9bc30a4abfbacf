/*
 * Stand-in for the XcfaRenderer renderer library: not the real renderer. It holds only the members
 * that the bridge calls. A prepared model draws blank square frames (transparent when RemoveBg) as
 * long as the audio, with the audio muxed in; all file and media work goes through the ffmpeg
 * program whose path the caller passes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace XcfaRenderer;

public class RenderOptions
{
    public bool RemoveBg { get; set; }
    public int Height { get; set; }
    public string Ffmpeg { get; set; } = "ffmpeg";
}

public static class Renderer
{
    // Reads the model file, then encodes a short blank preview so that a bad ffmpeg path fails here.
    public static PreparedModel Prepare(string modelPath, string previewName, RenderOptions options)
    {
        File.ReadAllBytes(modelPath);
        var dir = Directory.CreateTempSubdirectory("xcfa-preview-");
        try
        {
            var preview = Path.Combine(dir.FullName, previewName);
            Encoder.Run(options.Ffmpeg, [.. Frames(options), "-t", "0.2", .. Codecs(preview), preview]);
        }
        finally { dir.Delete(true); }
        return new PreparedModel(options);
    }

    // Blank square frames of the asked height at 25 frames a second, as an endless lavfi input.
    private static string[] Frames(RenderOptions options) =>
        ["-f", "lavfi", "-i", $"color=c=black{(options.RemoveBg ? "@0" : "")}:s={options.Height}x{options.Height}:r=25"
            + (options.RemoveBg ? ",format=rgba" : "")];

    // .webm gets VP9 with alpha and Opus; other extensions keep ffmpeg's defaults for the container.
    private static string[] Codecs(string outPath) =>
        Path.GetExtension(outPath).Equals(".webm", StringComparison.OrdinalIgnoreCase)
            ? ["-c:v", "libvpx-vp9", "-pix_fmt", "yuva420p", "-c:a", "libopus"]
            : [];

    public class PreparedModel
    {
        private readonly RenderOptions prepared;

        internal PreparedModel(RenderOptions options) => prepared = options;

        // -fflags +shortest with no interleave delay stops at the audio's end instead of seconds after.
        public void Render(string audioPath, string outPath, RenderOptions options) =>
            Encoder.Run(options.Ffmpeg,
                [.. Frames(options), "-i", audioPath, "-map", "0:v", "-map", "1:a",
                    "-shortest", "-fflags", "+shortest", "-max_interleave_delta", "0", .. Codecs(outPath), outPath]);

        public byte[] GetStaticFramePng() =>
            Encoder.Run(prepared.Ffmpeg, [.. Frames(prepared), "-frames:v", "1", "-c:v", "png", "-f", "image2pipe", "-"]);
    }
}

public static class AudioFeatures
{
    // Decodes the audio to 16 kHz mono 16-bit samples, one element a sample.
    public static short[] LoadPcm(string path, string ffmpeg) =>
        MemoryMarshal.Cast<byte, short>(Encoder.Run(ffmpeg, "-i", path, "-f", "s16le", "-ac", "1", "-ar", "16000", "-")).ToArray();
}

public static class Encoder
{
    // Receives each stderr line of every ffmpeg run, when set.
    public static Action<string>? LogSink { get; set; }

    // Runs ffmpeg without touching this process's stdin or stdout: returns what it wrote to its
    // stdout, hands its stderr lines to LogSink and throws when it exits with an error.
    internal static byte[] Run(string ffmpeg, params string[] args)
    {
        var start = new ProcessStartInfo(ffmpeg) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in (string[])["-nostdin", "-hide_banner", "-y", .. args]) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        string last = "";
        process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrEmpty(e.Data)) return;
            last = e.Data;
            LogSink?.Invoke(e.Data);
        };
        process.BeginErrorReadLine();
        var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"ffmpeg exited with code {process.ExitCode}: {last}");
        return output.ToArray();
    }
}
