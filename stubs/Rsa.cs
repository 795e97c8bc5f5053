// Stand-in for two .NET 8 RSA members that net48 lacks: RSA-PSS signing and verifying (RSACryptoServiceProvider refuses
// RSASignaturePadding.Pss), done by BouncyCastle as .NET does it (MGF1, salt as long as the hash) and given by RSA.Create()
// once the program's assembly is loaded; and rsa.ImportFromPem for a "PUBLIC KEY" PEM.
using System.Runtime.CompilerServices;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

public sealed class PssRsa : RSA
{
    private readonly RSA key = new RSACryptoServiceProvider(2048);

    [ModuleInitializer]
    internal static void Register() => CryptoConfig.AddAlgorithm(typeof(PssRsa), "RSA", "System.Security.Cryptography.RSA");

    public override RSAParameters ExportParameters(bool includePrivateParameters) => key.ExportParameters(includePrivateParameters);
    public override void ImportParameters(RSAParameters parameters) => key.ImportParameters(parameters);

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm) =>
        DigestUtilities.CalculateDigest(hashAlgorithm.Name, data.AsSpan(offset, count).ToArray());

    public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (padding != RSASignaturePadding.Pss) return key.SignHash(hash, hashAlgorithm, padding);
        var signer = Pss(hashAlgorithm, DotNetUtilities.GetRsaKeyPair(ExportParameters(true)).Private, hash);
        return signer.GenerateSignature();
    }

    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (padding != RSASignaturePadding.Pss) return key.VerifyHash(hash, signature, hashAlgorithm, padding);
        try { return Pss(hashAlgorithm, DotNetUtilities.GetRsaPublicKey(ExportParameters(false)), hash).VerifySignature(signature); }
        catch (CryptoException) { return false; }
    }

    private static PssSigner Pss(HashAlgorithmName hashAlgorithm, AsymmetricKeyParameter rsaKey, byte[] hash)
    {
        var signer = PssSigner.CreateRawSigner(new RsaBlindedEngine(), DigestUtilities.GetDigest(hashAlgorithm.Name));
        signer.Init(rsaKey.IsPrivate, rsaKey);
        signer.BlockUpdate(hash, 0, hash.Length);
        return signer;
    }

    protected override void Dispose(bool disposing) { if (disposing) key.Dispose(); base.Dispose(disposing); }
}

internal static class RsaPem
{
    /// <summary>
    /// Only a PEM that BouncyCastle reads as RSA public key parameters works here; a private-key
    /// PEM fails on the cast, while .NET's ImportFromPem also imports private keys.
    /// </summary>
    internal static void ImportFromPem(this RSA rsa, string pem) =>
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaKeyParameters)new PemReader(new StringReader(pem)).ReadObject()));
}
