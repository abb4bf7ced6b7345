// Stand-in for the .NET 8 cryptography that net48 and Mono lack (AesGcm, ECDiffieHellman with
// SubjectPublicKeyInfo, HKDF, RSA.ImportFromPem); built on BouncyCastle, only what Verbindung.cs and
// Lizenz.cs call.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    private readonly byte[] schluessel;
    private readonly int tagLaenge;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        schluessel = (byte[])key.Clone();
        tagLaenge = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag)
    {
        // BouncyCastle hängt das Tag an den Geheimtext an.
        var aus = Lauf(true, nonce, plaintext.ToArray());
        aus.AsSpan(0, ciphertext.Length).CopyTo(ciphertext);
        aus.AsSpan(ciphertext.Length).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
    {
        var ein = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(ein);
        tag.CopyTo(ein.AsSpan(ciphertext.Length));
        try { Lauf(false, nonce, ein).CopyTo(plaintext); }
        catch (InvalidCipherTextException e) { throw new CryptographicException(e.Message, e); }
    }

    private byte[] Lauf(bool verschluesseln, ReadOnlySpan<byte> nonce, byte[] ein)
    {
        var c = new GcmBlockCipher(new AesEngine());
        c.Init(verschluesseln, new AeadParameters(new KeyParameter(schluessel), tagLaenge * 8, nonce.ToArray()));
        var aus = new byte[c.GetOutputSize(ein.Length)];
        c.DoFinal(aus, c.ProcessBytes(ein, 0, ein.Length, aus, 0));
        return aus;
    }

    public void Dispose() => Array.Clear(schluessel, 0, schluessel.Length);
}

internal sealed class ECDiffieHellmanPublicKey
{
    internal ECPublicKeyParameters Schluessel { get; }
    internal ECDiffieHellmanPublicKey(ECPublicKeyParameters schluessel) => Schluessel = schluessel;

    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Schluessel).GetDerEncoded();
}

internal sealed class ECDiffieHellman : IDisposable
{
    private AsymmetricKeyParameter? privat;
    public ECDiffieHellmanPublicKey PublicKey { get; private set; } = null!;

    /// <summary>Ohne Schlüssel, nur zum Importieren eines öffentlichen.</summary>
    public static ECDiffieHellman Create() => new();

    public static ECDiffieHellman Create(ECCurve curve)
    {
        var g = new ECKeyPairGenerator();
        g.Init(new ECKeyGenerationParameters(new DerObjectIdentifier(curve.Oid.Value), new SecureRandom()));
        var paar = g.GenerateKeyPair();
        return new() { privat = paar.Private, PublicKey = new((ECPublicKeyParameters)paar.Public) };
    }

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        using var s = new Asn1InputStream(source.ToArray());
        var info = SubjectPublicKeyInfo.GetInstance(s.ReadObject());
        bytesRead = info.GetDerEncoded().Length;
        PublicKey = new((ECPublicKeyParameters)PublicKeyFactory.CreateKey(info));
        privat = null;
    }

    /// <summary>Wie .NET: Hash der X-Koordinate des gemeinsamen Punkts.</summary>
    public byte[] DeriveKeyFromHash(ECDiffieHellmanPublicKey otherPartyPublicKey, HashAlgorithmName hashAlgorithm)
    {
        var a = new ECDHBasicAgreement();
        a.Init(privat);
        var x = BigIntegers.AsUnsignedByteArray(a.GetFieldSize(), a.CalculateAgreement(otherPartyPublicKey.Schluessel));
        return CryptographicOperations.HashData(hashAlgorithm, x);
    }

    public void Dispose() => privat = null;
}

internal static class HKDF
{
    /// <summary>RFC 5869.</summary>
    public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength,
        byte[]? salt = null, byte[]? info = null)
    {
        var g = new HkdfBytesGenerator(DigestUtilities.GetDigest(hashAlgorithmName.Name));
        g.Init(new HkdfParameters(ikm, salt, info));
        var aus = new byte[outputLength];
        g.GenerateBytes(aus, 0, outputLength);
        return aus;
    }
}

internal static class RsaPem
{
    /// <summary>Nur "PUBLIC KEY" (SubjectPublicKeyInfo).</summary>
    public static void ImportFromPem(this RSA rsa, string pem) =>
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters(
            (RsaKeyParameters)new PemReader(new StringReader(pem)).ReadObject()));
}
