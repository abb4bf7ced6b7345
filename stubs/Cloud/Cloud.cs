// Ersatz für die LANVEDOR Cloud (Anmeldedienst): verknüpft ein Modul per Kopplungscode, beantwortet das
// Lebenszeichen (Lizenz "gesperrt", also unbezahlt, solange nicht ein Test selbst Modus setzt) und stellt
// Ausweise aus, die sie danach für dieses Modul prüft. Nur was CloudModul aufruft; GET /ausweis steht für
// die Benutzer der Cloud, die sich einen Ausweis holen. Nur auf 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriveTia.Ersatz;

public sealed class Cloud : IDisposable
{
    sealed class Ausweis(string schluessel, string rolle, string name, long exp)
    {
        public readonly string Schluessel = schluessel, Rolle = rolle, Name = name;
        public readonly long Exp = exp;
    }

    readonly HttpListener http = new();
    readonly string code;
    readonly string instanz = Zufall();
    readonly object sperre = new();
    readonly Dictionary<string, string> module = new(); // Modulschlüssel -> Kennung
    readonly Dictionary<string, Ausweis> ausweise = new();
    string letzter = ""; // zuletzt verknüpfter Modulschlüssel, für GET /ausweis

    public Cloud(int port, string code)
    {
        Port = port == 0 ? FreierPort() : port;
        this.code = code;
    }

    public int Port { get; }

    /// <summary>Lizenzmodus im Lebenszeichen; nur ein Test setzt ihn im selben Prozess anders.</summary>
    public string Modus { get; set; } = "gesperrt";

    public void Starten()
    {
        http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        http.Start();
        _ = Annehmen();
    }

    public void Dispose()
    {
        try { http.Close(); } catch { }
    }

    public static void Main(string[] args)
    {
        using var c = new Cloud(args.Length > 0 ? int.Parse(args[0]) : 47830, args.Length > 1 ? args[1] : "ABCD1234");
        c.Starten();
        Console.WriteLine($"Cloud auf Port {c.Port}, Code {c.code}");
        Thread.Sleep(Timeout.Infinite);
    }

    async Task Annehmen()
    {
        while (true)
        {
            HttpListenerContext k;
            try { k = await http.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Bedienen(k));
        }
    }

    void Bedienen(HttpListenerContext k)
    {
        (int status, string text, string art) a;
        try { a = Antwort(k.Request); }
        catch (Exception ex) { a = (400, ex.Message, "text/plain"); }
        try
        {
            var b = Encoding.UTF8.GetBytes(a.text);
            k.Response.StatusCode = a.status;
            k.Response.ContentType = a.art + "; charset=utf-8";
            k.Response.ContentLength64 = b.Length;
            k.Response.OutputStream.Write(b, 0, b.Length);
            k.Response.Close();
        }
        catch { }
    }

    (int, string, string) Antwort(HttpListenerRequest r)
    {
        var schluessel = r.Headers["X-LANVEDOR-Modul-Schluessel"] ?? "";
        JsonNode? inhalt = null;
        if (r.HasEntityBody)
            using (var sr = new StreamReader(r.InputStream, Encoding.UTF8))
                if (sr.ReadToEnd() is { Length: > 0 } t) inhalt = JsonNode.Parse(t);
        lock (sperre)
            switch ((r.HttpMethod, r.Url.AbsolutePath))
            {
                case ("POST", "/api/kern/verknuepfen"):
                    if ((string?)inhalt?["code"] != code) return Json(401, new { fehler = "kopplungscode" });
                    letzter = Zufall();
                    module[letzter] = (string?)inhalt?["kennung"] ?? "";
                    return Json(200, new { modul_schluessel = letzter, kern = new { basis = $"http://127.0.0.1:{Port}", instanz } });
                case ("DELETE", "/api/kern/verknuepfen"):
                    module.Remove(schluessel);
                    return Json(200, new { });
                case ("POST", "/api/kern/melden"):
                    return module.ContainsKey(schluessel) ? Json(200, new { lizenz = new { modus = Modus } }) : Json(401, new { fehler = "modul" });
                case ("POST", "/api/kern/ausweis"):
                    if (!module.TryGetValue(schluessel, out var kennung)) return Json(401, new { fehler = "modul" });
                    if (!ausweise.TryGetValue((string?)inhalt?["ausweis"] ?? "", out var a) || a.Schluessel != schluessel)
                        return Json(401, new { fehler = "ausweis" });
                    return Json(200, new { ausweis = new { modul = kennung, instanz, exp = a.Exp, rolle = a.Rolle, name = a.Name } });
                case ("GET", "/ausweis"):
                    if (!module.ContainsKey(letzter)) return (404, "kein Modul verknüpft", "text/plain");
                    var neu = Zufall() + Zufall();
                    ausweise[neu] = new Ausweis(letzter, r.QueryString["rolle"] ?? "", r.QueryString["name"] ?? "",
                        DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300);
                    return (200, neu, "text/plain");
            }
        return (404, "", "text/plain");
    }

    static (int, string, string) Json(int status, object o) => (status, JsonSerializer.Serialize(o), "application/json");

    static string Zufall()
    {
        var b = new byte[16];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }

    // HttpListener braucht einen festen Port: einen freien vom System holen.
    static int FreierPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
}
