/*
 * Drives the running program's main window through the page "index.html", using the shared fixture
 * p of the "Programm" collection, so each test sees the state the others leave behind. Requests go
 * out with Fragen, which returns the JSON reply, or with Schicken, whose result is not used. p.Auf
 * reads or changes the window, and Programm.Bis polls until a condition holds, because the window
 * reacts asynchronously. p.Dialog presets the answer of the next dialog. Tests that change a
 * setting put it back, since other tests assert the defaults.
 */
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BriveTia.Tests;

/// <summary>Die Aufgaben des Hauptfensters, wie die Seite sie auslöst.</summary>
[Collection("Programm")]
public sealed class HauptfensterTests(Programm p)
{
    [Fact]
    public void Start_schreibt_Vorgaben_und_weckt_die_erste_Instanz()
    {
        // The defaults are read from the file itself rather than from a reply, which proves that
        // startup wrote them to disk.
        var werte = JsonNode.Parse(File.ReadAllText(Path.Combine(p.Ordner, "einstellungen.json")))!;
        Assert.Equal("lanvedor", (string?)werte["design"]);
        Assert.Equal("mittel", (string?)werte["qualitaet"]);
        Assert.True((bool?)werte["erlauben"]);
        // Minimizing first makes the wake-up observable, because the later restore can only come
        // from the second start.
        p.Auf(() => p.Fenster.WindowState = FormWindowState.Minimized);
        Programm.Bis(() => p.Auf(() => p.Fenster.WindowState) == FormWindowState.Minimized);
        // Ein zweiter Start findet die erste Instanz, weckt sie und endet.
        Assert.Null(Start.Wecker(false));
        Programm.Bis(() => p.Auf(() => p.Fenster.WindowState) != FormWindowState.Minimized);
        // The marker text must land in sitzung.log inside the program folder.
        Start.Sitzungslog("Probe");
        Assert.Contains("Probe", File.ReadAllText(Path.Combine(p.Ordner, "sitzung.log")));
    }

    [Fact]
    public void Bereit_liefert_den_Zustand()
    {
        // idText groups nine digits in threes and id carries the same digits without spaces, for
        // example "123 456 789" and "123456789". The password is six characters drawn from
        // lowercase letters and the digits 2 to 9.
        var z = p.Fragen("index.html", "bereit")!;
        Assert.Matches(new Regex(@"^\d{3} \d{3} \d{3}$"), (string)z["idText"]!);
        Assert.Equal(((string)z["idText"]!).Replace(" ", ""), (string)z["id"]!);
        Assert.Matches(new Regex("^[a-z2-9]{6}$"), (string)z["passwort"]!);
        Assert.True((bool)z["erlauben"]!);
        Assert.Contains(z["favoriten"]!.AsArray(), f => (string?)f!["id"] == "111222333");
        // Once the page reports "gezeichnet", the start splash form must close, and the wait
        // passes only when no such form is open.
        p.Schicken("index.html", "gezeichnet");
        Programm.Bis(() => p.Auf(() => !Application.OpenForms.OfType<LanvedorGemeinsam.LanvedorStartBild>().Any()));
    }

    [Fact]
    public void Setzen_speichert_und_antwortet()
    {
        // Each setzen reply carries the updated state, so the stored value can be checked straight
        // from the answer.
        var z = p.Fragen("index.html", "setzen", new { k = "fps", w = 24 })!;
        Assert.Equal(24, (int)z["fps"]!);
        // Surrounding spaces are trimmed before the name is stored.
        z = p.Fragen("index.html", "setzen", new { k = "anzeigename", w = "  Oma Erna " })!;
        Assert.Equal("Oma Erna", (string)z["anzeigename"]!);
        p.Fragen("index.html", "setzen", new { k = "design", w = "hell" });
        var werte = JsonNode.Parse(File.ReadAllText(Path.Combine(p.Ordner, "einstellungen.json")))!;
        // fps is stored under the "sitzung" object, while design sits at the top level of the
        // file.
        Assert.Equal(24, (int)werte["sitzung"]!["fps"]!);
        Assert.Equal("hell", (string?)werte["design"]);
        // Switching to "hell" recolors the window at once to #eef2f7, and ToArgb compares the two
        // colors by value.
        Assert.Equal(ColorTranslator.FromHtml("#eef2f7").ToArgb(), p.Auf(() => p.Fenster.BackColor).ToArgb());
        // This restores the default design for the tests that share this program.
        p.Fragen("index.html", "setzen", new { k = "design", w = "lanvedor" });
    }

