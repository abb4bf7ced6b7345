/*
 * Checks the rules beneath the window tasks without the running program: encrypted framing, update
 * signatures, license trial state, version comparison, received file names and settings recovery.
 * Each test instance gets its own temporary folder. Konto points the static Lizenz.RegistryErsatz
 * at a file in that folder, and Dispose resets the static and deletes the folder, so no state
 * leaks from one test to the next.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace BriveTia.Tests;

/// <summary>Die Regeln, auf denen die Aufgaben ruhen.</summary>
public sealed class RegelTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder with a unique
    /// name.
    /// </summary>
    readonly string ordner = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "brivetia-regel-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Deletion errors are swallowed so that a file still in use cannot fail a test that passed.
    /// </summary>
    public void Dispose() { Lizenz.RegistryErsatz = null; try { Directory.Delete(ordner, true); } catch { } }

    [Fact]
    public void Verschluesselte_Verbindung_traegt_Rahmen_und_ein_falsches_Byte_schliesst_sie()
    {
        // Port 0 lets the system pick a free port, which is then read back for the client.
        var lauscher = new TcpListener(IPAddress.Loopback, 0);
        lauscher.Start();
        var client = new TcpClient("127.0.0.1", ((IPEndPoint)lauscher.LocalEndpoint).Port);
        using var a = new Verbindung(client);
        using var b = new Verbindung(lauscher.AcceptTcpClient());
        lauscher.Stop();
        using var ta = new Schluesseltausch();
        using var tb = new Schluesseltausch();
        var zufall = new byte[16];
        // Both sides derive with the same random bytes and with the public keys in the same order,
        // so they reach the same pair. The first key must match across the two sides and differ
        // from the second key.
        var (g1, h1) = ta.Ableiten(tb.Oeffentlich, zufall, ta.Oeffentlich, tb.Oeffentlich);
        var (g2, h2) = tb.Ableiten(ta.Oeffentlich, zufall, ta.Oeffentlich, tb.Oeffentlich);
        Assert.Equal(g1, g2);
        Assert.NotEqual(g1, h1);
        // The pairs are used crossed, so the key a sends with is the key b reads with, and the
        // other way round.
        a.Verschluesseln(g1, h1);
        b.Verschluesseln(h2, g2);
        a.Senden(Art.Chat, "hin").Wait();
        Assert.Equal("hin", System.Text.Encoding.UTF8.GetString(b.Lesen().Result!.Value.Nutzdaten));
        b.Senden(Art.Pong, [1, 2, 3]).Wait();
        var pong = a.Lesen().Result!.Value;
        Assert.Equal(Art.Pong, pong.Art);
        Assert.Equal([1, 2, 3], pong.Nutzdaten);
        // Ein verändertes Byte: das Tag stimmt nicht mehr.
        var roh = client.GetStream();
        // Writes a frame straight into the socket, bypassing a's encryption: a four-byte header
        // holding 20, then twenty zero bytes.
        roh.Write([20, 0, 0, 0, .. new byte[20]], 0, 24);
        // b must return null and close itself rather than hand out the data.
        Assert.Null(b.Lesen().Result);
        Assert.False(b.Offen);
    }

    [Fact]
    public void Signatur_fremder_Nutzlast_wird_abgelehnt()
    {
        // A 256-byte Base64 signature that does not match, an empty string and text that is not
        // Base64 all yield false rather than an exception.
        Assert.False(Lizenz.SignaturPruefen("{\"version\":\"9.9.9\"}", Convert.ToBase64String(new byte[256])));
        Assert.False(Lizenz.SignaturPruefen("{\"version\":\"9.9.9\"}", ""));
        Assert.False(Lizenz.SignaturPruefen("{}", "kein base64"));
    }

    /// <summary>
    /// Sets up a license over the test folder, with the registry replaced by the file registry.txt
    /// there and lizenz.json written from an anonymous object. A null argument leaves the matching
    /// file untouched.
    /// </summary>
    Lizenz Konto(object? datei, string? registry = null)
    {
        Lizenz.RegistryErsatz = Path.Combine(ordner, "registry.txt");
        if (registry != null) File.WriteAllText(Lizenz.RegistryErsatz, registry);
        if (datei != null) File.WriteAllText(Path.Combine(ordner, "lizenz.json"), JsonSerializer.Serialize(datei));
        return new Lizenz(ordner);
    }

    [Fact]
    public void Lizenzzustand_Probezeit_Ablauf_und_ungueltige_Freischaltung()
    {
        // With no files present, the license starts a 14-day trial and records its start in the
        // registry file.
        var z = Konto(null).Zustand();
        Assert.Equal("test", (string)z["art"]!);
        Assert.Equal(14, (int)z["testRest"]!);
        Assert.True(File.Exists(Lizenz.RegistryErsatz));

        // Der früheste bekannte Beginn gilt: die Registry erinnert sich an einen alten Start.
        z = Konto(new { testBeginn = DateTimeOffset.UtcNow.ToString("o") }, DateTimeOffset.UtcNow.AddDays(-20).ToString("o")).Zustand();
        // The file says today but the registry says 20 days ago. Twenty days exceed the 14-day
        // trial, so the state is expired and use is denied.
        Assert.Equal("abgelaufen", (string)z["art"]!);
        Assert.False((bool)z["darf"]!);

        z = Konto(new { aktiv = true, token = "LANVEDOR-1", geprueftAm = DateTimeOffset.UtcNow.ToString("o"), nutzlast = "{\"token\":\"LANVEDOR-1\"}", signatur = "AAAA" }).Zustand();
        // An activated license whose signature does not verify is reported as invalid rather than
        // active, and it denies use.
        Assert.Equal("ungueltig", (string)z["art"]!);
        Assert.False((bool)z["darf"]!);
    }

    [Fact]
    public void Versionen_vergleichen_und_Planung_verweigert_ohne_Unterschrift()
    {
        // Parts compare as numbers, so 10 is newer than 9 even though "10" sorts before "9" as
        // text. "1.2" and "1.2.0" count as equal, and a version with letters and dashes is still
        // newer than 7.0.
        Assert.True(Aktualisierung.Neuer("0.0.10", "0.0.9"));
        Assert.False(Aktualisierung.Neuer("1.2", "1.2.0"));
        Assert.True(Aktualisierung.Neuer("7-WA-1.1", "7.0"));
        Assert.False(Aktualisierung.Neuer("0.3.6", "0.3.7"));

        // Without stored version data, planning refuses for lack of an attested offer. With data
        // but a non-matching signature, it names the invalid signature.
        var l = Konto(new { });
        Assert.Contains("keine beglaubigte", new Aktualisierung(l).Planung().fehler);
        l = Konto(new { versionNutzlast = "{\"version\":\"9.9.9\"}", versionSignatur = Convert.ToBase64String(new byte[256]) });
        Assert.Contains("keine gültige Unterschrift", new Aktualisierung(l).Planung().fehler);
    }

    [Fact]
    public void Dateinamen_von_aussen_und_Abbruch_loescht_die_Teildatei()
    {
        var meldungen = new List<JsonObject>();
        // The connection wraps a MemoryStream, since the incoming messages are fed in by hand.
        // Every target lands in the test folder, and each status message is collected.
        var u = new Uebertragung(new Verbindung(new MemoryStream()), _ => ordner, meldungen.Add);
        byte[] Json(object o) => JsonSerializer.SerializeToUtf8Bytes(o);
        // Only the last part of a name counts. The traversal reduces to bericht.txt, a second
        // bericht.txt becomes "bericht (2).txt", and a name of ".." becomes "datei".
        u.Verarbeiten(Art.DateiAnfang, Json(new { nr = 1, name = @"..\..\böse/../bericht.txt", groesse = 3 }));
        u.Verarbeiten(Art.DateiEnde, Json(new { nr = 1 }));
        u.Verarbeiten(Art.DateiAnfang, Json(new { nr = 2, name = "bericht.txt", groesse = 3 }));
        u.Verarbeiten(Art.DateiEnde, Json(new { nr = 2 }));
        u.Verarbeiten(Art.DateiAnfang, Json(new { nr = 3, name = "..", groesse = 3 }));
        u.Verarbeiten(Art.DateiEnde, Json(new { nr = 3 }));
        Assert.True(File.Exists(Path.Combine(ordner, "bericht.txt")));
        Assert.True(File.Exists(Path.Combine(ordner, "bericht (2).txt")));
        Assert.True(File.Exists(Path.Combine(ordner, "datei")));

        u.Verarbeiten(Art.DateiAnfang, Json(new { nr = 4, name = "halb.bin", groesse = 100 }));
        // The part begins with the transfer number 4 as four bytes, followed by the data 1, 2, 3,
        // and the file exists as soon as this data arrives.
        u.Verarbeiten(Art.DateiTeil, [4, 0, 0, 0, 1, 2, 3]);
        Assert.True(File.Exists(Path.Combine(ordner, "halb.bin")));
        // Cancelling removes the partial file, and the last status reads "abgebrochen".
        u.Verarbeiten(Art.DateiAbbruch, Json(new { nr = 4 }));
        Assert.False(File.Exists(Path.Combine(ordner, "halb.bin")));
        Assert.Equal("abgebrochen", (string)meldungen.Last()["zustand"]!);
    }

    [Fact]
    public void Kaputte_Einstellungen_werden_durch_Vorgaben_ersetzt_das_Geraetegeheimnis_bleibt()
    {
        // Broken JSON is replaced by defaults and written back, so the file holds qualitaet mittel
        // afterwards.
        File.WriteAllText(Path.Combine(ordner, "einstellungen.json"), "{kaputt");
        var d = new Daten(ordner);
        var geheimnis = d.Geraetegeheimnis();
        // The device secret stays the same for one folder across instances and differs for another
        // folder.
        Assert.Equal(geheimnis, new Daten(ordner).Geraetegeheimnis());
        Assert.NotEqual(geheimnis, new Daten(Path.Combine(ordner, "anderer")).Geraetegeheimnis());
        Assert.Equal("lanvedor", d.Text("design", ""));
        Assert.True(d.Schalter("erlauben"));
        Assert.Equal("mittel", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(ordner, "einstellungen.json")))!["qualitaet"]);
    }
}
