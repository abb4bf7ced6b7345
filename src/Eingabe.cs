using System.Runtime.InteropServices;

namespace BriveTia;

/// <summary>Bildschirm aufnehmen und Maus/Tasten des Helfers direkt ausfuehren (ohne Dienst).</summary>
internal static class Eingabe
{
    public static Bitmap Aufnehmen(Rectangle bereich)
    {
        var bild = new Bitmap(bereich.Width, bereich.Height);
        using var g = Graphics.FromImage(bild);
        g.CopyFromScreen(bereich.Location, Point.Empty, bereich.Size);
        return bild;
    }

    /// <summary>x, y: 0..65535 ueber den Monitor; art: 0 bewegen, 1/2 links, 3/4 rechts,
    /// 5/6 Mitte (runter/hoch), 7 Rad mit delta.</summary>
    public static void Maus(int x, int y, int art, int delta, Rectangle monitor)
    {
        SetCursorPos(monitor.X + (int)((long)x * monitor.Width / 65536), monitor.Y + (int)((long)y * monitor.Height / 65536));
        uint flag = art switch
        {
            1 => 0x0002, 2 => 0x0004,   // MOUSEEVENTF_LEFTDOWN/UP
            3 => 0x0008, 4 => 0x0010,   // MOUSEEVENTF_RIGHTDOWN/UP
            5 => 0x0020, 6 => 0x0040,   // MOUSEEVENTF_MIDDLEDOWN/UP
            7 => 0x0800,                // MOUSEEVENTF_WHEEL
            _ => 0u
        };
        if (flag != 0) mouse_event(flag, 0, 0, art == 7 ? delta : 0, 0);
    }

    public static void Taste(int vk, bool runter) => keybd_event((byte)vk, 0, runter ? 0u : 0x0002u, 0); // KEYEVENTF_KEYUP

    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern void mouse_event(uint flags, int dx, int dy, int daten, nint extra);
    [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, nint extra);
}