    [Fact]
    public void Erlauben_aus_weist_Helfer_ab_und_bleibt_gespeichert()
    {
        // Switching access off is also written to the settings file, so it survives a restart.
        var z = p.Fragen("index.html", "erlauben", new { an = false })!;
        Assert.False((bool)z["erlauben"]!);
        Assert.False((bool)JsonNode.Parse(File.ReadAllText(Path.Combine(p.Ordner, "einstellungen.json")))!["erlauben"]!);
        // A helper that connects directly over loopback with the correct password is turned away
        // with the error "aus".
        var e = Helfer.Verbinden(IPAddress.Loopback, (string)z["passwort"]!, "Helferin", "987654321").Result;
        Assert.Equal("aus", e.Fehler);
        // Access is turned back on, as the other tests of the collection expect.
        Assert.True((bool)p.Fragen("index.html", "erlauben", new { an = true })!["erlauben"]!);
    }

    [Fact]
    public void PasswortNeu_gibt_ein_neues_Passwort()
    {
        var alt = p.Passwort;
        var neu = (string)p.Fragen("index.html", "passwortNeu")!["passwort"]!;
        Assert.NotEqual(alt, neu);
        // After a new password is issued, a direct connection with the old one fails with
        // "passwort".
        Assert.Equal("passwort", Helfer.Verbinden(IPAddress.Loopback, alt, "Helferin", "987654321").Result.Fehler);
    }

