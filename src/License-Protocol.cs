/*
 * Issues and checks license tokens tied to one machine code. IssueUntil serializes the claims to
 * JSON, encrypts them with AES-GCM under a key hashed from the machine code, with the product
 * string as associated data, then packs the bytes as URL-safe base64 and signs them with RSA-PSS
 * over SHA-256. Verify accepts the dotted token or a JSON envelope, checks the signature before
 * decrypting with the same machine-derived key, then checks the claims, the clock and the expiry.
 * Verify compares the machine exactly, so callers must pass the trimmed, upper-case form that
 * issuing stores.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TiktokLicensing;

public sealed record LicenseClaims(string Product, string LicenseId, string Machine, string Owner, long IssuedAt, long? ExpiresAt);
public sealed record LicenseEnvelope(int Version, string Data, string Signature);

public static class LicenseProtocol
{
    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    public const string Product = "tiktok-video-lab";

    /// <summary>
    /// URL-safe base64 without padding: two bytes give "AAA=", which becomes "AAA".
    /// </summary>
    public static string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string data)
    {
        var base64 = data.Replace('-', '+').Replace('_', '/');
        // Restores the padding by rounding up to a multiple of four: a length of 3 becomes 4, so
        // one '=' is added back.
        return Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '='));
    }

    public static bool ValidMachine(string machine) => Regex.IsMatch(machine, "^TK-[A-F0-9]{8}(-[A-F0-9]{8}){3}$");

    private static byte[] DeviceKey(string machine) => SHA256.HashData(Encoding.UTF8.GetBytes("tiktok-license-v1|" + machine));

    /// <summary>
    /// Zero days means no expiry; days is passed on only for its range check.
    /// </summary>
    public static string Issue(RSA signer, string machine, string owner, int days) =>
        IssueUntil(signer, machine, owner, days == 0 ? null : DateTimeOffset.UtcNow.AddDays(days), days);

    /// <summary>
    /// Here days is used only for validation, so a caller that passes an explicit expiry still gets
    /// the 0 to 36500 range check on the default of 365.
    /// </summary>
    public static string IssueUntil(RSA signer, string machine, string owner, DateTimeOffset? expiresAt, int days = 365)
    {
        machine = machine.Trim().ToUpperInvariant();
        if (!ValidMachine(machine)) throw new ArgumentException("机器码格式不正确，请复制完整机器码。");
        if (string.IsNullOrWhiteSpace(owner) || owner.Length > 120) throw new ArgumentException("客户名称应为1至120个字符。");
        if (days is < 0 or > 36500) throw new ArgumentException("有效天数应为0至36500，0表示永久。");
        var now = DateTimeOffset.UtcNow;
        if (expiresAt is { } e && e <= now) throw new ArgumentException("到期时间必须晚于当前时间。");

        var claims = new LicenseClaims(Product, Guid.NewGuid().ToString("N"), machine, owner.Trim(), now.ToUnixTimeSeconds(),
            expiresAt?.ToUnixTimeSeconds());
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = JsonSerializer.SerializeToUtf8Bytes(claims, JsonOptions);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(DeviceKey(machine), 16);
        aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(Product));
        // The layout is a 12-byte nonce, then ciphertext of the same length as the JSON, then a
        // 16-byte tag; Verify splits it at these offsets.
        var payload = (byte[])[.. nonce, .. cipher, .. tag];
        var data = Encode(payload);
        var sig = signer.SignData(Encoding.ASCII.GetBytes("TKL1." + data), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return $"TKL1.{data}.{Encode(sig)}";
    }

    public static LicenseClaims Verify(string token, RSA verifier, string machine, DateTimeOffset? at = default)
    {
        // The size limit applies before trimming, so surrounding whitespace counts toward the 32
        // KB.
        if (token.Length > 32 * 1024) throw new ArgumentException("授权文件过大。");
        token = token.Trim().TrimStart('\uFEFF');
        LicenseEnvelope env;
        if (token.StartsWith("TKL1.", StringComparison.Ordinal))
        {
            var parts = token.Split('.');
            // A signature or data segment containing a dot would give more than three parts and is
            // rejected.
            if (parts.Length != 3) throw new ArgumentException("授权码格式无效。");
            env = new(1, parts[1], parts[2]);
        }
        else env = JsonSerializer.Deserialize<LicenseEnvelope>(token, JsonOptions) ?? throw new ArgumentException("授权文件为空。");
        if (env.Version != 1 || string.IsNullOrEmpty(env.Data) || string.IsNullOrEmpty(env.Signature))
            throw new ArgumentException("授权文件格式无效。");
        // The signature covers the "TKL1." prefix plus the base64 text, so an envelope's Data must
        // keep the exact text that was signed.
        if (!verifier.VerifyData(Encoding.ASCII.GetBytes("TKL1." + env.Data), Decode(env.Signature), HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss)) throw new CryptographicException("授权签名无效。");

        var data = Decode(env.Data);
        // Requires at least one byte of ciphertext after the 28 bytes of nonce and tag.
        if (data.Length < 12 + 16 + 1) throw new CryptographicException("授权数据不完整。");
        var plain = new byte[data.Length - 28];
        using var aes = new AesGcm(DeviceKey(machine), 16);
        aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plain.Length), data.AsSpan(12 + plain.Length, 16), plain,
            Encoding.UTF8.GetBytes(Product));
        var claims = JsonSerializer.Deserialize<LicenseClaims>(plain, JsonOptions) ?? throw new CryptographicException("授权数据无效。");
        var now = (at ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        if (claims.Product != Product || claims.Machine != machine || !ValidMachine(machine) || string.IsNullOrWhiteSpace(claims.LicenseId)
            || string.IsNullOrWhiteSpace(claims.Owner))
            throw new CryptographicException("授权与当前机器不匹配。");
        // An issue time up to 300 seconds in the future is allowed as clock skew.
        if (claims.IssuedAt > now + 300) throw new CryptographicException("请校准系统时间后重试。");
        if (claims.ExpiresAt is { } expires && (expires <= now || expires <= claims.IssuedAt))
            throw new CryptographicException("授权已到期。");
        return claims;
    }
}
