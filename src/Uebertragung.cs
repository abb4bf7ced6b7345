using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BriveTia;

/// <summary>
/// Dateiansicht und Dateiuebertragung, Datei um Datei, mehrere gleichzeitig,
/// jede abbrechbar. Dieser Teil kennt das Netzwerk nicht selbst, er bekommt
/// die eine Verbindung.
/// </summary>
internal sealed class Uebertragung
{
    private const int Stueck = 32 * 1024;       // Stueckgroesse beim Senden und Schreiben
    private readonly Verbindung v;
    private readonly Func<string, string> zielOrdner; // Art des Stoffes auf den Zielpfad

    /// <summary>Standardablage unter dem Benutzerprofil.</summary>
    public static string Standardordner() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "BriveTia");

    /// <summary>Screenshot-Ablage unter den Dokumenten.</summary>
    public static string Screenshotordner() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BriveTia", "Screenshots");

    private static JsonObject Meldung(int nr, string name, long groesse, long fertig, string richtung, string zustand,
                                      string? pfad = null, string? art = null)
        => new() { ["nr"] = nr, ["name"] = name, ["groesse"] = groesse, ["fertig"] = fertig,
                   ["richtung"] = richtung, ["zustand"] = zustand, ["pfad"] = pfad, ["art"] = art };

    private sealed class Eingang
    {
        public required FileStream Strom;
        public required string Pfad;
        public required string Name;
        public long Groesse, Fertig;
        public DateTime Gemeldet;
        public string? Art;
    }

    private readonly Dictionary<int, Eingang> eingaenge = new();
    private readonly HashSet<int> abbrechen = new();

    public Uebertragung(Verbindung v, Func<string, string> zielOrdner, Action<JsonObject> melden)
    {
        this.v = v;
        this.zielOrdner = zielOrdner;
        this.melden = melden;
    }

    private readonly Action<JsonObject> melden;

    /// <summary>Eine Datei senden, auf Wunsch danach loeschen.</summary>
    public async Task Senden(string pfad, string? art = null, bool danachLoeschen = false)
    {
        // The same number marks this file in every message, and it also keys the cancel set.
        int nr = Random.Shared.Next(1, int.MaxValue);
        var name = Path.GetFileName(pfad);
        try
        {
            await SendenIntern(nr, name, pfad, art);
        }
        finally
        {
            // Runs after failure and cancel too, because SendenIntern reports every exception
            // itself instead of throwing.
            if (danachLoeschen) { try { File.Delete(pfad); } catch { } }
        }
    }

    // Eine Datei ganz senden, Stueck um Stueck. Wartet Eiliges auf der Verbindung, steht der Schreiber kurz zurueck.
    private async Task SendenIntern(int nr, string name, string pfad, string? art)
    {
        long groesse = 0, fertig = 0;
        try
        {
            // Others may keep writing or deleting the file while it is sent, so groesse is a
            // snapshot and fertig can end above or below it.
            using var datei = new FileStream(pfad, FileMode.Open, FileAccess.Read,
                                                   FileShare.Read | FileShare.Write | FileShare.Delete, Stueck, true);
            groesse = datei.Length;
            melden(Meldung(nr, name, groesse, 0, "raus", "laeuft", pfad, art));

            await v.Senden(Art.DateiAnfang,
                JsonSerializer.SerializeToUtf8Bytes(new { nr, name, groesse, art }));

            // The first four bytes hold nr. A full chunk sends the whole buffer, the last one a
            // slice. A 70000-byte file goes as 32768, 32768 and 4464 bytes of data, so the last
            // message is 4468 bytes.
            var puffer = new byte[4 + Stueck];        // Nummer plus Stueck, ein Aufruf ohne Kopieren
            BitConverter.TryWriteBytes(puffer.AsSpan(0, 4), nr);
            var gemeldet = DateTime.UtcNow;
            while (true)
            {
                bool weg;
                // Remove consumes the flag, so one cancel stops this send once.
                lock (abbrechen) weg = abbrechen.Remove(nr);
                if (weg)
                {
                    await v.Senden(Art.DateiAbbruch,
                        JsonSerializer.SerializeToUtf8Bytes(new { nr }));
                    melden(Meldung(nr, name, groesse, fertig, "raus", "abgebrochen", pfad));
                    return;
                }
                // Urgent traffic gets at most 50 short pauses before the next chunk goes out
                // anyway.
                for (int w = 0; w < 50 && v.EiligWartet; w++) await Task.Delay(4);
                var gelesen = await datei.ReadAsync(puffer.AsMemory(4, Stueck));
                if (gelesen <= 0) break;
                await v.Senden(Art.DateiTeil, gelesen == Stueck ? puffer : puffer.AsSpan(0, 4 + gelesen).ToArray());
                // Thrown into the catch below, which reports fehler and skips the abort message
                // because the connection is closed.
                if (!v.Offen) throw new IOException("Verbindung getrennt");
                fertig += gelesen;
                // Progress is reported at most every 250 ms. Start and end are always reported.
                if ((DateTime.UtcNow - gemeldet).TotalMilliseconds > 250)
                { gemeldet = DateTime.UtcNow; melden(Meldung(nr, name, groesse, fertig, "raus", "laeuft", pfad)); }
            }
            await v.Senden(Art.DateiEnde, JsonSerializer.SerializeToUtf8Bytes(new { nr }));
            melden(Meldung(nr, name, groesse, fertig, "raus", "fertig", pfad, art));
        }
        catch (Exception e)
        {
            var m = Meldung(nr, name, groesse, fertig, "raus", "fehler", pfad);
            m["fehler"] = e.Message;
            melden(m);
            if (v.Offen) await v.Senden(Art.DateiAbbruch, JsonSerializer.SerializeToUtf8Bytes(new { nr }));
        }
    }

    /// <summary>Eine Uebertragung abbrechen, ausgehend wie eingehend.</summary>
    public void Abbrechen(int nr)
    {
        // The flag stops an outgoing send with this nr at its next chunk. The removal handles an
        // incoming one.
        lock (abbrechen) abbrechen.Add(nr);
        Eingang? e;
        lock (eingaenge) eingaenge.Remove(nr, out e);
        if (e is not null)
        {
            _ = v.Senden(Art.DateiAbbruch, JsonSerializer.SerializeToUtf8Bytes(new { nr }));
            // The partial file is closed and deleted. Nothing of a cancelled download remains.
            Schliessen(e, loeschen: true);
            melden(Meldung(nr, e.Name, e.Groesse, e.Fertig, "rein", "abgebrochen"));
        }
    }

    /// <summary>Eine Nachricht zur Dateiuebertragung von der Gegenstelle verarbeiten.</summary>
    public void Verarbeiten(Art art, byte[] inh)
    {
        try
        {
            switch (art)
            {
                case Art.DateiAnfang:
                    {
                        var j = JsonNode.Parse(inh)!.AsObject();
                        int nr = (int)j["nr"]!;
                        long groesse = (long?)j["groesse"] ?? 0;
                        var name = Bereinigen((string?)j["name"] ?? "datei");
                        var dateiArt = (string?)j["art"];
                        // The folder depends on the kind sent by the peer, which may be missing.
                        var ordner = zielOrdner(dateiArt!);
                        Directory.CreateDirectory(ordner);
                        var pfad = Frei(Path.Combine(ordner, name));
                        // CreateNew throws if the name was taken after Frei checked it. The catch
                        // at the end then reports the error.
                        var e = new Eingang { Strom = new FileStream(pfad, FileMode.CreateNew, FileAccess.Write,
                                                                     FileShare.Read, Stueck), Pfad = pfad,
                                              Name = Path.GetFileName(pfad), Groesse = groesse, Art = dateiArt };
                        lock (eingaenge) eingaenge[nr] = e;
                        melden(Meldung(nr, e.Name, groesse, 0, "rein", "laeuft", pfad, dateiArt));
                        break;
                    }
                case Art.DateiTeil:
                    // Messages shorter than the four-byte number are dropped.
                    if (inh.Length < 4) break;
                    {
                        int nr = BitConverter.ToInt32(inh, 0);
                        Eingang? e;
                        lock (eingaenge) eingaenge.TryGetValue(nr, out e);
                        // Parts for unknown, finished or cancelled numbers are ignored.
                        if (e is null) break;
                        // The write runs outside the lock. Only the dictionary is guarded.
                        try { e.Strom.Write(inh, 4, inh.Length - 4); }    // direkt aus dem Vollpuffer, keine Kopie
                        catch (Exception x) { lock (eingaenge) eingaenge.Remove(nr); Schliessen(e, loeschen: true); var m = Meldung(nr, e.Name, e.Groesse, e.Fertig, "rein", "fehler"); m["fehler"] = x.Message; melden(m); break; }
                        e.Fertig += inh.Length - 4;
                        if ((DateTime.UtcNow - e.Gemeldet).TotalMilliseconds > 250)
                        { e.Gemeldet = DateTime.UtcNow; melden(Meldung(nr, e.Name, e.Groesse, e.Fertig, "rein", "laeuft", e.Pfad)); }
                        break;
                    }
                case Art.DateiEnde:
                    {
                        int nr = (int)JsonNode.Parse(inh)!["nr"]!;
                        Eingang? e;
                        // Removed before closing, so parts that arrive late for this nr find
                        // nothing.
                        lock (eingaenge) eingaenge.Remove(nr, out e);
                        if (e is null) break;
                        // The last flush can fail (a full disk): the cut-off file is then deleted and
                        // reported as fehler, not fertig.
                        try { e.Strom.Dispose(); }
                        catch (Exception x) { Schliessen(e, loeschen: true); var m = Meldung(nr, e.Name, e.Groesse, e.Fertig, "rein", "fehler"); m["fehler"] = x.Message; melden(m); break; }
                        melden(Meldung(nr, e.Name, e.Groesse, e.Fertig, "rein", "fertig", e.Pfad, e.Art));
                        break;
                    }
                case Art.DateiAbbruch:
                    {
                        int nr = (int)JsonNode.Parse(inh)!["nr"]!;
                        Eingang? e;
                        // The peer's abort covers both directions. It stops our send of this nr
                        // and drops our receive of it.
                        lock (abbrechen) abbrechen.Add(nr);
                        lock (eingaenge) eingaenge.Remove(nr, out e);
                        if (e is null) break;
                        Schliessen(e, loeschen: true);
                        melden(Meldung(nr, e.Name, e.Groesse, e.Fertig, "rein", "abgebrochen"));
                        break;
                    }
            }
        }
        catch (Exception e)
        {
            // This report has no nr and an empty name, so it cannot be tied to one transfer.
            melden(new JsonObject { ["zustand"] = "fehler", ["fehler"] = e.Message, ["richtung"] = "rein", ["name"] = "" });
        }
    }

    /// <summary>Abgerissene Empfaenger raeumen, sonst bleiben offene Handles bis zum naechsten Start.</summary>
    public void Aufraeumen()
    {
        List<Eingang> liste;
        // Copied and cleared under the lock. Closing and deleting run outside it.
        lock (eingaenge) { liste = eingaenge.Values.ToList(); eingaenge.Clear(); }
        foreach (var e in liste) Schliessen(e, loeschen: true);
    }

    private static void Schliessen(Eingang e, bool loeschen)
    {
        try { e.Strom.Dispose(); } catch { }
        if (loeschen) { try { File.Delete(e.Pfad); } catch { } }
    }


    /// <summary>Dateiname aus fremder Quelle, nur der Name, kein Pfad und nichts das auf einem System illegal ist.</summary>
    private static string Bereinigen(string name)
    {
        // Only the last segment after either slash survives, so "a\b/c.txt" becomes "c.txt".
        name = Path.GetFileName(name.Replace('\\', '/').Split('/').Last());
        foreach (var z in Path.GetInvalidFileNameChars()) name = name.Replace(z, '_');
        // Empty or blank names and "." or ".." fall back to "datei".
        return string.IsNullOrWhiteSpace(name) || name is "." or ".." ? "datei" : name;
    }

    /// <summary>Kein stiller Ueberschreiber: (2), (3) ... bis frei.</summary>
    private static string Frei(string pfad)
    {
        // If "bericht.pdf" exists, this tries "bericht (2).pdf", then "bericht (3).pdf", and so
        // on.
        if (!File.Exists(pfad)) return pfad;
        var ordner = Path.GetDirectoryName(pfad)!;
        var stamm = Path.GetFileNameWithoutExtension(pfad);
        var endung = Path.GetExtension(pfad);
        for (int i = 2; ; i++)
        {
            var kandidat = Path.Combine(ordner, $"{stamm} ({i}){endung}");
            if (!File.Exists(kandidat)) return kandidat;
        }
    }

    /// <summary>
    /// Ordnerinhalt fuer die Dateiansicht. Leerer Pfad heisst: bekannte Orte wie Desktop und
    /// Dokumente, dazu die Laufwerke. Versteckte und Systemdateien bleiben aus. Ein Fehler geht
    /// mit Meldung an die Seite statt ins Leere.
    /// </summary>
    public static object Ordnerinhalt(string? pfad)
    {
        var liste = new List<object>();
        if (string.IsNullOrEmpty(pfad))
        {
            void Ort(Environment.SpecialFolder ort, string name)
            { var p = Environment.GetFolderPath(ort); if (p != "" && Directory.Exists(p)) liste.Add(new { n = name, p, o = true, s = "ort" }); }
            Ort(Environment.SpecialFolder.DesktopDirectory, "Desktop");
            Ort(Environment.SpecialFolder.MyDocuments, "Dokumente");
            // Downloads ist keine Special-Folder-Konstante, steht aber unter dem Profil.
            var dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(dl)) liste.Add(new { n = "Downloads", p = dl, o = true, s = "ort" });
            Ort(Environment.SpecialFolder.MyPictures, "Bilder");
            foreach (var laufwerk in DriveInfo.GetDrives())
            {
                var name = laufwerk.Name.TrimEnd('\\');
                // The label is read only from ready drives. Errors keep the bare drive name.
                try { if (laufwerk.IsReady && laufwerk.VolumeLabel != "") name += " " + laufwerk.VolumeLabel; } catch { }
                liste.Add(new { n = name, p = laufwerk.Name, o = true, s = "laufwerk" });
            }
            return new { pfad = "", eltern = (string?)null, eintraege = liste };
        }
        try
        {
            var di = new DirectoryInfo(pfad);
            // Versteckte und Systemdateien bleiben aus.
            bool versteckt(FileSystemInfo x) => (x.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
            // Je Liste gekappt: ein Ordner mit 10000 Eintraegen darf nicht die ganze Antwort fluten.
            foreach (var unter in di.EnumerateDirectories().Where(unter => !versteckt(unter)).OrderBy(unter => unter.Name, StringComparer.CurrentCultureIgnoreCase).Take(1500))
                liste.Add(new { n = unter.Name, p = unter.FullName, o = true, d = unter.LastWriteTime.ToString("dd.MM.yyyy HH:mm") });
            foreach (var d in di.EnumerateFiles().Where(d => !versteckt(d)).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).Take(3000))
                liste.Add(new { n = d.Name, p = d.FullName, o = false, g = d.Length, d = d.LastWriteTime.ToString("dd.MM.yyyy HH:mm") });
            return new { pfad = di.FullName, eltern = di.Parent?.FullName ?? "", eintraege = liste };
        }
        catch (Exception e)
        {
            // On error the entries gathered so far go back with the message. The parent comes from
            // the path with trailing backslashes removed.
            return new { pfad, eltern = Path.GetDirectoryName(pfad.TrimEnd('\\')) ?? "", eintraege = liste, fehler = e.Message };
        }
    }
}
