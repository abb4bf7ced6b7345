using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BriveTia.Tests;

/// <summary>Die Gastseite: ein Helfer (Helfer, wie der volle Client ihn nutzt) kommt herein.</summary>
[Collection("Programm")]
public sealed class GastTests(Programm p)
{
    [Fact]
    public void Helfer_im_Heimnetz_wird_nach_Rueckfrage_angenommen()
    {
        var ab = p.Marke();
        var e = p.Verbinden();
        Assert.True(e.Verbindung!.Verschluesselt);
        Assert.Equal(Environment.MachineName, e.Name);
        Assert.NotEmpty(e.Monitore);
        Assert.Equal("verbunden", (string)p.Ereignis("index.html", "zustand", ab)!["art"]!);
        var gast = p.Fragen("gast.html", "bereit")!;
        Assert.Equal("Helferin", (string)gast["helfer"]!["name"]!);
        Assert.False((bool)gast["ohneBestaetigung"]!);
        p.Trennen(e.Verbindung);
    }

    [Fact]
    public void Suche_beantwortet_nur_die_eigene_Kennung()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Client.ReceiveTimeout = 1500;
        var fremd = Encoding.UTF8.GetBytes("GLXR-SUCHE|100000001");
        udp.Send(fremd, fremd.Length, new IPEndPoint(IPAddress.Loopback, Netz.SuchPort));
        var eigen = Encoding.UTF8.GetBytes("GLXR-SUCHE|" + p.Id);
        udp.Send(eigen, eigen.Length, new IPEndPoint(IPAddress.Loopback, Netz.SuchPort));
        IPEndPoint? von = null;
        Assert.Equal($"GLXR-HIER|{p.Id}|{Environment.MachineName}|windows", Encoding.UTF8.GetString(udp.Receive(ref von)));
        Assert.Throws<SocketException>(() => udp.Receive(ref von));
    }

    [Fact]
    public void Ablehnungen()
    {
        var pw = p.Passwort;
        Assert.Equal("passwort", Helfer.Verbinden(IPAddress.Loopback, "falsch", "Helferin", "987654321").Result.Fehler);

        var ab = p.Marke();
        var helfer = Helfer.Verbinden(IPAddress.Loopback, pw, "Helferin", "987654321");
        p.Ereignis("index.html", "anfrage", ab);
        p.Schicken("index.html", "anfrageAntwort", new { ok = false });
        Assert.Equal("nein", helfer.Result.Fehler);

        var e = p.Verbinden();
        Assert.Equal("besetzt", Helfer.Verbinden(IPAddress.Loopback, p.Passwort, "Zweiter", "987654322").Result.Fehler);
        p.Trennen(e.Verbindung!);

        // Bleibt die Frage 60 s offen, gilt sie als abgelehnt und verschwindet von der Seite.
        ab = p.Marke();
        Assert.Equal("nein", Helfer.Verbinden(IPAddress.Loopback, p.Passwort, "Helferin", "987654321").Result.Fehler);
        p.Ereignis("index.html", "anfrageWeg", ab, 1000);
    }

    [Fact]
    public void Bild_als_JPEG_nach_Qualitaet_und_ohne_Videostrom()
    {
        var v = p.Verbinden().Verbindung!;
        Programm.Schreiben(v, Art.Einstellung, new { qualitaet = "niedrig", fps = 5, monitor = 0, zwischenablage = false, h264 = true }).Wait();
        Assert.False((bool)JsonNode.Parse(Programm.Lesen(v, n => n.Art == Art.Zustand && Encoding.UTF8.GetString(n.Nutzdaten).Contains("video")).Nutzdaten)!["video"]!);
        var bild = Programm.Lesen(v, n => n.Art == Art.Bild).Nutzdaten;
        using (var b = Image.FromStream(new MemoryStream(bild)))
        {
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, b.RawFormat.Guid);
            Assert.Equal(Math.Min(1280, Screen.PrimaryScreen!.Bounds.Width), b.Width);
        }
        // Ohne Videobereit kommt das nächste erst nach einer Sekunde; ein unverändertes gar nicht.
        Programm.Schreiben(v, Art.Einstellung, new { qualitaet = "hoch", fps = 5, monitor = 0, zwischenablage = false, h264 = false }).Wait();
        v.Senden(Art.Videobereit, []).Wait();
        bild = Programm.Lesen(v, n => n.Art == Art.Bild).Nutzdaten;
        using (var b = Image.FromStream(new MemoryStream(bild))) Assert.Equal(Screen.PrimaryScreen!.Bounds.Width, b.Width);
        p.Trennen(v);
    }

    [Fact]
    public void Maus_und_Tasten_erreichen_die_Eingabe()
    {
        var v = p.Verbinden().Verbindung!;
        var schirm = Screen.PrimaryScreen!.Bounds;
        var maus = new byte[7];
        BitConverter.GetBytes((ushort)32768).CopyTo(maus, 0);
        BitConverter.GetBytes((ushort)0).CopyTo(maus, 2);
        maus[4] = 1;
        var taste = new byte[] { 0x41, 0, 1 };
        var ausgabe = Programm.Fehlerausgabe(() =>
        {
            v.Senden(Art.Maus, maus).Wait();
            v.Senden(Art.Taste, taste).Wait();
            var ping = BitConverter.GetBytes(42L);
            v.Senden(Art.Ping, ping).Wait();
            Assert.Equal(ping, Programm.Lesen(v, n => n.Art == Art.Pong).Nutzdaten);
        });
        Assert.Contains($"SetCursorPos {schirm.X + schirm.Width / 2} {schirm.Y}", ausgabe);
        Assert.Contains("mouse_event 0x2", ausgabe);
        Assert.Contains("keybd_event 0x41 down", ausgabe);
        p.Trennen(v);
    }

    [Fact]
    public void Chat_in_beide_Richtungen()
    {
        var ab = p.Marke();
        var v = p.Verbinden().Verbindung!;
        v.Senden(Art.Chat, "Hallo Erna").Wait();
        Assert.Equal(1, (int)p.Ereignis("gast.html", "ungelesen", ab)!);
        p.Warten(z => z.StartsWith("chat.html GET chat.html 200"), ab);
        var chat = p.Fragen("chat.html", "bereit")!;
        Assert.Equal("Hallo Erna", (string)chat["verlauf"]![0]!["text"]!);
        Assert.Equal("ich", (string)p.Fragen("chat.html", "chat", new { text = "Danke!" })!["von"]!);
        Assert.Equal("Danke!", Encoding.UTF8.GetString(Programm.Lesen(v, n => n.Art == Art.Chat).Nutzdaten));
        p.Fragen("index.html", "chat", new { text = "Vom Hauptfenster" });
        Assert.Equal("Vom Hauptfenster", Encoding.UTF8.GetString(Programm.Lesen(v, n => n.Art == Art.Chat).Nutzdaten));
        ab = p.Marke();
        v.Senden(Art.Chat, "Noch was").Wait();
        Assert.Equal("Noch was", (string)p.Ereignis("chat.html", "nachricht", ab)!["text"]!);
        p.Trennen(v);
    }

    [Fact]
    public void Dateien_senden_holen_und_Ordner_zeigen()
    {
        var ab = p.Marke();
        var v = p.Verbinden().Verbindung!;
        var ablage = Directory.CreateDirectory(Path.Combine(p.Ordner, "helfer")).FullName;
        var eingang = new List<JsonObject>();
        var helfer = new Uebertragung(v, _ => ablage, m => { lock (eingang) eingang.Add(m); });
        var quelle = Path.Combine(p.Ordner, "bericht " + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(quelle, "Inhalt vom Helfer");
        helfer.Senden(quelle).Wait();
        p.Warten(z => z.StartsWith("gast.html {\"e\":\"datei\"") && z.Contains("\"zustand\":\"fertig\""), ab);
        var ziel = Path.Combine(Uebertragung.Standardordner(), Path.GetFileName(quelle));
        Assert.Equal("Inhalt vom Helfer", File.ReadAllText(ziel));
        p.Warten(z => z.StartsWith("chat.html GET chat.html 200"), ab);
        Assert.Contains(Path.GetFileName(quelle), p.Fragen("chat.html", "bereit")!["verlauf"]!.ToJsonString());

        // Der Helfer holt die Datei zurück und sieht den Ordner.
        v.Senden(Art.DateiHolen, ziel).Wait();
        while (!eingang.Any(m => (string?)m["richtung"] == "rein" && (string?)m["zustand"] == "fertig"))
        {
            var n = Programm.Lesen(v, n => n.Art is Art.DateiAnfang or Art.DateiTeil or Art.DateiEnde);
            helfer.Verarbeiten(n.Art, n.Nutzdaten);
        }
        Assert.Equal("Inhalt vom Helfer", File.ReadAllText(Path.Combine(ablage, Path.GetFileName(quelle))));
        v.Senden(Art.OrdnerAnfrage, Uebertragung.Standardordner()).Wait();
        var liste = JsonNode.Parse(Programm.Lesen(v, n => n.Art == Art.OrdnerAntwort).Nutzdaten)!;
        Assert.Contains(liste["eintraege"]!.AsArray(), x => (string?)x!["n"] == Path.GetFileName(quelle));

        // gast.html: der Gast schickt eine Datei über den Dialog.
        p.Dialog(quelle, "Open");
        p.Fragen("gast.html", "dateiSenden");
        Assert.Equal(Path.GetFileName(quelle), (string)JsonNode.Parse(Programm.Lesen(v, n => n.Art == Art.DateiAnfang).Nutzdaten)!["name"]!);
        File.Delete(ziel);
        p.Trennen(v);
    }

    [Fact]
    public void Zwischenablage_in_beide_Richtungen()
    {
        var v = p.Verbinden().Verbindung!;
        v.Senden(Art.Zwischenablage, "vom Helfer").Wait();
        Programm.Bis(() => p.Auf(() => Clipboard.ContainsText() ? Clipboard.GetText() : "") == "vom Helfer");
        Programm.Schreiben(v, Art.Einstellung, new { qualitaet = "niedrig", fps = 1, monitor = 0, zwischenablage = true }).Wait();
        Thread.Sleep(300);
        p.Auf(() => { Clipboard.SetText("vom Gast"); return 0; });
        Assert.Equal("vom Gast", Encoding.UTF8.GetString(Programm.Lesen(v, n => n.Art == Art.Zwischenablage).Nutzdaten));
        p.Trennen(v);
    }

    [Fact]
    public void Screenshot_wird_ausgeschnitten_und_gesendet()
    {
        var ab = p.Marke();
        var v = p.Verbinden().Verbindung!;
        p.Schicken("gast.html", "screenshot");
        p.Warten(z => z.StartsWith("ausschnitt.html GET ausschnitt.html 200"), ab);
        Assert.StartsWith("ausschnitt.html GET schirm.png 200 image/png", p.Auf(() => Microsoft.Web.WebView2.Core.CoreWebView2.Eingabe("ausschnitt.html GET schirm.png")).Result);
        using var ms = new MemoryStream();
        using (var b = new Bitmap(20, 10)) b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        p.Schicken("ausschnitt.html", "fertig", new { aktion = "senden", png = Convert.ToBase64String(ms.ToArray()) });
        var anfang = JsonNode.Parse(Programm.Lesen(v, n => n.Art == Art.DateiAnfang).Nutzdaten)!;
        Assert.Equal("screenshot", (string)anfang["art"]!);
        Assert.StartsWith("Screenshot ", (string)anfang["name"]!);
        p.Trennen(v);
    }

    [Fact]
    public void Sprache_meldet_den_Fehler_ohne_Tongeraet()
    {
        var ab = p.Marke();
        var v = p.Verbinden().Verbindung!;
        var mikro = p.Fragen("gast.html", "mikro", new { an = true })!;
        Assert.False((bool)mikro["an"]!);
        Assert.Equal("BadDeviceId calling waveInOpen", (string?)mikro["fehler"]);
        Assert.False((bool)JsonNode.Parse(Programm.Lesen(v, n => n.Art == Art.TonStatus).Nutzdaten)!["mikro"]!);
        Programm.Schreiben(v, Art.TonStatus, new { an = true }).Wait();
        Assert.True((bool)p.Ereignis("gast.html", "helferTon", ab)!);
        v.Senden(Art.Ton, new byte[3200]).Wait();
        var geraete = p.Fragen("index.html", "tonGeraete")!;
        Assert.Empty(geraete["mikrofone"]!.AsArray());
        Assert.Empty(geraete["lautsprecher"]!.AsArray());
        p.Trennen(v);
    }

    [Fact]
    public void Fensterbefehle_und_Programmstart()
    {
        var v = p.Verbinden().Verbindung!;
        var gast = p.Auf(() => Application.OpenForms.OfType<Gastfenster>().Single());
        v.Senden(Art.Fenster, "min").Wait();
        Programm.Bis(() => p.Auf(() => gast.WindowState) == FormWindowState.Minimized);
        var marke = Path.Combine(p.Ordner, "gestartet");
        var skript = Path.Combine(p.Ordner, "start.sh");
        File.WriteAllText(skript, "#!/bin/sh\ntouch '" + marke + "'\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + skript + "\"")!.WaitForExit();
        v.Senden(Art.App, skript).Wait();
        Programm.Bis(() => File.Exists(marke));
        p.Trennen(v);
    }

    [Fact]
    public void Sitzungsende_von_beiden_Seiten()
    {
        var v = p.Verbinden().Verbindung!;
        var pw = p.Passwort;
        var ab = p.Marke();
        p.Schicken("gast.html", "trennen");
        Programm.Lesen(v, n => n.Art == Art.Trennen);
        Assert.Equal("getrennt", (string)p.Ereignis("index.html", "zustand", ab)!["art"]!);
        Assert.NotEqual(pw, (string)p.Ereignis("index.html", "passwort", ab)!);
        Programm.Bis(() => p.Auf(() => Application.OpenForms.OfType<Gastfenster>().Any()) == false);

        // Ein falscher Schlüssel: der Rahmen lässt sich nicht entschlüsseln, die Sitzung endet.
        v = p.Verbinden().Verbindung!;
        ab = p.Marke();
        var strom = Programm.Privat<Stream>(v, "strom");
        strom.Write([33, 0, 0, 0, .. new byte[33]], 0, 37);
        p.Getrennt(ab);
        v.Dispose();

        // Schweigt der Helfer 15 s, endet die Sitzung ebenso.
        v = p.Verbinden().Verbindung!;
        ab = p.Marke();
        p.Getrennt(ab, 25000);
        v.Dispose();
    }
}
