using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using BriveTia.Ersatz;
using Microsoft.Web.WebView2.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriveTia.Tests;

[CollectionDefinition("Programm")]
public sealed class ProgrammSammlung : ICollectionFixture<Programm> { }

/// <summary>Das Programm, wie Start.Main es zusammensetzt: ein Hauptfenster mit eigenem Datenordner auf
/// einem Fenster-Thread, die Vermittlung dazu; gesteuert über die Zeilen des WebView2-Ersatzes.</summary>
public sealed class Programm : IDisposable
{
    public readonly string Ordner = Path.Combine(Path.GetTempPath(), "brivetia-test-" + Guid.NewGuid().ToString("N"));
    public readonly Vermittlung Relais = new(0);
    public readonly EventWaitHandle Wecker;
    internal readonly Hauptfenster Fenster;
    readonly List<string> zeilen = new();
    int r;

    public Programm()
    {
        Directory.CreateDirectory(Ordner);
        Start.Ordner = Ordner;
        Relais.Starten();
        Lizenz.Ersatz = (_, _) => Task.FromResult<(int, JsonObject?, string?)>((0, null, "nicht erreichbar"));
        // Ein Favorit ist schon beim Start über die Vermittlung online.
        File.WriteAllText(Path.Combine(Ordner, "einstellungen.json"), new JsonObject
        {
            ["vermittlung"] = "127.0.0.1:" + Relais.Port,
            ["favoriten"] = new JsonArray(new JsonObject { ["id"] = "111222333", ["name"] = "Büro", ["geraetename"] = "PC-BUERO", ["typ"] = "windows" },
                new JsonObject { ["id"] = "444555666", ["name"] = "Laptop", ["geraetename"] = "LAPTOP", ["typ"] = "windows" }),
        }.ToJsonString());
        Geraet = Relaisgeraet("111222333", "geheim");
        CoreWebView2.Zeile += z => { lock (zeilen) { zeilen.Add(z); Monitor.PulseAll(zeilen); } };
        Wecker = Start.Wecker(false)!;
        Hauptfenster? f = null;
        var fertig = new ManualResetEventSlim();
        var ui = new Thread(() => { f = new Hauptfenster(Ordner, Wecker); fertig.Set(); Application.Run(f); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        fertig.Wait();
        Fenster = f!;
        Warten(z => z.StartsWith("index.html GET index.html 200"), 0);
        Fragen("index.html", "bereit");   // wie die Seite beim Laden
    }

    /// <summary>Ein Gerät, das sich bei der Vermittlung anmeldet (die Verbindung bleibt offen).</summary>
    public System.Net.Sockets.TcpClient Relaisgeraet(string id, string geheimnis)
    {
        var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", Relais.Port);
        var b = System.Text.Encoding.ASCII.GetBytes($"ANMELDEN {id} {geheimnis}\n");
        tcp.GetStream().Write(b, 0, b.Length);
        var antwort = new byte[3];
        tcp.GetStream().Read(antwort, 0, 3);
        return tcp;
    }
    readonly System.Net.Sockets.TcpClient Geraet;

    public int Marke() { lock (zeilen) return zeilen.Count; }

    /// <summary>Wartet auf eine ausgegebene Zeile ab der Marke.</summary>
    public string Warten(Func<string, bool> passt, int ab, int ms = 20000)
    {
        var ende = DateTime.UtcNow.AddMilliseconds(ms);
        lock (zeilen)
            while (true)
            {
                for (int i = ab; i < zeilen.Count; i++) if (passt(zeilen[i])) return zeilen[i];
                var rest = ende - DateTime.UtcNow;
                if (rest <= TimeSpan.Zero) throw new TimeoutException("keine passende Zeile; zuletzt: " + string.Join(" | ", zeilen.Skip(Math.Max(ab, zeilen.Count - 5))));
                Monitor.Wait(zeilen, rest);
            }
    }

    /// <summary>Ein Ereignis {e, d} der Seite ab der Marke; gibt d zurück.</summary>
    public JsonNode? Ereignis(string seite, string e, int ab, int ms = 20000)
    {
        var z = Warten(z => z.StartsWith(seite + " {\"e\":\"" + e + "\""), ab, ms);
        return JsonNode.Parse(z.Substring(seite.Length + 1))!["d"];
    }

    /// <summary>Schickt eine Seitennachricht wie die Seite und wartet auf die Antwort.</summary>
    public JsonNode? Fragen(string seite, string m, object? p = null, int ms = 20000)
    {
        var nr = Interlocked.Increment(ref r);
        var ab = Marke();
        Schicken(seite, m, p, nr);
        var z = Warten(z => z.StartsWith(seite + " {\"e\":\"antwort\",\"d\":{\"r\":" + nr + ","), ab, ms);
        return JsonNode.Parse(z.Substring(seite.Length + 1))!["d"]!["d"];
    }

    public void Schicken(string seite, string m, object? p = null, int? nr = null) =>
        CoreWebView2.Eingabe(seite + " " + JsonSerializer.Serialize(new { m, p, r = nr })).Wait();

    public T Auf<T>(Func<T> f) => (T)Fenster.Invoke(f);

    /// <summary>Wartet, bis die Bedingung gilt.</summary>
    public static void Bis(Func<bool> bedingung, int ms = 20000)
    {
        var ende = DateTime.UtcNow.AddMilliseconds(ms);
        while (!bedingung()) { if (DateTime.UtcNow > ende) throw new TimeoutException(); Thread.Sleep(50); }
    }

    /// <summary>Beantwortet den nächsten Dialog (Datei, Ordner, Frage) wie eine Person: Text eintragen, Knopf drücken.</summary>
    public void Dialog(string? text, string knopf) => Task.Run(() =>
    {
        Form? d = null;
        bool Passt(Control b) => b is Button && b.Visible && b.Text.Replace("&", "") == knopf;
        Bis(() => (d = Auf(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && Alle(x).Any(Passt)))) != null);
        Auf(() =>
        {
            var alle = Alle(d!).ToList();
            if (text != null) alle.OfType<ComboBox>().First(x => x.Visible && x.DropDownStyle == ComboBoxStyle.DropDown).Text = text;
            ((Button)alle.First(Passt)).PerformClick();
            return 0;
        });
    });

    static IEnumerable<Control> Alle(Control c) => c.Controls.Cast<Control>().SelectMany(x => Alle(x).Prepend(x));

    public string Id => (string)Fragen("index.html", "bereit")!["id"]!;
    public string Passwort => (string)Fragen("index.html", "bereit")!["passwort"]!;

    /// <summary>Ein Helfer verbindet sich im Heimnetz; die Anfrage wird auf der Seite angenommen.</summary>
    internal Helfer.Ergebnis Verbinden()
    {
        // Eine übrig gebliebene Sitzung (nach einem fehlgeschlagenen Test) zuerst beenden.
        var freigabe = Privat<Freigabe>(Fenster, "freigabe");
        var ab = Marke();
        if (freigabe.Sitzung != null) { freigabe.Trennen(); Ereignis("index.html", "passwort", ab); }
        ab = Marke();
        var pw = Passwort;
        var helfer = Helfer.Verbinden(IPAddress.Loopback, pw, "Helferin", "987654321");
        Ereignis("index.html", "anfrage", ab);
        Schicken("index.html", "anfrageAntwort", new { ok = true });
        var e = helfer.Result;
        Assert.Null(e.Fehler);
        Warten(z => z.StartsWith("gast.html GET gast.html 200"), ab);
        return e;
    }

    /// <summary>Liest Nachrichten des Gastes, bis eine passt (Ping hält die Sitzung wach).</summary>
    internal static (Art Art, byte[] Nutzdaten) Lesen(Verbindung v, Func<(Art Art, byte[] Nutzdaten), bool> passt, int ms = 20000)
    {
        using var zeit = new CancellationTokenSource(ms);
        while (true)
        {
            var n = v.Lesen(zeit.Token).Result ?? throw new IOException("Verbindung zu");
            if (passt(n)) return n;
        }
    }

    internal static Task Schreiben(Verbindung v, Art art, object inhalt) =>
        inhalt is string s ? v.Senden(art, s) : inhalt is byte[] b ? v.Senden(art, b) : v.Senden(art, JsonSerializer.SerializeToUtf8Bytes(inhalt));

    /// <summary>Beendet eine Sitzung vom Helfer aus und wartet, bis das Hauptfenster sie als getrennt meldet.</summary>
    internal void Trennen(Verbindung v)
    {
        var ab = Marke();
        v.Senden(Art.Trennen, []).Wait();
        Getrennt(ab);
        v.Dispose();
    }

    /// <summary>Wartet auf "getrennt" und das danach erneuerte Passwort.</summary>
    public void Getrennt(int ab, int ms = 20000)
    {
        Warten(z => z.StartsWith("index.html {\"e\":\"zustand\"") && z.Contains("\"art\":\"getrennt\""), ab, ms);
        Ereignis("index.html", "passwort", ab, ms);
    }

    /// <summary>Was der Win32-Ersatz auf die Standardfehlerausgabe schreibt, während a läuft.</summary>
    public static string Fehlerausgabe(Action a)
    {
        var datei = Path.GetTempFileName();
        int alt = dup(2), neu = open(datei, 1 | 0x400);
        dup2(neu, 2);
        try { a(); }
        finally { dup2(alt, 2); close(neu); close(alt); }
        var text = File.ReadAllText(datei);
        File.Delete(datei);
        return text;
    }
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int ziel);
    [DllImport("libc")] static extern int open(string pfad, int flags);
    [DllImport("libc")] static extern int close(int fd);

    internal static T Privat<T>(object o, string feld) => (T)o.GetType().GetField(feld, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    public void Dispose()
    {
        Geraet.Dispose();
        Relais.Dispose();
        try { Directory.Delete(Ordner, true); } catch { }
    }
}
