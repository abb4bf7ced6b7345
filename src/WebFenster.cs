using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriveTia;

/// <summary>Ein Fenster mit einer Seite aus ui/ in einer WebView2, mit derselben Nachrichtenform wie das
/// Hauptfenster: die Seite schickt {m, p, r}, das Fenster {e, d}; r wird mit "antwort" beantwortet.</summary>
internal abstract class WebFenster : Form
{
    const string Adresse = "https://ui.example/";
    static Task<CoreWebView2Environment>? umgebung;
    readonly string seite;
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    protected bool bereit;

    protected WebFenster(string seite, Color hintergrund)
    {
        this.seite = seite;
        BackColor = hintergrund;
        web.DefaultBackgroundColor = hintergrund;
        Controls.Add(web);
        Symbol.Beobachten(this);
        Load += async (_, _) => await Einrichten();
    }

    /// <summary>Kennung für die Gruppierung in der Taskleiste.</summary>
    protected virtual string Taskleistenkennung => "LANVEDORTools.BriveTia";

    protected abstract Task<object?> Behandeln(string m, JsonObject p);
    protected virtual bool EigeneDatei(CoreWebView2WebResourceRequestedEventArgs e, string pfad, string abfrage) => false;
    protected virtual void DesignGeaendert(string d) { }

    /// <summary>Eine gemeinsame Umgebung, Benutzerdaten unter den lokalen Anwendungsdaten.</summary>
    public static Task<CoreWebView2Environment> Umgebung() => umgebung is { IsFaulted: false, IsCanceled: false } u ? u : umgebung = CoreWebView2Environment.CreateAsync(null,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTia Quick", "WebView2"));

    async Task Einrichten()
    {
        try { await web.EnsureCoreWebView2Async(await Umgebung()); }
        catch (Exception ex) { Start.Protokoll("WebView2 (" + seite + "): " + ex.Message); return; }
        var c = web.CoreWebView2!;
        c.Settings.AreDefaultContextMenusEnabled = false;
        c.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("BRIVETIA_ENTWICKLER") == "1";
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.IsZoomControlEnabled = false;
        c.AddWebResourceRequestedFilter(Adresse + "*", CoreWebView2WebResourceContext.All);
        c.WebResourceRequested += Datei;
        c.WebMessageReceived += async (_, e) => await Nachricht(e.TryGetWebMessageAsString());
        c.NewWindowRequested += (_, e) => e.Handled = true;
        c.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Adresse)) e.Cancel = true; };
        c.Navigate(Adresse + seite);
    }

    void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var uri = new Uri(e.Request.Uri);
        var pfad = uri.AbsolutePath.TrimStart('/');
        if (EigeneDatei(e, pfad, uri.Query.TrimStart('?'))) return;
        var ressource = typeof(WebFenster).Assembly.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == "ui/" + pfad);
        e.Response = ressource is null ? Antwort(null, "text/plain", 404, "")
            : Antwort(typeof(WebFenster).Assembly.GetManifestResourceStream(ressource), Path.GetExtension(pfad) switch
            { ".html" => "text/html; charset=utf-8", ".js" => "text/javascript; charset=utf-8", ".css" => "text/css; charset=utf-8", ".png" => "image/png", _ => "application/octet-stream" }, 200, "\nCache-Control: no-store");
    }

    async Task Nachricht(string text)
    {
        JsonObject m;
        try { m = JsonNode.Parse(text)!.AsObject(); }
        catch { return; }
        var art = (string?)m["m"] ?? "";
        int? r = (int?)m["r"];
        object? d;
        if (art == "bereit") bereit = true;
        try { d = await Behandeln(art, m["p"] as JsonObject ?? new JsonObject()); }
        catch (Exception ex) { d = new { fehler = ex.Message }; }
        if (r is not null) Senden("antwort", new { r, d });
    }

    protected void Senden(string e, object? d)
    {
        var json = JsonSerializer.Serialize(new { e, d });
        try { BeginInvoke(() => { if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsString(json); }); }
        catch { }
    }

    protected CoreWebView2WebResourceResponse Antwort(Stream? inhalt, string typ, int status, string kopf) =>
        web.CoreWebView2!.Environment.CreateWebResourceResponse(inhalt, status, status == 200 ? "OK" : "Status " + status, "Content-Type: " + typ + kopf);

    /// <summary>Liefert ein vorhandenes Bild nur aus einem der Ordner.</summary>
    protected bool LokalesBild(CoreWebView2WebResourceRequestedEventArgs e, string datei, string[] ordner)
    {
        try
        {
            var voll = Path.GetFullPath(datei);
            var typ = Path.GetExtension(voll).ToLowerInvariant() switch
            { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".bmp" => "image/bmp", _ => null };
            if (typ == null || !File.Exists(voll)
                || !ordner.Any(o => voll.StartsWith(Path.GetFullPath(o).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                return false;
            e.Response = Antwort(new MemoryStream(File.ReadAllBytes(voll)), typ, 200, "");
            return true;
        }
        catch { return false; }
    }

    /// <summary>Zeigt einen Ordner (oder die Datei in ihrem Ordner) im Explorer.</summary>
    public static void OrdnerZeigen(string pfad)
    {
        try
        {
            if (!File.Exists(pfad)) Directory.CreateDirectory(pfad);
            Process.Start(new ProcessStartInfo("explorer.exe", File.Exists(pfad) ? "/select,\"" + pfad + "\"" : "\"" + pfad + "\"") { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>Neues Design an alle offenen Fenster.</summary>
    public static void DesignAnAlle(string design, Color farbe)
    {
        foreach (var f in Application.OpenForms.OfType<WebFenster>().ToList())
        {
            f.BackColor = farbe; f.web.DefaultBackgroundColor = farbe;
            f.DesignGeaendert(design);
            f.Senden("design", design);
        }
    }

    [DllImport("user32.dll")] protected static extern bool ShowWindow(IntPtr h, int befehl);
    [DllImport("user32.dll")] protected static extern bool FlashWindow(IntPtr h, bool invert);
}
