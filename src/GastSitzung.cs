using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriveTia;

/// <summary>Eine laufende Gastsitzung: das Bild des gewählten Monitors geht zum Helfer, seine Maus,
/// Tasten und Befehle kommen zurück; dazu Chat, Dateien, Zwischenablage und Sprache.</summary>
internal sealed class GastSitzung
{
    public sealed record HelferInfo(string Name, string Rechner, string Benutzer, string Id, string Adresse);

    readonly Verbindung v;
    // Der Dienst liefert Bild und Eingabe, wenn es ihn gibt; sonst die eigene Eingabe.
    readonly HelferVerbindung? dienst = HelferVerbindung.Verbinden();
    int beendet;
    long letzteDaten = DateTime.UtcNow.Ticks;
    string qualitaet = "mittel";
    int fps = 15, monitor, videoNr;
    bool h264, videoVersucht, erzwingen, schluesselbild, bildLaeuft;
    VideoKodierer? video;
    TaskCompletionSource<bool> bildAbgeholt = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public GastSitzung(Verbindung v, HelferInfo helfer, bool ohneBestaetigung)
    {
        this.v = v;
        Helfer = helfer;
        OhneBestaetigung = ohneBestaetigung;
        Ton = new Sprache(pcm => v.Senden(Art.Ton, pcm));
        Dateien = new Uebertragung(v, art => art == "screenshot" ? Uebertragung.Screenshotordner() : Uebertragung.Standardordner(), m => Datei?.Invoke(m));
    }

    public HelferInfo Helfer { get; }
    public DateTime Seit { get; } = DateTime.Now;
    /// <summary>Angenommen ohne Rückfrage (festes Passwort oder Ausweis der Cloud).</summary>
    public bool OhneBestaetigung { get; }
    public bool HelferSpricht { get; private set; }
    public Sprache Ton { get; }
    public Uebertragung Dateien { get; }
    /// <summary>Der Helfer hat den Abgleich der Zwischenablage eingeschaltet.</summary>
    public bool ZwischenablageAn { get; private set; }
    public bool Offen => beendet == 0 && v.Offen;

    public event Action<string>? Chat;
    public event Action<string>? Fenster;
    public event Action<string>? Ablage;
    public event Action<JsonObject>? Datei;
    public event Action<bool>? HelferTon;
    public event Action? Ende;

    public void Starten()
    {
        _ = Task.Run(Empfangen);
        _ = Task.Run(Waechter);
        // Gerätebericht zu Beginn
        _ = v.Senden(Art.Zustand, JsonSerializer.SerializeToUtf8Bytes(new
        {
            steuerung = true, dienst = dienst != null, system = Environment.OSVersion.VersionString, monitore = Screen.AllScreens.Length
        }));
    }

    public Task ChatSenden(string text) => v.Senden(Art.Chat, text);

    public void AblageSenden(string text) { if (ZwischenablageAn) _ = v.Senden(Art.Zwischenablage, text); }

    /// <summary>Mikrofon an oder aus; null oder der Grund, warum es nicht ging.</summary>
    public string? Mikrofon(bool an)
    {
        var fehler = Ton.Mikrofon(an);
        _ = v.Senden(Art.TonStatus, JsonSerializer.SerializeToUtf8Bytes(new { mikro = Ton.MikroAn }));
        return fehler;
    }

    public void Trennen() => _ = Task.Run(async () => { await v.Senden(Art.Trennen, []); Beenden(); });

    void Beenden()
    {
        if (Interlocked.Exchange(ref beendet, 1) != 0) return;
        v.Dispose();
        Dateien.Aufraeumen();
        Ton.Dispose();
        dienst?.Dispose();
        bildAbgeholt.TrySetResult(false);
        Ende?.Invoke();
    }

    /// <summary>Nach 15 s ohne jede Nachricht des Helfers ist die Sitzung zu Ende.</summary>
    async Task Waechter()
    {
        while (Offen)
        {
            await Task.Delay(1000);
            if (DateTime.UtcNow.Ticks - Interlocked.Read(ref letzteDaten) > TimeSpan.FromSeconds(15).Ticks)
            {
                Start.Sitzungslog("Helfer " + Helfer.Name + " seit 15 s ohne Antwort, wird getrennt");
                Beenden();
            }
        }
    }

