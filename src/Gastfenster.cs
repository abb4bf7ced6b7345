using System.Diagnostics;
using System.Drawing.Imaging;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BriveTia;

/// <summary>Das Fenster des Fernwartungsgastes: Sitzungsleiste (Hauptfenster). Der
/// Chat hat ein eigenes, verschiebbares Fenster; den Ausschnitt waehlt die App aus
/// einem Vollbild-Standbild.</summary>
internal sealed class Gastfenster : WebFenster
{
    readonly GastSitzung s; readonly Daten daten;
    string design;
    readonly Chatfenster chat;
    bool ende;
    const int SW_SHOWNOACTIVATE = 4;

    int ungelesen;

    protected override string Taskleistenkennung => "LANVEDORTools.BriveTia.Info";
    protected override void DesignGeaendert(string d) => design = d;

    // Zwischenablage-Abgleich: der zuletzt bekannte Inhalt, Sendung nur bei echter Aenderung.
    readonly System.Windows.Forms.Timer ablageTakt = new() { Interval = 800 };
    string letzteAblage = "";

    public Gastfenster(GastSitzung s, Daten daten, string design, System.Drawing.Color hintergrund) : base("gast.html", hintergrund)
    {
        this.s = s; this.daten = daten; this.design = design;
        Text = "BriveTia Quick – " + s.Helfer.Name;
        TopMost = true;
        ShowInTaskbar = true;
        MinimumSize = new System.Drawing.Size(440, 360);
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        // Sitzungsleiste mittig im Arbeitsbereich des Hauptmonitors; der Chat daneben,
        // wenn beide nebeneinander passen, sonst ebenfalls mittig.
        var c = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
        // Each size is capped at the work area less 20 px. A 600 px high area gives a bar height
        // of 580 instead of 440.
        int bw = Math.Min(660, c.Width - 20);
        int bh = Math.Min(440, c.Height - 20);
        int cw = Math.Min(440, c.Width - 20), ch = Math.Min(540, c.Height - 20);
        // Both windows plus a 16 px gap must fit inside the work area less a 20 px margin. In a
        // 1920 px wide area, 660 + 16 + 440 = 1116 ≤ 1900, so they sit side by side, starting
        // (1920 − 1116) / 2 = 402 px from the left edge.
        bool nebenbei = bw + 16 + cw <= c.Width - 20;                 // passt mit dem Chat-Fenster
        int links = nebenbei ? c.Left + (c.Width - (bw + 16 + cw)) / 2 : c.Left + (c.Width - bw) / 2;
        Bounds = new System.Drawing.Rectangle(links, c.Top + (c.Height - bh) / 2, bw, bh);

        chat = new Chatfenster(s, daten, design, hintergrund, new System.Drawing.Rectangle(
            nebenbei ? links + bw + 16 : c.Left + (c.Width - cw) / 2, c.Top + (c.Height - ch) / 2, cw, ch));
        chat.Gelesen += () => { ungelesen = 0; Senden("ungelesen", 0); };
        s.Chat += t => Sicher(() =>
        {
            // Counts only while the chat is not in focus. The pre-increment sends the new count.
            if (!chat.Aktiv) Senden("ungelesen", ++ungelesen);
            chat.Nachricht("du", t);
        });
        s.Fenster += w => Sicher(() => { if (w == "min") { WindowState = System.Windows.Forms.FormWindowState.Minimized; chat.Minimieren(); } else Zeigen(true); });
        s.Datei += m =>
        {
            Senden("datei", m);
            Sicher(() => chat.Datei(m));
        };
        s.Ton.MikroGeraet = (int?)daten.Werte["mikrofon"] ?? -1;
        s.Ton.LautsprecherGeraet = (int?)daten.Werte["lautsprecher"] ?? -1;
        s.Ton.Pegel += pg => Senden("pegel", Math.Round(pg, 2));
        s.HelferTon += an =>
        {
            Senden("helferTon", an);
            if (an) Sicher(() => Zeigen());
        };
        // Zwischenablage vom Helfer: den Text direkt in die eigene Zwischenablage legen.
        s.Ablage += t => Sicher(() =>
        {
            // Recorded before the text goes into the clipboard, so the next timer tick finds the
            // same content and never echoes the helper's text back to the helper.
            letzteAblage = t; // die eigene Uebernahme ist nichts Neues und geht nie zurueck
            try { if (t.Length > 0) System.Windows.Forms.Clipboard.SetText(t); } catch { }
        });
        s.Ende += () => Sicher(() => { ende = true; chat.Beenden(); Close(); });
        ablageTakt.Tick += (_, _) => AblagePruefen();
        // Der beim Oeffnen vorhandene Inhalt gilt als bekannt und wird nicht gesendet.
        Shown += (_, _) =>
        {
            // The content present at first display counts as already known. Taking it before the
            // timer starts keeps it from being sent on the first tick.
            try { if (System.Windows.Forms.Clipboard.ContainsText()) letzteAblage = System.Windows.Forms.Clipboard.GetText(); } catch { }
            ablageTakt.Start();
        };
        FormClosing += (_, e) =>
        {
            // Sitzungsende, Abmelden oder Programmende schliessen wirklich; sonst nur minimieren.
            if (ende || e.CloseReason is System.Windows.Forms.CloseReason.WindowsShutDown or System.Windows.Forms.CloseReason.ApplicationExitCall)
            {
                ablageTakt.Stop();
                chat.Beenden();
                return;
            }
            // A close by the guest is cancelled. The window only minimizes and the session
            // continues.
            e.Cancel = true;
            WindowState = System.Windows.Forms.FormWindowState.Minimized;
        };
    }

