// Ersatz für den Vermittlungsserver (Relay) des Fernzugangs: nimmt Anmeldungen der Geräte an, ruft sie für
// Helfer (RUF/ABHOLEN) und kopiert danach die Bytes zwischen beiden Verbindungen. Nur auf 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BriveTia.Ersatz;

public sealed class Vermittlung : IDisposable
{
    sealed class Anmeldung(string geheimnis, NetworkStream strom)
    {
        public readonly string Geheimnis = geheimnis;
        public readonly NetworkStream Strom = strom;
    }

    readonly TcpListener lauscher;
    readonly object sperre = new();
    readonly Dictionary<string, Anmeldung> geraete = new();
    readonly Dictionary<string, TaskCompletionSource<TcpClient>> wartende = new();
    readonly HashSet<TcpClient> offen = new();

    public Vermittlung(int port) => lauscher = new TcpListener(IPAddress.Loopback, port);

    public int Port => ((IPEndPoint)lauscher.LocalEndpoint).Port;

    public void Starten()
    {
        lauscher.Start();
        _ = Annehmen();
    }

    public void Dispose()
    {
        lauscher.Stop();
        TcpClient[] alle;
        lock (sperre) alle = offen.ToArray();
        foreach (var c in alle) Schliessen(c);
    }

    public static void Main(string[] args)
    {
        using var v = new Vermittlung(args.Length > 0 ? int.Parse(args[0]) : 47820);
        v.Starten();
        Console.WriteLine($"Vermittlung auf Port {v.Port}");
        Thread.Sleep(Timeout.Infinite);
    }

    async Task Annehmen()
    {
        while (true)
        {
            TcpClient c;
            try { c = await lauscher.AcceptTcpClientAsync(); } catch { return; }
            lock (sperre) offen.Add(c);
            _ = Bedienen(c);
        }
    }

    async Task Bedienen(TcpClient c)
    {
        var s = c.GetStream();
        var behalten = false; // ABHOLEN: die Verbindung gehört jetzt dem wartenden Helfer
        try
        {
            var t = (await ZeileLesen(s))?.Split(' ') ?? Array.Empty<string>();
            switch (t.FirstOrDefault())
            {
                case "ANMELDEN" when t.Length == 3:
                    await Anmelden(s, t[1], t[2]);
                    break;
                case "ZU" when t.Length == 2:
                    await Zu(s, t[1]);
                    break;
                case "ABHOLEN" when t.Length == 2:
                    lock (sperre)
                        if (wartende.TryGetValue(t[1], out var w))
                        {
                            wartende.Remove(t[1]);
                            behalten = w.TrySetResult(c);
                        }
                    break;
                case "ONLINE":
                    var ids = t.Length > 1 ? t[1].Split(',') : Array.Empty<string>();
                    string liste;
                    lock (sperre) liste = string.Join(",", ids.Where(geraete.ContainsKey));
                    await Schreiben(s, "ONLINE " + liste);
                    break;
            }
        }
        catch { }
        finally
        {
            if (!behalten) Schliessen(c);
        }
    }

    async Task Anmelden(NetworkStream s, string id, string geheimnis)
    {
        var neu = new Anmeldung(geheimnis, s);
        Anmeldung? alt;
        bool belegt;
        lock (neu) // RUF erst nach dem OK
        {
            lock (sperre)
            {
                belegt = geraete.TryGetValue(id, out alt) && alt.Geheimnis != geheimnis;
                if (!belegt) geraete[id] = neu;
            }
            Senden(s, belegt ? "BELEGT" : "OK");
        }
        if (belegt) return;
        alt?.Strom.Close(); // gleiches Geheimnis: die neue Anmeldung ersetzt die alte
        try
        {
            var puffer = new byte[256];
            while (await s.ReadAsync(puffer, 0, puffer.Length) > 0) { }
        }
        catch { }
        lock (sperre)
            if (geraete.TryGetValue(id, out var a) && a == neu) geraete.Remove(id);
    }

    async Task Zu(NetworkStream s, string id)
    {
        Anmeldung? a;
        lock (sperre) geraete.TryGetValue(id, out a);
        if (a == null)
        {
            await Schreiben(s, "OFFLINE");
            return;
        }
        var token = Zufall();
        var w = new TaskCompletionSource<TcpClient>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (sperre) wartende[token] = w;
        try { lock (a) Senden(a.Strom, "RUF " + token); } catch { }
        await Task.WhenAny(w.Task, Task.Delay(10000));
        bool verfallen;
        lock (sperre) verfallen = wartende.Remove(token);
        if (verfallen)
        {
            await Schreiben(s, "KEINEANTWORT");
            return;
        }
        var g = await w.Task;
        try
        {
            await Schreiben(s, "OK");
            var gs = g.GetStream();
            await Task.WhenAny(s.CopyToAsync(gs), gs.CopyToAsync(s));
        }
        catch { }
        finally { Schliessen(g); }
    }

    void Schliessen(TcpClient c)
    {
        lock (sperre) offen.Remove(c);
        try { c.Close(); } catch { }
    }

    static string Zufall()
    {
        var b = new byte[16];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }

    static void Senden(NetworkStream s, string zeile)
    {
        var b = Encoding.UTF8.GetBytes(zeile + "\n");
        s.Write(b, 0, b.Length);
    }

    static Task Schreiben(NetworkStream s, string zeile)
    {
        var b = Encoding.UTF8.GetBytes(zeile + "\n");
        return s.WriteAsync(b, 0, b.Length);
    }

    // Byteweise, damit nichts hinter der Zeile verloren geht (danach folgt der rohe Strom).
    static async Task<string?> ZeileLesen(NetworkStream s)
    {
        var zeile = new List<byte>();
        var eins = new byte[1];
        while (await s.ReadAsync(eins, 0, 1) == 1)
        {
            if (eins[0] == (byte)'\n') return Encoding.UTF8.GetString(zeile.ToArray()).TrimEnd('\r');
            zeile.Add(eins[0]);
        }
        return null;
    }
}