    async Task Empfangen()
    {
        while (Offen && await v.Lesen() is { } n)
        {
            Interlocked.Exchange(ref letzteDaten, DateTime.UtcNow.Ticks);
            var d = n.Nutzdaten;
            var text = Encoding.UTF8.GetString(d);
            try
            {
                switch (n.Art)
                {
                    case Art.Einstellung: Einstellen(JsonNode.Parse(d)!); break;
                    case Art.Videobereit: bildAbgeholt.TrySetResult(true); break;
                    case Art.VideoKey: schluesselbild = erzwingen = true; break;
                    case Art.Maus when d.Length >= 7:
                        {
                            int x = BitConverter.ToUInt16(d, 0), y = BitConverter.ToUInt16(d, 2), delta = BitConverter.ToInt16(d, 5);
                            if (!(dienst?.Maus(x, y, d[4], delta, Bereich()) ?? false)) Eingabe.Maus(x, y, d[4], delta, Bereich());
                            break;
                        }
                    case Art.Taste when d.Length >= 3:
                        if (!(dienst?.Taste(BitConverter.ToUInt16(d, 0), d[2] == 1) ?? false)) Eingabe.Taste(BitConverter.ToUInt16(d, 0), d[2] == 1);
                        break;
                    case Art.Zwischenablage: Ablage?.Invoke(text); break;
                    case Art.Chat: Chat?.Invoke(text); break;
                    case Art.Ping: _ = v.Senden(Art.Pong, d); break;
                    case Art.App:
                        Start.Sitzungslog("Helfer startet " + text);
                        Process.Start(new ProcessStartInfo(text) { UseShellExecute = true });
                        break;
                    case Art.Fenster: Fenster?.Invoke(text); break;
                    case Art.OrdnerAnfrage:
                        _ = v.Senden(Art.OrdnerAntwort, JsonSerializer.SerializeToUtf8Bytes(Uebertragung.Ordnerinhalt(text)));
                        break;
                    case Art.DateiHolen: _ = Dateien.Senden(text); break;
                    case Art.DateiAnfang or Art.DateiTeil or Art.DateiEnde or Art.DateiAbbruch: Dateien.Verarbeiten(n.Art, d); break;
                    case Art.Ton: Ton.Abspielen(d); break;
                    case Art.TonStatus:
                        HelferSpricht = (bool?)JsonNode.Parse(d)!["an"] ?? false;
                        HelferTon?.Invoke(HelferSpricht);
                        break;
                    case Art.Trennen: Beenden(); break;
                }
            }
            catch (Exception ex) { Start.Sitzungslog("Sitzung, " + n.Art + ": " + ex.Message); }
        }
        Beenden();
    }

    void Einstellen(JsonNode e)
    {
        qualitaet = (string?)e["qualitaet"] ?? "mittel";
        fps = Math.Clamp((int?)e["fps"] ?? 15, 1, 30);
        monitor = (int?)e["monitor"] ?? 0;
        ZwischenablageAn = (bool?)e["zwischenablage"] ?? false;
        h264 = (bool?)e["h264"] ?? false;
        erzwingen = true;
        if (bildLaeuft) return;
        bildLaeuft = true;
        _ = Task.Run(Bilder);
    }

    Rectangle Bereich()
    {
        var alle = Screen.AllScreens;
        return alle[Math.Max(0, Math.Min(monitor, alle.Length - 1))].Bounds;
    }

    /// <summary>Höchstens fps Bilder je Sekunde; das nächste erst, wenn der Helfer das letzte abgeholt hat
    /// (oder nach 1 s). Ein unverändertes Bild geht nur auf Anforderung noch einmal.</summary>
    async Task Bilder()
    {
        var letztes = Array.Empty<byte>();
        while (Offen)
        {
            var takt = Stopwatch.StartNew();
            try
            {
                var bereich = Bereich();
                var (breite, q) = qualitaet switch { "niedrig" => (1280, 40L), "hoch" => (bereich.Width, 85L), _ => (1920, 65L) };
                breite = Math.Min(breite, bereich.Width);
                if (h264 && !videoVersucht)
                {
                    videoVersucht = true;
                    try { video = new VideoKodierer(breite, bereich.Height * breite / bereich.Width, 4_000_000, fps); }
                    catch (Exception ex)
                    {
                        Start.Sitzungslog("Kein Videostrom, JPEG: " + ex.Message);
                        await v.Senden(Art.Zustand, JsonSerializer.SerializeToUtf8Bytes(new { video = false }));
                    }
                }
                bool neu = erzwingen, gesendet = false;
                erzwingen = false;
                bildAbgeholt = new(TaskCreationOptions.RunContinuationsAsynchronously);
                if (h264 && video != null)
                {
                    using var bild = Eingabe.Aufnehmen(bereich);
                    var schluessel = schluesselbild;
                    schluesselbild = false;
                    if (video.Kodieren(bild, schluessel) is { } teil)
                    {
                        var rahmen = new byte[5 + teil.Daten.Length];
                        rahmen[0] = (byte)(teil.Schluessel ? 1 : 0);
                        BitConverter.GetBytes(++videoNr).CopyTo(rahmen, 1);
                        teil.Daten.CopyTo(rahmen, 5);
                        await v.Senden(Art.Video, rahmen);
                        gesendet = true;
                    }
                }
                else
                {
                    var jpeg = dienst?.Offen == true ? dienst.Bild(bereich, breite, q, neu) : Jpeg(bereich, breite, q);
                    if (jpeg is { Length: > 0 } && (neu || !jpeg.SequenceEqual(letztes)))
                    {
                        letztes = jpeg;
                        await v.Senden(Art.Bild, jpeg);
                        gesendet = true;
                    }
                }
                if (gesendet) await Task.WhenAny(bildAbgeholt.Task, Task.Delay(1000));
            }
            catch (Exception ex) { Start.Sitzungslog("Bild: " + ex.Message); await Task.Delay(1000); }
            var rest = 1000 / fps - (int)takt.ElapsedMilliseconds;
            if (rest > 0) await Task.Delay(rest);
        }
        video?.Dispose();
    }

    /// <summary>Der Bereich als JPEG, auf die Breite verkleinert.</summary>
    static byte[] Jpeg(Rectangle bereich, int breite, long qualitaet)
    {
        using var bild = Eingabe.Aufnehmen(bereich);
        using var klein = new Bitmap(bild, breite, Math.Max(1, bild.Height * breite / bild.Width));
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var parameter = new EncoderParameters(1);
        parameter.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qualitaet);
        using var ms = new MemoryStream();
        klein.Save(ms, codec, parameter);
        return ms.ToArray();
    }
}
