using System.Drawing;

namespace BriveTia;

/// <summary>Farben der Oberfläche eines Designs.</summary>
internal record Farben(
    Color Hg,
    Color Flaeche,
    Color Text,
    Color Text2,
    Color Akzent,
    Color AkzentText,
    Color Linie,
    bool Dunkel);
