/*
 * Holds twelve fixed opaque RGB colours in one static array shared by all callers; indexes run 0
 * to 11, so drawing more loops than colours needs the index wrapped.
 */
using System.Drawing;

namespace vellefen;

/// <summary>Fixed colours for filling loops in the composite images.</summary>
public static class MetaViColors
{
    public static readonly Color[] MyPalette =
    {
        Color.FromArgb(230, 25, 75), Color.FromArgb(60, 180, 75), Color.FromArgb(255, 225, 25),
        Color.FromArgb(0, 130, 200), Color.FromArgb(245, 130, 48), Color.FromArgb(145, 30, 180),
        Color.FromArgb(70, 240, 240), Color.FromArgb(240, 50, 230), Color.FromArgb(210, 245, 60),
        Color.FromArgb(250, 190, 212), Color.FromArgb(0, 128, 128), Color.FromArgb(170, 110, 40),
    };
}