    [Fact]
    public void Favoriten_umbenennen_entfernen_und_Passwort_merken()
    {
        // The name is trimmed, so " Küche " is stored as "Küche".
        var z = p.Fragen("index.html", "favUmbenennen", new { id = "444555666", name = " Küche " })!;
        Assert.Equal("Küche", (string)Fav(z, "444555666")["name"]!);
        // A blank name clears the custom name, and the favorite falls back to "LAPTOP".
        z = p.Fragen("index.html", "favUmbenennen", new { id = "444555666", name = "  " })!;
        Assert.Equal("LAPTOP", (string)Fav(z, "444555666")["name"]!);

        // The saved password appears only as the pwGespeichert flag in the reply and under a "pw"
        // key in the file, and never as its plain text.
        z = p.Fragen("index.html", "favPasswort", new { id = "444555666", passwort = "geheim1" })!;
        Assert.True((bool)Fav(z, "444555666")["pwGespeichert"]!);
        Assert.DoesNotContain("geheim1", z.ToJsonString());
        var datei = File.ReadAllText(Path.Combine(p.Ordner, "einstellungen.json"));
        Assert.DoesNotContain("geheim1", datei);
        Assert.Contains("\"pw\"", datei);

        // A preview image is placed by hand so the test can check that removing the favorite also
        // deletes its file under vorschau.
        var vorschau = Path.Combine(p.Ordner, "vorschau", "444555666.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(vorschau)!);
        File.WriteAllBytes(vorschau, [1, 2, 3]);
        z = p.Fragen("index.html", "favEntfernen", new { id = "444555666" })!;
        Assert.DoesNotContain("444555666", z["favoriten"]!.ToJsonString());
        Assert.False(File.Exists(vorschau));
    }

    /// <summary>
    /// Picks one favorite from a reply by id; First throws if the id is missing, which fails the
    /// calling test.
    /// </summary>
    static JsonNode Fav(JsonNode z, string id) => z["favoriten"]!.AsArray().First(f => (string?)f!["id"] == id)!;

    [Fact]
    public void Empfangsordner_waehlen_und_Standard()
    {
        // Reads the folder as stored on disk, independent of what the reply says.
        string Gespeichert() => (string)JsonNode.Parse(File.ReadAllText(Path.Combine(p.Ordner, "einstellungen.json")))!["dateiOrdner"]!;
        // The next dialog is answered with OK and no preset path.
        p.Dialog(null, "OK");
        var gewaehlt = (string)p.Fragen("index.html", "ordnerWaehlen")!["dateiOrdner"]!;
        Assert.Equal(gewaehlt, Gespeichert());
        // Choosing the standard folder reports Uebertragung.Standardordner() but stores an empty
        // string, so an empty value in the file means the standard folder.
        Assert.Equal(Uebertragung.Standardordner(), (string)p.Fragen("index.html", "ordnerStandard")!["dateiOrdner"]!);
        Assert.Equal("", Gespeichert());
    }

    [Fact]
    public void Aktualisierung_nur_mit_beglaubigter_Angabe()
    {
        // Lizenz.Ersatz answers the server requests here. A path ending in /version gets 200 with
        // version 9.9.9 and no signature data, and every other request fails as unreachable.
        Lizenz.Ersatz = (pfad, _) => Task.FromResult<(int, JsonObject?, string?)>(pfad.EndsWith("/version")
            ? (200, new JsonObject { ["version"] = "9.9.9", ["downloadUrl"] = "https://updates-server.example/setup.exe" }, null)
            : (0, null, "nicht erreichbar"));
        try
        {
            var info = p.Fragen("index.html", "updateSuchen")!;
            Assert.Equal("9.9.9", (string)info["server"]!);
            // The offer is newer but not attested, so starting the update is refused with a
            // message about the missing attestation.
            Assert.True((bool)info["neuer"]!);
            Assert.False((bool)info["beglaubigt"]!);
            Assert.Contains("beglaubigte", (string)p.Fragen("index.html", "updateStarten")!["fehler"]!);
            // The check interval is clamped to the range 0 to 10080 minutes, so 99999 becomes
            // 10080 and -5 becomes 0.
            Assert.Equal(10080, (int)p.Fragen("index.html", "updateTakt", new { minuten = 99999 })!["takt"]!);
            Assert.Equal(0, (int)p.Fragen("index.html", "updateTakt", new { minuten = -5 })!["takt"]!);
            // updateSpaeter echoes the postponed version.
            Assert.Equal("9.9.9", (string)p.Fragen("index.html", "updateSpaeter", new { version = "9.9.9" })!["spaeter"]!);
        }
        finally { Lizenz.Ersatz = (_, _) => Task.FromResult<(int, JsonObject?, string?)>((0, null, "nicht erreichbar")); }
    }

    [Fact]
    public void Sicherung_exportieren_und_importieren()
    {
        // A log file in the program folder lets the test verify that the backup leaves .log files
        // out.
        File.WriteAllText(Path.Combine(p.Ordner, "alt.log"), "log");
        // The archive sits one level above the program folder under a random name, outside the
        // data it backs up.
        var zip = Path.Combine(p.Ordner, "..", Guid.NewGuid().ToString("N") + ".zip");
        p.Dialog(zip, "Save");
        Assert.True((bool)p.Fragen("index.html", "sicherungExport")!["ok"]!);
        using (var z = ZipFile.OpenRead(zip))
        {
            Assert.NotNull(z.GetEntry("einstellungen.json"));
            Assert.DoesNotContain(z.Entries, e => e.Name.EndsWith(".log"));
        }
        // Der Import stellt die gesicherten Einstellungen wieder her (den Neustart danach hält der Test auf).
        p.Fragen("index.html", "setzen", new { k = "qualitaet", w = "hoch" });
        // Because qualitaet was just set to hoch, reading mittel back proves that the import
        // worked. This handler cancels every close, so the program survives the restart the import
        // asks for.
        FormClosingEventHandler halten = (_, e) => e.Cancel = true;
        p.Auf(() => { p.Fenster.FormClosing += halten; return 0; });
        // The open dialog receives the archive path, and the following confirmation is answered
        // Yes.
        p.Dialog(zip, "Open");
        p.Dialog(null, "Yes");
        Assert.True((bool)p.Fragen("index.html", "sicherungImport")!["ok"]!);
        Assert.Equal("mittel", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(p.Ordner, "einstellungen.json")))!["qualitaet"]);
        // The pause keeps the cancelling handler attached while the close caused by the import
        // arrives.
        Thread.Sleep(500);
        p.Auf(() => { p.Fenster.FormClosing -= halten; return 0; });
        // Sets qualitaet back explicitly, so later tests see the default whatever the import left.
        p.Fragen("index.html", "setzen", new { k = "qualitaet", w = "mittel" });
        // Ohne einstellungen.json wird nichts übernommen.
        var leer = zip + ".leer.zip";
        // An archive holding only x.txt has no einstellungen.json, so the import must report
        // failure.
        using (var z = ZipFile.Open(leer, ZipArchiveMode.Create)) z.CreateEntry("x.txt");
        p.Dialog(leer, "Open");
        Assert.False((bool)p.Fragen("index.html", "sicherungImport")!["ok"]!);
        File.Delete(zip); File.Delete(leer);
    }

    [Fact]
    public void Fensterknoepfe()
    {
        // The buttons are sent without waiting for a reply, so each effect is polled on the
        // window.
        p.Schicken("index.html", "min");
        Programm.Bis(() => p.Auf(() => p.Fenster.WindowState) == FormWindowState.Minimized);
        // Maximieren kann der Fenstermanager hier nicht; das Fenster kommt aber aus der Taskleiste zurück.
        p.Schicken("index.html", "max");
        Programm.Bis(() => p.Auf(() => p.Fenster.WindowState) != FormWindowState.Minimized);
        var zu = false;
        // The close is observed through FormClosing and cancelled, which keeps the shared program
        // running; the flag shows that the close request arrived.
        FormClosingEventHandler halten = (_, e) => { zu = true; e.Cancel = true; };
        p.Auf(() => { p.Fenster.FormClosing += halten; return 0; });
        p.Schicken("index.html", "zu");
        Programm.Bis(() => zu);
        p.Auf(() => { p.Fenster.FormClosing -= halten; return 0; });
    }

    [Fact]
    public void Autostart_raeumt_doppelte_Eintraege_auf()
    {
        // This is the current user's Run key, where each value starts a program at logon.
        const string pfad = @"Software\Microsoft\Windows\CurrentVersion\Run";
        var exe = Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName);
        using (var k = Registry.CurrentUser.CreateSubKey(pfad))
        {
            // Two entries point at the same executable file name: one under the program's own
            // value name with --tray, and one under "Alt" in another folder. Cleanup must keep
            // only the first.
            k.SetValue("BriveTia Quick", "\"/opt/" + exe + "\" --tray");
            k.SetValue("Alt", @"C:\Alt\" + exe);
        }
        Autostart.Aufraeumen();
        using (var k = Registry.CurrentUser.OpenSubKey(pfad)!)
        {
            Assert.Null(k.GetValue("Alt"));
            Assert.NotNull(k.GetValue("BriveTia Quick"));
        }
        // The kept entry counts as enabled, and because it carries --tray it starts without a
        // window.
        Assert.True(Autostart.An());
        Assert.False(Autostart.MitFenster());
        // Turns autostart off again after the test.
        Autostart.Setzen(false, false);
    }
}
