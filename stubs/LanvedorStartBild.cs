// Stand-in for the maker's shared library class LanvedorStartBild (not available here): a small
// borderless start window with title and progress bar over the starting main window.
namespace LanvedorGemeinsam;

public sealed class LanvedorStartBild : Form
{
    private readonly string titel, status;
    private readonly Icon symbol;
    private readonly Color akzent;
    private readonly int schritte;
    private int schritt = 1;

    /// <param name="mittig">wahr: über dem Besitzer zentriert, sonst auf dem Bildschirm.</param>
    public LanvedorStartBild(Form besitzer, string titel, Icon symbol, Color hintergrund, Color akzent,
        bool englisch, int schritte, bool mittig)
    {
        this.titel = titel; this.symbol = symbol; this.akzent = akzent;
        this.schritte = Math.Max(1, schritte);
        status = englisch ? "Starting…" : "Wird gestartet…";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false; TopMost = true; DoubleBuffered = true;
        BackColor = hintergrund;
        ForeColor = hintergrund.GetBrightness() < 0.5 ? Color.White : Color.Black;
        Size = new Size(360, 110);
        var b = besitzer.Bounds;
        if (mittig) { StartPosition = FormStartPosition.Manual; Location = new Point(b.X + (b.Width - Width) / 2, b.Y + (b.Height - Height) / 2); }
        else StartPosition = FormStartPosition.CenterScreen;
        Show();
    }

    /// <summary>Fortschritt n von schritte; aus jedem Thread.</summary>
    public void Schritt(int n) => Auf(() => { schritt = Math.Min(n, schritte); Invalidate(); });

    /// <summary>Schließt das Startbild; aus jedem Thread, auch mehrfach.</summary>
    public void Fertig() => Auf(Close);

    private void Auf(Action a)
    {
        try { if (!IsDisposed && IsHandleCreated) BeginInvoke(() => { if (!IsDisposed) a(); }); }
        catch (InvalidOperationException) { }   // eben geschlossen
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.DrawIcon(symbol, new Rectangle(20, 20, 32, 32));
        using (var f = new Font(Font.FontFamily, 13, FontStyle.Bold)) TextRenderer.DrawText(g, titel, f, new Point(64, 16), ForeColor);
        TextRenderer.DrawText(g, status, Font, new Point(66, 44), ForeColor);
        using var pinsel = new SolidBrush(akzent);
        g.FillRectangle(pinsel, 20, 80, (Width - 40) * schritt / schritte, 6);
        using var stift = new Pen(akzent);
        g.DrawRectangle(stift, 20, 80, Width - 41, 6);
    }
}