    /// <summary>Meldungen der Sitzung kommen ausserhalb der Oberflaeche an und koennen
    /// nach dem Schliessen eintreffen – das Fenster ist dann verworfen.</summary>
    void Sicher(Action a) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { } }

    public void Beenden()
    {
        // Returns early on a window that is already disposed.
        if (IsDisposed) return;
        ende = true;
        ablageTakt.Stop();
        try { chat.Beenden(); } catch { }
        try { Close(); } catch { }
    }

    void Zeigen(bool aktivieren = false)
    {
        if (WindowState == System.Windows.Forms.FormWindowState.Minimized)
            ShowWindow(Handle, SW_SHOWNOACTIVATE);
        if (aktivieren) Activate();
        else FlashWindow(Handle, true); // Taskleiste kurz aufblinken statt den Fokus zu nehmen
    }

    /// <summary>Geaenderte Zwischenablage an den Helfer melden – nur, solange die
    /// Uebernahme angeschaltet ist, und nie uebergrosse Inhalte.</summary>
    void AblagePruefen()
    {
        if (!s.ZwischenablageAn || !s.Offen) return;
        try
        {
            if (!System.Windows.Forms.Clipboard.ContainsText()) return;
            var t = System.Windows.Forms.Clipboard.GetText();
            // Unchanged text is skipped, and so is text over one million characters.
            if (t == letzteAblage || t.Length > 1_000_000) return;
            // Updated before sending, so a text whose sending fails is not retried on the next
            // tick.
            letzteAblage = t;
            s.AblageSenden(t);
        }
        catch { }
    }

    protected override async Task<object?> Behandeln(string m, JsonObject p)
    {
        switch (m)
        {
            case "bereit":
                return new
                {
                    design,
                    sprache = daten.Text("sprache", "de"),
                    programm = "BriveTia Quick",
                    helfer = new { name = s.Helfer.Name, rechner = s.Helfer.Rechner, benutzer = s.Helfer.Benutzer, id = s.Helfer.Id, adresse = s.Helfer.Adresse },
                    seit = s.Seit.ToString("o"),
                    seitText = s.Seit.ToString(daten.Text("sprache", "de") == "en" ? "HH:mm" : "HH:mm 'Uhr'"),
                    ohneBestaetigung = s.OhneBestaetigung,
                    helferSpricht = s.HelferSpricht,
                    mikro = s.Ton.MikroAn,
                    ungelesen
                };
            case "chat":
                chat.Zeigen(true);
                ungelesen = 0;
                Senden("ungelesen", 0);
                return null;
            case "mikro":
            {
                // Only an explicit true switches the microphone on. A missing or false value
                // switches it off.
                var fehler = s.Mikrofon(p["an"]?.GetValue<bool>() == true);
                return new { an = s.Ton.MikroAn, fehler };
            }
            case "dateiSenden":
            {
                using var d = new System.Windows.Forms.OpenFileDialog { Multiselect = true, Title = daten.Text("sprache", "de") == "en" ? "Send files" : "Dateien senden" };
                // Lifted while the dialog is open so the topmost window does not cover it, then
                // set again afterwards.
                TopMost = false;
                var ja = d.ShowDialog(this) == System.Windows.Forms.DialogResult.OK;
                TopMost = true;
                // The chosen files are sent one after another, off the UI thread.
                if (ja) _ = Task.Run(async () => { foreach (var e in d.FileNames) await s.Dateien.Senden(e, null, false); });
                return null;
            }
            case "screenshot":
                await Screenshot();
                return null;
            case "trennen":
                s.Trennen();
                return null;
            default:
                return null;
        }
    }

    /// <summary>Screenshot: diese eigene Oberflaeche verschwindet kurz, damit sie sich nicht
    /// mit abfotografiert; dann bestimmt der Gast den Bereich – aufgenommen wird der
    /// Bildschirm, auf dem dieses Fenster steht.</summary>
    async Task Screenshot()
    {
        var vorher = WindowState;
        // Both windows turn fully transparent, so neither shows up in the capture.
        Opacity = 0; chat.Opacity = 0;
        // Gives the transparency time to reach the screen before capturing.
        await Task.Delay(250); // kurz warten, bis die Fenster unsichtbar sind
        var schirm = System.Windows.Forms.Screen.FromControl(this);
        byte[] png;
        try
        {
            using var bild = Eingabe.Aufnehmen(schirm.Bounds);
            using var ms = new MemoryStream();
            bild.Save(ms, ImageFormat.Png);
            png = ms.ToArray();
        }
        finally
        {
            // Runs even if the capture fails, so the windows never stay invisible.
            Opacity = 1; chat.Opacity = 1;
        }

        var blatt = new Ausschnittfenster(png, schirm.Bounds, design, daten.Text("sprache", "de"), s.Helfer.Name);
        blatt.FormClosed += async (_, _) =>
        {
            // Null means the guest cancelled, so nothing is sent or saved.
            if (blatt.Ergebnis is not var (art, bild)) return;
            // The time uses hyphens because colons are not allowed in Windows file names.
            var name = "Screenshot " + Sitzungsfenster.Dateiname(Environment.MachineName) + " "
                + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".png";
            if (art == "senden")
            {
                // der Ausschnitt geht als ganz normale Datei hinaus, aus einem Einmal-Ordner unter Temp
                var tmp = Path.Combine(Path.GetTempPath(), "BriveTia " + Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(tmp);
                var pfad = Path.Combine(tmp, name);
                await File.WriteAllBytesAsync(pfad, bild);
                _ = Task.Run(async () => { await s.Dateien.Senden(pfad, "screenshot", true); try { Directory.Delete(tmp, true); } catch { } });
            }
            else if (art == "speichern")
            {
                using var d = new System.Windows.Forms.SaveFileDialog
                {
                    FileName = name, Filter = "PNG (*.png)|*.png",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                };
                TopMost = false;
                if (d.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) await File.WriteAllBytesAsync(d.FileName, bild);
                TopMost = true;
            }
            // Restores the window state that was recorded before the capture.
            WindowState = vorher;
        };
        blatt.Show();
    }
}

