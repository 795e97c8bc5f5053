/*
 * Draws a horizontal bar chart and handles licensing on the local machine. It checks a bundled
 * demo video against an embedded SHA-256, builds a machine code from the Windows machine GUID and
 * the system volume serial, and verifies signed tokens against that code and TrustedTime. Both
 * IsRegisteredAt and InstallAt go through Validate, so a token is stored only after it verifies.
 * InstallAt also writes a protected receipt beside the license, and RegisteredAt reads that
 * receipt back.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using TiktokLicensing;

namespace TiktokVideoLab;

internal sealed record ReportBar(string Label, double? Value, Color Color, string Suffix);

internal sealed class ReportBars : Control
{
    private List<ReportBar> rows = [];
    private double max = 1;
    public ReportBars() { DoubleBuffered = true; AccessibleName = "视频分析横向柱形图"; }
    /// <summary>
    /// Keeps the caller's list reference instead of a copy, and Invalidate schedules the repaint
    /// that uses the new rows and ceiling.
    /// </summary>
    public void UpdateBars(List<ReportBar> bars, double ceiling) { rows = bars; max = ceiling; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (rows.Count == 0) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var label = new SolidBrush(Color.FromArgb(36, 66, 73));
        using var track = new SolidBrush(Color.FromArgb(217, 232, 233));
        float rowHeight = (Height - 4f) / rows.Count;
        // The bar start is a third of the width, clamped to 68–112 px. At width 300 the bar starts
        // at 100 and is 135 px wide; at width 150 it starts at 68 and is only 17 px wide.
        int barX = Math.Clamp(Width / 3, 68, 112);
        int barWidth = Math.Max(1, Width - barX - 65);
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            float y = 2 + rowHeight * index;
            g.DrawString(row.Label, Font, label, 1, y);
            // The value is shown with at most one decimal in invariant culture. A null value shows
            // a dash, and only the empty track is drawn for it.
            string value = row.Value is { } samples ? samples.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + row.Suffix : "—";
            var measured = g.MeasureString(value, Font);
            g.DrawString(value, Font, label, Width - measured.Width - 3, y);
            g.FillRectangle(track, barX, y + 5, barWidth, 9);
            if (row.Value is { } sample)
            {
                using var fill = new SolidBrush(row.Color);
                // The fill length is sample/max clamped to 0–1, so a value of 45 with a ceiling of
                // 90 fills half the track, and values above the ceiling fill all of it.
                g.FillRectangle(fill, barX, y + 5, barWidth * (float)Math.Clamp(sample / max, 0, 1), 9);
            }
        }
    }
}

internal static class LicenseAccess
{
    /// <summary>
    /// Returns true only when the path resolves, case-insensitively, to examples/demo.mp4 under the
    /// app directory and that file's hex SHA-256 equals the embedded text. Any exception gives
    /// false.
    /// </summary>
    internal static bool IsDemoFile(string path)
    {
        try
        {
            string demo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "examples", "demo.mp4"));
            if (!Path.GetFullPath(path).Equals(demo, StringComparison.OrdinalIgnoreCase)) return false;
            using var resource = typeof(LicenseAccess).Assembly.GetManifestResourceStream("demo-sha256.txt")!;
            using var reader = new StreamReader(resource);
            using var file = File.OpenRead(demo);
            return Convert.ToHexString(SHA256.HashData(file)).Equals(reader.ReadToEnd().Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}

internal static class LicenseClient
{
    /// <summary>
    /// The activation receipt lives next to this path, with ".receipt" appended.
    /// </summary>
    internal static string StoragePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "tiktok-video-lab-licensed", "tiktok.license");

    internal static string MachineCode()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var crypto = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        string guid = crypto?.GetValue("MachineGuid") as string ?? throw new InvalidOperationException("无法读取机器标识。");
        // Appending "/" lets GetPathRoot return the drive root of the system directory, such as
        // "C:\". Only the volume serial is used from this call.
        if (!GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory + "/"), null, 0, out uint volume, out _, out _, null, 0)) throw new InvalidOperationException("无法读取系统卷标识。");
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"tiktok-device-v1|{guid.ToLowerInvariant()}|{volume:X8}")));
        // Takes the first 32 hex characters of the digest in four groups of 8, giving the form
        // TK-XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX.
        return "TK-" + string.Join("-", Enumerable.Range(0, 4).Select(i => digest.Substring(i * 8, 8)));
    }

    internal static LicenseClaims Validate(string token)
    {
        using var rsa = RSA.Create();
        using var resource = typeof(LicenseClient).Assembly.GetManifestResourceStream("license-public-key.pem")!;
        using var reader = new StreamReader(resource);
        rsa.ImportFromPem(reader.ReadToEnd());
        // Whatever LicenseProtocol.Verify throws reaches the callers, which either turn it into a
        // message or let it escape.
        return LicenseProtocol.Verify(token, rsa, MachineCode(), TrustedTime.Now());
    }

    internal static bool IsRegistered(out string message) => IsRegisteredAt(StoragePath, out message);

    internal static bool IsRegisteredAt(string path, out string message)
    {
        try
        {
            var file = new FileInfo(path);
            // Files over 32768 bytes are rejected before reading and end in the generic
            // invalid-license message.
            if (file.Length > 32768) throw new ArgumentException("授权文件过大。");
            var claims = Validate(File.ReadAllText(path));
            message = claims.Owner + (claims.ExpiresAt is { } expires ? " · 授权至 " + DateTimeOffset.FromUnixTimeSeconds(expires).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : " · 永久授权");
            return true;
        }
        catch (FileNotFoundException) { message = "请注册后使用 tiktok 视频分析台。"; }
        catch (DirectoryNotFoundException) { message = "请注册后使用 tiktok 视频分析台。"; }
        catch (Exception) { message = "授权无效、已到期或与本机不匹配，请重新导入。"; }
        return false;
    }

    internal static void Install(string token) => InstallAt(token, StoragePath);

    internal static void InstallAt(string token, string path)
    {
        // Validation comes first, so a bad token leaves both the receipt and the license file
        // untouched.
        var claims = Validate(token);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var receiptPath = path + ".receipt";
        long registered = TrustedTime.Now().ToUnixTimeSeconds();
        if (File.Exists(receiptPath))
        {
            // A readable earlier receipt keeps its original registration time. A
            // CryptographicException falls back to the current trusted time, and other errors
            // propagate.
            try { registered = LocalProtection.Read<ActivationReceipt>(receiptPath).RegisteredAt; } catch (CryptographicException) { }
        }
        LocalProtection.Save(receiptPath, new ActivationReceipt(claims.LicenseId, registered));
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The token is written without a BOM to a uniquely named temp file and then moved over the
        // target. The finally block removes the temp file if the move did not happen.
        try { File.WriteAllText(temp, token, new UTF8Encoding(false)); File.Move(temp, path, overwrite: true); } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static DateTimeOffset? RegisteredAt()
    {
        // Returns null for any failure, including a missing or unreadable receipt.
        try { return DateTimeOffset.FromUnixTimeSeconds(LocalProtection.Read<ActivationReceipt>(StoragePath + ".receipt").RegisteredAt); }
        catch { return null; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string? root, StringBuilder? name, int nameSize,
        out uint serial, out uint maxComponent, out uint flags, StringBuilder? fileSystem, int fileSystemSize);
}

internal sealed record ActivationReceipt(string LicenseId, long RegisteredAt);

internal sealed record QualityPoint(long TimeUs, double Score, byte[] Colors, double[] Signals);
internal sealed record QualitySegment(string Key, long Begin, long End);
