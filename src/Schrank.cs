/*
 * A WinForms control that draws the key cabinet's door surfaces, hooks and key labels, and turns
 * mouse and keyboard input into hook or key actions. The constructor measures and lays out every
 * surface, hook and label once, in unscaled units. OnPaint and the hit tests read that same layout
 * back through one shared scale factor and a per-surface skew. The selected index (wahl), hover
 * index and highlighted label are the state shared between input handling and painting; clicks and
 * keys pass results to the oeffnen and buchen callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

/// <summary>Schematische Draufsicht auf den Schlüsselkasten mit allen Türflächen und Haken.</summary>
public sealed class Schrank : Control
{
    public float Faktor { get { return faktor; } }
    /// <summary>
    /// Color.FromArgb(int) takes alpha from the top byte, so a plain 0xRRGGBB value would be fully
    /// transparent; the outer call forces alpha to 255.
    /// </summary>
    static Color C(int rgb) { return Color.FromArgb(255, Color.FromArgb(rgb)); }
    static readonly Color dunkel = C(0x203749), petrol = C(0x08796F), orange = C(0xB85A05);

    /// <summary>
    /// One door surface: Nr indexes k.Flaechen, X and Y place its top-left corner, B is its width,
    /// and Neigung is the vertical skew per unit of x.
    /// </summary>
    class Blatt
    {
        public int Nr, X, B;
        public float Neigung;
        public int Y;
    }
    /// <summary>
    /// A key's label under a hook, with its number wrapped into lines; Y is relative to the hook's
    /// row top.
    /// </summary>
    class Schild
    {
        public Schluessel Key;
        public int Y;
        public List<string> Zeilen = new List<string>();
        public int H { get { return 22 * Zeilen.Count + 4; } }
        public Schild(Schluessel key, int y, Graphics g, Font font)
        {
            Key = key; Y = y;
            string z = "";
            // Walks text elements rather than chars, so a surrogate pair or combining sequence is
            // never split across lines.
            var it = StringInfo.GetTextElementEnumerator(key.Nummer);
            while (it.MoveNext())
            {
                string zeichen = it.GetTextElement();
                // Starts a new line once adding the next element would exceed 66 pixels; a single
                // over-wide element still stays on its own line. An empty number yields one empty
                // line, so H is 26.
                if (z.Length > 0 && g.MeasureString(z + zeichen, font).Width > 66) { Zeilen.Add(z); z = ""; }
                z += zeichen;
            }
            Zeilen.Add(z);
        }
    }
    /// <summary>
    /// P is the 1-based hook number on its surface, X is relative to the surface, and H is the
    /// height of the whole row, shared by every hook in it.
    /// </summary>
    class Haken
    {
        public Blatt Teil;
        public int P, X, Y, Max, H;
        public Schluessel[] Keys;
        public List<Schild> Schilder = new List<Schild>();
    }
    readonly Bestand bestand;
    readonly DateTime heute;
    Schild aktivSchild;
    readonly Kasten k;
    readonly Action<int, int> oeffnen;
    readonly Action<Schluessel> buchen;
    readonly List<Blatt> teile = new List<Blatt>();
    readonly List<Haken> haken = new List<Haken>();
    readonly ToolTip tip = new ToolTip { AutoPopDelay = 16000, InitialDelay = 200, ReshowDelay = 80 };
    /// <summary>
    /// Indexes into haken, with -1 meaning none; wahl is the keyboard or click selection and hover
    /// is the hook under the mouse.
    /// </summary>
    int wahl = -1, hover = -1;
    float faktor = 1;
    int breite, hoehe, innen;
    /// <summary>
    /// Width of one hook cell in unscaled units.
    /// </summary>
    const int Raster = 104;

    public Schrank(Kasten kast, Action<int, int> klick, Action<Schluessel> direkt, Bestand daten, DateTime tag)
    {
        bestand = daten; heute = tag; buchen = direkt; k = kast; oeffnen = klick;
        DoubleBuffered = true; TabStop = true; BackColor = C(0xF2F6F9);
        AccessibleName = "Offener Schlüsselkasten. Pfeiltasten wählen einen Haken, Eingabe öffnet ihn.";
        // Groups keys by surface index and 1-based hook position, matching the Tuple built for
        // each hook below.
        var nach = k.Schluessel.ToLookup(s => Tuple.Create(s.Wand, s.Platz));
        // Odd indices sort by their negative value, so 4 surfaces are laid out left to right as 3,
        // 1, 0, 2, with surface 0 in the middle.
        int x = 22; var reihenfolge = Enumerable.Range(0, k.Flaechen.Count).OrderBy(i => i % 2 == 1 ? -i : i);
        innen = 222;
        using (var bmp = new Bitmap(1, 1))
        using (var g = Graphics.FromImage(bmp))
        using (var schrift = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            foreach (int i in reihenfolge)
            {
                var f = k.Flaechen[i];
                // Width fits the used columns, at least 2 and never more than Spalten; with
                // Spalten 4 and 10 hooks that is 44 + 104·4 = 460.
                int b = 44 + Raster * Math.Max(2, Math.Min(f.Spalten, Math.Max(1, f.Haken)));
                // With b = 460, v = min(22, 25) = 22. An odd surface then starts 22 units higher
                // and slopes down, and an even one slopes up, so the side doors look angled.
                // Surface 0 stays flat.
                int v = i == 0 ? 0 : Math.Min(22, b / 18);
                var t = new Blatt { Nr = i, X = x, B = b, Y = 44 - (i % 2 == 1 ? v : 0), Neigung = (float)(i % 2 == 1 ? v : -v) / b };
                teile.Add(t);
                int y = 70;
                // Each pass lays out one row of up to Spalten hooks.
                for (int r = 0; r < f.Haken; r += f.Spalten)
                {
                    var reihe = new List<Haken>();
                    int h = 118;
                    for (int p = r; p < Math.Min(f.Haken, r + f.Spalten); p++)
                    {
                        // The surface's Limit for this 1-based position becomes the capacity shown
                        // as c/Max.
                        var a = new Haken { Teil = t, P = p + 1, X = 22 + (p % f.Spalten) * Raster, Y = y, Max = f.Limit(p + 1), Keys = nach[Tuple.Create(i, p + 1)].ToArray() };
                        int sy = 81;
                        foreach (var s in a.Keys)
                        {
                            var schild = new Schild(s, sy, g, schrift);
                            a.Schilder.Add(schild);
                            sy += schild.H + 3;
                        }
                        // The row grows to fit the tallest label stack but is never shorter than
                        // 118.
                        h = Math.Max(h, sy + 9);
                        reihe.Add(a); haken.Add(a);
                    }
                    foreach (var a in reihe) a.H = h;
                    y += h;
                }
                // innen becomes the common inner height of all surfaces, so every door is drawn
                // equally tall.
                innen = Math.Max(innen, y + 28);
                x += b + 12;
            }
        }
        // breite and hoehe are unscaled; Skalieren multiplies them by faktor to get the control's
        // pixel size.
        breite = x + 10; hoehe = innen + 76;
        Skalieren(1100, 0);
    }
    public void Skalieren(int platz, float zoom)
    {
        // A positive zoom wins. Otherwise the width is fitted to platz and clamped to 0.6–1.25:
        // breite 1000 in 1100 pixels gives 1.1.
        faktor = zoom > 0 ? zoom : Math.Max(.6f, Math.Min(1.25f, platz / (float)breite));
        Size = new Size((int)Math.Ceiling(breite * faktor), (int)Math.Ceiling(hoehe * faktor));
        Invalidate();
    }
    protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }

    /// <summary>
    /// With r = 0 a plain rectangle is filled; otherwise four corner arcs of radius r form a
    /// rounded path.
    /// </summary>
    static void Box(Graphics g, Color c, float x, float y, float w, float h, float r = 0)
    {
        using (var b = new SolidBrush(c))
        {
            if (r == 0) { g.FillRectangle(b, x, y, w, h); return; }
            using (var p = new GraphicsPath()) { float d = r * 2; p.AddArc(x, y, d, d, 180, 90); p.AddArc(x + w - d, y, d, d, 270, 90); p.AddArc(x + w - d, y + h - d, d, d, 0, 90); p.AddArc(x, y + h - d, d, d, 90, 90); p.CloseFigure(); g.FillPath(b, p); }
        }
    }
    static void Metall(Graphics g, int x, int y, int w, int h, int a, int b, bool quer = false)
    {
        var r = new Rectangle(x, y, w, h);
        using (var m = new LinearGradientBrush(r, C(a), C(b), quer ? 0 : 90)) g.FillRectangle(m, r);
    }
    static void Schrift(Graphics g, string s, Color c, int x, int y, int w, int h, float size, bool fett = false)
    {
        using (var f = new Font("Segoe UI", size, fett ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
        using (var b = new SolidBrush(c))
        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            g.DrawString(s, f, b, new RectangleF(x, y, w, h), format);
    }
    static void Linie(Graphics g, Color c, float dick, float x, float y, float u, float v)
    { using (var k = new Pen(c, dick) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawLine(k, x, y, u, v); }
    static void Schraube(Graphics g, int x, int y)
    { g.FillEllipse(Brushes.SlateGray, x - 4, y - 4, 8, 8); Linie(g, Color.WhiteSmoke, 1, x - 2, y + 1, x + 2, y - 1); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // All layout values are unscaled, so scaling once here lets every drawing call below use
        // layout units.
        g.ScaleTransform(faktor, faktor);
        foreach (var t in teile)
        {
            var sicherung = g.Save();
            g.TranslateTransform(t.X, t.Y);
            // A shear matrix gives y' = y + Neigung·x, matching the slope that Treffer and
            // SchildBei undo.
            using (var m = new Matrix(1, t.Neigung, 0, 1, 0, 0)) g.MultiplyTransform(m);
            int b = t.B, h = innen;
            bool rand = t.Nr == 0;
            // Körper der Türfläche
            Box(g, Color.FromArgb(32, 20, 41, 54), 5, 9, b, h, 10);
            Box(g, C(0x455763), 0, 0, b, h, 8);
            Box(g, C(0xAEBBC2), 2, 2, b - 4, h - 5, 7);
            Box(g, C(0xF7FAFB), 5, 5, b - 10, h - 12, 5);
            int q = rand ? 15 : 9;
            Metall(g, q, q, b - 2 * q, h - 2 * q, rand ? 0xBAC8CE : 0xD0DADE, 0xEAF0F2, false);
            Box(g, Color.FromArgb(42, 35, 57, 72), q, q, b - 2 * q, 5, 0);
            // Beschriftung, Schrauben und Hakenleisten
            Box(g, dunkel, b / 2 - 108, 27, 216, 30, 5);
            Schrift(g, Kasten.Titel(t.Nr) + "  ·  " + k.Flaechen[t.Nr].Haken + " Haken", Color.White, b / 2 - 107, 27, 214, 30, 16, true);
            foreach (int x in new[] { 20, b - 20 }) foreach (int y in new[] { 21, h - 22 }) Schraube(g, x, y);
            if (k.Flaechen[t.Nr].Haken == 0) Schrift(g, "Ohne Haken", dunkel, 0, 90, b, 40, 18);
            // Hooks with the same Y share one rail; rows outside the clip region are skipped to
            // save work on partial repaints.
            foreach (var o in haken.Where(a => a.Teil == t).GroupBy(a => a.Y))
            {
                int y = o.Key;
                if (!g.IsVisible(new Rectangle(0, y, b, o.First().H))) continue;
                Box(g, Color.FromArgb(45, 20, 40, 50), 21, y + 4, b - 42, 36, 3);
                Metall(g, 20, y, b - 40, 36, 0xFFFFFF, 0xB5C3CB);
                Linie(g, C(0x8496A1), 1, 20, y + 35, b - 20, y + 35);
                foreach (var a in o) ZeichneHaken(g, a);
            }
            g.Restore(sicherung);
        }
        // Scharniere zwischen den Türflächen
        foreach (var t in teile.Skip(1))
            foreach (int y in new[] { 102, innen - 6 })
            {
                // Hinges are drawn after the per-surface transform is restored, so they stay
                // upright at the left edge of every surface except the leftmost.
                Metall(g, t.X - 19, y, 26, 38, 0x586771, 0xBAC5CA, true);
                Metall(g, t.X - 13, y - 5, 14, 48, 0x5A6B78, 0xEAF0F3, true);
                foreach (int i in new[] { 10, 26 }) Linie(g, dunkel, 1, t.X - 13, y + i, t.X, y + i);
            }
    }
    void ZeichneHaken(Graphics g, Haken a)
    {
        var sicherung = g.Save();
        // The origin moves to the cell's horizontal centre, half of Raster.
        g.TranslateTransform(a.X + 52, a.Y);
        int c = a.Keys.Length, ausgegeben = a.Keys.Count(s => s.Unterwegs()), frei = c - ausgegeben;
        // A hook is highlighted when hovered, or when it is selected and the control has focus.
        bool aktiv = (hover >= 0 && haken[hover] == a) || (Focused && wahl >= 0 && haken[wahl] == a);
        if (aktiv) Box(g, Color.FromArgb(65, 0, 150, 148), -50, 0, 100, a.H - 5, 7);
        // Nummer und Haken
        Box(g, dunkel, -23, 3, 46, 20, 3);
        Schrift(g, a.P.ToString("00"), Color.White, -23, 2, 46, 22, 15, true);
        g.FillEllipse(Brushes.SlateGray, -6, 25, 12, 12);
        Linie(g, C(0x536572), 7, 0, 31, 0, 46);
        Linie(g, C(0x536572), 7, 0, 46, 8, 39);
        Linie(g, Color.WhiteSmoke, 2, -1, 30, -1, 44);
        // Bis zu drei hängende Schlüssel
        var sv = g.Save(); g.TranslateTransform(-5, 17); g.ScaleTransform(.6f, .6f);
        // Only keys that are not out are drawn hanging, at most three.
        if (frei > 0)
        {
            // Drawing from the highest index down puts key 0, the least rotated, on top.
            for (int i = Math.Min(frei, 3) - 1; i >= 0; i--)
            {
                var lift = g.Save();
                g.TranslateTransform(-4, 55);
                g.RotateTransform(18 + i * 19);
                using (var dick = new Pen(C(0x665233), 9)) g.DrawEllipse(dick, -6, -6, 12, 12);
                using (var gold = new Pen(C(0xE6B861), 6)) g.DrawEllipse(gold, -6, -6, 12, 12);
                Linie(g, C(0x86602C), 8, 0, 10, 0, 42);
                Linie(g, C(0xF0C777), 5, -1, 10, -1, 41);
                foreach (int y in new[] { 31, 39 }) Linie(g, C(0xBB8736), 5, 0, y, 6, y);
                g.Restore(lift);
            }
            using (var unten = new Pen(C(0x52606B), 2)) g.DrawEllipse(unten, -10, 38, 23, 24);
        }
        g.Restore(sv);
        // A smaller font is used when Max has three digits, so the text fits the 51-unit box.
        Schrift(g, c + "/" + a.Max, dunkel, 0, 49, 51, 24, a.Max > 99 ? 11 : 14, true);
        if (c == 0) Schrift(g, "+  Frei", C(0x526775), -46, 79, 92, 26, 15);
        foreach (var schild in a.Schilder)
        {
            // Label rectangles lie in the hook's local coordinates, so clipping uses the same
            // -48..48 span.
            if (!g.IsVisible(new Rectangle(-48, schild.Y, 96, schild.H))) continue;
            bool unterwegs = schild.Key.Unterwegs();
            var farbe = bestand.Farbe(schild.Key, heute);
            var text = unterwegs ? Warnfarben.Text(farbe) : Color.White;
            if (schild == aktivSchild) Box(g, dunkel, -48, schild.Y - 2, 96, schild.H + 4, 7);
            Box(g, unterwegs ? Warnfarben.Hintergrund(farbe) : petrol, -46, schild.Y, 92, schild.H, 5);
            // "!" marks an overdue key, "↗" a key that is out, and "✓" one that is present.
            Schrift(g, unterwegs ? (schild.Key.Ueberfaellig(heute) ? "!" : "↗") : "✓", text, -45, schild.Y, 21, 26, 16, true);
            for (int z = 0; z < schild.Zeilen.Count; z++) Schrift(g, schild.Zeilen[z], text, -25, schild.Y + 1 + z * 22, 69, 23, 16, true);
        }
        g.Restore(sicherung);
    }
    int Treffer(Point p)
    {
        // Undoes the scale, then the surface offset and skew, to get surface-local coordinates
        // before testing each hook cell; returns -1 when nothing matches.
        float x = p.X / faktor, y = p.Y / faktor;
        return haken.FindIndex(a => { float dx = x - a.Teil.X, dy = y - a.Teil.Y - dx * a.Teil.Neigung; return dx >= a.X && dx < a.X + Raster && dy >= a.Y && dy < a.Y + a.H; });
    }
    string Details(Haken a) { return Kasten.Titel(a.Teil.Nr) + " · Haken " + a.P + " · " + a.Keys.Length + " von " + a.Max + " zugewiesen\n" + string.Join("\n\n", a.Keys.Select(s => s.Details())); }
    Schild SchildBei(Haken a, Point p)
    {
        float x = p.X / faktor - a.Teil.X;
        // Also subtracts the row top, so y is compared directly with Schild.Y.
        float y = p.Y / faktor - a.Teil.Y - x * a.Teil.Neigung - a.Y;
        // 6..98 within the cell is the label's -46..46 span around the centre at 52.
        if (x < a.X + 6 || x > a.X + 98) return null;
        return a.Schilder.Find(s => y >= s.Y && y < s.Y + s.H);
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        int h = Treffer(e.Location);
        Schild s = h < 0 ? null : SchildBei(haken[h], e.Location);
        // Returning when neither hook nor label changed avoids re-showing the tooltip and
        // repainting on every pixel of movement.
        if (h == hover && s == aktivSchild) return;
        hover = h; aktivSchild = s;
        Cursor = h < 0 ? Cursors.Default : Cursors.Hand;
        tip.Hide(this);
        // Over a label the tooltip shows that key's details; elsewhere in the cell it shows the
        // whole hook.
        if (h >= 0) tip.Show(s == null ? Details(haken[h]) : s.Key.Details(), this, e.X + 16, e.Y + 20, 16000);
        Invalidate();
    }
    protected override void OnMouseLeave(EventArgs e) { tip.Hide(this); hover = -1; aktivSchild = null; Invalidate(); }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        tip.Hide(this); hover = -1; aktivSchild = null;
        wahl = Treffer(e.Location);
        Invalidate();
        if (wahl < 0) return;
        var s = SchildBei(haken[wahl], e.Location);
        // A label click passes the key to buchen; any other click inside a cell opens the hook
        // with its surface index and 1-based number.
        if (s != null) buchen(s.Key); else Oeffnen();
    }
    void Oeffnen() { if (wahl >= 0) { var a = haken[wahl]; oeffnen(a.Teil.Nr, a.P); } }
    /// <summary>
    /// Marking the arrow keys as input keys makes them reach OnKeyDown instead of moving focus to
    /// another control.
    /// </summary>
    protected override bool IsInputKey(Keys key) { switch (key) { case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down: return true; default: return base.IsInputKey(key); } }
    /// <summary>
    /// Gaining focus selects the first hook if none is selected, so keys work at once.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { if (wahl < 0 && haken.Count > 0) wahl = 0; Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (wahl < 0) return;
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { Oeffnen(); return; }
        int spalten = k.Flaechen[haken[wahl].Teil.Nr].Spalten;
        // Movement runs through the flat haken list in layout order. Up and down step by the
        // current surface's column count, so with 4 columns, index 5 plus Up gives 1; steps can
        // cross into the neighbouring surface.
        int d = e.KeyCode == Keys.Left ? -1 : e.KeyCode == Keys.Right ? 1 : e.KeyCode == Keys.Up ? -spalten : e.KeyCode == Keys.Down ? spalten : 0;
        if (d == 0) return;
        // Clamped to the list, so stepping past either end stays on the first or last hook.
        wahl = Math.Max(0, Math.Min(haken.Count - 1, wahl + d));
        var a = haken[wahl];
        // When hosted in a scrolling Panel, it scrolls so the selected hook's scaled position sits
        // near the panel's centre.
        if (Parent is Panel bereich) bereich.AutoScrollPosition = new Point(Math.Max(0, (int)((a.Teil.X + a.X) * faktor) - bereich.Width / 2), Math.Max(0, (int)(a.Y * faktor) - bereich.Height / 2));
        AccessibleDescription = Details(a);
        Invalidate(); e.Handled = true;
    }
}
