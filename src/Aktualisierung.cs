using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace BriveTia;

/// Holt eine neue Version nach der beglaubigten Angabe vom Server. Vorher wird
/// die Unterschrift der Angabe geprüft und die Adresse auf den eigenen Server
/// beschränkt, nach dem Laden wird die Prüfsumme selbst nachgerechnet.
sealed class Aktualisierung
{
    readonly Lizenz lizenz;
    bool laeuft;
    public Aktualisierung(Lizenz l) { lizenz = l; }

    /// <summary>
    /// Only https to exactly these two host names passes, so any other host is refused, including
    /// further subdomains. The same check guards the signed address, the licence link and the final
    /// address after redirects.
    /// </summary>
    static bool EigeneAdresse(Uri u) =>
        u.Scheme == "https" && (u.Host == "updates-server.example" || u.Host == "www.updates-server.example");

    /// Vergleicht zwei Versionsangaben stellenweise als Zahlen, damit auch
    /// 0.0.9 gegen 0.0.10 richtig geht. true, wenn a neuer ist als b.
    public static bool Neuer(string a, string b)
    {
        // Nur die führenden Ziffern je Stelle zählen ("7-WA-1" wird zur 7).
        int[] T(string v) => v.Split('.').Select(x => int.TryParse(new string(x.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
        // Each part keeps only its leading digits, and a part without any counts as 0. "1.2" and
        // "1.2.0" compare equal.
        var x = T(a);
        var y = T(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int xi = i < x.Length ? x[i] : 0;
            int yi = i < y.Length ? y[i] : 0;
            if (xi != yi) { return xi > yi; }
        }
        // Equal versions return false, so only a strictly newer one counts.
        return false;
    }

    /// Liest die beglaubigte Angabe zur neuen Version und prüft Unterschrift,
    /// Programm, Prüfsumme und Adresse.
    public (bool ok, string fehler, string version, string sha256, string url) Planung()
    {
        // Both parts must be non-empty. The JSON is parsed only after the signature matched, so
        // unsigned content never reaches the fields below.
        var (angabe, unterschrift) = lizenz.VersionsAuskunft();
        if (angabe == "" || unterschrift == "")
        {
            return (false, "Der Server hat keine beglaubigte Angabe zur neuen Version geliefert.", "", "", "");
        }
        if (!Lizenz.SignaturPruefen(angabe, unterschrift))
        {
            return (false, "Die Angabe zur neuen Version trägt keine gültige Unterschrift.", "", "", "");
        }

        JsonObject o;
        try { o = JsonNode.Parse(angabe) as JsonObject ?? throw new InvalidOperationException(); }
        catch { return (false, "Die Angabe zur neuen Version ist unlesbar.", "", "", ""); }
        var produkt = (string?)o["produkt"];
        // A missing or empty product name is accepted. Only a different, non-empty name is
        // refused.
        if (produkt != null && produkt.Length > 0 && produkt != "brivetia-quick")
        {
            return (false, "Die Angabe gehört zu einem anderen Programm.", "", "", "");
        }

        // Lowercased so it compares directly with the lowercase hex computed in Holen and Starten.
        // It must be exactly 64 hex digits.
        var sha = ((string?)o["sha256"] ?? "").ToLowerInvariant();
        if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
        {
            return (false, "In der Angabe fehlt eine brauchbare Prüfsumme.", "", "", "");
        }
        var url = (string?)o["downloadUrl"] ?? "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var quelle) || !EigeneAdresse(quelle))
        {
            return (false, "Die Adresse der neuen Version zeigt nicht auf updates-server.example.", "", "", "");
        }
        // The version may be empty. Holen then names the file with "neu".
        return (true, "", (string?)o["version"] ?? "", sha, quelle.ToString());
    }

    /// Liest die Version aus den Dateiangaben des Setups (die ersten drei Stellen).
    public static string SetupVersion(string pfad)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(pfad);
            foreach (var v in new[] { info.ProductVersion, info.FileVersion })
            {
                var m = Regex.Match(v ?? "", @"^\d+\.\d+\.\d+");
                if (m.Success && m.Value != "0.0.0") { return m.Value; }
            }
        }
        catch { }
        return "";
    }

    static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// Fragt mit den Lizenzangaben beim Server eine frische Download-Adresse an.
    /// Zeigt sie nicht auf den eigenen Server, kommt nichts.
    async Task<string?> LizenzLink()
    {
        var p = lizenz.UpdateParameter();
        if (p is null) { return null; }
        // Any failure, or a "paket" address off the own hosts, yields null. Holen then falls back
        // to the address from the signed notice.
        var (status, antwort, fehler) = await Lizenz.AnfrageIntern("/wp-json/lanvedor/v1/plugin-update",
            new { produkt = p.Value.produkt, token = p.Value.token, rechner = p.Value.rechner });
        if (fehler != null || status != 200 || antwort == null) { return null; }
        return Uri.TryCreate((string?)antwort["paket"] ?? "", UriKind.Absolute, out var neu)
            && EigeneAdresse(neu) ? neu.ToString() : null;
    }

    /// Lädt die neue Version herunter und prüft sie gegen die beglaubigte Prüfsumme.
    public async Task<(bool ok, string fehler, string pfad)> Holen(
        Action<long, long>? fortschritt = null)
    {
        // A second call while a download runs returns at once. The finally block clears the flag
        // on every path.
        if (laeuft) { return (false, "Der Download läuft schon.", ""); }
        laeuft = true;
        try
        {
            // Vor der Planung die Angabe frisch holen; schlägt das fehl, gilt die vorhandene.
            try { await lizenz.VersionHolen(); } catch { }
            // Runs after the refresh, so the newest available signed notice decides checksum and
            // address.
            var planung = Planung();
            if (!planung.ok) { return (false, planung.fehler, ""); }

            var ordner = Path.Combine(Path.GetTempPath(), "brivetia-update");
            Directory.CreateDirectory(ordner);
            // Old setups matching the pattern are removed first. Files in use are left.
            foreach (var alt in Directory.GetFiles(ordner, "BriveTia*-Setup-*.exe")) { try { File.Delete(alt); } catch { } }
            var ziel = Path.Combine(ordner, "BriveTia-Client-Setup-" + (planung.version == "" ? "neu" : planung.version) + ".exe");

            // Download-Adresse bevorzugt über die Lizenz, sonst die aus der Angabe.
            var download = await LizenzLink() ?? planung.url;
            using var antwort = await Netz.GetAsync(download, HttpCompletionOption.ResponseHeadersRead);
            // RequestUri holds the final address after automatic redirects. A redirect off the own
            // hosts aborts before any byte is written.
            if (!EigeneAdresse(antwort.RequestMessage!.RequestUri!)) { return (false, "Die Umleitung führt von updates-server.example weg. Abgebrochen.", ""); }
            antwort.EnsureSuccessStatusCode();
            // Without Content-Length the total is 0. If the licence link was used, the size is
            // then asked from the signed address by HEAD.
            var gesamt = antwort.Content.Headers.ContentLength ?? 0;
            if (gesamt <= 0 && download != planung.url)
            {
                try
                {
                    using var kopf = new HttpRequestMessage(HttpMethod.Head, planung.url);
                    using var b = await Netz.SendAsync(kopf, HttpCompletionOption.ResponseHeadersRead);
                    if (b.IsSuccessStatusCode && EigeneAdresse(b.RequestMessage!.RequestUri!))
                    { gesamt = b.Content.Headers.ContentLength ?? 0; }
                }
                catch { }
            }
            using var quelleStrom = await antwort.Content.ReadAsStreamAsync();
            using (var datei = File.Create(ziel))
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var puffer = new byte[64 * 1024];
                long geladen = 0;
                int n;
                var takt = Stopwatch.StartNew();
                // Starting at -1000 makes the first check in the loop report at once. After that
                // it reports at most every 100 ms.
                long zuletzt = -1000;
                fortschritt?.Invoke(0, gesamt);
                while ((n = await quelleStrom.ReadAsync(puffer)) > 0)
                {
                    await datei.WriteAsync(puffer.AsMemory(0, n));
                    sha.AppendData(puffer, 0, n);
                    geladen += n;
                    if (takt.ElapsedMilliseconds - zuletzt >= 100) { zuletzt = takt.ElapsedMilliseconds; fortschritt?.Invoke(geladen, gesamt); }
                }
                // With an unknown size, the loaded byte count is passed as total so the progress
                // ends full.
                fortschritt?.Invoke(geladen, gesamt > 0 ? gesamt : geladen);
                var ist = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                // The hash covers exactly the bytes written, so the file needn't be read again.
                if (ist != planung.sha256)
                {
                    // Closed first because Windows won't delete a file that is still open.
                    datei.Close();
                    try { File.Delete(ziel); } catch { }
                    return (false, "Die geladene Datei stimmt nicht mit der beglaubigten Prüfsumme überein und wurde gelöscht.", "");
                }
                // Recorded so Starten can tell whether this file changed after the download.
                geprueftPfad = ziel;
                geprueftSha = ist;
            }
            return (true, "", ziel);
        }
        catch (Exception e)
        {
            return (false, "Der Download ist fehlgeschlagen: " + e.Message, "");
        }
        finally { laeuft = false; }
    }

