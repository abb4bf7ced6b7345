/*
 * Keeps the program's settings as one JSON object, loaded from einstellungen.json in the given
 * folder and filled with defaults where keys are missing. Every read and write of it takes the
 * same lock, and each change is written back to disk at once. Static helpers derive a 9-digit
 * device id from the machine identity, format it for reading aloud, and create passwords.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
namespace BriveTia;

/// <summary>Einstellungen, Favoriten und Kennung des Rechners.</summary>
sealed class Daten {
    readonly string datei;
    public JsonObject Werte { get; }
    public string Ordner { get; }
    /// <summary>Letzter Vorschaustand einer Gegenstelle (nur die Ziffern der ID im Dateinamen).</summary>
    public string VorschauDatei(string id) => Path.Combine(Ordner, "vorschau", new string(id.Where(char.IsDigit).ToArray()) + ".jpg");
    readonly object sperre = new();

    /// <summary>
    /// An unreadable or non-object file gives an empty set; the constructor then saves, so the file
    /// exists afterwards.
    /// </summary>
    public Daten(string ordner) {
        Ordner = ordner;
        datei = Path.Combine(ordner, "einstellungen.json");
        JsonObject? j = null;
        try { if (File.Exists(datei)) j = JsonNode.Parse(File.ReadAllText(datei)) as JsonObject; } catch { }
        Werte = j ?? new JsonObject();

        if (Werte["favoriten"] is not JsonArray) Werte["favoriten"] = new JsonArray();
        if (Werte["design"] == null) Werte["design"] = "lanvedor";
        // German when the UI culture is German, otherwise English.
        if (Werte["sprache"] == null) Werte["sprache"] = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
        if (Werte["qualitaet"] == null) Werte["qualitaet"] = "mittel";
        if (Werte["erlauben"] == null) Werte["erlauben"] = true;
        Speichern();
    }

    /// <summary>
    /// Returns vorgabe when the key is missing or holds JSON null.
    /// </summary>
    public string Text(string schluessel, string vorgabe) { lock (sperre) return (string?)Werte[schluessel] ?? vorgabe; }
    /// <summary>
    /// True only for a stored JSON true; a missing key gives false.
    /// </summary>
    public bool Schalter(string schluessel) { lock (sperre) return (bool?)Werte[schluessel] == true; }
    /// <summary>
    /// The deep clone lets a node that already has a parent be stored; passing null stores JSON
    /// null, which Text then reads as missing.
    /// </summary>
    public void Setzen(string schluessel, JsonNode? wert) { lock (sperre) Werte[schluessel] = wert?.DeepClone(); Speichern(); }

    public void Speichern() {
        lock (sperre) {
            try {
                // Writing to a temporary file and moving it over the old one replaces the file as
                // a whole; failures are ignored and the values stay in memory.
                var tmp = datei + ".neu";
                File.WriteAllText(tmp, Werte.ToJsonString(new() { WriteIndented = true }));
                File.Move(tmp, datei, true);
            } catch { }
        }
    }

    /// <summary>Die Favoriten aus der Einstellungsdatei.</summary>
    public JsonArray Favoriten { get { lock (sperre) return (JsonArray)Werte["favoriten"]!; } }

    /// <summary>
    /// Matches by id. A new entry gets "name" once, while address, device name, type and the local
    /// time of the last connection are updated on every call.
    /// </summary>
    public void Verbunden(string id, string name, string typ, string adresse) {
        lock (sperre) {
            var fav = (JsonArray)Werte["favoriten"]!;
            var eintrag = fav.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == id);
            if (eintrag == null) { eintrag = new JsonObject { ["id"] = id, ["name"] = name, ["typ"] = typ }; fav.Add(eintrag); }
            eintrag["adresse"] = adresse;
            eintrag["geraetename"] = name;
            eintrag["typ"] = typ;
            eintrag["zuletzt"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
        }
        Speichern();
    }

    /// <summary>Kennung des Rechners: Windows' MachineGuid, ohne sie der Rechnername.</summary>
    static string Rechnerkennung() {
        // Reads the 64-bit registry view; when reading fails or the value is empty, the machine
        // name is used instead.
        var kennung = Environment.MachineName;
        try {
            using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = k?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrEmpty(guid)) kennung = guid;
        } catch { }
        return kennung;
    }

    public static string LanvedorId(int versuch = 0) {
        // A versuch above 0 changes the hashed text and so gives a different id for the same
        // machine. If the first 8 bytes read 1,234,567,890,123, the remainder is 667,890,123 and
        // the id is 767,890,123.
        var k = SHA256.HashData(Encoding.UTF8.GetBytes("BriveTia|" + Rechnerkennung() + (versuch > 0 ? "|" + versuch : "")));
        return ((BitConverter.ToUInt64(k, 0) % 900000000) + 100000000).ToString();  // 9 Ziffern, zwischen 100 Mio. und 999 Mio.
    }

    /// <summary>Geheimnis des Geräts: einmal zufällig erzeugt und in den Einstellungen gehalten.</summary>
    public string Geraetegeheimnis() {
        lock (sperre) {
            // 32 random bytes give 64 hex characters, created once and then reused.
            if ((string?)Werte["geheimnis"] is not { Length: > 0 } g) { Werte["geheimnis"] = g = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)); Speichern(); }
            return g;
        }
    }

    /// <summary>Westentaschenformat: dreimal drei Ziffern zum Vorlesen.</summary>
    public static string Formatiert(string id) => id.Length == 9 ? $"{id[..3]} {id.Substring(3, 3)} {id[6..]}" : id;

    /// <summary>Neues zufälliges Passwort (6 Zeichen, gut zu tippen).</summary>
    public static string NeuesPasswort() {
        // The 31 characters allow 31^6 = 887,503,681 possible passwords.
        const string zeichen = "abcdefghjkmnpqrstuvwxyz23456789"; // ohne verwechselbare Zeichen (i, l, o, 0, 1)
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < 6; i++) sb.Append(zeichen[RandomNumberGenerator.GetInt32(zeichen.Length)]);
        return sb.ToString();
    }
}