/// <summary>Chat zwischen Gast und Helfer – ein verschiebbares Fenster neben der
/// Sitzungsleiste, mit dem Designton der Anwendung. Der Verlauf liegt beim Fenster:
/// ein neu geladener Chat zeigt ihn sofort.</summary>
internal sealed class Chatfenster : WebFenster
{
    readonly GastSitzung s; readonly Daten daten;
    string design;
    readonly System.Drawing.Rectangle start;
    readonly List<JsonObject> verlauf = new();
    /// <summary>
    /// Each transfer number is reported once. A message without a number counts as 0, so only the
    /// first such message appears.
    /// </summary>
    readonly HashSet<int> gemeldet = new();
    bool ende;
    bool gezeigt;
    const int SW_SHOWNOACTIVATE = 4;

    public event Action? Gelesen;

    // Beim ersten Anzeigen wahlweise ohne Aktivierung, damit eine eingehende Nachricht
    // dem Gast nicht den Fokus nimmt.
    bool ohneAktivieren;
    /// <summary>
    /// The framework reads this when the window first shows. That is why Zeigen sets the flag only
    /// around the first Show call.
    /// </summary>
    protected override bool ShowWithoutActivation => ohneAktivieren;

    protected override string Taskleistenkennung => "LANVEDORTools.BriveTia.Chat";