    /// Pfad und Prüfsumme der zuletzt geladenen und geprüften Datei.
    string geprueftPfad = "";
    string geprueftSha = "";

    public (bool ok, string fehler) Starten(string pfad)
    {
        // Read again. If the notice changed since the download, the checksum no longer matches and
        // the file is deleted.
        var planung = Planung();
        if (!planung.ok) { return (false, planung.fehler); }

        if (!File.Exists(pfad)) { return (false, "Die geladene Datei ist nicht mehr da."); }
        string ist;
        using (var leser = File.OpenRead(pfad))
        {
            ist = Convert.ToHexString(SHA256.HashData(leser)).ToLowerInvariant();
        }
        // The file is hashed anew right before starting. It is deleted on a mismatch with the
        // signed checksum, or with the value recorded for the same path.
        if (ist != planung.sha256 || (geprueftPfad == pfad && geprueftSha != ist))
        {
            try { File.Delete(pfad); } catch { }
            return (false, "Die geladene Datei hat sich seit der Prüfung verändert und wurde gelöscht.");
        }

        // Ein Setup, das nicht neuer ist als diese Version, wird nicht gestartet.
        var setupVersion = SetupVersion(pfad);
        // With 0.3.6 here, setups 0.3.6 and 0.2.9 are refused and 0.3.7 is started. A setup whose
        // version can't be read is started as well.
        if (setupVersion != "" && !Neuer(setupVersion, Hauptfenster.Version)
            && setupVersion.Split('.')[0] == Hauptfenster.Version.Split('.')[0])
        {
            // Nur bei gleicher Hauptversion.
            return (false, $"Auf dem Server liegt noch das Setup von Version {setupVersion}. Es ist nicht neuer als diese Version {Hauptfenster.Version}, deshalb wird nichts installiert. Bitte das neue Setup hochladen.");
        }
        try
        {
            Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
            return (true, "");
        }
        catch (Exception e)
        {
            return (false, "Das Setup ließ sich nicht starten: " + e.Message);
        }
    }

