/*
 * Opens a connection to a remote machine and runs the same login on it, whether the machine is
 * reached by TCP in the home network or through the relay via Fernzugang.Zu. Anmelden reads a
 * greeting made of a 16-byte random value followed by JSON, optionally exchanges public keys and
 * switches on encryption, sends a proof derived from the password, and then waits for the answer.
 * Every failure disposes the connection and returns an Ergebnis with a null Verbindung and an
 * error code. On success the open Verbindung comes back together with the remote's name, type, id,
 * user and monitor list.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BriveTia;

/// <summary>
/// Holt sich eine Gegenstelle (direkt im Heimnetzwerk oder über den Vermittlungsserver), meldet sich an und gibt einen
/// <see cref="Ergebnis"/> zurück, der das <see cref="Verbindung"/>-Objekt und die angezeigten Rechnerinformationen
/// enthält. Das Warten auf die Begrüßung ist auf 10 Sekunden, das Warten auf die Antwort zur Anmeldung auf
/// 75 Sekunden begrenzt.
/// </summary>
internal static class Helfer
{
    /// <summary>Liefert das aktuelle Design, das bei der Anmeldung mitgeschickt wird.</summary>
    public static Func<string> DesignQuelle = () => "lanvedor";

    /// <param name="Verbindung">Die hergestellte Verbindung oder null bei einem Fehler.</param>
    /// <param name="Fehler">Fehlerart bei einem Fehlschlag: "offline", "keineAntwort", "server", "protokoll",
    /// "nichtErreichbar", "veraltet", "nein" (abgelehnt) oder der von der Gegenstelle genannte Grund.</param>
    public sealed record Ergebnis(
        Verbindung? Verbindung,
        string? Fehler,
        string Name,
        string Typ,
        string Id,
        string Benutzer,
        JsonArray Monitore,
        string Adresse)
    {
        /// <summary>Programmstand der Gegenstelle aus ihrer Begrüßung.</summary>
        public string Version { get; init; } = "";
    }

    /// <summary>Im Heimnetzwerk verbinden.</summary>
    public static async Task<Ergebnis> Verbinden(IPAddress adresse, string passwort, string anzeigename, string eigeneId)
    {
        // The client is created outside the try so the catch can dispose it; after a successful
        // connect it is handed to Verbindung.
        var tcp = new TcpClient();
        try
        {
            // Connecting is limited to 6 seconds; a timeout or any other exception is reported as
            // "nichtErreichbar".
            using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            await tcp.ConnectAsync(adresse, Netz.TcpPort, zeit.Token);
        }
        catch
        {
            tcp.Dispose();
            return new Ergebnis(null, "nichtErreichbar", "", "", "", "", new JsonArray(), adresse.ToString());
        }

        return await Anmelden(new Verbindung(tcp), passwort, anzeigename, eigeneId);
    }

    /// <summary>Über den Vermittlungsserver verbinden.</summary>
    public static async Task<Ergebnis> VerbindenUeberServer(string server, string id, string passwort,
        string anzeigename, string eigeneId)
    {
        // Only "offline" and "keineAntwort" are passed on as they are; every other reason from the
        // relay becomes "server".
        var (s, art) = await Fernzugang.Zu(server, id);
        if (s is null)
        {
            return new Ergebnis(null,
                art == "offline" ? "offline" : art == "keineAntwort" ? "keineAntwort" : "server",
                "", "", id, "", new JsonArray(), "Internet");
        }
        return await Anmelden(new Verbindung(s), passwort, anzeigename, eigeneId);
    }

    /// <summary>Meldet sich am (bereits bestehenden) Stream an.</summary>
    private static async Task<Ergebnis> Anmelden(Verbindung v, string passwort, string anzeigename, string eigeneId)
    {
        var h = await v.Lesen(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        // The greeting must be a Hallo message of at least 17 bytes: 16 bytes of random value plus
        // at least one byte of JSON.
        if (h is not { Art: Art.Hallo, Nutzdaten.Length: >= 17 })
        {
            v.Dispose();
            return Fehl("protokoll");
        }
        // These 16 bytes feed both the key derivation and the password proof.
        var zufall = h.Value.Nutzdaten.AsSpan(0, 16).ToArray();
        JsonObject info;
        // Invalid JSON, or JSON that is not an object (AsObject throws), ends in "protokoll".
        try { info = JsonNode.Parse(h.Value.Nutzdaten.AsSpan(16).ToArray())!.AsObject(); }
        catch { v.Dispose(); return Fehl("protokoll"); }
        var name = (string?)info["name"] ?? "?";
        var typ = (string?)info["typ"] ?? "windows";
        var id = (string?)info["id"] ?? "";
        var gegenVersion = (string?)info["version"] ?? "";

        // Schickt die Gegenstelle in der Begrüßung einen öffentlichen Schlüssel, wird der eigene zurückgeschickt
        // und der Strom mit den abgeleiteten Schlüsseln verschlüsselt. Ohne Schlüssel bleibt eine Verbindung im
        // Heimnetz unverschlüsselt; über den Vermittlungsserver wird sie dann abgelehnt.
        byte[]? schluesselG = null;
        // A key that is not valid Base64 is ignored as if it were absent, so in the home network
        // the connection stays unencrypted.
        try { if ((string?)info["schluessel"] is { } k) schluesselG = Convert.FromBase64String(k); } catch { }
        byte[]? schluesselH = null;
        if (schluesselG is not null)
        {
            using var tausch = new Schluesseltausch();
            schluesselH = tausch.Oeffentlich;
            byte[] gh, hg;
            try
            {
                (gh, hg) = tausch.Ableiten(schluesselG, zufall, schluesselG, schluesselH);
            }
            catch
            {
                // A failed derivation still reports the name, type and id already read from the
                // greeting.
                v.Dispose();
                return Fehl("protokoll", name, typ, id);
            }
            // The own public key goes out before encryption is switched on, because the remote
            // needs it to derive the same keys; Verschluesseln receives the two keys in the
            // reverse order of Ableiten's result.
            await v.Senden(Art.Schluessel, schluesselH);
            v.Verschluesseln(hg, gh);
        }
        else if (v.UeberServer) // kein Schlüssel über den Vermittlungsserver: Verbindung ablehnen
        {
            v.Dispose();
            return Fehl("veraltet", name, typ, id);
        }

        // The password itself is never sent, only a proof built from it, the random value and both
        // public keys, which are null when unencrypted.
        var anmeldung = new { name = anzeigename, rechner = Environment.MachineName, benutzer = Environment.UserName, id = eigeneId,
            design = DesignQuelle(), nachweis = Convert.ToBase64String(Netz.Nachweis(passwort, zufall, schluesselG, schluesselH)) };
        await v.Senden(Art.Anmeldung, JsonSerializer.SerializeToUtf8Bytes(anmeldung));
        // Any reply other than an Antwort message ends in "keineAntwort".
        var ant = await v.Lesen(new CancellationTokenSource(TimeSpan.FromSeconds(75)).Token);
        if (ant is not { Art: Art.Antwort })
        {
            v.Dispose();
            return Fehl("keineAntwort", name, typ, id);
        }
        JsonObject a;
        bool ok;
        // Login counts as accepted only if "ok" is the boolean true; a value of another type makes
        // GetValue throw and ends in "protokoll".
        try { a = JsonNode.Parse(ant.Value.Nutzdaten)!.AsObject(); ok = a["ok"]?.GetValue<bool>() == true; }
        catch { v.Dispose(); return Fehl("protokoll", name, typ, id); }
        if (!ok)
        {
            v.Dispose();
            return Fehl((string?)a["grund"] ?? "nein", name, typ, id);
        }
        // An empty or "?" name from the greeting is replaced by the "rechner" field of the answer.
        if (name is "" or "?") name = (string?)a["rechner"] ?? "?";
        // Without a monitor list, one main monitor numbered 0 is assumed, sized from breite and
        // hoehe or else 1920 by 1080.
        var monitore = a["monitore"] as JsonArray
                       ?? new JsonArray { new JsonObject
                           { ["nr"] = 0, ["breite"] = (int?)a["breite"] ?? 1920, ["hoehe"] = (int?)a["hoehe"] ?? 1080, ["haupt"] = true } };

        // DeepClone detaches the array from the parsed answer, since a JsonNode can have only one
        // parent.
        return new Ergebnis(v, null, name, typ, id, (string?)a["benutzer"] ?? "", (JsonArray)monitore.DeepClone(), v.Gegenueber) { Version = gegenVersion };

        Ergebnis Fehl(string f, string name = "", string typ = "", string id = "") =>
            new(null, f, name, typ, id, "", new JsonArray(), v.Gegenueber);
    }
}
