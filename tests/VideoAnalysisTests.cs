/*
 * Tests run against examples/demo.mp4 beside the test binaries and need ffmpeg on PATH. One test
 * rewrites the demo file and then restores it, so the tests share the "demo file" collection and
 * do not run in parallel with each other.
 */
using System.Diagnostics;
using Xunit;

namespace TiktokVideoLab.Tests;

[Collection("demo file")]
public sealed class VideoAnalysisTests
{
    private static readonly string Demo = Path.Combine(AppContext.BaseDirectory, "examples", "demo.mp4");

    [Fact]
    public void DemoCheckAcceptsOnlyTheShippedExampleAtItsOwnPath()
    {
        Assert.True(LicenseAccess.IsDemoFile(Demo));
        // A copy under a different folder, with the same relative name and bytes, is refused, so
        // the check depends on location as well as content.
        var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "examples", "demo.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.Copy(Demo, copy);
        Assert.False(LicenseAccess.IsDemoFile(copy));
        File.Delete(copy);
        var original = File.ReadAllBytes(Demo);
        try
        {
            // One extra byte makes the demo check fail, so Analyze in demo mode must refuse the
            // file; finally restores the original bytes even if an assert fails.
            File.WriteAllBytes(Demo, [.. original, 0]);
            Assert.False(LicenseAccess.IsDemoFile(Demo));
            Assert.Throws<InvalidOperationException>(() => VideoAnalysis.Analyze(Demo, licensed: false));
        }
        finally { File.WriteAllBytes(Demo, original); }
    }

    [Fact]
    public void DemoModeAnalysesTheExampleInPointsHalfASecondApart()
    {
        var report = VideoAnalysis.Analyze(Demo, licensed: false);
        Assert.True(report.Points.Count > 2);
        // Point n must be at exactly n × 500,000 µs.
        Assert.All(report.Points.Select((point, index) => point.TimeUs - index * 500_000L), offset => Assert.Equal(0, offset));
        Assert.All(report.Points.SelectMany(point => point.Signals.Append(point.Score)), value => Assert.InRange(value, 0, 100));
        Assert.Equal([.. VideoAnalysis.Signals, "综合评分"], report.Bars.Select(bar => bar.Label));
    }

    [Fact]
    public void BlackClipIsOneLowQualitySegmentOverTheWholeClip()
    {
        var clip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp4");
        // This creates a 3-second black clip. Every frame then has brightness, contrast and
        // sharpness 0, and so a score of 0.
        using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -f lavfi -i color=black:s=128x72:d=3 -pix_fmt yuv420p \"{clip}\"")
                   { UseShellExecute = false })!) ffmpeg.WaitForExit();
        var report = VideoAnalysis.Analyze(clip, licensed: true);
        Assert.All(report.Points, point => Assert.True(point.Score < VideoAnalysis.Threshold));
        // All three signal totals are 0, so MinBy keeps index 0, "亮度"; the segment ends one
        // FrameUs after the last point, at Count × 500,000.
        Assert.Equal(new QualitySegment("亮度", 0, report.Points.Count * 500_000L), Assert.Single(report.Segments));
        File.Delete(clip);
    }
}
