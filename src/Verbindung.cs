/*
 * Sets up an ECDH P-256 key agreement, stretches its secret with HKDF-SHA256 into two 32-byte keys
 * (one per direction), and carries typed messages over a TCP connection or any stream. Each side
 * sends Oeffentlich, calls Ableiten with the peer's key and the same salt inputs, then passes the
 * keys to Verschluesseln. The outgoing key on one side must be the incoming key on the other.
 * Before that call, frames are a type byte, a 4-byte length and the payload. Afterwards, frames
 * are a 4-byte length followed by AES-GCM ciphertext of type byte plus payload, then a 16-byte
 * tag. Writes are serialized by a semaphore.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BriveTia;

/// <summary>
/// Schlüsseltausch über ECDH (P-256) mit HKDF. Für jede Richtung wird ein
/// eigener Schlüssel abgeleitet.
/// </summary>
internal sealed class Schluesseltausch : IDisposable
{
    public byte[] Oeffentlich { get; }

    private readonly ECDiffieHellman ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public Schluesseltausch()
    {
        Oeffentlich = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
    }

    /// <summary>
    /// Both sides must pass the same zufall, schluesselG and schluesselH in the same order, because
    /// their concatenation forms the HKDF salt. Only the info label differs between the two
    /// returned keys.
    /// </summary>
    public (byte[] schluesselG, byte[] schluesselH) Ableiten(byte[] andere,
        byte[] zufall, byte[] schluesselG, byte[] schluesselH)
    {
        using var gegenueber = ECDiffieHellman.Create();
        gegenueber.ImportSubjectPublicKeyInfo(andere, out _);
        // Yields the SHA-256 hash of the raw shared secret, which then serves as the HKDF input
        // key material.
        var geheim = ecdh.DeriveKeyFromHash(gegenueber.PublicKey, HashAlgorithmName.SHA256);
        var salz = zufall.Concat(schluesselG).Concat(schluesselH).ToArray();
        var g = HKDF.DeriveKey(HashAlgorithmName.SHA256, geheim, 32, salz,
            Encoding.ASCII.GetBytes("brivetia gegenstelle->helfer"));
        var h = HKDF.DeriveKey(HashAlgorithmName.SHA256, geheim, 32, salz,
            Encoding.ASCII.GetBytes("brivetia helfer->gegenstelle"));
        // Clears the intermediate secret once both keys exist.
        CryptographicOperations.ZeroMemory(geheim);
        return (g, h);
    }

    public void Dispose() => ecdh.Dispose();
}

/// <summary>
/// Eine Verbindung; nach dem Schlüsseltausch mit AES-GCM verschlüsselt.
/// </summary>
internal sealed class Verbindung : IDisposable
{
    private readonly Stream strom;
    private readonly IDisposable? besitzer;
    private AesGcm? aus;
    private AesGcm? ein;
    /// <summary>
    /// Per-direction message counters that become the GCM nonces. They start at zero and advance
    /// once per frame.
    /// </summary>
    private ulong zaehlerAus;
    private ulong zaehlerEin;
    private readonly SemaphoreSlim schreiben = new(1, 1);
    /// <summary>
    /// Number of urgent senders currently waiting for or holding the write lock, read through
    /// EiligWartet.
    /// </summary>
    private int eiligWartend;

    public string Gegenueber { get; }
    public bool UeberServer { get; }
    public bool Verschluesselt => aus != null;

    public Verbindung(TcpClient tcp)
    {
        tcp.NoDelay = true;
        tcp.SendBufferSize = 128 * 1024;
        tcp.ReceiveBufferSize = 1024 * 1024;
        strom = tcp.GetStream();
        besitzer = tcp;
        Gegenueber = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address.ToString();
    }

    public Verbindung(Stream strom)
    {
        this.strom = strom;
        Gegenueber = "Internet";
        UeberServer = true;
    }

    /// <summary>Wird falsch, sobald Lesen oder Schreiben fehlschlägt.</summary>
    public bool Offen { get; private set; } = true;

    /// <summary>Gerade schreibt niemand auf die Verbindung.</summary>
    public bool Frei => schreiben.CurrentCount > 0;
    public bool EiligWartet => Volatile.Read(ref eiligWartend) > 0;

    /// <summary>Erst der Schlüsseltausch, dann verschlüsselte Verbindung.</summary>
    public void Verschluesseln(byte[] schluesselAus, byte[] schluesselEin)
    {
        // 16 is the tag size in bytes, matching the 16-byte tag slice used in Senden and Lesen.
        aus = new AesGcm(schluesselAus, 16);
        ein = new AesGcm(schluesselEin, 16);
    }

    /// <summary>Die Nonce ist der Zählerstand der Richtung: fortlaufend, ohne Zufall,
    /// ohne Zeitstempel.</summary>
    private static byte[] Nonce(ulong n)
    {
        // Bytes 0 to 3 stay zero and bytes 4 to 11 hold the counter in host byte order. For
        // example, counter 1 on a little-endian host sets only byte 4. Both sides must count
        // frames identically, so any lost or extra frame makes decryption fail.
        var bs = new byte[12];
        BitConverter.TryWriteBytes(bs.AsSpan(4), n);
        return bs;
    }

    public async Task Senden(Art art, byte[] inhalt)
    {
        if (!Offen) return;
        bool eilig = art is not (Art.Bild or Art.DateiTeil or Art.Ton);
        // Alles außer Bild, Dateiteil und Ton meldet, dass es auf die Verbindung wartet,
        // damit die Massendaten ihm den Vortritt lassen können.
        if (eilig) Interlocked.Increment(ref eiligWartend);
        // The counter drops again as soon as the wait ends or throws, so EiligWartet counts only
        // senders not yet holding the lock.
        try { await schreiben.WaitAsync(); }
        finally { if (eilig) Interlocked.Decrement(ref eiligWartend); }
        try
        {
            if (aus == null)
            {
                var kopf = new byte[5];
                kopf[0] = (byte)art;
                BitConverter.TryWriteBytes(kopf.AsSpan(1), inhalt.Length);
                await strom.WriteAsync(kopf);
                await strom.WriteAsync(inhalt);
            }
            else
            {
                // Länge, verschlüsselter Inhalt und Tag gehen in einem Schreibauftrag hinaus.
                var klar = new byte[1 + inhalt.Length];
                klar[0] = (byte)art;
                inhalt.CopyTo(klar, 1);
                var stoss = new byte[4 + klar.Length + 16];
                // The prefix counts the type byte, payload and tag but not itself. A 10-byte
                // payload gives klar of 11, prefix 27 and 31 bytes written.
                BitConverter.TryWriteBytes(stoss.AsSpan(0, 4), klar.Length + 16);
                // The counter advances under the write lock, so no two frames share a nonce.
                aus.Encrypt(Nonce(zaehlerAus++), klar, stoss.AsSpan(4, klar.Length),
                    stoss.AsSpan(4 + klar.Length, 16));
                await strom.WriteAsync(stoss);
            }
            await strom.FlushAsync();
        }
        catch { Offen = false; }
        finally { schreiben.Release(); }
    }

    public Task Senden(Art art, string text) => Senden(art, Encoding.UTF8.GetBytes(text));

    /// <summary>Liest eine Nachricht; bei einem Fehler ist die Verbindung nicht mehr offen
    /// und das Ergebnis null.</summary>
    public async Task<(Art Art, byte[] Nutzdaten)?> Lesen(CancellationToken ct = default)
    {
        try
        {
            if (ein == null)
            {
                var kopf = new byte[5];
                await strom.ReadExactlyAsync(kopf, ct);
                var laenge = BitConverter.ToInt32(kopf, 1);
                // Lengths outside 0 to 64 MiB close the connection instead of allocating.
                if (laenge is < 0 or > 64 * 1024 * 1024) { Offen = false; return null; }
                var daten = new byte[laenge];
                await strom.ReadExactlyAsync(daten, ct);
                return ((Art)kopf[0], daten);
            }
            var laengenTeil = new byte[4];
            await strom.ReadExactlyAsync(laengenTeil, ct);
            var paket = BitConverter.ToInt32(laengenTeil, 0);
            // 17 is one type byte plus the 16-byte tag. The upper bound allows a 64 MiB payload
            // plus those 17 bytes.
            if (paket is < 17 or > 64 * 1024 * 1024 + 17) { Offen = false; return null; }
            var roh = new byte[paket];
            await strom.ReadExactlyAsync(roh, ct);
            var klar = new byte[paket - 16];
            // A tag mismatch throws, and the catch then marks the connection closed. The counter
            // has already advanced by then.
            ein.Decrypt(Nonce(zaehlerEin++), roh.AsSpan(0, klar.Length), roh.AsSpan(klar.Length, 16), klar);
            return ((Art)klar[0], klar.AsSpan(1).ToArray());
        }
        catch { Offen = false; return null; }
    }

    public void Dispose()
    {
        // Cleared first, so later Senden calls return without writing.
        Offen = false;
        try { strom.Dispose(); } catch { }
        try { besitzer?.Dispose(); } catch { }
        aus?.Dispose();
        ein?.Dispose();
    }
}
