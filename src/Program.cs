/*
 * Keeps local state encrypted for the current Windows user and decides at startup whether the main
 * window opens as licensed. LocalProtection serializes a value to JSON and encrypts it with DPAPI
 * before writing, and reverses both steps when reading. Main first refreshes TrustedTime, then
 * asks LicenseClient whether a license is installed. If none is, it shows RegistrationForm, and
 * that dialog's result decides whether the program exits or which licensed flag and message
 * MainForm receives.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace TiktokVideoLab;

// 本机受保护的状态。其他 Windows 用户无法解密。
internal static class LocalProtection {
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description,
        nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description,
        nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint pointer);
    [StructLayout(LayoutKind.Sequential)] private struct Blob { public int Size; public nint Data; }

    /// <summary>
    /// Copies the managed bytes into unmanaged memory, runs DPAPI in the chosen direction, and
    /// copies the result back. Flag 0x01 forbids any UI prompt. The input buffer is freed with
    /// FreeHGlobal because it came from AllocHGlobal, while DPAPI's output is released with
    /// LocalFree. A failed call becomes a CryptographicException.
    /// </summary>
    internal static byte[] Transform(byte[] bytes, bool encrypt) {
        var input = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        Blob output = default;
        try {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            bool ok = encrypt
                ? CryptProtectData(ref input, null, 0, 0, 0, 0x01, out output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 0x01, out output);
            if (!ok) throw new CryptographicException("本机加密记录无法验证。");
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        } finally {
            Marshal.FreeHGlobal(input.Data);
            // The output pointer stays zero when the call fails before allocating, so there is
            // nothing to free then.
            if (output.Data != 0) LocalFree(output.Data);
        }
    }

    /// <summary>
    /// The data is written to a uniquely named temp file next to the target and then moved over it
    /// with overwrite, so the target is replaced in one step. If the write or move fails, the
    /// finally block removes the leftover temp file.
    /// </summary>
    internal static void Save<T>(string path, T value) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(temp, Transform(JsonSerializer.SerializeToUtf8Bytes(value), true));
            File.Move(temp, path, true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Decryption runs before JSON parsing. A record that deserializes to null, such as the literal
    /// null, is reported as a CryptographicException like any other unreadable record.
    /// </summary>
    internal static T Read<T>(string path) {
        return JsonSerializer.Deserialize<T>(Transform(File.ReadAllBytes(path), false))
            ?? throw new CryptographicException();
    }
}

internal static class Program {
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // An InvalidOperationException from the time refresh is swallowed so that startup
        // continues and the license check still runs.
        try { TrustedTime.RefreshAsync().GetAwaiter().GetResult(); } catch (InvalidOperationException) { }
        bool licensed = LicenseClient.IsRegistered(out var message);
        if (!licensed) {
            using var registration = new RegistrationForm(message);
            // Cancel ends the program. Retry, from the demo link, leaves licensed false. OK means
            // a license was installed, and the check runs again to get its current message.
            var result = registration.ShowDialog();
            if (result == DialogResult.Cancel) return;
            licensed = result == DialogResult.OK && LicenseClient.IsRegistered(out message);
        }
        Application.Run(new MainForm(licensed, message));
    }
}
