/*
 * Turns a video into quality points, one every half second, by reading ffmpeg's downscaled raw RGB
 * frames from a pipe. Analyze first applies the demo-mode restriction, Decode reads the frames,
 * and Measure turns each frame into four 0–100 signals and a score. Segments groups consecutive
 * points that score below Threshold, and Bars averages each signal and the score for the chart.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace TiktokVideoLab;

internal sealed record QualityReport(List<QualityPoint> Points, List<QualitySegment> Segments, List<ReportBar> Bars);

internal static class VideoAnalysis
{
    /// <summary>
    /// The frame size matches ffmpeg's scale filter, and FrameUs matches fps=2, one frame every
    /// 500,000 µs.
    /// </summary>
    internal const int Width = 64, Height = 36, FrameUs = 500_000;
    internal const double Threshold = 40;
    internal static readonly string[] Signals = ["亮度", "对比度", "清晰度", "画面变化"];

    internal static QualityReport Analyze(string path, bool licensed)
    {
        if (!licensed && !LicenseAccess.IsDemoFile(path))
            throw new InvalidOperationException("演示模式只能打开示例视频 examples/demo.mp4，注册后可分析其他视频。");
        var points = Decode(path);
        return new QualityReport(points, Segments(points), Bars(points));
    }

    private static List<QualityPoint> Decode(string path)
    {
        // With rgb24 at 64×36, each frame on stdout is exactly 64×36×3 = 6912 bytes with no
        // header.
        var start = new ProcessStartInfo("ffmpeg", $"-v error -i \"{path}\" -vf fps=2,scale={Width}:{Height} -f rawvideo -pix_fmt rgb24 -")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        };
        Process ffmpeg;
        try { ffmpeg = Process.Start(start)!; }
        catch (Win32Exception) { throw new InvalidOperationException("无法启动 ffmpeg，请安装 ffmpeg 并加入 PATH。"); }
        using (ffmpeg)
        {
            // Stderr is drained at the same time as stdout, so ffmpeg cannot stall on a full error
            // pipe while frames are read.
            var errors = ffmpeg.StandardError.ReadToEndAsync();
            var points = new List<QualityPoint>();
            byte[]? previous = null;
            // Each frame gets a new buffer because the old one is kept both as previous and inside
            // its QualityPoint. A short final frame ends the loop and is dropped.
            for (var frame = new byte[Width * Height * 3]; Fill(ffmpeg.StandardOutput.BaseStream, frame); frame = new byte[frame.Length])
            {
                points.Add(Measure(points.Count * (long)FrameUs, frame, previous));
                previous = frame;
            }
            ffmpeg.WaitForExit();
            if (ffmpeg.ExitCode != 0) throw new InvalidOperationException("ffmpeg 无法解码该文件：" + errors.Result.Trim());
            // A file that decodes with exit code 0 but yields no whole frame is still an error.
            return points.Count > 0 ? points : throw new InvalidOperationException("该文件中没有可分析的画面。");
        }
    }

    /// <summary>
    /// Read may return fewer bytes than asked, so it loops until the buffer is full or the stream
    /// ends; a partial fill returns false.
    /// </summary>
    private static bool Fill(Stream stream, byte[] buffer)
    {
        int read = 0, count;
        while (read < buffer.Length && (count = stream.Read(buffer, read, buffer.Length - read)) > 0) read += count;
        return read == buffer.Length;
    }

    private static QualityPoint Measure(long timeUs, byte[] rgb, byte[]? previous)
    {
        var luma = new double[Width * Height];
        // Rec. 601 weights give a luma value from 0 to 255 for each pixel.
        for (var i = 0; i < luma.Length; i++) luma[i] = 0.299 * rgb[i * 3] + 0.587 * rgb[i * 3 + 1] + 0.114 * rgb[i * 3 + 2];
        double mean = luma.Average(), edges = 0;
        for (var i = 0; i < luma.Length; i++)
        {
            // The right neighbour is skipped in the last column and the lower neighbour in the
            // last row, so no difference wraps or runs past the array.
            if (i % Width < Width - 1) edges += Math.Abs(luma[i + 1] - luma[i]);
            if (i + Width < luma.Length) edges += Math.Abs(luma[i + Width] - luma[i]);
        }
        // Scaling: mean luma /2.55 maps 0–255 to 0–100; a standard deviation of 127.5 maps to 100;
        // mean edge per pixel /0.64 is capped at 100; the mean absolute byte change from the
        // previous frame /2.55 is 0 for the first frame.
        double[] signals =
        [
            mean / 2.55,
            Math.Min(100, Math.Sqrt(luma.Average(v => (v - mean) * (v - mean))) / 1.275),
            Math.Min(100, edges / luma.Length / 0.64),
            previous is null ? 0 : rgb.Zip(previous, (a, b) => Math.Abs(a - b)).Average() / 2.55
        ];
        // The score averages only brightness, contrast and sharpness; frame change does not affect
        // it.
        return new QualityPoint(timeUs, signals.Take(3).Average(), rgb, signals);
    }

    private static List<QualitySegment> Segments(List<QualityPoint> points)
    {
        var segments = new List<QualitySegment>();
        // Each low point starts a run that extends while the following points stay below
        // Threshold. Example: scores 30, 35, 50 at 0, 0.5 and 1 s give one segment from 0 to
        // 1,000,000 µs.
        for (var first = 0; first < points.Count; first++)
        {
            if (points[first].Score >= Threshold) continue;
            var last = first;
            while (last + 1 < points.Count && points[last + 1].Score < Threshold) last++;
            var run = points.GetRange(first, last - first + 1);
            // The run is labelled by whichever of the first three signals has the smallest total
            // over it; on a tie MinBy keeps the lowest index.
            var weakest = Enumerable.Range(0, 3).MinBy(signal => run.Sum(point => point.Signals[signal]));
            segments.Add(new QualitySegment(Signals[weakest], points[first].TimeUs, points[last].TimeUs + FrameUs));
            // Jumping to the run's end stops the loop from starting a second segment inside the
            // same run.
            first = last;
        }
        return segments;
    }

    /// <summary>
    /// The change signal skips the first point, whose change is always 0; with a single point that
    /// leaves no values, and Mean gives null.
    /// </summary>
    private static List<ReportBar> Bars(List<QualityPoint> points) =>
    [
        .. Signals.Select((name, signal) => new ReportBar(name, Mean(points.Skip(signal == 3 ? 1 : 0).Select(point => point.Signals[signal])), MainForm.Teal, "")),
        new ReportBar("综合评分", Mean(points.Select(point => point.Score)), MainForm.Ink, "")
    ];

    private static double? Mean(IEnumerable<double> values) => values.Any() ? values.Average() : null;
}
