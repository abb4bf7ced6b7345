/*
 * Exercises connections through the relay and the cloud link against replacement servers on this
 * machine, sharing the running program p with the other collection tests. Marke records the
 * current point in the page's event stream, so that Ereignis and Warten match only events after
 * it. Anmelden acts as a cloud client: it performs the handshake by hand and logs in with an
 * ausweis instead of a password.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using BriveTia.Ersatz;

namespace BriveTia.Tests;

/// <summary>Vermittlung und Cloud, mit ihren Ersatzservern auf diesem Rechner.</summary>
[Collection("Programm")]
public sealed class RelaisTests(Programm p)
{
    /// <summary>
    /// The fixture's relay server address, as host:port.
    /// </summary>
    string Server => "127.0.0.1:" + p.Relais.Port;

    [Fact]
    public void Helfer_ueber_die_Vermittlung()
    {
        // Waits until the program reports its relay connection before the helper tries the relay.
        Programm.Bis(() => (bool)p.Fragen("index.html", "bereit")!["server"]!);
        var ab = p.Marke();
        // The helper dials through the relay, and the page must see the request and approve it
        // before the result completes.
        var helfer = Helfer.VerbindenUeberServer(Server, p.Id, p.Passwort, "Helferin", "987654321");
        p.Ereignis("index.html", "anfrage", ab);
        p.Schicken("index.html", "anfrageAntwort", new { ok = true });
        var e = helfer.Result;
        Assert.Null(e.Fehler);
        Assert.True(e.Verbindung!.UeberServer && e.Verbindung.Verschluesselt);
        // Online lists only registered ids: the program's own id appears and 100000001 does not.
        Assert.Contains(p.Id, Fernzugang.Online(Server, [p.Id, "100000001"]).Result!);
        p.Trennen(e.Verbindung);
        // An id that nobody registered yields the error "offline".
        Assert.Equal("offline", Helfer.VerbindenUeberServer(Server, "100000001", "x", "Helferin", "987654321").Result.Fehler);
    }

    [Fact]
    public void Belegte_Kennung_gibt_eine_neue()
    {
        var id = p.Id;
        // Taking the program off the relay frees its id, which the other device then takes with a
        // different secret.
        p.Fragen("index.html", "erlauben", new { an = false });
        Programm.Bis(() => !Fernzugang.Online(Server, [id]).Result!.Contains(id));
        using var fremd = p.Relaisgeraet(id, "anderes-geheimnis");
        var ab = p.Marke();
        p.Fragen("index.html", "erlauben", new { an = true });
        // When access is turned back on, the program finds its id taken and announces a new one in
        // a glxid event, equal to Daten.LanvedorId(1).
        var neu = p.Ereignis("index.html", "glxid", ab)!;
        Assert.NotEqual(id, (string)neu["id"]!);
        Assert.Equal(Daten.LanvedorId(1), (string)neu["id"]!);
        // The new id must show up online before the other device is disposed.
        Programm.Bis(() => Fernzugang.Online(Server, [(string)neu["id"]!]).Result!.Length == 1);
    }

    [Fact]
    public void Favoriten_zeigen_ihren_Onlinestand()
    {
        var online = p.Fragen("index.html", "bereit")!["online"]!;
        Assert.True((bool)online["bekannt"]!);
        // Of the favorites, only 111222333 is reported online.
        Assert.Equal(["111222333"], online["ids"]!.AsArray().Select(x => (string)x!));
        // An unreachable server gives null, which callers can tell apart from an empty list.
        Assert.Null(Fernzugang.Online("127.0.0.1:1", ["111222333"]).Result);
    }

    [Fact]
    public void Cloud_verknuepfen_melden_Ausweis_und_trennen()
    {
        // The cloud server takes any free port and accepts only the code ABCD1234.
        using var cloud = new Cloud(0, "ABCD1234");
        cloud.Starten();
        var adresse = "http://127.0.0.1:" + cloud.Port;
        Assert.Equal("kopplungscode", (string)p.Fragen("index.html", "cloudVerknuepfen", new { adresse, code = "FALSCH99" })!["fehler"]!);
        var ab = p.Marke();
        var a = p.Fragen("index.html", "cloudVerknuepfen", new { adresse, code = "ABCD1234" })!;
        Assert.True((bool)a["ok"]!);
        Assert.True((bool)a["zustand"]!["cloud"]!["verknuepft"]!);
        // Linking raises a cloud event that reports the license as gesperrt.
        p.Warten(z => z.StartsWith("index.html {\"e\":\"cloud\"") && z.Contains("\"lizenz\":\"gesperrt\""), ab);

        using var http = new HttpClient();
        var ausweis = http.GetStringAsync(adresse + "/ausweis?rolle=verwalter&name=Admin").Result;
        // While the license is locked, a login with a valid ausweis fails with grund lizenz.
        Assert.Equal("lizenz", (string)Anmelden(ausweis)["grund"]!);
        // After the cloud is switched to aktiv, Melden lets the program learn the new state.
        cloud.Modus = "aktiv";
        CloudModul.Melden().Wait();
        // Zweimal gleichzeitig derselbe Ausweis: nur einer gilt.
        var zwei = http.GetStringAsync(adresse + "/ausweis?rolle=verwalter&name=Zwei").Result;
        Assert.Single(Task.WhenAll(CloudModul.AusweisPruefen(zwei), CloudModul.AusweisPruefen(zwei)).Result, x => x.ok);
        ab = p.Marke();
        Assert.Equal("ausweis", Anmelden("kein-ausweis")["grund"]?.ToString());
        // The valid ausweis logs in and the connection goes to p.Trennen. No anfrage event may
        // appear within 200 ms, so no approval prompt is raised.
        var ok = Anmelden(ausweis, v => p.Trennen(v));
        Assert.True((bool)ok["ok"]!);
        Assert.Throws<TimeoutException>(() => p.Warten(z => z.Contains("\"e\":\"anfrage\""), ab, 200));
        // Once used, the same ausweis is rejected.
        Assert.Equal("ausweis", (string)Anmelden(ausweis)["grund"]!);

        // Unlinking reports verknuepft as false.
        Assert.False((bool)p.Fragen("index.html", "cloudTrennen")!["cloud"]!["verknuepft"]!);
    }

    /// <summary>Ein Cloud-Client meldet sich mit Ausweis statt Nachweis an.</summary>
    static JsonNode Anmelden(string ausweis, Action<Verbindung>? danach = null)
    {
        // Connects to the program's own TCP port like any client.
        var v = new Verbindung(new TcpClient("127.0.0.1", Netz.TcpPort));
        // The Hallo payload holds 16 random bytes, followed by JSON carrying the program's public
        // key in Base64.
        var hallo = Programm.Lesen(v, n => n.Art == Art.Hallo).Nutzdaten;
        var g = Convert.FromBase64String((string)JsonNode.Parse(hallo.AsSpan(16).ToArray())!["schluessel"]!);
        using var tausch = new Schluesseltausch();
        // The program's key goes first as both the peer key and the first ordered key, and the
        // resulting pair is then used crossed.
        var (gh, hg) = tausch.Ableiten(g, hallo.AsSpan(0, 16).ToArray(), g, tausch.Oeffentlich);
        // The client's own public key is sent before encryption is switched on, because the
        // program needs it to derive the same keys.
        v.Senden(Art.Schluessel, tausch.Oeffentlich).Wait();
        v.Verschluesseln(hg, gh);
        // An empty id and an ausweis take the place of the usual credentials.
        v.Senden(Art.Anmeldung, JsonSerializer.SerializeToUtf8Bytes(new { name = "Cloud", rechner = "CLOUD", benutzer = "admin", id = "", ausweis })).Wait();
        var antwort = JsonNode.Parse(Programm.Lesen(v, n => n.Art == Art.Antwort).Nutzdaten)!;
        // With a callback, the caller owns the connection; otherwise it is closed at once.
        if (danach != null) danach(v); else v.Dispose();
        return antwort;
    }
}
