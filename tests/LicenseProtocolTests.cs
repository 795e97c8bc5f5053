/*
 * xUnit tests of LicenseProtocol with a test-only RSA key. A licence issued for a fixed machine
 * code must verify both as a token and as a JSON envelope. It must be refused for another machine,
 * after expiry, or with data or signature altered. The tests also check Issue's argument checks
 * and verify a fixed token against a given public key.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using TiktokLicensing;
using Xunit;

namespace TiktokVideoLab.Tests;

public sealed class LicenseProtocolTests
{
    private const string Machine = "TK-0123ABCD-4567EF01-89ABCDEF-13579BDF";
    private static readonly RSA Vendor = NewKey();

    internal static RSA NewKey()
    {
        // This runs the module initializers of the assembly holding LicenseProtocol, so any
        // algorithm registration they make is in place before RSA.Create resolves its name.
        RuntimeHelpers.RunModuleConstructor(typeof(LicenseProtocol).Module.ModuleHandle);
        return RSA.Create();
    }

    /// <summary>
    /// Exactly one character of the base64url text changes: an 'A' at index 20 becomes 'B', and any
    /// other character becomes 'A'.
    /// </summary>
    private static string Flip(string text) => text.Substring(0, 20) + (text[20] == 'A' ? 'B' : 'A') + text.Substring(21);

    [Fact]
    public void IssuedLicenceVerifiesAsTokenAndAsJsonEnvelope()
    {
        var token = LicenseProtocol.Issue(Vendor, Machine, "测试客户", 365);
        var parts = token.Split('.');
        // parts[0] is the TKL1 prefix; the envelope carries only the other two parts, with version
        // 1.
        var envelope = JsonSerializer.Serialize(new LicenseEnvelope(1, parts[1], parts[2]), LicenseProtocol.JsonOptions);
        foreach (var form in new[] { token, envelope })
        {
            var claims = LicenseProtocol.Verify(form, Vendor, Machine);
            Assert.Equal((Machine, "测试客户"), (claims.Machine, claims.Owner));
            // The expiry was fixed inside Issue, before UtcNow is read here, so the difference is
            // at most 0 and allows up to a minute of slow test run.
            Assert.InRange(claims.ExpiresAt!.Value - DateTimeOffset.UtcNow.AddDays(365).ToUnixTimeSeconds(), -60, 0);
        }
    }

    [Fact]
    public void VerifyRefusesAnotherMachineExpiryAlteredDataAndAlteredSignature()
    {
        var token = LicenseProtocol.Issue(Vendor, Machine, "测试客户", 1);
        var parts = token.Split('.');
        Assert.Throws<CryptographicException>(() => LicenseProtocol.Verify(token, Vendor, "TK-00000000-00000000-00000000-00000000"));
        Assert.Equal("授权已到期。", Assert.Throws<CryptographicException>(
            () => LicenseProtocol.Verify(token, Vendor, Machine, DateTimeOffset.UtcNow.AddDays(2))).Message);
        // Altering either the data part or the signature part must give the same signature error.
        foreach (var altered in new[] { $"TKL1.{Flip(parts[1])}.{parts[2]}", $"TKL1.{parts[1]}.{Flip(parts[2])}" })
            Assert.Equal("授权签名无效。", Assert.Throws<CryptographicException>(() => LicenseProtocol.Verify(altered, Vendor, Machine)).Message);
    }

    /// <summary>
    /// Each row breaks exactly one argument: a truncated machine code, a blank owner, negative days
    /// or too many days.
    /// </summary>
    [Theory]
    [InlineData("TK-0123ABCD", "测试客户", 365)]
    [InlineData(Machine, " ", 365)]
    [InlineData(Machine, "测试客户", -1)]
    [InlineData(Machine, "测试客户", 36501)]
    public void IssueRefusesMalformedMachineEmptyOwnerAndDaysOutOfRange(string machine, string owner, int days) =>
        Assert.Throws<ArgumentException>(() => LicenseProtocol.Issue(Vendor, machine, owner, days));

    [Fact]
    public void LicenceMadeByDotNetsOwnAesGcmAndPssVerifies()
    {
        using var vendor = NewKey();
        vendor.ImportFromPem("""
            -----BEGIN PUBLIC KEY-----
            MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA4JECL1VWarIpKkwzykp0
            CZForUT2brjRawHXZhjzzxStgup3VKJuMzb7be+gYls2Jd69d3kJe+ikAypweR6m
            IWfpvsHTA8cfDXjSGMjNeLnEJiz28iWU1TWOyUwQeNtwXYxlWqc1Y4GDEgp3OdLo
            RuQ0e1Qqe5LBU9UrC/Gh8taO9GmFvd+XRd9UB0QAAOtMGqwt3KBTFXqQ+/2C9z49
            LluDWO7l2aoM8qfW9b+4q0zCdBHyVA4XtwCBtFE3SUnSOsrI+FQ/pefnznqZ4txn
            9JZ2zwgOsNGlqrQav/BksNbgW15caz+rjOReoURt07XcS+jeNERMnYVObpYJKXHm
            awIDAQAB
            -----END PUBLIC KEY-----
            """);
        // This fixed token was issued with an owner and no expiry; it checks that the PSS and GCM
        // code used here accepts a licence made elsewhere.
        var claims = LicenseProtocol.Verify("TKL1.-qA7tqC6uGFfbooGR4MirdcuaQVpHeimffkJE8n1k66E6CRNSstkqeGkcPvS4AoK6mjWRwFlzCTbJTbmo90ixbL3NDxuuK78FarrAxPyxHV_SDa-oMUaWB4buuSG4DFANwoHEktQDA5zFLs6Jxkk6k9SAesiBuvjRPxO-RiAcSX6ZRMNavGwKW1icT3FXi_wpnx7_kdsrq26YPHxEYJV1RvAcXdc4u0kubSWRKSbjNMNjVipKVMpHw0cQGgk1UrxlF3b2hM5jbUjbl7Aq4_is80aVyUfRIobWOZeXGwmEzxvPR4BQus.twvbJomPbL7cgVxYbYrJGt2Zi6oQtQgYh52ZpbeJjHyw_VEEDR0YzV0rl8PQuhGMesaHbtWvGzspPG8vQNlQ_nZfkjMa0eCpD-SP5cDpAStGiM0SrH_J7RxWhOJ8U_5ljGTqwZwm6GW1evwnSKYT3NtOEK3aFCxx8XLMmDjHsuXX0jLrKpNXJ0nUFg-IhhGaXuVFTu8BiU8guGoERXpkZGuRCfeb6fgbOTGoQgUPQ7CjCU9n1ff56-ZjemQ80Ev-EiHODQ92tupaUf_NC8uyJaA8MtGp9nKPy3XEi2gNu7iJqRijq2uOHUgBNMaS0YtIsDR-qYCV577Ck--iqCYL_w",
            vendor, Machine);
        Assert.Equal(("测试客户", (long?)null), (claims.Owner, claims.ExpiresAt));
    }
}
