using System.IO;
using Microsoft.Win32;

namespace BriveTia;

/// Startet das Programm mit Windows über den Run-Schlüssel des Benutzers,
/// unter "BriveTia Quick".
static class Autostart
{
    const string Pfad = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// File name only, so entries naming the same exe in another folder count as duplicates too.
    /// When it is empty, Aufraeumen does nothing.
    /// </summary>
    static string Exe => Path.GetFileName(Environment.ProcessPath ?? "") ?? "";

    public static bool An()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Pfad);
            return k?.GetValue("BriveTia Quick") is string;
        }
        catch { return false; }
    }

    public static bool MitFenster()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Pfad);
            // "--tray" marks the hidden start. A value without it counts as a start with window.
            return k?.GetValue("BriveTia Quick") is string v && !v.Contains("--tray");
        }
        catch { return false; }
    }

    public static void Setzen(bool an, bool fenster)
    {
        // CreateSubKey legt den Schlüssel an, falls er fehlt.
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(Pfad);
            if (an)
            {
                // Quoted so spaces in the path don't split the command line.
                k.SetValue("BriveTia Quick", "\"" + Environment.ProcessPath + "\"" + (fenster ? " --autostart" : " --tray"));
            }
            else k.DeleteValue("BriveTia Quick", throwOnMissingValue: false);
        }
        catch { /* kein Recht unter HKCU, damit ist das Programm nun mal nicht da */ }
    }

    /// Entfernt doppelte Autostart-Einträge und Verknüpfungen, die auf dasselbe
    /// Programm zeigen, und meldet zurück, ob einer nur mit Adminrechten zu
    /// entfernen wäre.
    public static bool Aufraeumen()
    {
        bool stockt = false;
        if (Exe == "") { return false; }
        // HKLM is read too. Deleting there usually needs admin rights, which the return value
        // reports.
        foreach (var (stamm, kz) in new[] { (Registry.CurrentUser, "HKCU"), (Registry.LocalMachine, "HKLM") })
        {
            try
            {
                using var k = stamm.OpenSubKey(Pfad);
                if (k == null) { continue; }
                foreach (var name in k.GetValueNames())
                {
                    // Der eigene Eintrag bleibt.
                    if (stamm == Registry.CurrentUser && name == "BriveTia Quick") { continue; }
                    // Jeder andere Eintrag mit dem eigenen Programmnamen gilt als doppelt.
                    var wert = k.GetValue(name) as string;
                    // A case-insensitive substring match, so any value containing the exe name
                    // anywhere is deleted.
                    if (wert != null
                        && wert.Contains(Exe, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The key above is open read-only, so each deletion opens a writable
                            // handle. A failure sets stockt.
                            using var schreib = stamm.OpenSubKey(Pfad, true)!;
                            schreib.DeleteValue(name, false);
                            Start.Sitzungslog($"Autostart: doppelten Eintrag {kz}\\{name} entfernt");
                        }
                        catch
                        {
                            stockt = true;
                            Start.Sitzungslog($"Autostart: doppelter Eintrag {kz}\\{name} braucht Adminrechte, wird beim Start abgefangen");
                        }
                    }
                }
            }
            catch { }
        }

        // Verknüpfungen im Autostart-Ordner des Benutzers mit demselben Namensmuster.
        try
        {
            var ordner = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            foreach (var lnk in Directory.GetFiles(ordner, "*.lnk"))
            {
                var stamm = Path.GetFileNameWithoutExtension(lnk);
                // "LANVEDOR" and "Remote" must both appear. "Client" must appear exactly when it
                // is in the own exe name, which keeps client and non-client shortcuts apart.
                bool eigeneVerknuepfung = stamm.Contains("LANVEDOR", StringComparison.OrdinalIgnoreCase)
                    && stamm.Contains("Remote", StringComparison.OrdinalIgnoreCase)
                    && stamm.Contains("Client", StringComparison.OrdinalIgnoreCase) == Exe.Contains("Client", StringComparison.OrdinalIgnoreCase);
                if (eigeneVerknuepfung)
                {
                    try { File.Delete(lnk); Start.Sitzungslog("Autostart: doppelte Verknüpfung " + stamm + " entfernt"); }
                    catch { stockt = true; }
                }
            }
        }
        catch { /* kein Autostart-Ordner, kein Problem */ }
        // true means at least one entry or shortcut could not be removed.
        return stockt;
    }
}
