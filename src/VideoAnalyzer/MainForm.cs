/*
 * Windows Forms window that lets the user pick a video, runs VideoAnalysis.Analyze on a worker
 * thread, and shows the returned report as a bar chart and a list of low-quality segments. The
 * constructor builds a licence prefix once, and Report puts it above every status message. In demo
 * mode the file dialog starts in the examples folder, while Analyze itself refuses any other file.
 */
namespace TiktokVideoLab;

internal sealed class MainForm : Form
{
    internal static readonly Color Ink = Color.FromArgb(24, 49, 54), Teal = Color.FromArgb(21, 75, 72);
    private readonly bool licensed;
    private readonly string licenceLine;
    private readonly ReportBars chart = new() { Dock = DockStyle.Fill };
    private readonly ListBox segments = new()
    {
        Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.FromArgb(247, 249, 249), AccessibleName = "低质量片段"
    };
    private readonly Label status = new() { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(86, 107, 109), UseMnemonic = false };
    private readonly Button open = new()
    {
        Text = "打开视频", Dock = DockStyle.Left, Width = 160, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = Teal,
        ForeColor = Color.White, UseVisualStyleBackColor = false
    };

    internal MainForm(bool licensed, string licence)
    {
        this.licensed = licensed;
        // RegisteredAt gives null when there is no activation date, and that null part is then
        // dropped by OfType<string> on the next line.
        string? activated = LicenseClient.RegisteredAt() is { } at ? "激活于 " + at.LocalDateTime.ToString("yyyy-MM-dd") : null;
        // OfType<string> drops every null part, so only the parts that exist are joined with " ·
        // ".
        licenceLine = string.Join(" · ", new[] { licensed ? licence : "演示模式", activated, TrustedTime.Status }.OfType<string>());
        Text = "tiktok 视频分析台" + (licensed ? "" : " · 演示模式"); Font = new Font("Microsoft YaHei UI", 10F);
        ForeColor = Ink; BackColor = Color.White; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(960, 650); MinimumSize = new Size(720, 560);
        open.FlatAppearance.BorderSize = 0;
        open.Click += (_, _) => OpenVideo();
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(32, 24, 32, 16) };
        // The rows hold the title, the button bar, the chart, the list caption, the list and the
        // status line; the two percent rows split whatever height the absolute rows leave, 55 to
        // 45.
        foreach (var (type, height) in new[] { (SizeType.Absolute, 52), (SizeType.Absolute, 54), (SizeType.Percent, 55),
                     (SizeType.Absolute, 34), (SizeType.Percent, 45), (SizeType.Absolute, 64) })
            content.RowStyles.Add(new RowStyle(type, height));
        content.Controls.Add(new Label { Text = "视频质量分析", Font = new Font(Font.FontFamily, 20F, FontStyle.Bold), Dock = DockStyle.Fill }, 0, 0);
        var bar = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 10) };
        bar.Controls.Add(open);
        content.Controls.Add(bar, 0, 1);
        content.Controls.Add(chart, 0, 2);
        content.Controls.Add(new Label { Text = "低质量片段", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft }, 0, 3);
        content.Controls.Add(segments, 0, 4);
        content.Controls.Add(status, 0, 5);
        Controls.Add(content);
        Report(licensed ? "请打开要分析的视频。" : "可打开示例视频 examples/demo.mp4，注册后可分析其他视频。");
    }

    private void Report(string text, bool error = false)
    {
        // The status label always shows two lines: the licence line, then the message.
        status.Text = licenceLine + "\n" + text;
        status.ForeColor = error ? Color.FromArgb(166, 63, 54) : Color.FromArgb(86, 107, 109);
    }

    private async void OpenVideo()
    {
        using var dialog = new OpenFileDialog { Filter = "视频文件|*.mp4;*.mov;*.mkv;*.avi;*.webm|所有文件|*.*" };
        // Only the dialog's start folder changes here; a file from elsewhere is still refused
        // later, by Analyze.
        if (!licensed) dialog.InitialDirectory = Path.Combine(AppContext.BaseDirectory, "examples");
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var path = dialog.FileName;
        try
        {
            open.Enabled = false; Report("正在分析 " + Path.GetFileName(path) + "…");
            // Task.Run keeps ffmpeg decoding off the UI thread; the code after await resumes on
            // the UI thread, so the controls can be updated directly.
            var report = await Task.Run(() => VideoAnalysis.Analyze(path, licensed));
            // Every signal and the score lie in 0–100, and 100 is passed as the second argument.
            chart.UpdateBars(report.Bars, 100);
            segments.Items.Clear();
            foreach (var segment in report.Segments)
                segments.Items.Add($"{Time(segment.Begin)} – {Time(segment.End)}　{segment.Key}偏低");
            if (report.Segments.Count == 0) segments.Items.Add("未发现低质量片段");
            Report($"{Path.GetFileName(path)} · {report.Points.Count} 帧 · {report.Segments.Count} 个低质量片段");
        }
        catch (Exception error) when (error is InvalidOperationException or IOException) { Report(error.Message, true); }
        finally { if (!IsDisposed) open.Enabled = true; }
    }

    /// <summary>
    /// One tick is 100 ns, so microseconds × 10 gives ticks: 61,500,000 µs becomes "01:01.5"; the
    /// format has no hours field.
    /// </summary>
    private static string Time(long us) => TimeSpan.FromTicks(us * 10).ToString(@"mm\:ss\.f");
}
