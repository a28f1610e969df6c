/*
 * Picks a pale background and a text colour for each warning level.
 */
using System.Drawing;
// Hintergrund- und Textfarben je Warnstufe
public static class Warnfarben
{
    public static Color Hintergrund(Warnung stufe)
    {
        switch (stufe)
        {
            case Warnung.Rot: return Color.FromArgb(255, 198, 198);
            case Warnung.Gelb: return Color.FromArgb(255, 230, 122);
            case Warnung.Normal: return Color.FromArgb(210, 232, 255);
            // Any other level falls back to light grey.
            default: return Color.FromArgb(226, 230, 234);
        }
    }
    public static Color Text(Warnung stufe)
    {
        // Only Rot gets dark red text; all other levels share one dark blue-grey.
        return stufe == Warnung.Rot ? Color.DarkRed : Color.FromArgb(26, 51, 76);
    }
}
