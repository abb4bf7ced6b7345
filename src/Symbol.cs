namespace BriveTia;

/// <summary>Die Symbole des Programms, schlicht im Code gezeichnet.</summary>
internal static class Symbol
{
    static Icon? gross, chat;

    public static Icon Gross() => gross ??= Zeichnen(Color.FromArgb(0x18, 0xc8, 0xff));
    public static Icon Chat => chat ??= Zeichnen(Color.FromArgb(0x6f, 0xdc, 0x7d));

    /// <summary>Ein Fenster mit eigenem Symbol statt des Programmsymbols.</summary>
    public static void Eigenes(Form f, Icon symbol) => f.Icon = symbol;

    /// <summary>Gibt einem Fenster das Programmsymbol.</summary>
    public static void Beobachten(Form f) => f.Icon = Gross();

    /// <summary>Ein einfarbiges Quadrat, 32×32, als ICO mit 32-Bit-Bitmap.</summary>
    static Icon Zeichnen(Color farbe)
    {
        const int n = 32;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((short)0); w.Write((short)1); w.Write((short)1);
        w.Write((byte)n); w.Write((byte)n); w.Write((short)0); w.Write((short)1); w.Write((short)32);
        w.Write(40 + n * n * 4 + n * 4); w.Write(22);
        w.Write(40); w.Write(n); w.Write(n * 2); w.Write((short)1); w.Write((short)32); w.Write(0); w.Write(n * n * 4);
        w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        for (int i = 0; i < n * n; i++) w.Write(farbe.ToArgb() | unchecked((int)0xff000000));
        w.Write(new byte[n * 4]);   // Maske: alles sichtbar
        ms.Position = 0;
        return new Icon(ms);
    }
}