    /// <summary>Der Gast hat den Chat sichtbar im Fokus: nur dann zaehlt ein Text als
    /// gelesen.</summary>
    public bool Aktiv => gezeigt && Visible && WindowState != System.Windows.Forms.FormWindowState.Minimized && ContainsFocus;

    protected override void DesignGeaendert(string d) => design = d;

    public Chatfenster(GastSitzung s, Daten daten, string design, System.Drawing.Color hintergrund,
                       System.Drawing.Rectangle start) : base("chat.html", hintergrund)
    {
        this.s = s; this.daten = daten; this.design = design; this.start = start;
        Text = (daten.Text("sprache", "de") == "en" ? "Chat with " : "Chat mit ") + s.Helfer.Name;
        Symbol.Eigenes(this, Symbol.Chat);
        TopMost = true;
        ShowInTaskbar = true;
        MinimumSize = new System.Drawing.Size(340, 380);
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        Bounds = start;
        // Aktivieren heisst gelesen; Schliessen durch den Gast minimiert nur das Fenster,
        // die Sitzung lebt weiter.
        Activated += (_, _) => Gelesen?.Invoke();
        FormClosing += (_, e) =>
        {
            if (ende || e.CloseReason is System.Windows.Forms.CloseReason.WindowsShutDown or System.Windows.Forms.CloseReason.ApplicationExitCall) return;
            e.Cancel = true;
            WindowState = System.Windows.Forms.FormWindowState.Minimized;
        };
    }

    public void Zeigen(bool aktivieren = false)
    {
        if (ende) return;
        if (!gezeigt)
        {
            // erstes Anzeigen: auf Wunsch ohne Aktivierung, danach an die vorgesehene Stelle
            gezeigt = true;
            ohneAktivieren = !aktivieren;
            Show();
            ohneAktivieren = false;
            // The bounds are applied again after the first Show, so the window ends up at its
            // planned place.
            Bounds = start;
        }
        else if (WindowState == System.Windows.Forms.FormWindowState.Minimized)
            ShowWindow(Handle, SW_SHOWNOACTIVATE);
        // Activating marks the history as read, so the bar clears its unread count.
        if (aktivieren) { Activate(); Gelesen?.Invoke(); }
        else FlashWindow(Handle, true);
    }

    /// <summary>Auf Wunsch des Helfers minimieren.</summary>
    public void Minimieren()
    {
        if (gezeigt && !ende) WindowState = System.Windows.Forms.FormWindowState.Minimized;
    }

    public void Beenden()
    {
        ende = true;
        try { Close(); } catch { }
    }

    /// <summary>Neuer Eintrag mit Uhrzeit in den Verlauf; ist die Seite bereit, geht er
    /// gleich dorthin.</summary>
    void Neu(JsonObject n)
    {
        n["zeit"] = DateTime.Now.ToString("HH:mm");
        verlauf.Add(n);
        // Before the page is ready, the entry stays only in the history. The history then reaches
        // the page with the reply to "bereit".
        if (bereit) Senden("nachricht", n);
    }

    public void Nachricht(string von, string text)
    {
        Neu(new JsonObject { ["von"] = von, ["text"] = text });
        Zeigen(); // anzeigen, ohne den Fokus zu nehmen
    }

    public void Datei(JsonObject m)
    {
        // Only finished transfers appear in the chat.
        if ((string?)m["zustand"] != "fertig") return;
        int nr = (int?)m["nr"] ?? 0;
        if (!gemeldet.Add(nr)) return;
        var name = (string?)m["name"] ?? "";
        var pfad = (string?)m["pfad"] ?? "";
        var art = (string?)m["art"];
        if ((string?)m["richtung"] == "rein")
        {
            // eingehende Screenshots und Bilder als Vorschau, andere Dateien mit Pfad und Namen
            if (art == "screenshot" || Regex.IsMatch(name, @"\.(png|jpe?g|gif|bmp)$", RegexOptions.IgnoreCase))
                Neu(new JsonObject { ["von"] = "du", ["bild"] = pfad });
            else
                Neu(new JsonObject { ["von"] = "system", ["datei"] = pfad, ["name"] = name });
            Zeigen(); // die Sendung des Helfers bringt den Chat auch im Hintergrund nach vorn
        }
        else
            Neu(new JsonObject { ["von"] = "system", ["gesendet"] = name, ["art"] = art });
    }

