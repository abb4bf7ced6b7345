using System;
using System.Threading.Tasks;
using System.Drawing;
using System.IO;
using System.IO.Pipes;

namespace BriveTia;

/// <summary>
/// Verbindung zum Dienst ueber zwei Pipes: eine fuer die Eingabe (Maus, Tasten),
/// eine fuer das Bild. Antwortet der Dienst nicht rechtzeitig, wird die
/// Verbindung aufgegeben.
/// </summary>
internal sealed class HelferVerbindung : IDisposable
{
    private readonly NamedPipeClientStream eingabe;
    private readonly NamedPipeClientStream bild;
    private readonly BinaryWriter ew;
    private readonly BinaryWriter bw;
    private readonly BinaryReader br;

    public bool Offen { get; private set; } = true;

    private HelferVerbindung(NamedPipeClientStream eingabe, NamedPipeClientStream bild)
    {
        this.eingabe = eingabe;
        this.bild = bild;
        ew = new BinaryWriter(eingabe);
        bw = new BinaryWriter(bild);
        br = new BinaryReader(bild);
    }

    public static HelferVerbindung? Verbinden() => null;

    /// <summary>
    /// Each write runs on its own task so that a stalled service holds the caller for at most ms.
    /// After a timeout or an error both pipes are closed and Offen stays false.
    /// </summary>
    private bool Schreiben(Stream ziel, byte[] daten, int ms)
    {
        if (!Offen) return false;
        try
        {
            if (Task.Run(() => { ziel.Write(daten); ziel.Flush(); }).Wait(ms)) return true;
            Start.Sitzungslog("Dienst antwortet nicht (Eingabe), weiter ohne Dienst");
        }
        catch { }
        Abbrechen();
        return false;
    }

    private void Abbrechen()
    {
        Offen = false;
        try { eingabe.Dispose(); } catch { }
        try { bild.Dispose(); } catch { }
    }

    public bool Maus(int x, int y, int art, int delta, Rectangle b)
    {
        // Layout is tag 1, x and y as ushort, art, delta as short, then the rectangle as four
        // ints, 24 bytes in all. x = 70000 arrives as 4464, and x = -1 arrives as 65535.
        var rumpf = new byte[24];
        rumpf[0] = 1;
        BitConverter.TryWriteBytes(rumpf.AsSpan(1), (ushort)x);
        BitConverter.TryWriteBytes(rumpf.AsSpan(3), (ushort)y);
        rumpf[5] = (byte)art;
        BitConverter.TryWriteBytes(rumpf.AsSpan(6), (short)delta);
        BitConverter.TryWriteBytes(rumpf.AsSpan(8), b.X);
        BitConverter.TryWriteBytes(rumpf.AsSpan(12), b.Y);
        BitConverter.TryWriteBytes(rumpf.AsSpan(16), b.Width);
        BitConverter.TryWriteBytes(rumpf.AsSpan(20), b.Height);
        return Schreiben(eingabe, rumpf, 500);
    }

    public bool Taste(int vk, bool runter)
    {
        // Tag 2, then the key code as ushort, then 1 for down and 0 for up.
        var rumpf = new byte[4];
        rumpf[0] = 2;
        BitConverter.TryWriteBytes(rumpf.AsSpan(1), (ushort)vk);
        rumpf[3] = (byte)(runter ? 1 : 0);
        return Schreiben(eingabe, rumpf, 500);
    }

    public byte[]? Bild(Rectangle b, int breite, long q, bool erzwingen)
    {
        if (!Offen) throw new IOException("helfer");
        var aufgabe = Task.Run(() =>
        {
            bw.Write((byte)3);
            bw.Write(b.X);
            bw.Write(b.Y);
            bw.Write(b.Width);
            bw.Write(b.Height);
            bw.Write(breite);
            bw.Write((int)q);
            bw.Write((byte)(erzwingen ? 1 : 0));
            bw.Flush();
            // The reply starts with a length. Below zero means no image (null), zero means an
            // empty array, otherwise that many bytes follow.
            int n = br.ReadInt32();
            if (n < 0) return null;
            return n == 0 ? Array.Empty<byte>() : br.ReadBytes(n);
        });
        // The image gets 3000 ms, input only 500. After that the connection is given up, and the
        // caller gets the same IOException as when it was already closed.
        try { if (aufgabe.Wait(3000)) return aufgabe.Result; Start.Sitzungslog("Dienst antwortet nicht (Bild), weiter ohne Dienst"); }
        catch { }
        Abbrechen();
        throw new IOException("helfer");
    }

    public void Dispose()
    {
        Offen = false;
        try { eingabe.Dispose(); } catch { }
        try { bild.Dispose(); } catch { }
    }
}
