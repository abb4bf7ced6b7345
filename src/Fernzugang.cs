using System.Net.Sockets;
using System.Text;

namespace BriveTia;

/// <summary>Zugang über den Vermittlungsserver: das Gerät meldet sich mit Kennung und Geheimnis an und
/// holt jeden Helfer, den der Server ruft, über eine eigene Verbindung ab. Zeilen enden mit "\n".</summary>
internal sealed class Fernzugang
{
    readonly string geheimnis;
    readonly Func<Stream, Task> ueberServer;
    string id;
    bool aktiv, gestartet;
    TcpClient? anmeldung;
    CancellationTokenSource wecker = new();

    public Fernzugang(string adresse, string id, string geheimnis, Func<Stream, Task> ueberServer)
    {
        Adresse = adresse; this.id = id; this.geheimnis = geheimnis; this.ueberServer = ueberServer;
    }

    public string Adresse { get; }
    public bool Verbunden { get; private set; }
    /// <summary>"idBelegt" oder eine Änderung von Verbunden.</summary>
    public event Action<string>? Geaendert;

    /// <summary>Eine neue Kennung meldet sich neu an.</summary>
    public string Id { get => id; set { id = value; Neu(); } }

    /// <summary>Aus: abgemeldet, bis es wieder an ist.</summary>
    public bool Aktiv { get => aktiv; set { aktiv = value; Neu(); } }

    public void Starten()
    {
        if (gestartet) return;
        gestartet = true;
        _ = Task.Run(Schleife);
    }

    public void Stoppen() { gestartet = false; Neu(); }

    /// <summary>Bestehende Anmeldung schließen und die Schleife wecken.</summary>
    void Neu()
    {
        try { anmeldung?.Close(); } catch { }
        wecker.Cancel();
    }

    async Task Schleife()
    {
        while (gestartet)
        {
            var geweckt = wecker = new CancellationTokenSource();
            if (aktiv)
            {
                try
                {
                    using var tcp = await Oeffnen(Adresse);
                    anmeldung = tcp;
                    var s = tcp.GetStream();
                    await Schreiben(s, $"ANMELDEN {id} {geheimnis}");
                    var antwort = await ZeileLesen(s);
                    if (antwort == "BELEGT") Geaendert?.Invoke("idBelegt");
                    else if (antwort == "OK")
                    {
                        Melden(true);
                        string? zeile;
                        while ((zeile = await ZeileLesen(s)) != null)
                            if (zeile.StartsWith("RUF ")) _ = Abholen(zeile.Substring(4).Trim());
                    }
                }
                catch { }
                anmeldung = null;
                Melden(false);
            }
            // Neuer Versuch nach ein paar Sekunden, oder sofort, wenn sich etwas geändert hat.
            try { await Task.Delay(aktiv ? 3000 : Timeout.Infinite, geweckt.Token); } catch { }
        }
        Melden(false);
    }

    void Melden(bool verbunden)
    {
        if (Verbunden == verbunden) return;
        Verbunden = verbunden;
        Geaendert?.Invoke("verbunden");
    }

    async Task Abholen(string token)
    {
        try
        {
            var tcp = await Oeffnen(Adresse);
            var s = tcp.GetStream();
            await Schreiben(s, "ABHOLEN " + token);
            await ueberServer(s);
        }
        catch (Exception ex) { Start.Sitzungslog("Vermittlung: Abholen fehlgeschlagen: " + ex.Message); }
    }

    /// <summary>Als Helfer zum Gerät mit der Kennung: (Strom, "") oder (null, "offline" | "keineAntwort" | "server").</summary>
    public static async Task<(Stream?, string)> Zu(string server, string id)
    {
        TcpClient tcp;
        try { tcp = await Oeffnen(server); }
        catch { return (null, "server"); }
        try
        {
            var s = tcp.GetStream();
            await Schreiben(s, "ZU " + id);
            switch (await ZeileLesen(s))
            {
                case "OK": return (s, "");
                case "OFFLINE": tcp.Dispose(); return (null, "offline");
                case "KEINEANTWORT": tcp.Dispose(); return (null, "keineAntwort");
            }
        }
        catch { }
        tcp.Dispose();
        return (null, "server");
    }

    /// <summary>Welche der Kennungen gerade angemeldet sind; null, wenn der Server nicht erreichbar ist.</summary>
    public static async Task<string[]?> Online(string adresse, string[] ids)
    {
        try
        {
            using var tcp = await Oeffnen(adresse);
            var s = tcp.GetStream();
            await Schreiben(s, "ONLINE " + string.Join(",", ids));
            var zeile = await ZeileLesen(s);
            if (zeile == null || !zeile.StartsWith("ONLINE")) return null;
            return zeile.Substring(6).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        catch { return null; }
    }

    /// <summary>"host:port" in seine Teile; ohne Port 47820.</summary>
    public static (string host, int port) Teilen(string adresse)
    {
        var i = adresse.LastIndexOf(':');
        return i > 0 && int.TryParse(adresse.Substring(i + 1), out var port) ? (adresse.Substring(0, i), port) : (adresse, 47820);
    }

    static async Task<TcpClient> Oeffnen(string adresse)
    {
        var (host, port) = Teilen(adresse);
        var tcp = new TcpClient { NoDelay = true };
        var verbinden = tcp.ConnectAsync(host, port);
        if (await Task.WhenAny(verbinden, Task.Delay(6000)) != verbinden) { tcp.Dispose(); throw new TimeoutException(); }
        await verbinden;
        return tcp;
    }

    static Task Schreiben(Stream s, string zeile)
    {
        var b = Encoding.UTF8.GetBytes(zeile + "\n");
        return s.WriteAsync(b, 0, b.Length);
    }

    /// <summary>Liest eine Zeile Byte für Byte, damit nichts vom folgenden Strom verloren geht.</summary>
    static async Task<string?> ZeileLesen(Stream s)
    {
        var zeile = new List<byte>();
        var b = new byte[1];
        while (await s.ReadAsync(b, 0, 1) == 1)
        {
            if (b[0] == '\n') return Encoding.UTF8.GetString(zeile.ToArray()).TrimEnd('\r');
            zeile.Add(b[0]);
        }
        return null;
    }
}