    /// Update-Ordner im Temp-Verzeichnis, mit dem Produktnamen im Namen.
    public static string UpdateOrdner => Path.Combine(Path.GetTempPath(),
        "BriveTia-Update-brivetia-quick");

    public static void AltesUpdateAufraeumen()
    {
        try { if (Directory.Exists(UpdateOrdner)) { Directory.Delete(UpdateOrdner, true); } } catch { }
    }

    /// Führt das geladene Setup aus und wartet, bis es fertig ist. Danach wird
    /// der Dienst mit dem neuen Programm eingerichtet und das Setup gelöscht.
    public static int UpdateAusfuehren(string setup, string programm)
    {
        try
        {
            Start.Sitzungslog("Update: Setup " + Path.GetFileName(setup));
            var psi = new ProcessStartInfo(setup) { UseShellExecute = true };
            using (var p = Process.Start(psi))
            { p?.WaitForExit(); }
            // After the started process exits, processes named like the setup file are polled once
            // a second. This lasts at most 60 minutes, then the service is set up.
            string setupName = Path.GetFileNameWithoutExtension(setup);
            {
                var frist = DateTime.UtcNow.AddMinutes(60);
                while (DateTime.UtcNow < frist)
                {
                    var prozesse = Process.GetProcessesByName(setupName);
                    bool lebt = prozesse.Length > 0;
                    foreach (var p in prozesse) { p.Dispose(); }
                    if (!lebt) { break; }
                    Thread.Sleep(1000);
                }
                if (File.Exists(programm))
                {
                    var psi2 = new ProcessStartInfo(programm) { UseShellExecute = false, CreateNoWindow = true };
                    psi2.ArgumentList.Add("--dienst-installieren");
                    using var p2 = Process.Start(psi2);
                    // Waits at most two minutes. The exit code is read only if the process has
                    // ended.
                    bool fertig = p2 != null && p2.WaitForExit(120_000);
                    Start.Sitzungslog("Update: Dienst eingerichtet, Ergebnis " + (fertig ? p2!.ExitCode.ToString() : "keine Antwort"));
                }
            }
        }
        catch (Exception e) { Start.Protokoll("Update ausführen: " + e.Message); }
        // The setup is deleted on every path, including failures, and the result is always 0.
        try { File.Delete(setup); } catch { }
        return 0;
    }
}
