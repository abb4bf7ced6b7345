/*
 * Runs the window for one open connection, where an embedded web page shows the remote screen and
 * this class feeds it and forwards its input. Empfangen reads every message from the Verbindung
 * and stores JPEG frames or video parts under bildSperre. It then completes neuesBild, so that
 * page requests for "bild" or "video", held open by EigeneDatei through Liefern and VideoLiefern,
 * return at once. Page calls arrive in Behandeln, which turns mouse, key, chat, file, sound and
 * setting requests into messages; mouse and key input pass through one queue drained by a single
 * task. Two timers send statistics, pings, a silence check and clipboard changes, and a low-level
 * keyboard hook set while the window is active passes system keys to the remote side.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace BriveTia;

/// <summary>Arbeitsfenster einer offenen Verbindung: Bild der Gegenstelle, Maus, Tastatur.</summary>
sealed class Sitzungsfenster : WebFenster
{
    readonly Verbindung v;
    readonly Helfer.Ergebnis info;
    readonly Daten daten;
    readonly Func<string> design;
    readonly Uebertragung dateien;
    readonly Sprache ton;
    /// <summary>
    /// Session settings as the page sees them; a deep copy of the stored "sitzung" object, written
    /// back through Merken.
    /// </summary>
    JsonObject einst;
    readonly DateTime seit;
    /// <summary>
    /// schliesst is set in FormClosing, so a closing window can be told apart from a lost
    /// connection; vollbild is toggled by Vollbild.
    /// </summary>
    bool schliesst, vollbild;
    /// <summary>
    /// Window state and bounds saved on entering full screen and restored on leaving it.
    /// </summary>
    FormWindowState vorherZustand;
    Rectangle vorherBereich;

    /// <summary>
    /// Latest JPEG frame, and a counter raised per frame; the page sends the last number it has, so
    /// it only receives newer frames.
    /// </summary>
    byte[]? bild;
    int bildNr;
    readonly object bildSperre = new();
    /// <summary>
    /// Completed after each frame or video part and then replaced, so every waiting request wakes
    /// once. Continuations run asynchronously, so they never run inside bildSperre.
    /// </summary>
    TaskCompletionSource<bool> neuesBild = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Frame and byte counters, swapped to zero by takt every second for the statistics.
    /// </summary>
    int bilderZaehler;
    long bytesZaehler;
    bool geraetGemeldet;
    /// <summary>
    /// Video parts since the last key frame, each with a rising number from videoNr; guarded by
    /// bildSperre.
    /// </summary>
    readonly List<(int nr, byte[] d)> video = new();
    int videoNr;
    bool videoAn;
    DateTime videoKeyAngefragt;
    readonly object eingabeSperre = new();
    /// <summary>
    /// Input queue drained by one task; eingabePumpe is true while that task runs. The counters
    /// below feed the five-second log.
    /// </summary>
    readonly List<(Art art, byte[] d)> eingabeWarte = new();
    bool eingabePumpe;
    int mausZusammengefasst;
    int eingabeMaxWarte;
    int eingabeGesendet;
    long eingabeMaxMs;
    /// <summary>
    /// Ticks of the outstanding ping, or 0 when none is outstanding; rttMs stays -1 until the first
    /// matching pong.
    /// </summary>
    long pingGesendetTicks;
    /// <summary>
    /// Time of the last message of any kind, checked by takt against a 15 s limit.
    /// </summary>
    long letzteDatenTicks = DateTime.UtcNow.Ticks;
    int rttMs = -1;
    DateTime letztesBild = DateTime.MinValue;
    int logTakt;
    /// <summary>
    /// Pending answer for the latest "ordner" request, completed when OrdnerAntwort arrives.
    /// </summary>
    TaskCompletionSource<JsonNode?>? ordnerWarten;
    readonly System.Windows.Forms.Timer takt = new() { Interval = 1000 };
    readonly System.Windows.Forms.Timer ablageTakt = new() { Interval = 800 };
    /// <summary>
    /// Last clipboard text sent or received, so that text is not sent back again.
    /// </summary>
    string letzteAblage = "";
    /// <summary>
    /// vorschauZeit is the earliest time for the next preview, and vorschauAnzahl is the number of
    /// previews saved.
    /// </summary>
    DateTime vorschauZeit = DateTime.MinValue;
    int vorschauAnzahl;

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetWindowsHookEx(int id, TastenHaken f, nint mod, uint thread);
    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(nint h);
    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint h, int code, nint w, nint l);
    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")]
    static extern short GetKeyState(int vk);

    public Sitzungsfenster(Helfer.Ergebnis info, Daten daten, System.Drawing.Color hintergrund, Func<string> design) : base("sitzung.html", hintergrund)
    {
        v = info.Verbindung;
        this.info = info;
        this.daten = daten;
        this.design = design;
        seit = DateTime.Now;
        Text = "BriveTia Quick – " + info.Name;
        MinimumSize = new System.Drawing.Size(760, 480);
        StartPosition = FormStartPosition.Manual;
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        Size = new System.Drawing.Size(Math.Min(1400, screen.Width - 40), Math.Min(900, screen.Height - 40));
        WindowState = FormWindowState.Maximized;
        // Stored values are only defaults: ??= fills keys missing from the copy, while "steuern"
        // and "monitor" are reset at every start.
        einst = daten.Werte["sitzung"] is JsonObject so ? (JsonObject)so.DeepClone() : new JsonObject();
        einst["qualitaet"] ??= daten.Text("qualitaet", "mittel");
        einst["fps"] ??= 15;
        einst["anpassen"] ??= "einpassen";
        einst["steuern"] = true;
        einst["zwischenablage"] ??= daten.Werte["zwischenablage"]?.DeepClone() ?? false;
        einst["chatOffen"] ??= daten.Werte["chatOffen"]?.DeepClone() ?? false;
        einst["monitor"] = 0;
        // Incoming files of type "screenshot" go to the screenshot folder and all others to the
        // receive folder; progress messages reach the page as "datei".
        dateien = new Uebertragung(v, art => art == "screenshot" ? Uebertragung.Screenshotordner() : Empfangsordner(daten), m => Senden("datei", m));
        // Microphone PCM goes out as Art.Ton. A missing device setting becomes -1, and the volume
        // is stored in percent, for example 80 becomes 0.8f.
        ton = new Sprache(pcm => v.Senden(Art.Ton, pcm))
        {
            MikroGeraet = (int?)daten.Werte["mikrofon"] ?? -1,
            LautsprecherGeraet = (int?)daten.Werte["lautsprecher"] ?? -1,
            Lautstaerke = ((int?)daten.Werte["lautstaerke"] ?? 100) / 100f
        };
        ton.Pegel += pg => Senden("pegel", Math.Round(pg, 2));
        takt.Tick += (_, _) =>
        {
            // Swaps the counters to zero, so the values cover the last second; for example
            // 2,560,000 bytes give 2500 KB.
            var kb = Interlocked.Exchange(ref bytesZaehler, 0) / 1024;
            int bilder = Interlocked.Exchange(ref bilderZaehler, 0);
            Senden("statistik", new { fps = bilder, kb, dauer = (DateTime.Now - seit).TotalSeconds, rtt = rttMs });
            // Pings on roughly every other tick: after 8.4 s, 8.4 % 2 = 0.4 sends, and after 7.3
            // s, 1.3 does not. A ping is also sent whenever no round trip is known yet.
            if ((DateTime.Now - seit).TotalSeconds % 2 < 1 || rttMs < 0)
            {
                var jetzt = DateTime.UtcNow.Ticks;
                // A new ping goes out only when none is outstanding, or the outstanding one is
                // older than 10 s (100,000,000 ticks of 100 ns), so a lost pong cannot stop
                // pinging.
                if (Interlocked.Read(ref pingGesendetTicks) == 0 || jetzt - Interlocked.Read(ref pingGesendetTicks) > 100_000_000)
                {
                    Interlocked.Exchange(ref pingGesendetTicks, jetzt);
                    v.Senden(Art.Ping, BitConverter.GetBytes(jetzt));
                }
            }
            // After 15 s without any message the connection is disposed, which ends the loop in
            // Empfangen.
            if (v.Offen && DateTime.UtcNow.Ticks - Interlocked.Read(ref letzteDatenTicks) > 150_000_000)
            {
                Start.Sitzungslog("Verbindung zu " + info.Id + " seit 15 s ohne Antwort, wird getrennt");
                v.Dispose();
            }
            // Every fifth tick writes a log line and resets the input counters; the frame age is
            // -1 before the first frame.
            if (++logTakt % 5 == 0)
            {
                int warteschlange;
                lock (eingabeSperre) warteschlange = eingabeWarte.Count;
                int alter = letztesBild == DateTime.MinValue ? -1 : (int)(DateTime.UtcNow - letztesBild).TotalMilliseconds;
                Start.Sitzungslog($"Helfer {info.Id} {(v.UeberServer ? "Internet" : "Heimnetz")}: {bilder} Bilder/s, {kb} KB/s, Ping {rttMs} ms, letztes Bild vor {alter} ms, " +
                    $"Eingaben gesendet {Interlocked.Exchange(ref eingabeGesendet, 0)}, zusammengefasst {Interlocked.Exchange(ref mausZusammengefasst, 0)}, Warteschlange {warteschlange} (max {Interlocked.Exchange(ref eingabeMaxWarte, 0)}), längstes Senden {Interlocked.Exchange(ref eingabeMaxMs, 0)} ms");
            }
        };
        ablageTakt.Tick += (_, _) => AblagePruefen();
        Shown += (_, _) =>
        {
            Start.Sitzungslog($"Sitzung beginnt mit {info.Name} ({info.Id}, {info.Typ} {(info.Version == "" ? "alt" : info.Version)}) über {(v.UeberServer ? "Internet" : "Heimnetz " + v.Gegenueber)}, Qualität {einst["qualitaet"]}, {einst["fps"]} Bilder/s");
            // Empfangen is started and not awaited; it runs for the life of the connection.
            Empfangen();
            takt.Start();
            // Records the current clipboard text first, so content already present is not sent
            // when the clipboard timer starts.
            try { if (Clipboard.ContainsText()) letzteAblage = Clipboard.GetText(); } catch { }
            ablageTakt.Start();
            EinstellungSchicken();
            if (daten.Schalter("sitzungVollbild")) Vollbild();
        };
        FormClosing += (_, _) =>
        {
            // schliesst is set before anything else, so the end of Empfangen and pending image
            // requests see the window as closing.
            schliesst = true; takt.Stop(); ablageTakt.Stop();
            Start.Sitzungslog($"Sitzung mit {info.Id} beendet nach {(int)(DateTime.Now - seit).TotalSeconds} s");
            v.Senden(Art.Trennen, []);
            // The dispose is delayed by 150 ms, leaving time for Trennen to be sent.
            Task.Delay(150).ContinueWith(_ => v.Dispose());
            ton.Dispose();
            // Wakes image requests still waiting, so they answer instead of waiting out their 3 s.
            lock (bildSperre) neuesBild.TrySetResult(true);
        };
    }

    /// <summary>
    /// An empty "dateiOrdner" setting falls back to the default folder of Uebertragung.
    /// </summary>
    public static string Empfangsordner(Daten d)
    {
        var o = d.Text("dateiOrdner", "");
        return o != "" ? o : Uebertragung.Standardordner();
    }

    /// <summary>
    /// Sends the current settings as JSON; h264 carries whether the page wants the video stream,
    /// and an unset clipboard flag becomes false.
    /// </summary>
    Task EinstellungSchicken() => v.Senden(Art.Einstellung, JsonSerializer.SerializeToUtf8Bytes(new
    {
        qualitaet = (string?)einst["qualitaet"],
        fps = (int?)einst["fps"],
        monitor = (int?)einst["monitor"],
        zwischenablage = (bool?)einst["zwischenablage"] ?? false,
        design = design(),
        bildOk = true,
        h264 = videoAn
    }));

    /// <summary>Liest die Nachrichten der Gegenstelle, bis die Verbindung endet.</summary>
    async Task Empfangen()
    {
        // Runs until the connection is closed or Lesen returns null.
        while (v.Offen && await v.Lesen() is { } nachricht)
        {
            // Any message counts as a sign of life for the 15 s check in takt.
            Interlocked.Exchange(ref letzteDatenTicks, DateTime.UtcNow.Ticks);
            var (art, d) = nachricht;
            switch (art)
            {
                case Art.Bild:
                    // Videobereit goes back for every received frame and for every video part
                    // longer than 5 bytes.
                    v.Senden(Art.Videobereit, []);
                    lock (bildSperre)
                    {
                        // Stores the frame, completes the current signal for waiting requests,
                        // then installs a fresh one for later requests.
                        bild = d;
                        bildNr++;
                        neuesBild.TrySetResult(true);
                        neuesBild = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    }
                    Interlocked.Increment(ref bilderZaehler);
                    Interlocked.Add(ref bytesZaehler, d.Length);
                    letztesBild = DateTime.UtcNow;
                    VorschauMerken(d);
                    break;
                case Art.Video:
                {
                    // Parts of 5 bytes or less are ignored.
                    if (d.Length <= 5) break;
                    v.Senden(Art.Videobereit, []);
                    // The lowest bit of the first byte marks a part that clears the list and
                    // starts a new run, as for a key frame.
                    bool neu = (d[0] & 1) != 0;
                    bool keyNoetig;
                    lock (bildSperre)
                    {
                        if (neu) video.Clear();
                        // A part that does not start a run is kept only if the list already holds
                        // parts since a run start; otherwise it is dropped.
                        if (video.Count > 0 || neu) video.Add((++videoNr, d));
                        // Zu viele Teile oder keiner seit dem letzten Schlüsselbild: ein neues anfordern.
                        keyNoetig = video.Count > 600 || video.Count == 0;
                        neuesBild.TrySetResult(true);
                        neuesBild = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    }
                    // The request is made outside the lock and is throttled to once per 500 ms.
                    if (keyNoetig) VideoKeyAnfragen();
                    Interlocked.Increment(ref bilderZaehler);
                    Interlocked.Add(ref bytesZaehler, d.Length);
                    letztesBild = DateTime.UtcNow;
                    break;
                }
                case Art.Chat:
                    Senden("chat", System.Text.Encoding.UTF8.GetString(d));
                    break;
                // Only a pong carrying the ticks of the outstanding ping counts; others are
                // ignored.
                case Art.Pong when d.Length >= 8:
                {
                    var gesendet = BitConverter.ToInt64(d, 0);
                    if (gesendet == Interlocked.Read(ref pingGesendetTicks))
                    {
                        // Converts ticks to milliseconds: 2,500,000 ticks give 250 ms.
                        rttMs = (int)((DateTime.UtcNow.Ticks - gesendet) / 10_000);
                        Interlocked.Exchange(ref pingGesendetTicks, 0);
                    }
                    break;
                }
                // Three kinds of state message are told apart by key: device info with
                // "steuerung", a video refusal with "video", and otherwise a lock state.
                case Art.Zustand:
                    try
                    {
                        var z = JsonNode.Parse(d)!;
                        if (z["steuerung"] != null)
                        {
                            // Only the first device report is logged; every report is forwarded to
                            // the page.
                            if (!geraetGemeldet) { geraetGemeldet = true; Start.Sitzungslog("Gerät: " + z.ToJsonString()); }
                            Senden("geraet", z);
                        }
                        else if (z["video"] != null)        // die Gegenstelle kann keinen Videostrom liefern
                        {
                            videoAn = false;
                            Start.Sitzungslog("Gegenstelle kann keinen Videostrom, JPEG");
                        }
                        else Senden("gesperrt", new { an = (bool?)z["gesperrt"] ?? false, dienst = (bool?)z["dienst"] });
                    }
                    catch { }
                    break;
                case Art.OrdnerAntwort:
                    // A parse failure completes the wait with null, so the "ordner" call returns
                    // at once instead of after its 15 s timeout.
                    try { ordnerWarten?.TrySetResult(JsonNode.Parse(d)); } catch { ordnerWarten?.TrySetResult(null); }
                    break;
                case Art.DateiAnfang: dateien.Verarbeiten(art, d); break;
                // File data counts toward the KB/s statistic.
                case Art.DateiTeil: Interlocked.Add(ref bytesZaehler, d.Length); dateien.Verarbeiten(art, d); break;
                case Art.DateiEnde: case Art.DateiAbbruch: dateien.Verarbeiten(art, d); break;
                case Art.Ton: ton.Abspielen(d); break;
                case Art.TonStatus:
                    try { Senden("gastMikro", (bool?)JsonNode.Parse(d)!["mikro"] ?? false); } catch { }
                    break;
                case Art.Zwischenablage:
                    var text = System.Text.Encoding.UTF8.GetString(d);
                    // The clipboard is set on the UI thread. letzteAblage is updated first, so
                    // AblagePruefen does not send the same text back.
                    BeginInvoke(() =>
                    {
                        letzteAblage = text;
                        try { if (text.Length > 0) Clipboard.SetText(text); } catch { }
                    });
                    break;
                case Art.Trennen:
                    v.Dispose();
                    break;
            }
        }
        // After the loop, transfers are cleaned up and waiting image requests are woken. The page
        // hears "ende" only when the connection ended while the window stayed open.
        dateien.Aufraeumen();
        lock (bildSperre) neuesBild.TrySetResult(true);
        if (!schliesst && !IsDisposed) Senden("ende", null);
    }

    /// <summary>Legt höchstens zwei verkleinerte Vorschaubilder je Sitzung ab, mindestens 8 s auseinander.</summary>
    void VorschauMerken(byte[] jpeg)
    {
        // Previews are skipped after two, within 8 s of the last one, or when the remote has no
        // Id.
        if (vorschauAnzahl >= 2 || DateTime.UtcNow < vorschauZeit || string.IsNullOrEmpty(info.Id)) return;
        vorschauAnzahl++;
        vorschauZeit = DateTime.UtcNow.AddSeconds(8);
        string ziel = daten.VorschauDatei(info.Id);
        _ = Task.Run(() =>
        {
            try
            {
                using var ms = new MemoryStream(jpeg);
                using var quelle = Image.FromStream(ms);
                // Scales into 400×400 and never enlarges: 1920×1080 gives a factor of min(0.208,
                // 0.370) = 0.208, so about 400×225.
                double faktor = Math.Min(1, Math.Min(400d / quelle.Width, 400d / quelle.Height));
                // Math.Max keeps each side at least 1 pixel for very thin images.
                using var klein = new Bitmap(Math.Max(1, (int)(quelle.Width * faktor)), Math.Max(1, (int)(quelle.Height * faktor)));
                using (var g = Graphics.FromImage(klein))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(quelle, 0, 0, klein.Width, klein.Height);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                using var parameter = new System.Drawing.Imaging.EncoderParameters(1);
                parameter.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 78L);
                // Written to a temporary file and then moved over the target, so the preview file
                // is replaced in one step.
                var tmp = ziel + ".tmp";
                klein.Save(tmp, codec, parameter);
                File.Move(tmp, ziel, true);
            }
            catch { }
        });
    }

    /// <summary>Schickt neuen Text der eigenen Zwischenablage an die Gegenstelle, wenn der Austausch an ist.</summary>
    void AblagePruefen()
    {
        // Remotes of type android or tv never receive the local clipboard.
        if (info.Typ is "android" or "tv") return;
        if (!((bool?)einst["zwischenablage"] ?? false) || !v.Offen) return;
        try
        {
            if (!Clipboard.ContainsText()) return;
            var text = Clipboard.GetText();
            // Unchanged text and text over 1,000,000 characters are not sent.
            if (text == letzteAblage || text.Length > 1_000_000) return;
            letzteAblage = text;
            v.Senden(Art.Zwischenablage, text);
        }
        catch { }
    }

    /// <summary>
    /// Serves three page paths itself and returns false for any other path, so the base class
    /// handles it.
    /// </summary>
    protected override bool EigeneDatei(CoreWebView2WebResourceRequestedEventArgs e, string pfad, string abfrage)
    {
        if (pfad == "vorschau")
        {
            // Takes the unescaped value after "p=". LokalesBild is given only the screenshot and
            // receive folders, and anything it does not serve gets a 404.
            var datei = Uri.UnescapeDataString(abfrage.Split("p=").ElementAtOrDefault(1) ?? "");
            if (!LokalesBild(e, datei, new[] { Uebertragung.Screenshotordner(), Empfangsordner(daten) }))
                e.Response = Antwort(null, "text/plain", 404, "");
            return true;
        }
        if (pfad == "video")
        {
            // A missing or unreadable "n=" gives 0. The deferral keeps the request open until
            // VideoLiefern completes it.
            int.TryParse(abfrage.Split("n=").ElementAtOrDefault(1)?.Split('&')[0], out int bisher);
            var aufschubVideo = e.GetDeferral();
            _ = VideoLiefern(e, aufschubVideo, bisher);
            return true;
        }
        if (pfad != "bild") return false;
        // The page's last known frame number, 0 if missing. The request stays open until Liefern
        // completes the deferral.
        int.TryParse(abfrage.Split("n=").ElementAtOrDefault(1)?.Split('&')[0], out int bekannt);
        var aufschub = e.GetDeferral();
        _ = Liefern(e, aufschub, bekannt);
        return true;
    }

    /// <summary>Liefert das jüngste Bild, sobald eines nach der Nummer bekannt vorliegt, höchstens nach 3 s Warten.</summary>
    async Task Liefern(CoreWebView2WebResourceRequestedEventArgs e, CoreWebView2Deferral aufschub, int bekannt)
    {
        try
        {
            Task warten;
            lock (bildSperre)
                warten = bildNr > bekannt && bild != null ? Task.CompletedTask : neuesBild.Task;
            await Task.WhenAny(warten, Task.Delay(3000));
            byte[]? b;
            int nr;
            lock (bildSperre)
            {
                b = bild;
                nr = bildNr;
            }
            // 410 tells the page the session is over: the connection is closed and either the
            // window is closing or no newer frame came.
            if (!v.Offen && (schliesst || nr <= bekannt)) { e.Response = Antwort(null, "text/plain", 410, ""); return; }
            // 204 means nothing new within 3 s, and the page asks again.
            if (b == null || nr <= bekannt) { e.Response = Antwort(null, "text/plain", 204, ""); return; }
            // X-Nr carries the frame number; for example, with bekannt 41 and bildNr 42 the frame
            // goes out at once with X-Nr 42.
            e.Response = Antwort(new MemoryStream(b), "image/jpeg", 200, "\nX-Nr: " + nr);
        }
        catch { } finally { aufschub.Complete(); }
    }

    /// <summary>Fordert ein neues Schlüsselbild an, höchstens alle 500 ms.</summary>
    void VideoKeyAnfragen()
    {
        // videoKeyAngefragt starts at MinValue, so the first request always goes out; later calls
        // within 500 ms are dropped.
        if ((DateTime.UtcNow - videoKeyAngefragt).TotalMilliseconds >= 500)
        {
            videoKeyAngefragt = DateTime.UtcNow;
            v.Senden(Art.VideoKey, []);
        }
    }

    /// <summary>Liefert die Videoteile nach der Nummer bisher, jeden mit Nummer und Länge davor; fehlt
    /// dazwischen einer, alle Teile seit dem letzten Schlüsselbild.</summary>
    async Task VideoLiefern(CoreWebView2WebResourceRequestedEventArgs e, CoreWebView2Deferral aufschub, int bisher)
    {
        try
        {
            Task warten;
            lock (bildSperre)
                warten = video.Count > 0 && video[^1].nr > bisher ? Task.CompletedTask : neuesBild.Task;
            await Task.WhenAny(warten, Task.Delay(3000));
            var ms = new MemoryStream();
            lock (bildSperre)
                foreach (var (nr, teil) in video.Count > 0 && video[0].nr > bisher + 1 ? video : video.Where(x => x.nr > bisher).ToList())
                {
                    // Each part is written as its 4-byte number, its 4-byte length, then its
                    // bytes.
                    ms.Write(BitConverter.GetBytes(nr));
                    ms.Write(BitConverter.GetBytes(teil.Length));
                    ms.Write(teil);
                }
            // 410 is sent only when the window is closing; a closed connection alone still returns
            // the stored parts.
            if (!v.Offen && schliesst) { e.Response = Antwort(null, "text/plain", 410, ""); return; }
            if (ms.Length == 0) { e.Response = Antwort(null, "text/plain", 204, ""); return; }
            ms.Position = 0;
            e.Response = Antwort(ms, "application/octet-stream", 200, "");
        }
        catch { } finally { aufschub.Complete(); }
    }

    /// <summary>
    /// Only android and tv remotes get the settings again on a design change, since they receive
    /// the design there.
    /// </summary>
    protected override void DesignGeaendert(string d)
    {
        if (info.Typ is "android" or "tv") EinstellungSchicken();
    }

    /// <summary>
    /// Handles calls from the page by name; the value returned goes back to the page, and most
    /// calls return null.
    /// </summary>
    protected override async Task<object?> Behandeln(string m, JsonObject p)
    {
        switch (m)
        {
            case "bereit":
                return new
                {
                    design = design(), sprache = daten.Text("sprache", "de"), version = Hauptfenster.Version,
                    name = info.Name, id = info.Id, rechner = info.Name,
                    benutzer = info.Benutzer,
                    typ = info.Typ,
                    monitore = info.Monitore,
                    gegenVersion = info.Version,
                    einst,
                    vollbild,
                    selbst = Selbst
                };
            case "zu":
                Close();
                break;
            case "h264":
                {
                    // Video is used only if the page asks for it and the remote is not android or
                    // tv; settings are re-sent only when the value changes.
                    bool an = ((bool?)p["an"] ?? false) && info.Typ is not ("android" or "tv");
                    if (an != videoAn)
                    {
                        videoAn = an;
                        Start.Sitzungslog("Videostrom " + (an ? "angefragt" : "aus (" + (string?)p["grund"] + ")"));
                        await EinstellungSchicken();
                    }
                }
                break;
            case "videoKey":
                VideoKeyAnfragen();
                break;
            case "maus":
            {
                // The mouse packet has 7 bytes: x and y clamped to 0–65535, one action byte, and a
                // delta clamped to the short range; for example, x = -5 becomes 0 and x = 70000
                // becomes 65535.
                var d = new byte[7];
                BitConverter.TryWriteBytes(d.AsSpan(0), (ushort)Math.Clamp((int?)p["x"] ?? 0, 0, 65535));
                BitConverter.TryWriteBytes(d.AsSpan(2), (ushort)Math.Clamp((int?)p["y"] ?? 0, 0, 65535));
                d[4] = (byte)((int?)p["a"] ?? 0);
                BitConverter.TryWriteBytes(d.AsSpan(5), (short)Math.Clamp((int?)p["d"] ?? 0, short.MinValue, short.MaxValue));
                EingabeSchicken(Art.Maus, d);
                break;
            }
            case "taste":
                Taste((int?)p["vk"] ?? 0, (bool?)p["r"] ?? false);
                break;
            case "kombi":
                Kombi((string?)p["k"] ?? "");
                break;
            case "text":
                await v.Senden(Art.Zwischenablage, (string?)p["text"] ?? "");
                break;
            case "app":
                await v.Senden(Art.App, (string?)p["was"] ?? "");
                break;
            case "chat":
                await v.Senden(Art.Chat, (string?)p["text"] ?? "");
                break;
            case "chatOffen":
                // The chat panel state is kept in the settings and saved.
                einst["chatOffen"] = (bool?)p["an"] ?? false; Merken();
                break;
            case "einstellungen":
                // Copies only the listed keys that the page sent, keeping the others, then saves,
                // sends and returns the full settings.
                foreach (var s in new[] { "qualitaet", "fps", "monitor", "anpassen", "steuern", "zwischenablage" })
                    if (p[s] != null) einst[s] = p[s]!.DeepClone();
                Merken();
                await EinstellungSchicken();
                return einst;
            case "gastFenster":
                await v.Senden(Art.Fenster, (string?)p["w"] ?? "min");
                break;
            case "vollbild":
                Vollbild();
                break;
            case "ordner":
                // Each call replaces the pending answer. After 15 s without an answer the page
                // gets an object with "Keine Antwort" and an empty list.
                ordnerWarten = new(TaskCreationOptions.RunContinuationsAsynchronously);
                await v.Senden(Art.OrdnerAnfrage, (string?)p["pfad"] ?? "");
                var antwort = await Task.WhenAny(ordnerWarten.Task, Task.Delay(15000));
                return antwort == ordnerWarten.Task
                    ? ordnerWarten.Task.Result
                    : new JsonObject { ["pfad"] = (string?)p["pfad"] ?? "", ["fehler"] = "Keine Antwort", ["eintraege"] = new JsonArray() };
            case "holen":
                await v.Senden(Art.DateiHolen, (string?)p["pfad"] ?? "");
                break;
            case "hochladen":
                // The dialog is modal; the chosen files are sent one after another on a background
                // task, and the title follows the language setting.
                using (var d = new OpenFileDialog { Multiselect = true, Title = daten.Text("sprache", "de") == "en" ? "Send files" : "Dateien senden" })
                    if (d.ShowDialog(this) == DialogResult.OK)
                        _ = Task.Run(async () => { foreach (var q in d.FileNames) await dateien.Senden(q, null, false); });
                break;
            case "abbrechen":
                dateien.Abbrechen((int?)p["nr"] ?? 0);
                break;
            case "empfangOrdner":
                OrdnerZeigen(Empfangsordner(daten));
                break;
            case "zeigeDatei":
                OrdnerZeigen((string?)p["pfad"] ?? Empfangsordner(daten));
                break;
            case "sprechen":
            {
                bool an = (bool?)p["an"] ?? false;
                // Mikrofon returns an error text or null; the remote is told the actual microphone
                // state, not the one requested.
                string? fehler = ton.Mikrofon(an);
                await v.Senden(Art.TonStatus, JsonSerializer.SerializeToUtf8Bytes(new { an = ton.MikroAn }));
                return new { an = ton.MikroAn, fehler };
            }
            case "tonGeraete":
                return new { mikrofone = Sprache.Mikrofone(), lautsprecher = Sprache.Lautsprecher(),
                    mikro = ton.MikroGeraet, lautsprecherWahl = ton.LautsprecherGeraet,
                    lautstaerke = (int)Math.Round(ton.Lautstaerke * 100) };
            case "tonSetzen":
                // New devices and volume are stored and the output is rebuilt. A running
                // microphone is stopped and started again so the new device takes effect.
                ton.MikroGeraet = (int?)p["mikro"] ?? -1; ton.LautsprecherGeraet = (int?)p["lautsprecher"] ?? -1;
                ton.Lautstaerke = ((int?)p["lautstaerke"] ?? 100) / 100f;
                daten.Setzen("mikrofon", ton.MikroGeraet);
                daten.Setzen("lautsprecher", ton.LautsprecherGeraet);
                daten.Setzen("lautstaerke", (int?)p["lautstaerke"] ?? 100);
                ton.AusgabeNeu();
                string? tonFehler = null;
                if (ton.MikroAn) { ton.Mikrofon(false); tonFehler = ton.Mikrofon(true); }
                return new { fehler = tonFehler };
            case "ausschnitt":
                return await Ausschnitt((string?)p["aktion"] ?? "", (string?)p["png"] ?? "");
        }
        return null;
    }

    /// <summary>
    /// Saves the settings for later sessions; "monitor" and "steuern" are not stored, as they are
    /// reset at every start.
    /// </summary>
    void Merken() => daten.Setzen("sitzung", new JsonObject
    {
        ["qualitaet"] = einst["qualitaet"]?.DeepClone(),
        ["fps"] = einst["fps"]?.DeepClone(),
        ["anpassen"] = einst["anpassen"]?.DeepClone(),
        ["zwischenablage"] = einst["zwischenablage"]?.DeepClone(),
        ["chatOffen"] = einst["chatOffen"]?.DeepClone()
    });

    /// <summary>Speichert, sendet oder legt einen Bildausschnitt ab, der als PNG in Base64 kommt.</summary>
    async Task<object?> Ausschnitt(string aktion, string png)
    {
        byte[] d;
        // Input that is not valid Base64 returns the error "bild" before any file is written.
        try { d = Convert.FromBase64String(png); } catch { return new { fehler = "bild" }; }
        // The name is built from the cleaned remote name and the local time, for example
        // "Screenshot PC1 2024-01-31 14-05-09.png".
        string vor = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        string name = "Screenshot " + Dateiname(info.Name) + " " + vor + ".png";
        switch (aktion)
        {
            case "speichern":
                Directory.CreateDirectory(Uebertragung.Screenshotordner());
                using (var s = new SaveFileDialog { FileName = name, Filter = "PNG (*.png)|*.png", InitialDirectory = Uebertragung.Screenshotordner() })
                {
                    // A cancelled dialog returns null.
                    if (s.ShowDialog(this) != DialogResult.OK) return null;
                    await File.WriteAllBytesAsync(s.FileName, d);
                    return new { pfad = s.FileName, name = Path.GetFileName(s.FileName) };
                }
            case "senden":
                // A separate temporary folder with 8 random hex characters keeps parallel sends
                // apart; it is deleted after the send.
                var tmp = Path.Combine(Path.GetTempPath(), "BriveTia " + Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(tmp);
                var pfad = Path.Combine(tmp, name);
                await File.WriteAllBytesAsync(pfad, d);
                _ = Task.Run(async () =>
                {
                    await dateien.Senden(pfad, "screenshot", true);
                    try { Directory.Delete(tmp, true); } catch { }
                });
                return new { gesendet = true };
            case "ablegen":
                var ordner = Uebertragung.Screenshotordner();
                Directory.CreateDirectory(ordner);
                var ziel = Path.Combine(ordner, name);
                await File.WriteAllBytesAsync(ziel, d);
                return new { pfad = ziel, name };
        }
        // Unknown actions return null.
        return null;
    }

    /// <summary>
    /// Replaces each character not allowed in file names by '_' and trims the result.
    /// </summary>
    public static string Dateiname(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim();
    }

    void Taste(int vk, bool runter)
    {
        // Only key codes 1–255 are sent, as a 2-byte code plus a down flag.
        if (vk <= 0 || vk > 255) return;
        var d = new byte[3];
        BitConverter.TryWriteBytes(d.AsSpan(), (ushort)vk);
        d[2] = (byte)(runter ? 1 : 0);
        EingabeSchicken(Art.Taste, d);
    }

    /// <summary>Gleicher Rechner und gleicher Benutzer wie die Gegenstelle.</summary>
    bool Selbst => string.Equals(info.Name, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(info.Benutzer, Environment.UserName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reiht eine Eingabe ein; ein einzelner Task sendet die Warteschlange der Reihe nach.</summary>
    void EingabeSchicken(Art art, byte[] d)
    {
        lock (eingabeSperre)
        {
            // Eine reine Mausbewegung ersetzt eine noch wartende reine Mausbewegung.
            if (art == Art.Maus && d[4] == 0 && eingabeWarte.Count > 0 && eingabeWarte[^1].art == Art.Maus && eingabeWarte[^1].d[4] == 0)
            {
                eingabeWarte[^1] = (art, d);
                mausZusammengefasst++;
            }
            else eingabeWarte.Add((art, d));
            if (eingabeWarte.Count > eingabeMaxWarte) eingabeMaxWarte = eingabeWarte.Count;
            // If a drain task is running, it will take the new entry, so no second task is
            // started.
            if (eingabePumpe) return;
            eingabePumpe = true;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                (Art art, byte[] d) eins;
                lock (eingabeSperre)
                    if (eingabeWarte.Count == 0 || !v.Offen)
                    {
                        eingabeWarte.Clear();
                        eingabePumpe = false;
                        return;
                    }
                    else { eins = eingabeWarte[0]; eingabeWarte.RemoveAt(0); }
                if (eins.d == null) { await Task.Delay(40); continue; }
                var sw = Stopwatch.StartNew();
                // Each send is awaited before the next, which keeps input in order; the slowest
                // send is kept for the log.
                await v.Senden(eins.art, eins.d);
                long ms = sw.ElapsedMilliseconds;
                Interlocked.Increment(ref eingabeGesendet);
                if (ms > Interlocked.Read(ref eingabeMaxMs)) Interlocked.Exchange(ref eingabeMaxMs, ms);
            }
        });
    }

    void Kombi(string k)
    {
        var liste = k switch
        {
            "cad" or "sperren" => new[] { 0x5B, 0x4C },      // Win+L
            "win" => new[] { 0x5B },
            "alttab" => new[] { 0xA4, 0x09 },
            "taskmgr" => new[] { 0xA2, 0xA0, 0x1B },        // Strg+Umschalt+Esc
            "desktop" => new[] { 0x5B, 0x44 },              // Win+D
            "explorer" => new[] { 0x5B, 0x45 },             // Win+E
            "ausfuehren" => new[] { 0x5B, 0x52 },           // Win+R
            "einstellungen" => new[] { 0x5B, 0x49 },        // Win+I
            "winx" => new[] { 0x5B, 0x58 },                 // Win+X
            "snip" => new[] { 0x5B, 0xA0, 0x53 },           // Win+Umschalt+S
            "druck" => new[] { 0x2C },                      // Drucken
            "winv" => new[] { 0x5B, 0x56 },                 // Zwischenablagenverlauf
            "emoji" => new[] { 0x5B, 0xBE },                // Emoji-Fenster
            "altf4" => new[] { 0xA4, 0x73 },
            _ => []
        };
        // Presses all keys in order and releases them in reverse: "taskmgr" goes down as 0xA2,
        // 0xA0, 0x1B and up as 0x1B, 0xA0, 0xA2. An unknown name sends nothing, and "cad" sends
        // the same keys as "sperren".
        foreach (int vk in liste) Taste(vk, true);
        foreach (int vk in liste.Reverse()) Taste(vk, false);
    }

    void Vollbild()
    {
        // Toggles full screen; each call switches the state and tells the page.
        vollbild = !vollbild;
        if (vollbild)
        {
            vorherZustand = WindowState;
            // When the window is maximized, RestoreBounds holds its normal size, so leaving full
            // screen can restore both size and state.
            vorherBereich = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            FormBorderStyle = FormBorderStyle.None;
            // The window is set to Normal before taking the screen bounds, so the borderless
            // window covers the whole screen including the taskbar.
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
            TopMost = true;
        }
        else
        {
            // Restores in reverse order: border first, then bounds, then the earlier window state.
            TopMost = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = vorherBereich;
            WindowState = vorherZustand;
        }
        Senden("vollbild", vollbild);
    }

    /// <summary>Solange das Fenster aktiv ist und gesteuert wird, gehen Windowstaste, Alt+Tab, Alt+Esc
    /// und Strg+Esc an die Gegenstelle statt an den eigenen Rechner.</summary>
    nint haken;
    /// <summary>
    /// The delegate is kept in a field so the garbage collector does not free it while Windows
    /// still calls it.
    /// </summary>
    TastenHaken? hakenFunktion;
    /// <summary>
    /// Keys whose press went to the remote; their release goes there too, and any still held are
    /// released when the hook is removed.
    /// </summary>
    readonly HashSet<int> umgeleitet = new();

    /// <summary>
    /// Sets or removes the hook; calls that do not change the state do nothing.
    /// </summary>
    void HakenSetzen(bool an)
    {
        if (an && haken == IntPtr.Zero)
        {
            hakenFunktion = HakenRuf;
            // Thread 0 makes it a global low-level hook for this desktop.
            haken = SetWindowsHookEx(13, hakenFunktion, GetModuleHandle(null), 0);   // WH_KEYBOARD_LL
            return;
        }
        if (!an && haken != IntPtr.Zero)
        {
            UnhookWindowsHookEx(haken);
            haken = IntPtr.Zero;
            foreach (int vk in umgeleitet) Taste(vk, false);
            umgeleitet.Clear();
        }
    }

    nint HakenRuf(int code, nint w, nint l)
    {
        // Keys are redirected only for another computer or user, while control is not switched off
        // and this window is in the foreground.
        if (code >= 0 && !Selbst && (bool?)einst["steuern"] != false && GetForegroundWindow() == Handle)
        {
            var k = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(l);
            // Besides WM_KEYDOWN and WM_SYSKEYDOWN, every other message counts as a release.
            bool runter = w == 0x100 || w == 0x104;     // WM_KEYDOWN, WM_SYSKEYDOWN
            int vk = (int)k.vkCode;
            // Bit 0x20 is the Alt-down flag of the hook structure.
            bool alt = (k.flags & 0x20) != 0;
            if ((k.flags & 0x10) == 0)                  // keine eingespeiste Taste
            {
                // Redirects both Windows keys, Alt+Tab, Alt+Esc, Ctrl+Esc (GetKeyState is negative
                // while Ctrl is down), and the release of any key already redirected.
                if (vk is 0x5B or 0x5C || ((vk is 0x09 or 0x1B) && alt) || (vk == 0x1B && GetKeyState(0x11) < 0) || (!runter && umgeleitet.Contains(vk)))
                {
                    if (runter) { umgeleitet.Add(vk); Taste(vk, true); }
                    else { umgeleitet.Remove(vk); Taste(vk, false); }
                    // Returning 1 keeps the key from the local system.
                    return 1;
                }
            }
        }
        // All other keys pass on to the next hook.
        return CallNextHookEx(haken, code, w, l);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        HakenSetzen(true);
    }

    /// <summary>
    /// 0x0112 is WM_SYSCOMMAND. The low four bits of the command are masked off; 0xF100 opens the
    /// window menu, and 0xF060 closes the window while Alt is held.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // Das Alt-Menü des Fensters nie öffnen; Alt+F4 schließt nicht, solange gesteuert wird.
        if (m.Msg == 0x0112)
        {
            int sc = (int)m.WParam & 0xFFF0;
            if (sc == 0xF100) return;
            if (sc == 0xF060 && GetKeyState(0x12) < 0 && (bool?)einst["steuern"] != false) return;
        }
        base.WndProc(ref m);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        // Removing the hook also releases redirected keys, so none stay pressed on the remote side
        // after focus leaves.
        HakenSetzen(false);
        base.OnDeactivate(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        HakenSetzen(false);
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Mirrors the Win32 low-level keyboard structure field by field, so Marshal.PtrToStructure can
    /// read it from the hook's pointer.
    /// </summary>
    struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint extra;
    }

    /// <summary>
    /// Signature of the low-level keyboard hook callback passed to SetWindowsHookEx.
    /// </summary>
    delegate nint TastenHaken(int code, nint w, nint l);
}