    /// <summary>Vorschau eines eingehenden Bildes.</summary>
    protected override bool EigeneDatei(
        Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs e, string pfad, string abfrage)
    {
        if (pfad != "vorschau") return false;
        // Takes the text after the first "p=" in the query and URL-decodes it. Without "p=", the
        // name is empty.
        var datei = Uri.UnescapeDataString(abfrage.Split("p=", StringSplitOptions.None).ElementAtOrDefault(1) ?? "");
        // Vorschauen nur fuer Dateien aus dem Screenshot- oder dem Standardordner der Uebertragung
        if (!LokalesBild(e, datei, new[] { Uebertragung.Screenshotordner(), Uebertragung.Standardordner() }))
            e.Response = Antwort(null, "text/plain", 404, "");
        return true;
    }

    protected override async Task<object?> Behandeln(string m, JsonObject p)
    {
        switch (m)
        {
            case "bereit":
                return new { design, sprache = daten.Text("sprache", "de"), helfer = s.Helfer.Name,
                             verlauf = verlauf.Select(x => (JsonNode?)x.DeepClone()).ToArray() };
            case "chat":
                var text = (string?)p["text"] ?? "";
                // Empty or whitespace-only text is not sent.
                if (text.Trim().Length == 0) return null;
                // The message joins the history only after sending returns. If sending throws, it
                // is not recorded.
                await s.ChatSenden(text);
                var nachricht = new JsonObject { ["von"] = "ich", ["text"] = text, ["zeit"] = DateTime.Now.ToString("HH:mm") };
                verlauf.Add(nachricht);
                return nachricht;
            case "zeigeDatei":
                OrdnerZeigen((string?)p["pfad"] ?? Uebertragung.Standardordner());
                return null;
            case "oeffnen": // nur bestehende Dateien
                var oeffnen = (string?)p["pfad"] ?? "";
                // Shell execution opens the file with its associated program.
                try { if (File.Exists(oeffnen)) Process.Start(new ProcessStartInfo(oeffnen) { UseShellExecute = true }); } catch { }
                return null;
            default:
                return null;
        }
    }
}

/// <summary>Der Foto-Schnitt: das Standbild vom Bildschirm, den Bereich zieht der Gast
/// mit der Maus; Senden im Chat oder Speichern.</summary>
internal sealed class Ausschnittfenster : WebFenster
{
    readonly byte[] schirm;
    string design;
    readonly string sprache;
    readonly string helfer;

    /// <summary>gesendet (chat) oder gesichert (eine gewaehlte Datei) – null beim Abbruch.</summary>
    public (string art, byte[] png)? Ergebnis { get; private set; }

    protected override void DesignGeaendert(string d) => design = d;

    public Ausschnittfenster(byte[] schirm, System.Drawing.Rectangle bereich, string design, string sprache, string helfer)
        : base("ausschnitt.html", System.Drawing.Color.Black)
    {
        this.schirm = schirm; this.design = design; this.sprache = sprache; this.helfer = helfer;
        // randlos genau auf den Bildschirm, damit die Auswahl seine Koordinaten trifft
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        // Covers exactly the captured screen, so selection coordinates match the still image.
        Bounds = bereich;
        TopMost = true;
        ShowInTaskbar = false;
    }

    protected override bool EigeneDatei(
        Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs e, string pfad, string abfrage)
    {
        if (pfad != "schirm.png") return false;
        e.Response = Antwort(new MemoryStream(schirm), "image/png", 200, "");
        return true;
    }

    protected override Task<object?> Behandeln(string m, JsonObject p)
    {
        switch (m)
        {
            case "bereit":
                // sprache/helfer fuer die Hinweise der Seite
                return Task.FromResult<object?>(new { design, sprache, helfer });
            case "fertig":
                var aktion = (string?)p["aktion"];
                if (aktion != null)
                {
                    // der gewaehlte Ausschnitt kommt von der Seite als Base64-PNG
                    try { Ergebnis = (aktion, Convert.FromBase64String((string?)p["png"] ?? "")); } catch { }
                }
                // The window closes on every "fertig". A missing action means cancel.
                Close();
                break;
        }
        return Task.FromResult<object?>(null);
    }
}
