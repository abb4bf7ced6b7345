/*
 * Pairs the device with a cloud instance using a pairing code, keeps its status reported there,
 * and has the cloud check passes for remote access. Einrichten must run first; until then the
 * settings store is null, so every address and key reads as empty and most calls return early as
 * not linked. The link lives in four settings keys (cloudBasis, cloudAdresse, cloudInstanz,
 * cloudSchluessel), and the module secret is stored only in its Windows-protected form. Pairing,
 * each report, unlinking and a rejected module key rewrite these keys or the licence and error
 * state, then raise Geaendert. The pass check also keeps an in-memory list of passes so that none
 * is accepted twice while it is still valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace BriveTia {
    /// <summary>LANVEDOR Cloud: verknüpft das Gerät mit einer Cloud-Instanz, meldet den Lizenzstand und lässt Ausweise
    /// für den Fernzugang von der Cloud prüfen.</summary>
    internal static class CloudModul {
        /// <summary>
        /// Null until Einrichten; while null, Basis and Instanz read as "", so Verknuepft is false.
        /// </summary>
        static Daten? daten;
        static string lanvedorId = "";
        /// <summary>
        /// Defaults to true until Einrichten replaces it; it is evaluated for every payload and
        /// sent as eigene_lizenz_gueltig.
        /// </summary>
        static Func<bool> eigeneLizenz = () => true;
        /// <summary>
        /// One client serves every call; a timeout after 20 seconds surfaces as an exception, which
        /// callers turn into an error key.
        /// </summary>
        static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Key is the pass text; value is the UTC time after which the entry may be purged, set at
        /// acceptance to the pass expiry plus one minute (DateTime.MaxValue while the cloud checks it).
        /// </summary>
        static readonly Dictionary<string, DateTime> benutzt = new(); // Ausweise nur einmal gültig (gegen Wiederholung im Zeitfenster)
        /// <summary>
        /// Carries no arguments; subscribers read the new state through Zustand.
        /// </summary>
        public static event Action? Geaendert;
        /// <summary>
        /// Taken from lizenz.modus of the last successful report; the value "gesperrt" makes
        /// AusweisPruefen refuse every pass.
        /// </summary>
        public static string LizenzModus { get; private set; } = "";
        public static string LetzterFehler { get; private set; } = "";

        /// <summary>
        /// Repeated calls replace the three fields, but the shared client gets its User-Agent
        /// header only once.
        /// </summary>
        public static void Einrichten(Daten d, string id, Func<bool> lizenzOk) {
            daten = d;
            lanvedorId = id;
            eigeneLizenz = lizenzOk;
            if (!http.DefaultRequestHeaders.Contains("User-Agent")) http.DefaultRequestHeaders.Add("User-Agent", "BriveTia Quick " + Hauptfenster.Version);
        }
        public static string Basis => daten?.Text("cloudBasis", "") ?? "";
        public static string Instanz => daten?.Text("cloudInstanz", "") ?? "";
        /// <summary>
        /// Decrypted on every read; any failure, such as invalid base64 or data protected for
        /// another Windows user, yields "", which makes Verknuepft false.
        /// </summary>
        static string Schluessel => Entschluesseln(daten?.Text("cloudSchluessel", "") ?? "");
        public static bool Verknuepft => Basis != "" && Schluessel != "";
        /// <summary>
        /// With the id 123456789 this gives "brivetia-123456789"; an accepted pass must carry
        /// exactly this value as "modul".
        /// </summary>
        public static string Kennung => "brivetia-" + lanvedorId;

        /// <summary>
        /// Shape for serialisation; it leaves out the module key.
        /// </summary>
        public static object Zustand() => new { verknuepft = Verknuepft, basis = Basis, lizenz = LizenzModus, fehler = LetzterFehler };

        static string ProgrammUrl() {
            var (host, port) = Fernzugang.Teilen(daten?.Text("vermittlung", "relay.example:47820") ?? "relay.example:47820");
            return $"https://{host}:{port}/cloud/{lanvedorId}";
        }

        /// <summary>
        /// With mitCode it builds the pairing payload, including the code, identifier and menu
        /// data. Without it, it builds the smaller heartbeat payload sent by Melden.
        /// </summary>
        static object Angaben(bool mitCode, string code = "") {
            var name = new { de = "BriveTia " + Environment.MachineName, en = "BriveTia " + Environment.MachineName };
            var logo = Logo();
            return mitCode
                ? new { code, kennung = Kennung, art = "extern", name, version = Hauptfenster.Version, url = ProgrammUrl(), oeffnen = "lanvedor-cloud-anmelden", logo, symbol = "bildschirm", eigene_lizenz_gueltig = eigeneLizenz(), menue = true, sperrmodus = new[] { "steuern" }, hilfe = "https://vendor.example/" }
                : new { version = Hauptfenster.Version, name, logo, url = ProgrammUrl(), eigene_lizenz_gueltig = eigeneLizenz(), symbol = "bildschirm", sperrmodus = new[] { "steuern" } };
        }

        /// <summary>
        /// Returns the embedded PNG as a data URI, or "" when the resource is missing or reading it
        /// fails.
        /// </summary>
        static string Logo() {
            try {
                using var s = typeof(CloudModul).Assembly.GetManifestResourceStream("ui/logo.png");
                if (s == null) return "";
                using var ms = new System.IO.MemoryStream(); s.CopyTo(ms);
                return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            } catch { return ""; }
        }

        public static string AdresseNormal(string a) {
            a = a.Trim().TrimEnd('/');
            if (a == "") return "";
            if (!a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !a.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) a = "https://" + a;
            return a;
        }

        /// <summary>
        /// Error keys are "intern", "eingabe" (no address, or a trimmed code shorter than 8
        /// characters), "kopplungscode" (401), "server" and "nichtErreichbar" (any exception,
        /// including unparsable JSON).
        /// </summary>
        public static async Task<(bool ok, string fehler)> Verknuepfen(string adresse, string code) {
            if (daten == null) return (false, "intern");
            var basis = AdresseNormal(adresse);
            if (basis == "" || code.Trim().Length < 8) return (false, "eingabe");
            try {
                using var r = await http.PostAsJsonAsync(basis + "/api/kern/verknuepfen", Angaben(true, code.Trim()));
                if (r.StatusCode == HttpStatusCode.Unauthorized) return (false, "kopplungscode");
                if (!r.IsSuccessStatusCode) return (false, "server");
                var inhalt = JsonNode.Parse(await r.Content.ReadAsStringAsync())!.AsObject();
                var geheimnis = (string?)inhalt["modul_schluessel"] ?? "";
                var kern = inhalt["kern"] as JsonObject;
                if (geheimnis == "" || kern == null) return (false, "server");
                // The address the cloud reports for itself is stored as cloudBasis. The address
                // the user entered goes to cloudAdresse, which Anfrage prefers for every later
                // call.
                daten.Setzen("cloudBasis", AdresseNormal((string?)kern["basis"] ?? basis));
                daten.Setzen("cloudAdresse", basis);
                daten.Setzen("cloudInstanz", (string?)kern["instanz"] ?? "");
                daten.Setzen("cloudSchluessel", Verschluesseln(geheimnis));
                LetzterFehler = ""; LizenzModus = "";
                Start.Sitzungslog("LANVEDOR Cloud verknüpft: " + basis + " als " + Kennung);
                // The first report is not awaited; Melden catches its own errors and raises
                // Geaendert itself.
                _ = Melden();
                Geaendert?.Invoke();
                return (true, "");
            } catch (Exception ex) { Start.Sitzungslog("LANVEDOR Cloud verknüpfen: " + ex.Message); return (false, "nichtErreichbar"); }
        }

        /// <summary>Authentifizierter Aufruf einer Kernschnittstelle (Melden, Lösen, Ausweis).</summary>
        static HttpRequestMessage Anfrage(HttpMethod m, string pfad, object? inhalt = null) {
            // The null-forgiving access holds because callers check Verknuepft first, which needs
            // a non-null store.
            var r = new HttpRequestMessage(m, (daten!.Text("cloudAdresse", "") is { Length: > 0 } a ? a : Basis) + pfad);
            r.Headers.Add("X-LANVEDOR-Modul-Schluessel", Schluessel);
            if (inhalt != null) r.Content = JsonContent.Create(inhalt);
            return r;
        }

        /// <summary>Lebenszeichen: hält die Verknüpfung und den Lizenzstand aktuell.</summary>
        public static async Task Melden() {
            // Does nothing while unlinked.
            if (!Verknuepft) return;
            try {
                using var r = await http.SendAsync(Anfrage(HttpMethod.Post, "/api/kern/melden", Angaben(false)));
                // A 401 means the cloud no longer accepts the key, so the local link data is
                // cleared.
                if (r.StatusCode == HttpStatusCode.Unauthorized) {
                    // Die Cloud kennt das Geheimnis nicht mehr: die Verknüpfung entfällt.
                    Start.Sitzungslog("LANVEDOR Cloud: Verknüpfung wurde in der Cloud gelöst");
                    Loeschen();
                    return;
                }
                // Any other failure keeps the link and only records "server".
                if (!r.IsSuccessStatusCode) { LetzterFehler = "server"; Geaendert?.Invoke(); return; }
                var inhalt = JsonNode.Parse(await r.Content.ReadAsStringAsync())!;
                // A missing lizenz or modus leaves the mode as "".
                LizenzModus = (string?)inhalt["lizenz"]?["modus"] ?? "";
                LetzterFehler = "";
                Geaendert?.Invoke();
            } catch { LetzterFehler = "nichtErreichbar"; Geaendert?.Invoke(); }
        }

        /// <summary>Trennt die Verknüpfung und meldet sie in der Cloud ab.</summary>
        public static async Task Trennen() {
            // The cloud's answer and any exception are ignored, so the local link data is cleared
            // even when the cloud is unreachable.
            if (Verknuepft) try { using var r = await http.SendAsync(Anfrage(HttpMethod.Delete, "/api/kern/verknuepfen")); } catch { }
            Loeschen();
        }

        static void Loeschen() {
            if (daten == null) return;
            // Each Setzen writes the settings file again, so this saves four times.
            foreach (var k in new[] { "cloudBasis", "cloudAdresse", "cloudInstanz", "cloudSchluessel" }) daten.Setzen(k, "");
            LizenzModus = ""; LetzterFehler = "";
            Geaendert?.Invoke();
        }

        /// <summary>Der Versuch: die Cloud prüft den Ausweis (Signatur, Gültigkeit, Zweck, Rolle, Sperre).
        /// (angenommen, Name des Stellenden, Abweisungsgrund-Schlüssel)</summary>
        public static async Task<(bool ok, string vonWem, string fehler)> AusweisPruefen(string ausweis) {
            // Error keys are "cloud" (not linked, or the module key was rejected), "ausweis",
            // "cloudFehler", "rolle" and "lizenz".
            if (!Verknuepft) return (false, "", "cloud");
            // Overlong passes are refused before the list or the network is touched.
            if (ausweis.Length > 8000) return (false, "", "ausweis");
            lock (benutzt) {
                // Expired entries are purged on each call; entries held at DateTime.MaxValue are
                // never purged here.
                foreach (var k in benutzt.Where(x => x.Value < DateTime.UtcNow).Select(x => x.Key).ToList()) benutzt.Remove(k);
                if (benutzt.ContainsKey(ausweis)) return (false, "", "ausweis");
                // Held while the cloud checks it, so a second submission of the same pass meanwhile
                // is refused; a refusal below frees it again.
                benutzt[ausweis] = DateTime.MaxValue;
            }
            // Stays false on every early return or exception, so finally removes the hold on the
            // pass.
            var angenommen = false;
            try {
                JsonObject? ausweisInhalt;
                try {
                    using var r = await http.SendAsync(Anfrage(HttpMethod.Post, "/api/kern/ausweis", new { ausweis }));
                    if (r.StatusCode == HttpStatusCode.Unauthorized) {
                        // 401 mit Hinweis auf das Modul: die Verknüpfung ist ungültig und entfällt.
                        var detail = await r.Content.ReadAsStringAsync();
                        // Only a 401 whose body mentions "modul" drops the link; any other 401
                        // counts as a refused pass.
                        if (detail.Contains("\"modul\"")) { Loeschen(); return (false, "", "cloud"); }
                        return (false, "", "ausweis");
                    }
                    if (!r.IsSuccessStatusCode) return (false, "", "cloudFehler");
                    // The expected body is an object with the pass fields under "ausweis".
                    ausweisInhalt = JsonNode.Parse(await r.Content.ReadAsStringAsync())!["ausweis"] as JsonObject;
                    if (ausweisInhalt == null) return (false, "", "ausweis");
                } catch { return (false, "", "cloudFehler"); }
                // Seconds since the Unix epoch; a missing value becomes 0 and fails the expiry
                // check below.
                var exp = (long?)ausweisInhalt["exp"] ?? 0;
                if ((string?)ausweisInhalt["modul"] != Kennung) return (false, "", "ausweis");   // anderes Gerät
                // The instance is compared only when one was stored at pairing.
                if (Instanz != "" && (string?)ausweisInhalt["instanz"] != Instanz) return (false, "", "ausweis");
                if (exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return (false, "", "ausweis");
                if ((string?)ausweisInhalt["rolle"] != "verwalter") return (false, "", "rolle");
                if (LizenzModus == "gesperrt") return (false, "", "lizenz");
                // Once all checks pass, the pass is kept until exp plus 60 s, so it cannot be accepted
                // twice while still valid.
                lock (benutzt) benutzt[ausweis] = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime.AddMinutes(1);
                angenommen = true;
                // Prefers a non-empty name, then benutzer, then a fixed label; the log gets the
                // full name, while the caller gets at most 40 characters.
                var von = ((string?)ausweisInhalt["name"] is { Length: > 0 } n ? n : (string?)ausweisInhalt["benutzer"] ?? "LANVEDOR Cloud").Trim();
                Start.Sitzungslog("LANVEDOR Cloud: Ausweis von " + von + " angenommen");
                return (true, von.Length > 40 ? von[..40] : von, "");
            } finally { if (!angenommen) lock (benutzt) benutzt.Remove(ausweis); }
        }

        // Das Geheimnis liegt an Windows gebunden, nicht im Klartext in der Datei.
        static string Entschluesseln(string g) { try { return g == "" ? "" : Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(g), null, DataProtectionScope.CurrentUser)); } catch { return ""; } }
        /// <summary>
        /// Protected for the current Windows user, so only that user on this machine can decrypt it
        /// again in Entschluesseln.
        /// </summary>
        static string Verschluesseln(string s) => Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser));
    }
}
