namespace BriveTia;

/// <summary>Programmstart: Datenordner, eine Instanz je Benutzer, Protokolle.</summary>
internal static class Start
{
    public static string Ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriveTia Quick");
    static readonly object sperre = new();

    [STAThread]
    public static void Main(string[] args)
    {
        Directory.CreateDirectory(Ordner);
        Aktualisierung.AltesUpdateAufraeumen();
        Autostart.Aufraeumen();
        // Ein zweiter Start weckt den ersten und endet.
        using var wecker = Wecker(args.Contains("--neustart"));
        if (wecker is null) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Hauptfenster(Ordner, wecker, args.Contains("--tray")));
    }

    /// <summary>Eine Instanz je Benutzer: null, wenn schon eine läuft (sie wird dann geweckt). Beim
    /// Neustart wird bis zu 10 s gewartet, bis die alte beendet ist.</summary>
    public static EventWaitHandle? Wecker(bool neustart)
    {
        var frist = DateTime.UtcNow.AddSeconds(neustart ? 10 : 0);
        while (true)
        {
            var w = new EventWaitHandle(false, EventResetMode.AutoReset, "BriveTia Quick " + Environment.UserName, out bool neu);
            if (neu) return w;
            if (DateTime.UtcNow >= frist) { w.Set(); w.Dispose(); return null; }
            w.Dispose();
            Thread.Sleep(250);
        }
    }

    public static void Sitzungslog(string text) => Schreiben("sitzung.log", text);
    public static void Protokoll(string text) => Schreiben("protokoll.log", text);

    static void Schreiben(string datei, string text)
    {
        try { lock (sperre) File.AppendAllText(Path.Combine(Ordner, datei), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine); }
        catch { }
    }
}
