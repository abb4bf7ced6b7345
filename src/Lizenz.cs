/*
 * Keeps the program's licence state in a JSON file inside the given folder. It covers a trial
 * period whose start is also recorded as a per-user registry value (or in a substitute file for
 * tests), and token activation against an HTTPS server. Server answers are only taken over when
 * their RSA signature verifies and the signed content names this token, this machine and this
 * product. Zustand turns the stored data into one state object with a "darf" flag, which Darf
 * reads. Aktivieren, Nachpruefen and VersionHolen call the server through Anfrage and write the
 * results back. All file access goes through Lesen and Schreiben, which share one lock per
 * instance.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriveTia;

public sealed class Lizenz
{
    /// <summary>
    /// Trial length in days; TestRest clamps its result to the range 0 to this value.
    /// </summary>
    public const int Testtage = 14;
    private const int KarenzTage = 14;
    public const string Server = "lizenz-server.example";
    /// <summary>
    /// Lowercase hex SHA-256 of the trimmed, upper-cased master token, compared by IstMaster.
    /// </summary>
    private const string MasterHash = "291920c7a2a3d153a60dec8bd14a5fddd3a34f8824de5b4b59dcd9bc3f4d1ca4";
    /// <summary>
    /// Subkey under the current user's registry hive whose value "Erststart" mirrors the trial
    /// start.
    /// </summary>
    private const string RegPfad = @"Software\LANVEDOR Tools\BriveTia";
    /// <summary>Oeffentlicher Pruefschluessel. Der private liegt nur beim Hersteller.</summary>
    private const string Schluessel = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAzWaCDPOVv866BzQNHDbO\nGahx1TBNb5w62mkbuWKedw7M5JfKOFwmO2otydehKQm71+mjmvng3JXjxICDmmNw\n6gHkPxe7dzFtFadekJK1ISGmfD1fLefKig1H2KLr6nfB7T1uyBPJLUJa1B37fbP+\nRsHLcAVlqj2FScPjTlFE2+yYflxgVtZoSaFK2yxEG1MPuSqT/ikj+WXcPNZ5BKWB\nlmDXSJMo5KO/mNR0OOyjgbHun3J23v4Brjb2IOoqIoQDJjt/lNJfNRUUTFKGkHA0\nqpPdNI7fCDjQ8Gg+lt1RYu64Tr7Umy5y4uT/LmXps4ZGXpiGB6aT7/jSNKk8dpsT\ndQIDAQAB\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Serializes Lesen and Schreiben within this instance only; two instances on the same folder
    /// do not share it.
    /// </summary>
    private readonly object sperre = new();
    private readonly string datei;

    /// <summary>Prueft-Ziel durch Tests ersetzen: gibt (HTTP-Status, JSON-Antwort, Fehlertext) zurueck.
    /// Fehlertext ungleich null heisst: nicht erreichbar. Die JSON-Antwort kann null sein. (Standard: HTTPS-POST).</summary>
    public static Func<string, object, Task<(int Status, JsonObject? Daten, string? Fehler)>>? Ersatz;
    /// <summary>Registry-Datei durch Tests ersetzen (Standard: HKCU).</summary>
    public static string? RegistryErsatz;
    /// <summary>
    /// One client for all requests; after 12 seconds a request is cancelled, which Anfrage reports
    /// as status 0 with a timeout text.
    /// </summary>
    private static readonly HttpClient Netz = new(new HttpClientHandler { AllowAutoRedirect = true })
    {
        Timeout = TimeSpan.FromSeconds(12),
    };

    public Lizenz(string ordner) => datei = Path.Combine(ordner, "lizenz.json");

    /// <summary>Token-Art nach Kennung: GLXM- Master, GLXE- Entwickler, LANVEDOR- Standard.</summary>
    public static string TokenArt(string token)
    {
        // A null token counts as empty. Example: " glxe-abc " becomes "GLXE-ABC" and yields
        // "entwickler"; an unknown prefix yields "".
        var t = (token ?? "").Trim().ToUpperInvariant();
        return t.StartsWith("GLXM-") ? "master" : t.StartsWith("GLXE-") ? "entwickler" : t.StartsWith("LANVEDOR-") ? "standard" : "";
    }

    /// <summary>
    /// A missing file, unparsable text or a JSON root that is not an object all give an empty
    /// object, so callers treat damaged state like a first start.
    /// </summary>
    private JsonObject Lesen()
    {
        lock (sperre)
        {
            try
            {
                if (!File.Exists(datei)) return new JsonObject();
                return JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? new JsonObject();
            }
            catch { return new JsonObject(); }
        }
    }

    /// <summary>
    /// Writes a ".neu" copy first and then moves it over the real file with overwrite, so an
    /// interrupted write leaves the previous file in place. Exceptions are not caught here and
    /// reach the caller.
    /// </summary>
    private void Schreiben(JsonObject d)
    {
        lock (sperre)
        {
            var tmp = datei + ".neu";
            File.WriteAllText(tmp, d.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, datei, true);
        }
    }

    /// <summary>Eine ID pro Rechner aus Rechnername, Benutzer und Prozessorzahl.</summary>
    public static string RechnerId()
    {
        // Machine name, user name, a fixed marker and processor count. A change to any of them
        // changes the ID, and stored signed payloads then fail the "rechner" check in
        // UnterschriftGueltig.
        var roh = $"{Environment.MachineName}|{Environment.UserName}|brivetia|{Environment.ProcessorCount}";
        // Keeps the first 32 hex characters, i.e. 16 of the 32 hash bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(roh))).ToLowerInvariant()[..32];
    }

    /// <summary>Der Master-Token ist nirgends im Klartext hinterlegt, nur sein Hash.</summary>
    private static bool IstMaster(string token)
    {
        // Trimming and upper-casing make case and surrounding spaces irrelevant before hashing.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim().ToUpperInvariant()))).ToLowerInvariant();
        // Compares the hex strings in constant time; different lengths simply give false.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(hash), Encoding.UTF8.GetBytes(MasterHash));
    }

    /// <summary>Prueft die RSA-Unterschrift eines Gesamtdatensatzes mit dem eingebauten Schluessel. Ohne
    /// privaten Schluessel ist hier nichts faelschbar, auch wenn der oeffentliche einsehbar ist.</summary>
    public static bool SignaturPruefen(string nutzlast, string signatur)
    {
        // Empty payload or signature is rejected before any cryptography runs.
        if (string.IsNullOrEmpty(nutzlast) || string.IsNullOrEmpty(signatur)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(Schluessel);
            // Verifies PKCS#1 v1.5 with SHA-256 over the UTF-8 bytes of the payload exactly as
            // received. Invalid Base64 or a key import error ends in the catch and gives false.
            return rsa.VerifyData(Encoding.UTF8.GetBytes(nutzlast), Convert.FromBase64String(signatur),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>Prueft die Unterschrift der Antwort und ihren Inhalt (eigener Token, eigener
    /// Rechner, Laufzeit, Produkt). Gibt den Inhalt zurueck oder null.</summary>
    private static JsonObject? UnterschriftGueltig(string token, string? nutzlast, string? signatur)
    {
        if (nutzlast == null || signatur == null || !SignaturPruefen(nutzlast, signatur)) return null;
        try
        {
            if (JsonNode.Parse(nutzlast) is not JsonObject d) return null;
            // Token match is case-insensitive after trimming, and an empty token is rejected even
            // when the payload's token is empty too.
            if (((string?)d["token"] ?? "").Trim().ToUpperInvariant() != token.Trim().ToUpperInvariant() || token.Trim() == "") return null;
            // Must equal this machine's ID exactly.
            if ((string?)d["rechner"] != RechnerId()) return null;
            var ablauf = d["ablauf"];
            // "ablauf" is optional. An unparsable date is ignored, a past date rejects, and a
            // non-string value throws into the catch.
            if (ablauf != null && DateTimeOffset.TryParse((string)ablauf, out var bis) && bis < DateTimeOffset.Now) return null;
            var produkt = (string?)d["produkt"] ?? "";
            // An empty product is accepted; otherwise the product must be the fixed identifier or
            // appear in the "produkte" array.
            if (produkt != "" && produkt != "brivetia-quick" &&
                !(d["produkte"] is JsonArray pr && pr.Any(x => (string?)x == "brivetia-quick"))) return null;
            return d;
        }
        catch { return null; }
    }

    private string RegLesen()
    {
        // The test substitute file takes precedence over the registry. Outside Windows "" is
        // returned, so the trial start then rests on the JSON file alone.
        if (RegistryErsatz != null) return File.Exists(RegistryErsatz) ? File.ReadAllText(RegistryErsatz) : "";
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPfad);
            return k?.GetValue("Erststart") as string ?? "";
        }
        catch { return ""; }
    }

    private void RegSchreiben(string wert)
    {
        // Mirrors RegLesen's precedence; registry failures are ignored.
        if (RegistryErsatz != null) { File.WriteAllText(RegistryErsatz, wert); return; }
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPfad);
            k.SetValue("Erststart", wert);
        }
        catch { }
    }

    /// <summary>Beginn der Probezeit. Ein Zeitstempel, der nur in der Datei liegt, ist per Datei-Reset
    /// weg und damit die Testzeit von vorn: der Beginn wird auch unter HKCU gemerkt. Es gilt der
    /// frueheste bekannte Zeitpunkt.</summary>
    private DateTimeOffset TestBeginn()
    {
        var d = Lesen();
        var bekannt = new List<DateTimeOffset>();
        if (DateTimeOffset.TryParse((string?)d["testBeginn"], out var d1)) bekannt.Add(d1);
        if (DateTimeOffset.TryParse(RegLesen(), out var d2)) bekannt.Add(d2);

        // Neither source has a date: now becomes the start and is written to both in round-trip
        // "o" format.
        if (bekannt.Count == 0)
        {
            var jetzt = DateTimeOffset.UtcNow;
            d["testBeginn"] = jetzt.ToString("o");
            Schreiben(d);
            RegSchreiben(jetzt.ToString("o"));
            return jetzt;
        }

        // The earliest date wins, so deleting or resetting one source does not restart the trial.
        var frueh = bekannt.Min();
        // The file is rewritten only when its value differs; the registry value is rewritten on
        // every call.
        if ((string?)d["testBeginn"] != frueh.ToString("o")) { d["testBeginn"] = frueh.ToString("o"); Schreiben(d); }
        RegSchreiben(frueh.ToString("o"));
        return frueh;
    }

    /// <summary>Tage Restlaufzeit der Probe.</summary>
    public int TestRest()
    {
        // Example: start 10.5 days ago gives 14 − 10.5 = 3.5 remaining days.
        var rest = (TestBeginn().AddDays(Testtage) - DateTimeOffset.UtcNow).TotalDays;
        // Ceiling turns 3.5 into 4. A start in the future would exceed 14 and is clamped to 14; an
        // ended trial gives 0.
        return (int)Math.Max(0, Math.Min(Testtage, Math.Ceiling(rest)));
    }

    /// <summary>Was gilt jetzt hier. Eine Freischaltung gilt nur mit gueltiger Unterschrift fuer diesen
    /// Rechner, auch offline, weil die Unterschrift mit gespeichert wird.</summary>
    public JsonObject Zustand()
    {
        var d = Lesen();
        var z = new JsonObject
        {
            ["produkt"] = "brivetia-quick",
            ["rechner"] = RechnerId(),
            ["serverVersion"] = (string?)d["serverVersion"] ?? "",
            ["versionHinweis"] = (string?)d["versionHinweis"] ?? "",
            ["versionHinweisEn"] = (string?)d["versionHinweisEn"] ?? "",
            ["abgelehnt"] = (string?)d["abgelehnt"] ?? "",
        };
        var tok = (string?)d["token"] ?? "";
        z["token"] = tok;
        z["tokenArt"] = TokenArt(tok);

        // The stored master flag decides alone, without any signature check.
        if ((bool?)d["master"] == true)
        {
            z["art"] = "master"; z["darf"] = true; z["text"] = "Master-Lizenz, nur für den Hersteller";
            z["inhaber"] = "Alex (Hersteller)"; z["email"] = "";
            return z;
        }

        // Needs both the active flag and a parseable last-check time; otherwise evaluation falls
        // through to the trial branch.
        if ((bool?)d["aktiv"] == true && DateTimeOffset.TryParse((string?)d["geprueftAm"], out var geprueft))
        {
            // The stored payload and signature are verified again on every call. This works
            // offline, and any edit to them in the file makes the activation invalid.
            var daten = UnterschriftGueltig(tok, (string?)d["nutzlast"], (string?)d["signatur"]);
            if (daten == null)
            {
                //  Die gespeicherte Unterschrift passt nicht: die Freischaltung gilt nicht.
                z["art"] = "ungueltig"; z["darf"] = false;
                z["text"] = "Die gespeicherte Freischaltung ist ungültig. Bitte den Token neu eintragen.";
                return z;
            }
            // Days since the last successful server confirmation.
            var tage = (DateTimeOffset.UtcNow - geprueft).TotalDays;
            if (d["inhaber"] is JsonObject ino)
            {
                var nm = ((string?)ino["name"] ?? "").Trim();
                // Falls back to first and last name when no full name is stored.
                if (nm == "") nm = ((string?)ino["vorname"] + " " + (string?)ino["nachname"]).Trim();
                z["inhaber"] = nm;
            }
            else z["inhaber"] = "";
            // The email from the signed data is preferred over the stored one.
            var mail = (string?)daten["email"] ?? (string?)d["email"] ?? "";
            z["email"] = mail;
            // Both key spellings of the end date are accepted.
            z["bis"] = (string?)daten["lizenzBis"] ?? (string?)daten["lizenz_bis"] ?? "";
            var laufzeitArt = ((string?)daten["art"] ?? "").ToLowerInvariant();
            z["laufzeit"] = laufzeitArt;
            // Grace period since the last check. Example: checked 15 days ago gives "pruefung"
            // with darf false until Nachpruefen succeeds again.
            if (tage <= 14)
            {
                z["art"] = "lizenziert"; z["darf"] = true;
                // Lists the non-empty values of owner and email, joined by ", ".
                z["text"] = "Lizenziert" + ((string?)z["inhaber"] != "" || mail != ""
                    ? " für " + string.Join(", ", new[] { (string)z["inhaber"]!, mail }.Where(x => x != "")) : "");
            }
            else
            {
                z["art"] = "pruefung"; z["darf"] = false;
                z["text"] = "Die Lizenz muss neu geprüft werden. Bitte einmal mit dem Internet verbinden.";
            }
            return z;
        }

        // TestRest may write the trial start as a side effect on the first call.
        var rest = TestRest();
        z["testRest"] = rest; z["testTage"] = Testtage;
        if (rest > 0)
        {
            z["art"] = "test"; z["darf"] = true;
            // Singular form when exactly one day remains.
            z["text"] = $"Probezeit: noch {rest} {(rest == 1 ? "Tag" : "Tage")}";
        }
        else
        {
            z["art"] = "abgelaufen"; z["darf"] = false;
            z["text"] = "Die Probezeit ist abgelaufen. Zum Verbinden mit anderen Geräten braucht es einen LANVEDOR-Token. Hilfe bekommen geht weiter.";
        }
        return z;
    }

    /// <summary>
    /// Rebuilds the whole state on each call, including file reads and signature verification.
    /// </summary>
    public bool Darf() => (bool?)Zustand()["darf"] == true;

    private static async Task<(int Status, JsonObject? Daten, string? Fehler)> Anfrage(string pfad, object koerper)
    {
        // When set, the substitute replaces the network completely.
        if (Ersatz != null) return await Ersatz(pfad, koerper);
        try
        {
            using var r = await Netz.PostAsJsonAsync("https://" + Server + pfad, koerper);
            var text = await r.Content.ReadAsStringAsync();
            // Non-2xx statuses are returned without error text, so callers must check the status.
            // JSON that is not an object gives null data without error; unparsable text gives
            // error text.
            try { return ((int)r.StatusCode, JsonNode.Parse(text) as JsonObject, null); }
            catch { return ((int)r.StatusCode, null, "Unlesbare Antwort vom Server."); }
        }
        catch (TaskCanceledException) { return (0, null, "Zeitüberschreitung, der Lizenzserver ist nicht erreichbar."); }
        catch (Exception e) { return (0, null, "Keine Verbindung: " + e.Message); }
    }

    // -------------------------------------------------------
    //  Aktivierung
    // -------------------------------------------------------

    public async Task<(bool Ok, string Meldung)> Aktivieren(string token)
    {
        // Normalized the same way as IstMaster and the payload comparison.
        token = (token ?? "").Trim().ToUpperInvariant();
        if (token == "") return (false, "Kein Token eingegeben.");
        // The master token is recognised locally and stored without contacting the server.
        if (IstMaster(token))
        {
            var mz = Lesen();
            mz["token"] = token; mz["master"] = true; mz["aktiv"] = true;
            mz["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            Schreiben(mz);
            return (true, "");
        }
        var (status, daten, fehler) = await Anfrage("/wp-json/lanvedor/v1/aktivieren", new { token, rechner = RechnerId(), produkt = "brivetia-quick" });
        // Unreachable server: the error text becomes the message and nothing is stored.
        if (fehler != null) return (false, fehler);
        // The server's "grund" is shown when present, else a generic text.
        if (status != 200 || daten == null || (bool?)daten["gueltig"] != true)
            return (false, (string?)daten?["grund"] ?? "Der Token ist nicht gültig.");
        //  Eine Antwort ohne gueltige Unterschrift wird nicht uebernommen.
        var bestaetigung = UnterschriftGueltig(token, (string?)daten["nutzlast"], (string?)daten["signatur"]);
        if (bestaetigung == null)
            return (false, "Die Antwort des Servers trägt keine gültige Unterschrift. Bitte melde dich unter info@lizenz-server.example.");
        //  Die E-Mail kommt bevorzugt aus der unterschriebenen Antwort.
        var d = Lesen();
        // Passes whether the token differs from the stored one, so an owner name belonging to an
        // earlier token is dropped.
        InhaberMerken(d, daten, (string?)d["token"] != token);
        d["token"] = token; d["email"] = (string?)bestaetigung["email"] ?? (string?)daten["email"] ?? ""; d["aktiv"] = true;
        d["nutzlast"] = (string?)daten["nutzlast"]; d["signatur"] = (string?)daten["signatur"];
        d["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
        // Clears an earlier rejection. Removing "master" below lets Zustand take the signature
        // path.
        d.Remove("abgelehnt");
        d.Remove("master"); VersionMerken(d, daten);
        Schreiben(d);
        return (true, "");
    }

    /// <summary>
    /// Copies owner fields from the answer, truncated to 120, 60 and 190 characters; the name falls
    /// back to first plus last name.
    /// </summary>
    private static void InhaberMerken(JsonObject d, JsonObject daten, bool tokenNeu)
    {
        var ino = daten["inhaber"];
        if (ino is JsonObject io)
        {
            // Reads a field as a trimmed string and cuts it to at most l characters.
            string T(string n, int l) { var s = ((string?)io[n] ?? "").Trim(); return s.Length <= l ? s : s[..l]; }
            var name = T("name", 120);
            if (name == "") name = (T("vorname", 60) + " " + T("nachname", 60)).Trim();
            d["inhaber"] = new JsonObject { ["name"] = name, ["email"] = T("email", 190), ["vorname"] = T("vorname", 60), ["nachname"] = T("nachname", 60) };
            return;
        }
        //  Anderer Token, keine Angabe dazu: der alte Name gilt sonst in der Anzeige weiter.
        if (tokenNeu) d.Remove("inhaber");
    }

    /// <summary>Aktuelle Version des Produkts und Nutzlast+Signatur der Version zum Mitsenden.</summary>
    private static void VersionMerken(JsonObject d, JsonObject a)
    {
        // Missing fields overwrite earlier values with "".
        d["serverVersion"] = (string?)a["version"] ?? "";
        d["versionHinweis"] = (string?)a["versionHinweis"] ?? "";
        string? hinweisEn = null;
        // Takes the first non-null English hint among several key spellings; the catch covers
        // values that cannot be cast to string.
        try { hinweisEn = (string?)a["versionHinweis_en"] ?? (string?)a["versionHinweisEn"] ?? (string?)a["hinweis_en"] ?? (string?)(a["versionHinweise"] as JsonObject)?["en"]; } catch { }
        d["versionHinweisEn"] = hinweisEn ?? "";
        d["downloadUrl"] = (string?)a["downloadUrl"] ?? "";
        // The signed version pair is replaced only when both parts arrive; otherwise the previous
        // pair stays.
        if (!string.IsNullOrEmpty((string?)a["versionNutzlast"]) && !string.IsNullOrEmpty((string?)a["versionSignatur"]))
        {
            d["versionNutzlast"] = (string?)a["versionNutzlast"];
            d["versionSignatur"] = (string?)a["versionSignatur"];
        }
    }

    /// <summary>Fragt die aktuelle Version ab, ohne dass ein Token daran haengt, und speichert sie.
    /// Gibt false, wenn der Server nicht erreichbar ist.</summary>
    public async Task<bool> VersionHolen()
    {
        // Sends only the product, no token or machine ID.
        var (vstatus, vantwort, vfehler) = await Anfrage("/wp-json/lanvedor/v1/version", new { produkt = "brivetia-quick" });
        // Any failure leaves the stored version data untouched.
        if (vfehler != null || vstatus != 200 || vantwort == null) return false;
        var z = Lesen();
        VersionMerken(z, vantwort);
        Schreiben(z);
        return true;
    }

    /// <summary>Prueft den gespeicherten Token beim Server. Nur eine Ablehnung schaltet ab; ist der Server
    /// nicht erreichbar, bleibt der gespeicherte Stand.</summary>
    public async Task<JsonObject> Nachpruefen()
    {
        //  Eigene Abfrage der Version, unabhängig von Token und Laufzeit.
        await VersionHolen();
        // Read after VersionHolen has written, so the version data just stored is not overwritten
        // by an older copy.
        var d = Lesen();
        var token = (string?)d["token"] ?? "";
        // Master, no token or an inactive token: no server check, only the current state.
        if ((bool?)d["master"] == true || token == "" || (bool?)d["aktiv"] != true) return Zustand();

        var (status, antwort, fehler) = await Anfrage("/wp-json/lanvedor/v1/pruefen", new { token, rechner = RechnerId(), produkt = "brivetia-quick" });
        // Network errors and non-200 answers keep the stored state; only a 200 answer without
        // "gueltig" true leads to the rejection below.
        if (fehler != null || status != 200 || antwort == null) return Zustand();

        if ((bool?)antwort["gueltig"] == true)
        {
            var antwortDaten = UnterschriftGueltig(token, (string?)antwort["nutzlast"], (string?)antwort["signatur"]);
            if (antwortDaten == null) return Zustand();   //  Ohne gueltige Unterschrift bleibt alles beim Alten.
            d["nutzlast"] = (string?)antwort["nutzlast"]; d["signatur"] = (string?)antwort["signatur"];
            d["geprueftAm"] = DateTimeOffset.UtcNow.ToString("o");
            // The email is replaced only by a non-empty signed value.
            var mail = (string?)antwortDaten["email"]; if (!string.IsNullOrEmpty(mail)) d["email"] = mail;
            //  Kommt der Inhaber mit, uebernehmen, ohne kommt nur die Mail.
            InhaberMerken(d, antwort, false);
            VersionMerken(d, antwort);
        }
        else
        {
            //  Abgelehnt: die Freischaltung endet sofort.
            d["aktiv"] = false;
            // With "aktiv" false, Zustand falls back to the trial branch and reports this reason
            // in "abgelehnt".
            d["abgelehnt"] = (string?)antwort["grund"] ?? "Token zurückgezogen.";
        }
        Schreiben(d);
        return Zustand();
    }

    /// <summary>Entfernt den gespeicherten Token und macht damit den Aktivierungslauf wieder frei.</summary>
    public void TokenEntfernen()
    {
        var d = Lesen();
        // Removes only activation data; "testBeginn" and version data remain, so the trial does
        // not restart.
        foreach (var n in new[] { "token", "email", "inhaber", "aktiv", "geprueftAm", "abgelehnt", "master", "nutzlast", "signatur" })
            d.Remove(n);
        Schreiben(d);
    }

    /// <summary>Unterschriebene Versionsaussage für die Weitergabe an die Oberfläche.</summary>
    public (string Nutzlast, string Signatur) VersionsAuskunft()
    {
        var d = Lesen();
        // Empty strings when no signed version pair has been stored.
        return ((string?)d["versionNutzlast"] ?? "", (string?)d["versionSignatur"] ?? "");
    }

    /// <summary>Anmeldedaten für das Update: Produkt, Token und Rechner, null wenn nicht freigeschaltet.</summary>
    public (string produkt, string token, string rechner)? UpdateParameter()
    {
        var d = Lesen();
        // Master, inactive or tokenless states give null.
        if ((bool?)d["master"] == true || (bool?)d["aktiv"] != true || string.IsNullOrEmpty((string?)d["token"])) return null;
        // Product identifier, stored token and this machine's ID.
        return ("brivetia-quick", (string)d["token"]!, RechnerId());
    }

    /// <summary>Anfrage an den Lizenzserver fuer andere Programmteile. Fehlertext im dritten Wert.</summary>
    internal static Task<(int, JsonObject?, string?)> AnfrageIntern(string pfad, object koerper) => Anfrage(pfad, koerper);
}
