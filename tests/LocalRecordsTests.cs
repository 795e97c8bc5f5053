/*
 * Tests of the licence and clock records kept on disk. Each test instance points LicenseClient and
 * TrustedTime at a new temp folder, which Dispose deletes. The shared collection runs these tests
 * one at a time, because they set static paths. They cover machine-code stability, detection of an
 * altered record, the 24-hour limit on the time anchor, the message for a missing licence and
 * refusal of a foreign signature.
 */
using System.Security.Cryptography;
using TiktokLicensing;
using Xunit;

namespace TiktokVideoLab.Tests;

[Collection("local records")]
public sealed class LocalRecordsTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public LocalRecordsTests()
    {
        LicenseClient.StoragePath = Path.Combine(folder, "tiktok.license");
        TrustedTime.StorePath = Path.Combine(folder, "trusted-time.dat");
    }

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// This writes an anchor with the current wall time and a tick value tickAge milliseconds in
    /// the past, as if the anchor had been recorded that long ago.
    /// </summary>
    private static void SaveClock(long tickAge)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        LocalProtection.Save(TrustedTime.StorePath, new ClockAnchor(now, Environment.TickCount64 - tickAge, now, "test"));
    }

    [Fact]
    public void MachineCodeIsValidAndStable()
    {
        var code = LicenseClient.MachineCode();
        Assert.True(LicenseProtocol.ValidMachine(code));
        Assert.Equal(code, LicenseClient.MachineCode());
    }

    [Fact]
    public void ProtectedRecordRoundTripsAndAlteredFileIsRefused()
    {
        var path = Path.Combine(folder, "receipt");
        LocalProtection.Save(path, new ActivationReceipt("id", 42));
        Assert.Equal(new ActivationReceipt("id", 42), LocalProtection.Read<ActivationReceipt>(path));
        var bytes = File.ReadAllBytes(path);
        // Flipping one bit in the middle of the file must make Read throw rather than return
        // altered data.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<CryptographicException>(() => LocalProtection.Read<ActivationReceipt>(path));
    }

    [Fact]
    public void TrustedTimeNeedsARecordFromTheLast24Hours()
    {
        Assert.Throws<InvalidOperationException>(() => TrustedTime.Now());
        SaveClock(0);
        Assert.InRange((TrustedTime.Now() - DateTimeOffset.UtcNow).TotalSeconds, -5, 5);
        // An anchor 25 hours old is past the 24-hour limit, so Now must throw again.
        SaveClock((long)TimeSpan.FromHours(25).TotalMilliseconds);
        Assert.Throws<InvalidOperationException>(() => TrustedTime.Now());
    }

    [Fact]
    public void MissingLicenceAsksForRegistration()
    {
        Assert.False(LicenseClient.IsRegisteredAt(LicenseClient.StoragePath, out var message));
        Assert.Equal("请注册后使用 tiktok 视频分析台。", message);
    }

    [Fact]
    public void InstallRefusesALicenceNotSignedByTheVendor()
    {
        // A fresh anchor is saved first, so trusted time is available during the install.
        SaveClock(0);
        // This key is newly generated and not the vendor's, so the signature check fails, and no
        // licence file may be left behind.
        using var key = LicenseProtocolTests.NewKey();
        var token = LicenseProtocol.Issue(key, LicenseClient.MachineCode(), "测试客户", 365);
        Assert.Equal("授权签名无效。", Assert.Throws<CryptographicException>(() => LicenseClient.InstallAt(token, LicenseClient.StoragePath)).Message);
        Assert.False(File.Exists(LicenseClient.StoragePath));
    }
}
