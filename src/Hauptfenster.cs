/*
 * Hosts a WebView2 page, serves it from resources embedded in the program, and connects it to the
 * desktop side. Messages from the page go through Nachricht, which reads or changes settings in
 * Daten and usually answers with the full snapshot from Zustand; Senden pushes events back as JSON
 * strings. Startup runs in two guarded stages, Einrichten and then NachStart, so either the
 * Load/Shown events or the hidden tray path in SetVisibleCore runs each stage once. Incoming
 * sessions are confirmed in the page through FragenAsync and get their own Gastfenster. Settings
 * are backed up and restored as zip files of the data folder. The window draws its own title area
 * through WndProc, DWM calls and system move/size loops.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace BriveTia;

/// <summary>
/// Background callbacks such as the wake thread, session events and sending to the page reach the
/// form through BeginInvoke, so the page and the controls are only touched on the UI thread.
/// </summary>
internal sealed class Hauptfenster : Form
{
    /// <summary>
    /// Every request under this prefix is answered locally by Datei, and any navigation that leaves
    /// it is cancelled and handed to Oeffnen.
    /// </summary>
    const string Adresse = "https://ui.example/";
    public const string Version = "0.3.6";
    /// <summary>
    /// Keyed by the value stored under "design"; AktuelleFarben looks the name up here, while the
    /// page only receives the name itself through Zustand.
    /// </summary>
    static readonly Dictionary<string, Farben> Designs = new()
    {
        ["lanvedor"] = F("#070d16","#0c1624","#e6f3ff","#8fa7c2","#18c8ff","#04121c","#1b2d47",true),
        ["dunkel"] = F("#151618","#1d1f22","#ececec","#9a9ea5","#5aa9ff","#08121e","#30343a",true),
        ["hell"] = F("#eef2f7","#ffffff","#16202c","#5d6b7c","#0a72d6","#ffffff","#dde3ea",false),
        ["oled"] = F("#000000","#000000","#f2f2f2","#8a8a8a","#18c8ff","#000000","#1c1c1c",true),
        ["ozean"] = F("#06191d","#0a242a","#ddf6f4","#86b3b0","#2fe0c4","#03201b","#164149",true),
        ["wald"] = F("#0d1510","#131f17","#e5f1e6","#93ab97","#6fdc7d","#0b1d0e","#25392b",true),
        ["abend"] = F("#170f1c","#21152a","#f6e9f2","#b39bb0","#ff8a3d","#1e0d02","#3a2747",true),
        ["rubin"] = F("#140a0d","#1e0f14","#f7e7ea","#b8949b","#ff4d6d","#22030a","#3a1d26",true),
        ["kontrast"] = F("#000000","#000000","#ffffff","#ffe500","#ffe500","#000000","#ffffff",true),
        ["sand"] = F("#f3ede2","#fbf7f0","#2b241a","#7a6b55","#b5651d","#ffffff","#e2d6c3",false),
        ["lavendel"] = F("#f1eef9","#ffffff","#231d33","#6c6487","#7b4fe0","#ffffff","#e3ddf3",false),
        ["silbermuschel"] = F("#e6d9b4","#f8f1df","#1f3d2a","#5e6a4c","#2f5d3a","#f8f1df","#d6c48f",false),
    };
    /// <summary>
    /// Parses each "#rrggbb" string with ColorTranslator.FromHtml and passes the results to Farben
    /// in the same order as the parameters.
    /// </summary>
    static Farben F(string hg, string fl, string tx, string tx2, string ak, string akt, string li, bool dunkel) =>
        new(ColorTranslator.FromHtml(hg), ColorTranslator.FromHtml(fl), ColorTranslator.FromHtml(tx), ColorTranslator.FromHtml(tx2),
            ColorTranslator.FromHtml(ak), ColorTranslator.FromHtml(akt), ColorTranslator.FromHtml(li), dunkel);

    readonly string ordner;
    readonly Daten daten;
    readonly Freigabe freigabe;
    /// <summary>
    /// Mutable because FernGeaendert switches to the next candidate id when the server reports the
    /// current one as taken.
    /// </summary>
    string lanvedorId;
    /// <summary>
    /// Read from Daten on every access, so a changed "design" value takes effect without any cached
    /// copy.
    /// </summary>
    string Design => daten.Text("design", "lanvedor");
    /// <summary>
    /// An unknown stored design name falls back to "lanvedor".
    /// </summary>
    Farben AktuelleFarben => Designs.TryGetValue(Design, out var f) ? f : Designs["lanvedor"];
    /// <summary>
    /// English is chosen only when "sprache" is exactly "en"; any other stored value, or none,
    /// gives the German text.
    /// </summary>
    string T(string de, string en) => daten.Text("sprache", "de") == "en" ? en : de;
    readonly Fernzugang fern;
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Set once the page sends "bereit". Before that, cloud changes and window-size events are
    /// dropped, not queued; the page gets the current state in the reply to "bereit" instead.
    /// </summary>
    bool bereit;
    /// <summary>
    /// The confirmation prompt that is waiting for an answer. It holds only the most recent prompt,
    /// because each FragenAsync call replaces it.
    /// </summary>
    TaskCompletionSource<bool>? anfrage;
    readonly Lizenz? lizenz;
    readonly Lizenz konto;
    readonly Aktualisierung update;
    string? updateDatei;
    readonly System.Windows.Forms.Timer updateTakt = new();
    string updateGeprueft = "";           // zuletzt versucht (auch wenn der Server nichts lieferte)
    readonly NotifyIcon symbol;
    bool wirklichBeenden;
    LanvedorGemeinsam.LanvedorStartBild? startBild;
    /// <summary>
    /// Set when the page reports its first paint. After that the splash is closed and Nachvorn no
    /// longer starts a new one.
    /// </summary>
    bool gezeichnet;
    /// <summary>
    /// Consumed by the first SetVisibleCore(true) call, so the form stays hidden only on that first
    /// show.
    /// </summary>
    bool unsichtbarStart;
    /// <summary>
    /// Together with nachStartGelaufen, this makes each startup stage run only once, whichever path
    /// calls it first.
    /// </summary>
    bool eingerichtet;
    bool nachStartGelaufen;
    readonly System.Windows.Forms.Timer onlineTakt = new();
    /// <summary>
    /// onlineGesendet, onlineBekannt and onlineIds hold the last result pushed to the page, so
    /// OnlinePruefen can skip pushing an unchanged list.
    /// </summary>
    bool onlineGesendet;
    bool onlineBekannt;
    string[] onlineIds = [];
    ToolStripMenuItem? onlineEintrag;

    /// <summary>
    /// Each signal on wecker brings this window to the front. With imTray set, the window starts
    /// hidden, without the splash.
    /// </summary>
    public Hauptfenster(string ordner, EventWaitHandle wecker, bool imTray = false)
    {
        this.ordner = ordner;
        daten = new Daten(ordner);
        Helfer.DesignQuelle = () => Design;
        Text = "BriveTia Quick";
        Icon = Symbol.Gross(); Symbol.Beobachten(this);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.Manual;
        var arbeit = Screen.PrimaryScreen!.WorkingArea;
        // The restore bounds are centred and capped at 1180 × 760. For a 1920 × 1040 working area
        // this gives x = (1920 − 1180) / 2 = 370 and y = (1040 − 760) / 2 = 140, offset by the
        // area's origin; the window then opens maximized.
        Bounds = new Rectangle(arbeit.X + (arbeit.Width - Math.Min(1180, arbeit.Width)) / 2,
            arbeit.Y + (arbeit.Height - Math.Min(760, arbeit.Height)) / 2,
            Math.Min(1180, arbeit.Width), Math.Min(760, arbeit.Height));
        WindowState = FormWindowState.Maximized;
        BackColor = AktuelleFarben.Hg;
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);

        // A missing "idVersuch" counts as 0, so a fresh install uses the first candidate id.
        lanvedorId = Daten.LanvedorId(((int?)daten.Werte["idVersuch"]).GetValueOrDefault());
        freigabe = new Freigabe(lanvedorId, SitzungspasswortLesen(),
            FragenAsync, Melden);
        freigabe.Aktiv = daten.Schalter("erlauben");
        // The remote-access connection takes its Aktiv state from freigabe, and the "erlauben"
        // command keeps the two in step afterwards.
        fern = new Fernzugang(daten.Text("vermittlung", "relay.vendor.example:47820"), lanvedorId, daten.Geraetegeheimnis(), freigabe.UeberServer) { Aktiv = freigabe.Aktiv };
        fern.Geaendert += FernGeaendert;
        // Jede Sitzung hat ihr eigenes Fenster.
        freigabe.Begonnen += s => BeginInvoke(() => GastfensterOeffnen(s));
        // When autostart is on, the entry is written again with the same window option it already
        // had.
        if (Autostart.An()) Autostart.Setzen(true, Autostart.MitFenster());
        konto = lizenz ?? new Lizenz(ordner);     // Update & Version auch ohne Lizenz
        CloudModul.Einrichten(daten, lanvedorId, () => true);
        // Cloud changes before "bereit" are dropped; the page gets the cloud state inside Zustand
        // instead.
        CloudModul.Geaendert += () => { if (bereit) Senden("cloud", CloudModul.Zustand()); };
        update = new Aktualisierung(konto);
        // Prüft still im Hintergrund, wann immer der gewählte Takt abgelaufen ist.
        updateTakt.Tick += async (_, _) => await UpdateSuchen(false);
        unsichtbarStart = imTray;
        if (!imTray) StartBildBeginnen();                // im Symbol bleibt es leise
        // With a tray start the form is never shown, so these events do not fire and
        // SetVisibleCore starts both stages instead; the flags stop a double run.
        Load += async (_, _) => await Einrichten();
        Shown += async (_, _) => await NachStart();
        // WaitOne blocks until the handle is signalled, and each signal is marshalled to Nachvorn
        // on the UI thread. The thread is a background thread, so it does not keep the process
        // alive.
        new Thread(() => { while (wecker.WaitOne()) BeginInvoke(Nachvorn); }) { IsBackground = true }.Start();
    }
    void StartBildBeginnen()
    {
        // At most one splash exists, and none appears once the page has painted.
        if (startBild != null || gezeichnet) return;
        startBild = new LanvedorGemeinsam.LanvedorStartBild(this, Text, Icon!, AktuelleFarben.Hg,
            AktuelleFarben.Akzent, daten.Text("sprache", "de") == "en", 4, true);
    }
    /// <summary>
    /// On the first show during a tray start, the handle is created so that BeginInvoke works, the
    /// form is kept hidden, and both startup stages are queued. Every later call behaves normally.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (unsichtbarStart && value)
        {
            unsichtbarStart = false;
            if (!IsHandleCreated) CreateHandle();
            base.SetVisibleCore(false);
            BeginInvoke(async () => { await Einrichten(); await NachStart(); });
            return;
        }
        base.SetVisibleCore(value);
    }
    async Task NachStart()
    {
        if (nachStartGelaufen) return;
        nachStartGelaufen = true;
        try
        {
            // Version data are fetched before the first "update" event, so UpdateInfo can compare
            // against the server version. If the fetch throws, the error is swallowed and
            // updateGeprueft stays as it was.
            if (lizenz is not null) { await lizenz.Nachpruefen(); Senden("lizenz", lizenz.Zustand()); }
            else await konto.VersionHolen();
            updateGeprueft = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
        }
        catch { }
        Senden("update", UpdateInfo());      // Anzeige jetzt — die Befehle sind längst da
        UpdateTaktSetzen();
        await DienstAutomatisch();
    }
    Task DienstAutomatisch() => Task.CompletedTask;
    async Task Einrichten()
    {
        if (eingerichtet) return;
        eingerichtet = true;
        string? laufzeit = null;
        // A missing runtime can show up as an exception or as an empty result; both lead to the
        // download prompt.
        try { laufzeit = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
        if (string.IsNullOrEmpty(laufzeit))
        {
            startBild?.Fertig();
            // The window closes whether or not the user opens the download page.
            if (MessageBox.Show(this, T(
                "BriveTia braucht die Microsoft WebView2-Laufzeit. Sie ist bei Windows 11 dabei und für Windows 10 kostenlos.\n\nJetzt die Downloadseite öffnen?",
                "BriveTia needs the Microsoft WebView2 runtime. It ships with Windows 11 and is free for Windows 10.\n\nOpen the download page now?"),
                "BriveTia Quick", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
            Close(); return;
        }
        // Attempts 1 to 4 wait 800, 1600, 2400 and 3200 ms before retrying, 8 s in all. A fifth
        // failure, or a failure after the form has been disposed, reaches the logging handler
        // below.
        for (var versuch = 1; ; versuch++)
        {
            try { await web.EnsureCoreWebView2Async(await WebFenster.Umgebung()); break; }
            catch when (versuch < 5 && !IsDisposed) { await Task.Delay(800 * versuch); }
            catch (Exception ex)
            {
                Start.Protokoll("WebView2: " + ex);
                startBild?.Fertig();
                // Beim zweiten Start ohne Neustart bleibt nur der Neustart; im Neustart aber nicht mehr endlos
                if (!Environment.GetCommandLineArgs().Contains("--neustart"))
                {
                    try
                    {
                        // Any --neustart already present is removed before it is appended, so the
                        // relaunched process carries the flag once and will not restart again.
                        var argumente = Environment.GetCommandLineArgs().Skip(1).Where(x => x != "--neustart").Append("--neustart");
                        var neustart = new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false };
                        foreach (var argument in argumente) neustart.ArgumentList.Add(argument);
                        Process.Start(neustart);
                    }
                    catch { }
                    wirklichBeenden = true; Close(); Application.Exit();
                }
                return;
            }
        }
        startBild?.Schritt(2);
        var c = web.CoreWebView2;
        c.NavigationCompleted += (_, _) => startBild?.Schritt(3);
        c.Settings.AreDefaultContextMenusEnabled = false;
        // DevTools gehören nicht an ein fertiges Programm — nur als Schalter für die Entwicklung.
        c.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("BRIVETIA_ENTWICKLER") == "1";
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.IsZoomControlEnabled = false;
        c.Settings.AreBrowserAcceleratorKeysEnabled = false;
        c.Settings.IsGeneralAutofillEnabled = false;
        c.Settings.IsPasswordAutosaveEnabled = false;
        // Routes every request under Adresse to Datei, so the page's files never come from the
        // network.
        c.AddWebResourceRequestedFilter("https://ui.example/*", CoreWebView2WebResourceContext.All);
        c.WebResourceRequested += Datei;
        c.WebMessageReceived += async (_, e) => await Nachricht(e);
        // Pop-up windows are suppressed; Oeffnen passes only http and https targets to the shell.
        c.NewWindowRequested += (_, e) => { e.Handled = true; Oeffnen(e.Uri); };
        c.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith(Adresse)) { e.Cancel = true; Oeffnen(e.Uri); }
        };
        // Navigation begins before sharing, remote access and the online check start, so early
        // events may arrive before "bereit" and are handled by the checks in Senden's callers.
        c.Navigate(Adresse + "index.html");
        freigabe.Starten();
        fern.Starten();
        onlineTakt.Interval = 60_000; onlineTakt.Start();
        // The online check and the cloud report run right away, then every 60 seconds from the
        // timer.
        onlineTakt.Tick += async (_, _) => { await OnlinePruefen(); await CloudModul.Melden(); };
        await OnlinePruefen(); await CloudModul.Melden();
    }
    async Task OnlinePruefen()
    {
        // Favourites without a string id count as "" in the requested list.
        var ids = daten.Favoriten.OfType<JsonObject>().Select(f => (string?)f["id"] ?? "").ToArray();
        // A null result is treated as "server not reachable", not as an empty list.
        var liste = await Fernzugang.Online(fern.Adresse, ids);
        var sortiert = liste?.OrderBy(x => x).ToArray();
        // The page is told only about changes. For example, with [a, b] last sent and a reply of
        // [b, a], sorting gives [a, b], so nothing is sent. The first call always sends, because
        // onlineGesendet is still false.
        bool gleich = onlineGesendet && onlineBekannt == (liste is not null)
            && (sortiert ?? []).SequenceEqual(onlineIds);
        onlineIds = sortiert ?? [];
        onlineGesendet = true;
        onlineBekannt = liste is not null;
        var info = liste is null ? T("LANVEDOR-Server nicht erreichbar", "LANVEDOR server not reachable")
            : T($"{onlineIds.Length} von {ids.Length} Geräten online", $"{onlineIds.Length} of {ids.Length} devices online");
        // Fenster und Symbol aktuell halten, dann erst melden.
        try
        {
            // BeginInvoke throws when the form has no handle yet or has been disposed; the menu
            // and tray texts are then skipped, but the page is still updated.
            BeginInvoke(() =>
            {
                if (onlineEintrag is not null) onlineEintrag.Text = info;
                // The tray tooltip text is cut to 63 characters before it is assigned.
                if (symbol is not null) { var s = $"BriveTia Quick\n{info}"; symbol.Text = s.Length > 63 ? s[..63] : s; }
            });
        }
        catch { }
        if (!gleich) Senden("online", new { bekannt = liste is not null, ids = onlineIds });
    }
    void FernGeaendert(string art)
    {
        // The candidate counter goes up by one per "idBelegt" report and stops at 20. For example,
        // idVersuch 3 becomes 4, and the id from Daten.LanvedorId(4) is given to both connections
        // and to the page. Any other report only pushes the connection state.
        if (art == "idBelegt")
        {
            var wert = ((int?)daten.Werte["idVersuch"]).GetValueOrDefault() + 1;
            if (wert > 20) return;
            daten.Setzen("idVersuch", wert);
            lanvedorId = Daten.LanvedorId(wert);
            freigabe.Id = lanvedorId; fern.Id = lanvedorId;
            Senden("glxid", new { id = lanvedorId, idText = Daten.Formatiert(lanvedorId) });
            return;
        }
        Senden("server", fern.Verbunden);
    }
    static void Oeffnen(string ziel)
    {
        if (ziel.StartsWith("https://") || ziel.StartsWith("http://"))
            try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); } catch { }
    }

    // Aus den statischen Dateien im Programm.
    void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var pfad = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        if (pfad == "") pfad = "index.html";
        // For "vorschau/<id>.jpg", the file name without its extension selects the stored preview
        // for that id. It is served as JPEG with a one-year cache (31 536 000 s), or as 404 when
        // it cannot be read.
        if (pfad.StartsWith("vorschau/"))
        {
            var datei = daten.VorschauDatei(Path.GetFileNameWithoutExtension(pfad));
            try { e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(datei)), 200, "OK", "Content-Type: image/jpeg\nCache-Control: max-age=31536000"); }
            catch { e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); }
            return;
        }
        var programm = typeof(Hauptfenster).Assembly;
        // Resource names are compared exactly after backslashes are turned into slashes. For
        // example, a request for "js/app.js" matches only the resource "ui/js/app.js".
        var ressource = programm.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == "ui/" + pfad);
        if (ressource is null) { e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }
        // The content type comes from the extension, and unknown extensions fall back to
        // application/octet-stream. "no-store" makes the page files load fresh every time.
        var art = Path.GetExtension(pfad).ToLowerInvariant() switch
        { ".html" => "text/html; charset=utf-8", ".js" => "text/javascript; charset=utf-8", ".css" => "text/css; charset=utf-8", ".svg" => "image/svg+xml", ".png" => "image/png", _ => "application/octet-stream" };
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(
            programm.GetManifestResourceStream(ressource)!, 200, "OK",
            "Content-Type: " + art + "\nCache-Control: no-store");
    }
    void Senden(string ereignis, object? d)
    {
        // Every event uses the envelope {"e": name, "d": data} and is posted as a string, so the
        // page must parse it.
        var json = JsonSerializer.Serialize(new { e = ereignis, d });
        // Events are dropped silently when the form has no handle, has been disposed, or WebView2
        // is not ready yet.
        try { BeginInvoke(() => { if (!IsDisposed) web.CoreWebView2?.PostWebMessageAsString(json); }); }
        catch { }
    }
    /// <summary>
    /// The full snapshot is returned after most commands. Unset values default as follows: fps 15,
    /// chatOffen and zwischenablage false, mikrofon and lautsprecher −1. festesPasswort only
    /// reports whether a fixed password exists.
    /// </summary>
    object Zustand() => new
    {
        id = lanvedorId, idText = Daten.Formatiert(lanvedorId),
        passwort = freigabe.Passwort, rechner = Environment.MachineName, version = Version,
        design = Design, sprache = daten.Text("sprache", "de"), qualitaet = daten.Text("qualitaet", "mittel"),
        erlauben = freigabe.Aktiv,
        // Ohne Passworte
        favoriten = FavoritenOhnePasswort(), client = true, quick = true, programm = "BriveTia Quick",
        lizenz = lizenz?.Zustand(),
        server = fern.Verbunden,
        cloud = CloudModul.Zustand(),
        online = new { bekannt = onlineBekannt, ids = onlineIds },
        festesPasswort = freigabe.FestesPasswort.Length > 0,
        autostart = Autostart.An(), startFenster = Autostart.MitFenster(),
        anzeigename = Anzeigename(),
        dateiOrdner = Sitzungsfenster.Empfangsordner(daten),
        screenshotOrdner = Uebertragung.Screenshotordner(),
        fps = ((daten.Werte["sitzung"] as JsonObject)?["fps"]?.GetValue<int?>() ?? 15),
        sitzungVollbild = daten.Schalter("sitzungVollbild"),
        chatOffen = ((daten.Werte["sitzung"] as JsonObject)?["chatOffen"]?.GetValue<bool?>() ?? false),
        zwischenablage = ((daten.Werte["sitzung"] as JsonObject)?["zwischenablage"]?.GetValue<bool?>() ?? false),
        mikrofon = daten.Werte["mikrofon"]?.GetValue<int?>() ?? -1,
        lautsprecher = daten.Werte["lautsprecher"]?.GetValue<int?>() ?? -1,
        dienst = "fehlt",
        dienstGefragt = daten.Schalter("dienstGefragt"),
    };

    // Passworte bleiben auf diesem Rechner.
    JsonArray FavoritenOhnePasswort()
    {
        var feld = new JsonArray();
        foreach (JsonObject eintrag in daten.Favoriten.OfType<JsonObject>())
        {
            // The favourite is deep-cloned, so removing "pw" changes only the copy that goes to
            // the page.
            var o = (JsonObject)eintrag.DeepClone();
            // Remove runs first and returns true only when the key existed. The non-empty test
            // reads the original entry, so pwGespeichert is true only for a stored, non-empty
            // password.
            o["pwGespeichert"] = o.Remove("pw") && ((string?)eintrag["pw"] ?? "") != "";
            // The preview's last write time, in ticks, changes whenever the image is rewritten; a
            // missing file or an error leaves the field out.
            try { var v = daten.VorschauDatei((string?)eintrag["id"] ?? ""); if (File.Exists(v)) o["vorschau"] = File.GetLastWriteTimeUtc(v).Ticks.ToString(); } catch { }
            feld.Add(o);
        }
        return feld;
    }
    string Anzeigename()
    {
        var n = daten.Text("anzeigename", "");
        // An empty stored name falls back to the Windows user name.
        return n != "" ? n : Environment.UserName;
    }
    /// <summary>
    /// Nothing is read from storage, so every program start begins with a freshly generated session
    /// password.
    /// </summary>
    string SitzungspasswortLesen() => Daten.NeuesPasswort();

    // Eine Sitzung, ein Fenster.
    Gastfenster? gastfenster;
    void GastfensterOeffnen(GastSitzung s)
    {
        // At most one guest window is tracked; a new session closes the previous window first.
        try { gastfenster?.Close(); } catch { }
        gastfenster = new Gastfenster(s, daten, Design, AktuelleFarben.Hg);
        gastfenster.FormClosed += (_, _) => { gastfenster = null; };
        gastfenster.Show();
    }
    async Task Nachricht(CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject m;
        // Messages that are not JSON objects are ignored without a reply.
        try { m = JsonNode.Parse(e.TryGetWebMessageAsString())!.AsObject(); }
        catch { return; }
        string art = (string?)m["m"] ?? "";
        var p = m["p"] as JsonObject ?? new JsonObject();
        // The page's request number; a reply is sent only when "r" is present.
        int? antwortFuer = (int?)m["r"];
        object? antwort = null;
        try
        {
            switch (art)
            {
                case "bereit":
                    bereit = true;
                    antwort = Zustand();
                    break;
                case "gezeichnet":
                    gezeichnet = true; startBild?.Fertig();
                    break;
                case "min":
                    WindowState = FormWindowState.Minimized;                    // fällt ins Taskleistensymbol
                    break;
                case "max":
                    WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
                case "zu":
                    Close();
                    break;
                case "ziehen":
                    Systemschleife(HTCAPTION);
                    break;
                case "groesse":
                    // Each letter code picks one of the edge or corner values for the size loop.
                    // An unknown code gives 0, which Systemschleife ignores.
                    Systemschleife((string?)p["r"] switch { "l" => 10, "r" => 11, "o" => 12, "lo" => 13, "ro" => 14, "u" => 15, "lu" => 16, "ru" => 17, _ => 0 });
                    break;
                case "setzen":
                    var k = (string?)p["k"] ?? "";
                    // Only these keys are stored as they are; keys outside the lists below are
                    // ignored, and the reply is still sent.
                    if (k is "design" or "sprache" or "qualitaet" or "sitzungVollbild" or "mikrofon" or "lautsprecher")
                        daten.Setzen(k, p["w"]);
                    if (k is "fps" or "chatOffen" or "zwischenablage")
                    {
                        var einstellungen = daten.Werte["sitzung"] as JsonObject ?? new JsonObject();
                        // The "sitzung" object is cloned and the value deep-cloned, because a
                        // System.Text.Json node can belong to only one parent; the new object is
                        // then stored as a whole.
                        einstellungen = (JsonObject)einstellungen.DeepClone();
                        einstellungen[k] = p["w"]?.DeepClone();
                        daten.Setzen("sitzung", einstellungen);
                    }
                    if (k == "anzeigename")
                        daten.Setzen(k, ((string?)p["w"] ?? "").Trim());
                    if (k == "design")
                    {
                        // A design change recolours this window's background and then every other
                        // web window.
                        BackColor = AktuelleFarben.Hg; web.DefaultBackgroundColor = BackColor;
                        WebFenster.DesignAnAlle(Design, BackColor);
                    }
                    antwort = Zustand();
                    break;
                case "erlauben":
                    // A missing "an" value switches sharing on.
                    freigabe.Aktiv = (bool)(p["an"] ?? true);
                    fern.Aktiv = freigabe.Aktiv;
                    daten.Setzen("erlauben", freigabe.Aktiv);
                    antwort = Zustand();
                    break;
                case "passwortNeu":
                    freigabe.Passwort = Daten.NeuesPasswort();
                    antwort = Zustand();
                    break;
                case "anfrageAntwort":
                    // TrySetResult ignores a second answer. An answer that arrives after the
                    // 60-second timeout completes a prompt that nobody awaits any more.
                    anfrage?.TrySetResult((bool)(p["ok"] ?? false));
                    break;
                case "trennen":
                    freigabe.Trennen();
                    break;
                case "cloudVerknuepfen":
                    {
                        var (ok, fehler) = await CloudModul.Verknuepfen((string?)p["adresse"] ?? "", (string?)p["code"] ?? "");
                        antwort = new { ok, fehler, zustand = Zustand() };
                        break;
                    }
                case "cloudTrennen":
                    await CloudModul.Trennen(); antwort = Zustand(); break;
                case "chat":
                    {
                        var sitzung = freigabe.Sitzung;
                        if (sitzung is not null) await sitzung.ChatSenden((string?)p["text"] ?? "");
                        break;
                    }
                case "infofenster":
                    if (gastfenster is not null)
                    {
                        gastfenster.Show();
                        gastfenster.WindowState = FormWindowState.Normal;
                        gastfenster.Activate();
                    }
                    break;
                case "favPasswort":
                    // The favourite is found by id. The password is stored DPAPI-encrypted, and
                    // Speichern persists the change to the entry in place.
                    var eintrag = daten.Favoriten.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == (string?)p["id"]);
                    if (eintrag is not null)
                    {
                        var pw = ((string?)p["passwort"] ?? "").Trim();
                        // Leeres Feld löscht das gespeicherte Passwort wieder
                        eintrag["pw"] = pw == "" ? null : Verschluesseln(pw);
                        daten.Speichern();
                    }
                    antwort = Zustand();
                    break;
                case "ordnerWaehlen":
                    {
                        using var dialog = new FolderBrowserDialog { SelectedPath = Sitzungsfenster.Empfangsordner(daten), Description = T("Ordner für empfangene Dateien", "Folder for received files") };
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                            daten.Setzen("dateiOrdner", dialog.SelectedPath);
                        antwort = Zustand();
                    }
                    break;
                case "ordnerOeffnen":
                    // "screenshots" opens the screenshot folder; any other value opens the folder
                    // for received files.
                    WebFenster.OrdnerZeigen((string?)p["w"] == "screenshots" ? Uebertragung.Screenshotordner() : Sitzungsfenster.Empfangsordner(daten));
                    break;
                case "ordnerStandard":
                    // An empty value clears the chosen folder for received files.
                    daten.Setzen("dateiOrdner", "");
                    antwort = Zustand();
                    break;
                case "tonGeraete":
                    antwort = new { mikrofone = Sprache.Mikrofone(), lautsprecher = Sprache.Lautsprecher() };
                    break;
                case "sicherungExport":
                    antwort = SicherungExport();
                    break;
                case "sicherungImport":
                    antwort = SicherungImport();
                    break;
                case "favUmbenennen":
                    var fav = daten.Favoriten.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == (string?)p["id"]);
                    // An empty or whitespace-only name restores the stored device name.
                    if (fav is not null) { fav["name"] = ((string?)p["name"] ?? "").Trim() is { Length: > 0 } n2 ? n2 : (string?)fav["geraetename"]; daten.Speichern(); }
                    antwort = Zustand();
                    break;
                case "favEntfernen":
                    var weg = daten.Favoriten.OfType<JsonObject>().FirstOrDefault(x => (string?)x["id"] == (string?)p["id"]);
                    if (weg is not null)
                    {
                        // Removes the favourite and then its preview image; failing to delete the
                        // image does not stop the reply.
                        daten.Favoriten.Remove(weg); daten.Speichern();
                        try { File.Delete(daten.VorschauDatei((string?)weg["id"] ?? "")); } catch { }
                    }
                    antwort = Zustand();
                    break;
                case "tokenAktivieren":
                    if (lizenz is not null)
                    {
                        var (okT, fehlerT) = await lizenz.Aktivieren((string?)p["token"] ?? "");
                        antwort = new { ok = okT, fehler = fehlerT, zustand = Zustand() };
                    }
                    break;
                case "tokenEntfernen":
                    lizenz?.TokenEntfernen();
                    antwort = Zustand();
                    break;
                case "kaufen":
                    Oeffnen("https://vendor.example/");
                    break;
                case "updateInfo":
                    antwort = UpdateInfo();
                    break;
                case "updateSuchen":
                    antwort = await UpdateSuchen(false);
                    break;
                case "updateHolen":
                    antwort = await UpdateHolen();
                    break;
                case "updateStarten":
                    antwort = UpdateStarten();
                    break;
                case "updateSpaeter":
                    daten.Setzen("updateAus", (string?)p["version"] ?? "");
                    antwort = UpdateInfo();
                    break;
                case "updateTakt":
                    // The interval is clamped to 0 to 10080 minutes, which is 7 × 24 × 60, one
                    // week; a missing value gives 60, and 0 turns automatic checks off.
                    daten.Setzen("updateTakt", Math.Clamp((int?)p["minuten"] ?? 60, 0, 10080));
                    UpdateTaktSetzen();
                    antwort = UpdateInfo();
                    break;
                case "updateSeite":
                    var download = (string?)konto.Zustand()["downloadUrl"] ?? "";
                    // The download address from the licence server is opened only when it is https
                    // on one of the two accepted hosts; otherwise the fixed product page opens.
                    Oeffnen(Uri.TryCreate(download, UriKind.Absolute, out var seite) && seite.Scheme == "https"
                        && (seite.Host == "vendor.example" || seite.Host == "www.vendor.example") ? download : "https://vendor.example/");
                    break;
                case "verbinden":
                    // "merken" defaults to true when the page leaves it out.
                    antwort = await Verbinden((string?)p["ziel"] ?? "", (string?)p["passwort"] ?? "", (bool?)p["merken"] ?? true);
                    break;
            }
        }
        catch (Exception ex) { antwort = new { fehler = ex.Message }; }
        if (antwortFuer is not null) Senden("antwort", new { r = antwortFuer, d = antwort });
    }
    // Diese Ausgabe baut selbst keine Verbindungen auf; das kann nur der volle Client.
    Task<object> Verbinden(string ziel, string passwort, bool merken) =>
        Task.FromResult<object>(new { ok = false, fehler = "client" });
    async Task<bool> FragenAsync(string name, string adresse)
    {
        // RunContinuationsAsynchronously keeps the rest of this method from running inline inside
        // Nachricht when the page answers.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        anfrage = tcs;
        BeginInvoke(() =>
        {
            versteckt = !Visible || WindowState == FormWindowState.Minimized;
            // The window is brought forward and flashed, so that a prompt is noticed even when the
            // window was in the tray or minimized.
            Nachvorn(); FlashWindow(Handle, true);
        });
        Senden("anfrage", new { name, adresse });
        // With no answer within 60 s the request is refused, and "anfrageWeg" tells the page to
        // drop its prompt.
        if (await Task.WhenAny(tcs.Task, Task.Delay(60000)) != tcs.Task)
        {
            Senden("anfrageWeg", null);
            return false;
        }
        return tcs.Task.Result;
    }
    void Melden(string art, string text)
    {
        Senden("zustand", new { art, text });
        // When a session ends, its guest window is ended on the UI thread, and a fresh password is
        // generated and pushed to the page.
        if (art == "getrennt")
            BeginInvoke(() =>
            {
                gastfenster?.Beenden();
            });
        // Nach der Sitzung wieder neues Passwort, sonst hätte der nächste einen alten Schlüssel
        if (art == "getrennt")
        {
            freigabe.Passwort = Daten.NeuesPasswort();
            Senden("passwort", freigabe.Passwort);
        }
    }

    // ---- Sicherung -----------------------------------------------------------
    // Logs, halbfertige Dateien und Updates kommen nicht mit.
    static bool Sichern(string relativ)
    {
        // Only the file name is tested for extensions, but the "update" test applies to the whole
        // relative path. So "logs\a.log" and "update\x.exe" are left out, and a root file such as
        // "updates.json" is left out too.
        var name = Path.GetFileName(relativ).ToLowerInvariant();
        return !name.EndsWith(".log") && !name.EndsWith(".neu") && !name.EndsWith(".tmp") && !relativ.StartsWith("update", StringComparison.OrdinalIgnoreCase);
    }
    object SicherungExport()
    {
        using var dialog = new SaveFileDialog
        {
            Title = T("Einstellungen exportieren", "Export settings"),
            Filter = "ZIP (*.zip)|*.zip",
            FileName = "BriveTia Quick Einstellungen " + DateTime.Now.ToString("dd.MM.yyyy") + ".zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return new { ok = false, text = "" };
        try
        {
            // Pending settings are written to disk first, so the zip contains the current state.
            daten.Speichern();
            // The archive is built as "<name>.neu" and moved over the chosen name only at the end,
            // so a failed export leaves no partial zip under that name.
            var neu = dialog.FileName + ".neu";
            if (File.Exists(neu)) File.Delete(neu);
            var anzahl = 0;
            using (var zip = ZipFile.Open(neu, ZipArchiveMode.Create))
            {
                foreach (var datei in Directory.EnumerateFiles(daten.Ordner, "*", SearchOption.AllDirectories))
                {
                    var relativ = Path.GetRelativePath(daten.Ordner, datei);
                    if (!Sichern(relativ)) continue;
                    // Files that cannot be read are skipped and not counted.
                    try { zip.CreateEntryFromFile(datei, relativ.Replace('\\', '/')); anzahl++; } catch { }
                }
                // A marker entry with program and version data is added; the import skips it.
                using var schreiber = new StreamWriter(zip.CreateEntry("brivetia-sicherung.json").Open());
                schreiber.Write(JsonSerializer.Serialize(new
                {
                    programm = "BriveTia Quick", produkt = "brivetia-quick", version = Version,
                    datum = DateTime.Now.ToString("dd.MM.yyyy HH:mm"), rechner = Environment.MachineName,
                }));
            }
            File.Move(neu, dialog.FileName, true);
            var name = Path.GetFileName(dialog.FileName);
            return new { ok = true, text = T($"Gesichert: {name} ({anzahl} Dateien)", $"Saved: {name} ({anzahl} files)") };
        }
        catch (Exception ex) { return new { ok = false, text = T("Export fehlgeschlagen: ", "Export failed: ") + ex.Message }; }
    }
    object SicherungImport()
    {
        using var dialog = new OpenFileDialog
        {
            Title = T("Einstellungen importieren", "Import settings"),
            Filter = "ZIP (*.zip)|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return new { ok = false, text = "" };
        try
        {
            // A zip without "einstellungen.json" at its root is rejected before anything is
            // changed.
            using (var pruefung = ZipFile.OpenRead(dialog.FileName))
                if (pruefung.GetEntry("einstellungen.json") is null)
                    return new { ok = false, text = T("Diese ZIP enthält keine Einstellungen von BriveTia.", "This ZIP does not contain BriveTia settings.") };
            if (MessageBox.Show(this, T(
                "Die Einstellungen aus der ZIP ersetzen die jetzigen (Geräte, Favoriten, Design, Lizenz). Danach startet BriveTia Quick neu. Fortfahren?",
                "The settings from the ZIP replace the current ones (devices, favourites, design, licence). BriveTia Quick restarts afterwards. Continue?"),
                "BriveTia Quick", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return new { ok = false, text = "" };
            // Den jetzigen Stand vorher sichern
            try
            {
                // The current state is saved next to the data folder before the import overwrites
                // it; failures in this step do not stop the import.
                var sicherungen = Path.Combine(Path.GetDirectoryName(daten.Ordner)!, "BriveTia Quick Sicherungen");
                Directory.CreateDirectory(sicherungen);
                using var vorher = ZipFile.Open(Path.Combine(sicherungen, "vor-import-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".zip"), ZipArchiveMode.Create);
                foreach (var datei in Directory.EnumerateFiles(daten.Ordner, "*", SearchOption.AllDirectories))
                {
                    var relativ = Path.GetRelativePath(daten.Ordner, datei);
                    if (!Sichern(relativ)) continue;
                    try { vorher.CreateEntryFromFile(datei, relativ.Replace('\\', '/')); } catch { }
                }
            }
            catch { }
            // The trailing separator keeps the prefix check from matching sibling folders. With a
            // target of "C:\X\Daten\", an entry "../a" resolves to "C:\X\a" and is skipped, and
            // "Daten2" would not pass either.
            var ziel = Path.GetFullPath(daten.Ordner) + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(dialog.FileName))
            {
                foreach (var teil in zip.Entries)
                {
                    // Folder entries, the marker and excluded names are skipped, so logs and
                    // update files in the zip never reach the data folder.
                    if (teil.FullName.EndsWith("/") || teil.Name == "" || teil.FullName == "brivetia-sicherung.json" || !Sichern(teil.FullName)) continue;
                    var pfad = Path.GetFullPath(Path.Combine(ziel, teil.FullName));
                    if (!pfad.StartsWith(ziel, StringComparison.OrdinalIgnoreCase)) continue;     // nichts außerhalb des Ordners
                    Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
                    // Existing files are overwritten; files that exist only locally are kept.
                    teil.ExtractToFile(pfad, true);
                }
            }
            Start.Sitzungslog("Einstellungen importiert aus " + dialog.FileName + ", Neustart");
            // The restart is queued on the UI thread and runs after this handler has returned its
            // result.
            BeginInvoke(() =>
            {
                try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--neustart") { UseShellExecute = false }); } catch { }
                wirklichBeenden = true;
                Close();
                Application.Exit();
            });
            return new { ok = true, text = T("Importiert. BriveTia Quick startet neu.", "Imported. BriveTia Quick restarts.") };
        }
        catch (Exception ex) { return new { ok = false, text = T("Import fehlgeschlagen: ", "Import failed: ") + ex.Message }; }
    }

    // Zugangsdaten nur lokal am Windows-Benutzer verschlüsselt (DPAPI).
    static string Geheim(string g)
    {
        try { return g == "" ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(g), null, DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }
    /// <summary>
    /// DPAPI with the current-user scope: only the same Windows user on this machine can decrypt
    /// the Base64 result. An empty password stays empty.
    /// </summary>
    static string Verschluesseln(string pw) =>
        pw == "" ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), null, DataProtectionScope.CurrentUser));

    [DllImport("user32.dll")] static extern bool FlashWindow(IntPtr h, bool invert);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, nint w, IntPtr l);
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        int ecken = 2; DwmSetWindowAttribute(Handle, 33, ref ecken, sizeof(int));              // DWMWA_WINDOW_CORNER_PREFERENCE: rund
        // Den Rahmen oben um einen Pixel in den Client-Bereich ausdehnen.
        var glas = new Raender { l = 0, r = 0, o = 1, u = 0 };
        DwmExtendFrameIntoClientArea(Handle, ref glas);                                         // DwmExtendFrameIntoClientArea
    }
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr h);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int wert, int groesse);
    [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref Raender r);

    void Nachvorn()
    {
        // The splash appears again only while the window is hidden and the page has never painted.
        if (!Visible && !gezeichnet) StartBildBeginnen();
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }
    void Systemschleife(int ht)
    {
        // Resizing is refused while the window is maximized, but dragging is allowed; 0 is always
        // ignored.
        if (ht == 0 || WindowState == FormWindowState.Maximized && ht != HTCAPTION) return;
        // Releasing the mouse capture and posting WM_NCLBUTTONDOWN with a hit-test value lets
        // Windows run its own move or size loop, as if that part of the frame had been pressed.
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, ht, IntPtr.Zero);
    }
    const int WM_NCCALCSIZE = 0x0083, WM_NCLBUTTONDOWN = 0x00A1, HTCAPTION = 2, WM_SIZE = 0x0005;

    // ---- Aktualisierung ----------------------------------------------------
    // Der Serverzugang kommt aus der Lizenz, läuft aber auch ohne eine.
    int UpdateMinuten => daten.Werte["updateTakt"]?.GetValue<int?>() ?? 60;
    void UpdateTaktSetzen()
    {
        updateTakt.Stop();
        if (UpdateMinuten <= 0) return;                  // 0 = nicht mehr automatisch prüfen
        // Minutes are converted to milliseconds. For example, 60 gives 3 600 000, and the maximum
        // 10080 gives 604 800 000, which still fits in an int.
        updateTakt.Interval = Math.Max(1, UpdateMinuten) * 60_000;
        updateTakt.Start();
    }
    object UpdateInfo()
    {
        var serverlizenz = konto.Zustand();
        var version = (string?)serverlizenz["serverVersion"] ?? "";
        var (erlaubt, _, gezeigt, _, _) = update.Planung();
        // "neuer" is true only when the server reported a version and Aktualisierung.Neuer ranks
        // it above this one.
        bool neuer = version != "" && Aktualisierung.Neuer(version, Version);
        return new
        {
            aktuell = Version, server = version, neuer,
            hinweis = daten.Text("sprache", "de") == "en" && (string?)serverlizenz["versionHinweisEn"] is { Length: > 0 } en
                ? en : (string?)serverlizenz["versionHinweis"] ?? "",
            beglaubigt = erlaubt && gezeigt == version,
            quick = true,
            takt = UpdateMinuten,
            spaeter = daten.Text("updateAus", ""),
            geprueft = updateGeprueft,
        };
    }
    async Task<object> UpdateSuchen(bool laut)
    {
        bool ok;
        try { ok = await konto.VersionHolen(); } catch { ok = false; }
        // The check time moves only on success. The "update" event is always sent, and
        // "updateErgebnis" only when laut is true.
        if (ok) updateGeprueft = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
        var info = UpdateInfo();
        Senden("update", info);
        if (laut) Senden("updateErgebnis", new { ok, info });
        return info;
    }
    // Updates lädt diese Ausgabe nicht selbst.
    Task<object> UpdateHolen() => Task.FromException<object>(new InvalidOperationException("quick"));
    object UpdateStarten()
    {
        var (gestartet, grund) = update.Starten(updateDatei ?? "");
        // A refused start throws with its reason, and Nachricht turns that into {fehler}.
        if (!gestartet) throw new InvalidOperationException(grund);
        BeginInvoke(async () => {
            // The 400 ms wait lets the reply that Nachricht queues afterwards reach the page
            // before sharing is cut and the program exits.
            await Task.Delay(400);
            try { freigabe.Trennen(); } catch { }
            try { fern.Stoppen(); } catch { }
            wirklichBeenden = true;
            Application.Exit();
        });
        return true;
    }
    void Fortschritt(long fertig, long gesamt) => Senden("updateFortschritt", new { a = fertig, b = gesamt });
    /// <summary>
    /// Its four ints are laid out in the order the DWM margin structure expects: left, right, top
    /// and bottom widths.
    /// </summary>
    record struct Raender(int l, int r, int o, int u);

    bool versteckt;
    protected override void WndProc(ref Message m)
    {
        // When wParam is nonzero, answering WM_NCCALCSIZE with 0 makes the whole window client
        // area, which removes the standard frame and title bar.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            if (IsZoomed(Handle))
            {
                // When the window is maximized, the proposed rectangle is inset by rw on the left
                // and right and by rh at the top and bottom. For example, rw = 8 moves the left
                // edge in by 8 and the right edge by −8.
                var r = Marshal.PtrToStructure<Rechteck>(m.LParam);
                var rw = GetSystemMetrics(32) + GetSystemMetrics(92); var rh = GetSystemMetrics(33) + GetSystemMetrics(92);
                r.l += rw; r.r -= rw; r.o += rh; r.u -= rh;
                Marshal.StructureToPtr(r, m.LParam, false);
            }
            m.Result = IntPtr.Zero; return;
        }
        base.WndProc(ref m);
        // After normal processing, every size change tells the page, once it is ready, whether the
        // window is now maximized.
        if (m.Msg == WM_SIZE && bereit) Senden("fenster", new { max = WindowState == FormWindowState.Maximized });
    }
    /// <summary>
    /// Sequential layout in the order left, top, right, bottom, matching the rectangle that
    /// WM_NCCALCSIZE passes in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Rechteck { public int l, o, r, u; }
}
