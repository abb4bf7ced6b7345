using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriveTia;

/// <summary>Lässt einen Helfer herein: wartet im Heimnetz auf Netz.TcpPort, antwortet auf die Suche
/// und nimmt Verbindungen vom Vermittlungsserver an. Jede Verbindung meldet sich mit Schlüsseltausch
/// und Nachweis des Passworts an; eine Sitzung zur Zeit.</summary>
internal sealed class Freigabe
{
    readonly Func<string, string, Task<bool>> fragen;
    readonly Action<string, string> melden;

    public Freigabe(string id, string passwort, Func<string, string, Task<bool>> fragen, Action<string, string> melden)
    {
        Id = id; Passwort = passwort; this.fragen = fragen; this.melden = melden;
    }

    public string Id { get; set; }
    public string Passwort { get; set; }
    /// <summary>Ein festes Passwort gilt ohne Rückfrage; leer heißt keins.</summary>
    public string FestesPasswort { get; set; } = "";
    public bool Aktiv { get; set; }
    public GastSitzung? Sitzung { get; private set; }
    public event Action<GastSitzung>? Begonnen;

    public void Starten()
    {
        try
        {
            var lauscher = new TcpListener(IPAddress.Any, Netz.TcpPort);
            lauscher.Start();
            _ = Task.Run(async () =>
            {
                while (true) { var tcp = await lauscher.AcceptTcpClientAsync(); _ = Bedienen(new Verbindung(tcp)); }
            });
        }
        catch (Exception ex) { Start.Protokoll("Freigabe: Port " + Netz.TcpPort + ": " + ex.Message); }
        try
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, Netz.SuchPort));
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    UdpReceiveResult anfrage;
                    try { anfrage = await udp.ReceiveAsync(); } catch (SocketException) { continue; }
                    // Nur die Suche nach der eigenen Kennung wird beantwortet.
                    if (Aktiv && Encoding.UTF8.GetString(anfrage.Buffer) == "GLXR-SUCHE|" + Id)
                    {
                        var hier = Encoding.UTF8.GetBytes($"GLXR-HIER|{Id}|{Environment.MachineName}|windows");
                        try { await udp.SendAsync(hier, hier.Length, anfrage.RemoteEndPoint); } catch { }
                    }
                }
            });
        }
        catch (Exception ex) { Start.Protokoll("Freigabe: Suche " + Netz.SuchPort + ": " + ex.Message); }
    }

    public void Trennen() => Sitzung?.Trennen();

    /// <summary>Ein Helfer, den der Vermittlungsserver gebracht hat.</summary>
    public Task UeberServer(Stream strom) => Bedienen(new Verbindung(strom));

    async Task Bedienen(Verbindung v)
    {
        try
        {
            using var tausch = new Schluesseltausch();
            var zufall = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(zufall);
            var hallo = JsonSerializer.SerializeToUtf8Bytes(new { name = Environment.MachineName, typ = "windows", id = Id,
                version = Hauptfenster.Version, schluessel = Convert.ToBase64String(tausch.Oeffentlich) });
            await v.Senden(Art.Hallo, zufall.Concat(hallo).ToArray());
            byte[] schluesselH;
            using (var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                if (await v.Lesen(zeit.Token) is not { Art: Art.Schluessel } s) { v.Dispose(); return; }
                else schluesselH = s.Nutzdaten;
            var (g, h) = tausch.Ableiten(schluesselH, zufall, tausch.Oeffentlich, schluesselH);
            v.Verschluesseln(g, h);
            JsonObject anm;
            using (var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                if (await v.Lesen(zeit.Token) is not { Art: Art.Anmeldung } a) { v.Dispose(); return; }
                else anm = JsonNode.Parse(a.Nutzdaten)!.AsObject();

            var name = (string?)anm["name"] ?? "?";
            string grund = "";
            bool ohneBestaetigung = false;
            if (!Aktiv) grund = "aus";
            else if ((string?)anm["ausweis"] is { } ausweis)
            {
                var (ok, vonWem, fehler) = await CloudModul.AusweisPruefen(ausweis);
                if (ok) { ohneBestaetigung = true; name = vonWem; }
                else grund = fehler;
            }
            else
            {
                byte[] nachweis;
                try { nachweis = Convert.FromBase64String((string?)anm["nachweis"] ?? ""); } catch { nachweis = []; }
                bool Passt(string pw) => pw != "" && CryptographicOperations.FixedTimeEquals(Netz.Nachweis(pw, zufall, tausch.Oeffentlich, schluesselH), nachweis);
                if (Passt(FestesPasswort)) ohneBestaetigung = true;
                else if (!Passt(Passwort)) grund = "passwort";
            }
            if (grund == "" && Sitzung != null) grund = "besetzt";
            if (grund == "" && !ohneBestaetigung && !await fragen(name, v.Gegenueber)) grund = "nein";
            if (grund == "" && Sitzung != null) grund = "besetzt";
            if (grund != "")
            {
                await v.Senden(Art.Antwort, JsonSerializer.SerializeToUtf8Bytes(new { ok = false, grund }));
                melden("abgelehnt", name + " (" + grund + ")");
                Start.Sitzungslog($"Abgelehnt: {name} über {v.Gegenueber}, {grund}");
                _ = Task.Delay(500).ContinueWith(_ => v.Dispose());
                return;
            }

            var haupt = Screen.PrimaryScreen!.Bounds;
            await v.Senden(Art.Antwort, JsonSerializer.SerializeToUtf8Bytes(new
            {
                ok = true, rechner = Environment.MachineName, benutzer = Environment.UserName,
                monitore = Screen.AllScreens.Select((m, nr) => new { nr, breite = m.Bounds.Width, hoehe = m.Bounds.Height, x = m.Bounds.X, y = m.Bounds.Y, haupt = m.Primary }),
                breite = haupt.Width, hoehe = haupt.Height,
            }));
            var sitzung = new GastSitzung(v, new GastSitzung.HelferInfo(name, (string?)anm["rechner"] ?? "", (string?)anm["benutzer"] ?? "",
                (string?)anm["id"] ?? "", v.Gegenueber), ohneBestaetigung);
            Sitzung = sitzung;
            sitzung.Ende += () =>
            {
                if (Sitzung == sitzung) Sitzung = null;
                Start.Sitzungslog($"Sitzung mit {name} beendet");
                melden("getrennt", name);
            };
            Start.Sitzungslog($"Sitzung mit {name} ({sitzung.Helfer.Id}) über {v.Gegenueber}");
            melden("verbunden", name);
            Begonnen?.Invoke(sitzung);
            sitzung.Starten();
        }
        catch (Exception ex)
        {
            Start.Sitzungslog("Anmeldung abgebrochen: " + ex.Message);
            v.Dispose();
        }
    }
}
