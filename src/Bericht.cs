/*
 * Builds key-management reports as pages of positioned boxes and text, then shows them on screen,
 * prints them or writes them as a PDF. A static factory sets the title, column headers and widths,
 * and fills the info lines and table rows. Layout turns these once into per-page element lists
 * that Zeichnen, Druckauftrag and Dokument all read. Wrapping widths are measured with the same
 * font files that Einbetten later subsets into the PDF. Dokument must encode every page before it
 * embeds the fonts, because encoding records which glyphs each subset needs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

public sealed class Bericht {
	static readonly Color Tinte = Color.FromArgb(25, 48, 69), Akzent = Color.FromArgb(0, 103, 92),
		Grau = Color.FromArgb(70, 89, 103);
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	/// <summary>
	/// Wraps the regular or bold font file from the Windows Fonts folder, both to measure text and
	/// to collect the glyphs a PDF subset must contain.
	/// </summary>
	class Schrift {
		public System.Windows.Media.GlyphTypeface Font;
		/// <summary>
		/// Maps each glyph id used so far to the code point it stands for, ordered by glyph id;
		/// Einbetten reads it to build the subset, the widths array and the ToUnicode map.
		/// </summary>
		public SortedDictionary<ushort, int> Zeichen = new SortedDictionary<ushort, int>();
		public Schrift(bool fett) {
			var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), fett ? "arialbd.ttf" : "arial.ttf");
			Font = new System.Windows.Media.GlyphTypeface(new Uri(p));
		}
		/// <summary>
		/// Characters the font lacks fall back to the glyph for '?' (code point 63), so every code
		/// point yields some glyph.
		/// </summary>
		public ushort Glyph(int cp) { ushort g; return Font.CharacterToGlyphMap.TryGetValue(cp, out g) ? g : Font.CharacterToGlyphMap[63]; }
		public float Breite(string text, float groesse) {
			double s = 0;
			// Advance widths are fractions of the em, so the sum times the point size gives
			// points; for example, 0.5 em at size 10 is 5 points. A code point above 0xFFFF came
			// from a surrogate pair, so i skips the low half.
			for (int i = 0; i < text.Length; i++) { int cp = char.ConvertToUtf32(text, i); if (cp > 0xffff) i++; s += Font.AdvanceWidths[Glyph(cp)]; }
			return (float)(s * groesse);
		}
		/// <summary>
		/// Returns four hex digits per glyph id, which suits Identity-H encoding; each call also
		/// adds to Zeichen, so a PDF's fonts can only be embedded after all its text has been
		/// encoded.
		/// </summary>
		public string Kodieren(string text) {
			var s = new StringBuilder();
			for (int i = 0; i < text.Length; i++) {
				int cp = char.ConvertToUtf32(text, i); if (cp > 0xffff) i++;
				// Fallback glyphs are recorded as '?' rather than the missing character, so copied
				// text gives '?' for them.
				var g = Glyph(cp); Zeichen[g] = g == Glyph(63) ? 63 : cp; s.Append(g.ToString("X4", Inv));
			}
			return s.ToString();
		}
	}
	/// <summary>
	/// A null Text marks a filled rectangle of size B × H. Otherwise it is a string drawn in font F
	/// (0 regular, 1 bold) at size Groesse. Y counts down from the top of the page in points.
	/// </summary>
	class Element { public int X, Y, B, H, F; public Color Farbe; public string Text; public float Groesse; }
	/// <summary>
	/// Farbe, when set, overrides the alternating row shading in Layout.
	/// </summary>
	class Eintrag { public string[] Werte; public Color? Farbe; }
	/// <summary>
	/// Collects PDF object bodies in order; the object number of obj[i] is i + 1.
	/// </summary>
	class Pdf {
		public List<byte[]> obj = new List<byte[]>();
		public static byte[] Bytes(string s) { return Encoding.ASCII.GetBytes(s); }
		/// <summary>
		/// Returns the new object's number, which callers use in "n 0 R" references.
		/// </summary>
		public int Add(string s) { obj.Add(Bytes(s)); return obj.Count; }
		public int Stream(byte[] data, string extra = "") {
			obj.Add(Bytes("<< /Length " + data.Length + " " + extra + " >>\nstream\n").Concat(data).Concat(Bytes("\nendstream")).ToArray()); return obj.Count;
		}
		public void Schreiben(Stream f) {
			Action<string> w = s => { var d = Bytes(s); f.Write(d, 0, d.Length); };
			// Each object's byte offset is recorded before its header, because the xref table must
			// point at "n 0 obj".
			w("%PDF-1.7\n%%%%%\n"); var pos = new List<long>();
			for (int i = 0; i < obj.Count; i++) { pos.Add(f.Position); w((i + 1) + " 0 obj\n"); f.Write(obj[i], 0, obj[i].Length); w("\nendobj\n"); }
			// Entry 0 is the fixed free-list head, so /Size is one more than the object count.
			// Each xref line is padded to ten offset digits, and /Root 1 0 R requires that the
			// first object added be the catalog.
			long xref = f.Position; w("xref\n0 " + (obj.Count + 1) + "\n0000000000 65535 f \n");
			foreach (var p in pos) w(p.ToString("D10", Inv) + " 00000 n \n"); w("trailer\n<< /Size " + (obj.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
		}
	}
	/// <summary>
	/// Rand is the margin on each side, so breite - 2 × Rand is the content width everywhere. The
	/// column widths must add up to exactly that: 527 in portrait, 774 in landscape.
	/// </summary>
	const int Rand = 34, Zeile = 14; readonly string titel; readonly string[] kopf; readonly int[] spalten;
	/// <summary>
	/// Index 0 is regular and index 1 is bold, matching Element.F and the PDF font names /F0 and
	/// /F1.
	/// </summary>
	readonly int breite, hoehe; readonly Schrift[] fonts = { new Schrift(false), new Schrift(true) };
	readonly List<List<Element>> seiten = new List<List<Element>>(); readonly List<Eintrag> daten = new List<Eintrag>(); readonly List<string> info = new List<string>();
	/// <summary>
	/// stand is fixed at construction and printed on every page header. y is the layout cursor in
	/// points from the top. kontext is appended to the footer text.
	/// </summary>
	readonly string stand = DateTime.Now.ToString("dd.MM.yyyy HH:mm"); int y; bool protokoll, rueckgabe; string kontext = "";
	/// <summary>
	/// Writes numbers with at most three decimals and a dot separator, as PDF syntax needs whatever
	/// the current culture is.
	/// </summary>
	static string N(double n) { return n.ToString("0.###", Inv); }
	public string Dateiname { get; private set; }
	/// <summary>
	/// Reading this forces layout, which is then cached.
	/// </summary>
	public int Seitenzahl { get { Layout(); return seiten.Count; } }
	Bericht(string name, bool quer, string[] felder, int[] mass) {
		titel = name; breite = quer ? 842 : 595; hoehe = quer ? 595 : 842; kopf = felder; spalten = mass;
		if (mass.Sum() != breite - 2 * Rand) throw new ArgumentException("Spaltenbreite");
	}
	public static Bericht Uebergabe(Kasten k, Schluessel s) {
		// Return mode is chosen when the key is no longer out, and a return protocol then needs a
		// return date.
		bool r = !s.Unterwegs();
		if (r && s.ZurueckAm == "") throw new InvalidOperationException("Keine aktuelle Rückgabe vorhanden.");
		// Twelve uppercase hex characters from a fresh GUID tag both the footer and the file name,
		// so two protocols for the same key get different names.
		string id = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
		var b = new Bericht(r ? "Rückgabeprotokoll" : "Übergabeprotokoll", false,
			new[] { r ? "Schlüsselrückgabe" : "Schlüsselausgabe", "Angaben" }, new[] { 145, 382 });
		b.rueckgabe = r; b.protokoll = true; b.kontext = "   ·   " + id; b.Dateiname = (r ? "Rueckgabe-" : "Uebergabe-") + DateTime.Today.ToString("yyyy-MM-dd") + "-" + id + ".pdf";
		// Empty or whitespace values show as a dash so no row is left blank.
		Action<string, string> add = (n, v) => b.daten.Add(new Eintrag { Werte = new[] { n, string.IsNullOrWhiteSpace(v) ? "–" : v } });
		add(r ? "Ausgeliehen an" : "Empfänger", r ? s.ZurueckVon : s.Person); add("Schlüsselnummer", s.Nummer); add("Adresse", s.Adresse);
		add("Beschreibung", s.Beschreibung); add("Schlüsselkasten", k.Name); add("Platz", Kasten.Titel(s.Wand) + " · Haken " + s.Platz);
		add("Ausgegeben am", r ? s.LetzteAusgabe : s.Seit); add("Geplante Rückgabe", r ? s.LetzteFrist : s.Bis);
		if (r) add("Zurückgegeben am", s.ZurueckAm);
		return b;
	}
	public static Bericht Historie(string nummer, string ort, IEnumerable<string> details, IEnumerable<string> eintraege) {
		var b = new Bericht("Schlüsselhistorie", false, new[] { "Erfasst am", "Buchung", "Erfasst von" }, new[] { 105, 305, 117 });
		b.kontext = "   ·   " + b.Umbruch(nummer, 240)[0];
		// Characters that are invalid in file names become '_', and the number is cut to 60
		// characters.
		b.Dateiname = "Historie-" + new string(nummer.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).Take(60).ToArray()) + "-" + DateTime.Today.ToString("yyyy-MM-dd") + ".pdf";
		b.info.Add("Schlüssel " + nummer + "   ·   " + ort); b.info.AddRange(details.Where(x => !string.IsNullOrWhiteSpace(x)));
		foreach (var x in eintraege) {
			bool alt = x.StartsWith("[Altbestand nach Nummer] ", StringComparison.Ordinal);
			// Entries are split on the "   ·   " separator after any legacy prefix is removed; the
			// prefix is put back in the middle column.
			var t = (alt ? x.Substring("[Altbestand nach Nummer] ".Length) : x).Split(new[] { "   ·   " }, StringSplitOptions.None);
			// With four or more parts, for example "d · 7 · a · b · u", the columns become "d",
			// "Nr. 7   ·   a   ·   b" and "u". Fewer parts put the whole string in the middle
			// column.
			var f = t.Length >= 4 ? new[] { t[0], (alt ? "[Altbestand nach Nummer] " : "") + "Nr. " + t[1] + "   ·   " + string.Join("   ·   ", t.Skip(2).Take(t.Length - 3)), t.Last() } : new[] { "", x, "" };
			b.daten.Add(new Eintrag { Werte = f });
		}
		b.info.Add(b.daten.Count + " Einträge   ·   Neueste zuerst");
		return b;
	}
	public static Bericht Kastenliste(Bestand bestand, Kasten k, DateTime tag) {
		// Sorts by wall, then hook, then number ignoring case in the current culture.
		var liste = from s in k.Schluessel.OrderBy(s => s.Wand).ThenBy(s => s.Platz).ThenBy(s => s.Nummer, StringComparer.CurrentCultureIgnoreCase)
			select Tuple.Create(k, s);
		return Bestandsliste(bestand, k.Name, false, liste, "", tag);
	}
	public static Bericht Gruppenliste(Bestand bestand, Gruppe gruppe, IEnumerable<Tuple<Kasten, Schluessel>> zeilen, string filter, DateTime tag) {
		return Bestandsliste(bestand, gruppe.Name, true, zeilen.Where(p => p.Item2.Gruppen.Contains(gruppe.Id)), filter, tag);
	}
	static Bericht Bestandsliste(Bestand bestand, string name, bool gruppe, IEnumerable<Tuple<Kasten, Schluessel>> liste, string filter, DateTime tag) {
		var b = new Bericht(gruppe ? "Gruppenübersicht" : "Schlüsselliste", true,
			new[] { "Nummer", gruppe ? "Kasten" : "Gruppen", "Platz", "Adresse und Beschreibung", "Status", "Empfänger", "Rückgabe bis" }, new[] { 68, 119, 98, 184, 95, 117, 93 });
		b.Dateiname = (gruppe ? "Gruppe-" : "Kasten-") + new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).Take(60).ToArray()) + "-" + DateTime.Today.ToString("yyyy-MM-dd") + ".pdf";
		b.kontext = "   ·   " + b.Umbruch(name, 350)[0];
		b.info.Add((gruppe ? "Gruppe" : "Schlüsselkasten") + "   ·   " + name);
		int a = 0, u = 0;
		foreach (var p in liste) {
			// a counts keys out of the box and u counts overdue ones, for the summary line after
			// the loop.
			var k = p.Item1; var s = p.Item2; bool w = s.Unterwegs(), o = s.Ueberfaellig(tag); if (w) a++; if (o) u++;
			string gr = gruppe ? k.Name : string.Join(", ", bestand.Gruppen.Where(g => s.Gruppen.Contains(g.Id)).Select(g => g.Name).OrderBy(x => x));
			string status = w ? (o ? "Ausgeliehen\nÜberfällig" : "Ausgeliehen") : "Im Kasten";
			var z = w ? Warnfarben.Hintergrund(bestand.Farbe(s, tag)) : Color.FromArgb(214, 239, 229);
			// Each channel is averaged with white, so the row colour is a lighter shade; for
			// example, 214 becomes (214 + 255) / 2 = 234.
			b.daten.Add(new Eintrag { Farbe = Color.FromArgb((z.R + 255) / 2, (z.G + 255) / 2, (z.B + 255) / 2), Werte = new[] {
				s.Nummer, gr == "" ? "–" : gr, Kasten.Titel(s.Wand) + "\nHaken " + s.Platz,
				s.Adresse + (string.IsNullOrWhiteSpace(s.Beschreibung) ? "" : "\n" + s.Beschreibung), status, w ? s.Person : "–", w && s.Bis != "" ? s.Bis : "–" } });
		}
		// Keys in the box are the total minus those out; for example, 20 keys with 3 out gives 17.
		int n = b.daten.Count; b.info.Add(n + " Schlüssel   ·   " + (n - a) + " im Kasten   ·   " + a + " ausgeliehen   ·   " + u + " überfällig");
		if (!string.IsNullOrWhiteSpace(filter)) b.info.Add("Suchfilter: " + filter);
		return b;
	}
	public static Bericht Ausleihen(Bestand bestand, IEnumerable<Tuple<Kasten, Schluessel>> liste, string filter, DateTime tag) {
		var b = new Bericht("Ausgeliehene Schlüssel", true,
			new[] { "Nummer", "Empfänger", "Ausgabe", "Tage", "Rückgabe bis", "Kasten und Haken", "Adresse" }, new[] { 69, 124, 103, 46, 104, 158, 170 });
		b.Dateiname = "Ausleihen-" + DateTime.Today.ToString("yyyy-MM-dd") + ".pdf"; int ue = 0;
		foreach (var p in liste) {
			var k = p.Item1; var s = p.Item2; bool o = s.Ueberfaellig(tag); if (o) ue++;
			// A null day count is shown as a dash.
			var fg = Warnfarben.Hintergrund(bestand.Farbe(s, tag)); int? seit = Ausgabe.Tage(s.Seit, tag);
			b.daten.Add(new Eintrag { Farbe = Color.FromArgb((fg.R + 255) / 2, (fg.G + 255) / 2, (fg.B + 255) / 2), Werte = new[] {
				s.Nummer, s.Person, s.Seit == "" ? "Unbekannt" : s.Seit, seit.HasValue ? seit.Value.ToString() : "–",
				(s.Bis == "" ? "–" : s.Bis + (o ? "\nÜberfällig" : "")), k.Name + "\n" + Kasten.Titel(s.Wand) + " · Haken " + s.Platz, s.Adresse } });
		}
		b.info.Add(b.daten.Count + " Ausleihen   ·   " + ue + " überfällig   ·   Gelb ab Tag " + bestand.GelbAb + "   ·   Rot ab Tag " + bestand.RotAb + " oder bei Fristüberschreitung");
		if (!string.IsNullOrWhiteSpace(filter)) b.info.Add("Suchfilter: " + filter);
		return b;
	}
	/// <summary>
	/// Both helpers append to the last page, so Seite must have run first.
	/// </summary>
	void Box(int x, int oben, int w, int h, Color c) { seiten.Last().Add(new Element { X = x, Y = oben, B = w, H = h, Farbe = c }); }
	void Text(int x, int oben, string s, Color c, float size = 10, bool fett = false) { seiten.Last().Add(new Element { X = x, Y = oben, Text = s, Farbe = c, Groesse = size, F = fett ? 1 : 0 }); }
	/// <summary>
	/// Returns the lines of wert wrapped to platz points, measured in the regular font at size 10.
	/// Every input line gives at least one entry, so null or empty input yields one empty line.
	/// </summary>
	List<string> Umbruch(string wert, int platz) {
		var r = new List<string>(); string p = (wert ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ');
		foreach (var b in p.Split('\n')) {
			string zeile = b.Trim();
			// Each pass cuts one line off the front until the rest fits.
			while (fonts[0].Breite(zeile, 10) > platz) {
				int cut = 0, le = 0; float bisher = 0;
				var enumerator = StringInfo.GetTextElementEnumerator(zeile);
				while (enumerator.MoveNext()) {
					string element = enumerator.GetTextElement(); bisher += fonts[0].Breite(element, 10);
					// Stops at the first text element that overflows, but only after at least one
					// element was taken, so each pass shortens the line and the loop ends.
					if (bisher > platz && cut > 0) break;
					// le remembers where the last whitespace began, so a break can fall between
					// words.
					if (char.IsWhiteSpace(element, 0)) le = cut; cut += element.Length;
				}
				// Without any whitespace the line is cut hard at the overflow point; the space at
				// the break is dropped from the next line.
				int length = le > 0 ? le : cut; r.Add(zeile.Substring(0, length)); zeile = zeile.Substring(length).TrimStart();
			}
			r.Add(zeile);
		}
		return r;
	}
	/// <summary>
	/// Starts a new page with its header, and puts the cursor at 80 points from the top, where
	/// content begins.
	/// </summary>
	void Seite() { seiten.Add(new List<Element>()); Box(Rand, 28, 24, 3, Akzent); Text(66, 23, "SCHLÜSSELRAUM", Akzent, 9, true); Text(breite - Rand - 143, 23, "Erstellt am " + stand, Grau, 9); Text(Rand, 45, titel, Tinte, 20, true); y = 80; }
	void Kopf() {
		// The 26-point bar spans the content width; each header starts 7 points inside its column.
		Box(Rand, y, breite - 2 * Rand, 26, Tinte); int x = Rand;
		for (int i = 0; i < kopf.Length; i++) { Text(x + 7, y + 7, kopf[i], Color.White, 9, true); x += spalten[i]; }
		y += 26;
	}
	void Layout() {
		// Runs only once, because later calls find the pages already built. Content must stay
		// above ende, 57 points from the bottom, where the footer sits.
		if (seiten.Count > 0) return; Seite(); int ende = hoehe - 57;
		foreach (var wert in info) {
			foreach (var z in Umbruch(wert, breite - 2 * Rand - 4)) { if (y + Zeile > ende) Seite(); Text(Rand, y, z, Tinte); y += Zeile; } y += 3;
		}
		// The table needs at least 60 points below the info block (header plus one row), or it
		// starts on a new page.
		y += 9; if (y + 60 > ende) Seite(); Kopf();
		if (daten.Count == 0) Text(Rand + 7, y + 12, "Keine Einträge vorhanden.", Grau);
		// Each cell is wrapped to its column width minus 16 points of padding; all cells are
		// wrapped before any are placed.
		var umbruchwert = daten.ToDictionary(e => e, e => e.Werte.Select((v, i) => Umbruch(v, spalten[i] - 16)).ToArray());
		int nummer = 0;
		foreach (var eintrag in daten) {
			var c = umbruchwert[eintrag]; int rows = c.Max(l => l.Count); int z = 0;
			while (z < rows) {
				// fit is how many 14-point lines fit below y after 12 points of row padding.
				int fit = (ende - y - 12) / Zeile;
				// A row that fits nowhere here but would fit on a fresh page moves whole; the
				// limit is (ende − 106 − 12) / 14 lines, 106 being the page header plus the table
				// header. In portrait, ende is 785, so a row of up to 47 lines is moved whole and
				// taller rows are split.
				if (fit < 1 || (z == 0 && rows > fit && rows <= ((ende - 106 - 12) / Zeile))) { Seite(); Kopf(); fit = (ende - y - 12) / Zeile; }
				int n = Math.Min(fit, rows - z); int high = n * Zeile + 12;
				// Rows without their own colour alternate between light teal and white, counted
				// per entry and not per page slice.
				Box(Rand, y, breite - 2 * Rand, high, eintrag.Farbe ?? (nummer % 2 == 0 ? Color.FromArgb(237, 245, 245) : Color.White));
				int x = Rand;
				for (int j = 0; j < c.Length; j++) { for (int i = 0; i < n && z + i < c[j].Count; i++) Text(x + 7, y + 6 + i * Zeile, c[j][z + i], Tinte); x += spalten[j]; }
				y += high; Box(Rand, y - 1, breite - 2 * Rand, 1, Color.FromArgb(211, 222, 227)); z += n;
			}
			nummer++;
		}
		// The signature block sits at fixed positions from 500 to 684 points, so a new page is
		// opened if the table ends below 470.
		if (protokoll) {
			if (y > 470) Seite();
			Text(Rand, 500, rueckgabe ? "Rückgabebestätigung" : "Empfangsbestätigung", Akzent, 15, true);
			Text(Rand, 528, rueckgabe ? "Ich bestätige die Rückgabe des in diesem Protokoll aufgeführten Schlüssels." : "Ich bestätige den Erhalt des in diesem Protokoll aufgeführten Schlüssels.", Tinte);
			Box(Rand, 675, 148, 1, Grau); Box(211, 675, 350, 1, Grau); Text(Rand, 684, "Datum", Grau); Text(211, 684, rueckgabe ? "Unterschrift der zurückgebenden Person" : "Unterschrift des Empfängers", Grau);
		}
		// Footers are added last, because "Seite p von n" needs the final page count.
		for (int p = 0; p < seiten.Count; p++) { var s = seiten[p]; s.Add(new Element { X = Rand, Y = hoehe - 43, B = breite - 2 * Rand, H = 1, Farbe = Akzent }); s.Add(new Element { X = Rand, Y = hoehe - Rand, Text = "Schlüsselverwaltung   ·   " + titel + kontext, Farbe = Grau, Groesse = 9 }); s.Add(new Element { X = breite - Rand - 80, Y = hoehe - Rand, Text = "Seite " + (p + 1) + " von " + seiten.Count, Farbe = Grau, Groesse = 9 }); }
	}
	public void Zeichnen(Graphics g, int seite, RectangleF ziel) {
		Layout(); var state = g.Save();
		try {
			// The target arrives in device pixels; dividing by DPI and multiplying by 72 turns it
			// into points, to match PageUnit.
			g.PageUnit = GraphicsUnit.Point; ziel = new RectangleF(ziel.X * 72 / g.DpiX, ziel.Y * 72 / g.DpiY, ziel.Width * 72 / g.DpiX, ziel.Height * 72 / g.DpiY);
			// One scale factor keeps the page's aspect ratio, and the page is centred in the
			// leftover space.
			float faktor = Math.Min(ziel.Width / breite, ziel.Height / hoehe); g.TranslateTransform(ziel.X + (ziel.Width - breite * faktor) / 2, ziel.Y + (ziel.Height - hoehe * faktor) / 2);
			g.ScaleTransform(faktor, faktor);
			foreach (var e in seiten[seite]) using (var b = new SolidBrush(e.Farbe)) {
				if (e.Text == null) g.FillRectangle(b, e.X, e.Y, e.B, e.H); else using (var f = new Font("Arial", e.Groesse, e.F == 1 ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point)) g.DrawString(e.Text, f, b, e.X, e.Y, StringFormat.GenericTypographic);
			}
		} finally { g.Restore(state); }
	}
	internal PrintDocument Druckauftrag() {
		// The page size in points decides landscape; A4 is selected when the printer lists it.
		Layout(); var doc = new PrintDocument(); doc.DocumentName = titel; doc.DefaultPageSettings.Landscape = breite > hoehe;
		var A4 = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Kind == PaperKind.A4); if (A4 != null) doc.DefaultPageSettings.PaperSize = A4;
		doc.PrinterSettings.FromPage = doc.PrinterSettings.MinimumPage = 1;
		doc.PrinterSettings.ToPage = doc.PrinterSettings.MaximumPage = seiten.Count;
		int i = 0, ende = seiten.Count;
		// The page index is reset at each print start, so the range chosen in the dialog is used
		// and the document can be printed again.
		doc.BeginPrint += (o, e) => { bool bereich = doc.PrinterSettings.PrintRange == PrintRange.SomePages; i = bereich ? doc.PrinterSettings.FromPage - 1 : 0; ende = bereich ? doc.PrinterSettings.ToPage : seiten.Count; };
		// PrintableArea comes in hundredths of an inch and is turned into device pixels for
		// Zeichnen. Its sides are swapped when its orientation differs from the page bounds.
		doc.PrintPage += (o, e) => { var r = e.PageSettings.PrintableArea; if ((e.PageBounds.Width > e.PageBounds.Height) != (r.Width > r.Height)) r = new RectangleF(0, 0, r.Height, r.Width); Zeichnen(e.Graphics, i++, new RectangleF(0, 0, r.Width * e.Graphics.DpiX / 100, r.Height * e.Graphics.DpiY / 100)); e.HasMorePages = i < ende; };
		return doc;
	}
	public void Drucken(IWin32Window owner) { using (var d = Druckauftrag()) using (var dialog = new PrintDialog { Document = d, UseEXDialog = true, AllowSomePages = true, AllowPrintToFile = true }) if (dialog.ShowDialog(owner) == DialogResult.OK) d.Print(); }
	public void Export(IWin32Window owner, string ordner = null) {
		using (var dialog = new SaveFileDialog { Title = "PDF speichern", Filter = "PDF-Datei (*.pdf)|*.pdf", DefaultExt = "pdf", FileName = Dateiname, RestoreDirectory = true, OverwritePrompt = true }) {
			// The folder is created first so the dialog can open in it.
			if (ordner != null) { Directory.CreateDirectory(ordner); dialog.InitialDirectory = ordner; dialog.FileName = Path.Combine(ordner, Dateiname); }
			if (dialog.ShowDialog(owner) != DialogResult.OK) return;
			// A name without the .pdf extension raises an IOException before anything is written.
			if (!string.Equals(Path.GetExtension(dialog.FileName), ".pdf", StringComparison.OrdinalIgnoreCase)) throw new IOException("Bitte eine Datei mit der Endung .pdf wählen.");
			Speichern(dialog.FileName); MessageBox.Show(owner, "PDF gespeichert\n" + dialog.FileName, "Schlüsselraum");
		}
	}
	/// <summary>
	/// Writes one font as a glyph subset, a descriptor, a ToUnicode map, a CID font and a Type0
	/// font, and returns the Type0 object's number for page resources.
	/// </summary>
	int Einbetten(Pdf pdf, Schrift f, bool fett) {
		var ps = fett ? "SKBBBD+Arial-BoldMT" : "SKAAAR+ArialMT";
		// The subset holds only the glyphs recorded by Kodieren.
		byte[] data = f.Font.ComputeSubset(f.Zeichen.Keys.ToList());
		int file = pdf.Stream(data, "/Length1 " + data.Length);
		int desc = pdf.Add("<< /Type /FontDescriptor /FontName /" + ps + " /Flags 32 /FontBBox [-700 -330 2100 1100] /ItalicAngle 0 /Ascent 905 /Descent -212 /CapHeight 716 /StemV " + (fett ? 130 : 80) + " /FontFile2 " + file + " 0 R >>");
		var widths = new StringBuilder(); var unicode = new StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /Schluessel def\n/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
		var items = f.Zeichen.ToArray();
		for (int offset = 0; offset < items.Length; offset += 100) {
			// Each beginbfchar block holds at most 100 mappings.
			int chunk = Math.Min(100, items.Length - offset); unicode.Append(chunk + " beginbfchar\n");
			foreach (var item in items.Skip(offset).Take(chunk)) {
				// Widths are given per glyph id in thousandths of an em, since CIDToGIDMap is
				// Identity and the CID equals the glyph id.
				widths.Append(item.Key + " [" + N(f.Font.AdvanceWidths[item.Key] * 1000) + "] ");
				// The target of each mapping is the code point written as UTF-16 big-endian hex,
				// so characters above 0xFFFF get a surrogate pair.
				string hex = string.Concat(Encoding.BigEndianUnicode.GetBytes(char.ConvertFromUtf32(item.Value)).Select(v => v.ToString("X2", Inv)));
				unicode.Append("<" + item.Key.ToString("X4", Inv) + "> <" + hex + ">\n");
			}
			unicode.Append("endbfchar\n");
		}
		unicode.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend");
		int to = pdf.Stream(Pdf.Bytes(unicode.ToString())); int cid = pdf.Add("<< /Type /Font /Subtype /CIDFontType2 /BaseFont /" + ps + " /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor " + desc + " 0 R /CIDToGIDMap /Identity /W [" + widths + "] >>");
		return pdf.Add("<< /Type /Font /Subtype /Type0 /BaseFont /" + ps + " /Encoding /Identity-H /DescendantFonts [" + cid + " 0 R] /ToUnicode " + to + " 0 R >>");
	}
	Pdf Dokument() {
		// Object 2 starts empty and is filled with the page tree at the end, once the page object
		// numbers are known.
		Layout(); var pdf = new Pdf(); pdf.Add("<< /Type /Catalog /Pages 2 0 R >>"); pdf.Add("");
		var inhalte = new List<int>();
		foreach (var seite in seiten) {
			var graphic = new StringBuilder();
			// PDF measures y up from the bottom, so a rectangle's y is hoehe − Y − H. For text,
			// the baseline sits 0.91 × size below Y; for example, size 10 at Y = 80 in portrait
			// gives 842 − 80 − 9.1 = 752.9.
			foreach (var e in seite) { var f = e.Farbe; graphic.Append(N(f.R / 255.0) + " " + N(f.G / 255.0) + " " + N(f.B / 255.0) + " rg\n"); if (e.Text == null) graphic.Append(e.X + " " + (hoehe - e.Y - e.H) + " " + e.B + " " + e.H + " re f\n"); else graphic.Append("BT /F" + e.F + " " + N(e.Groesse) + " Tf " + e.X + " " + N(hoehe - e.Y - e.Groesse * .91) + " Td <" + fonts[e.F].Kodieren(e.Text) + "> Tj ET\n"); }
			// On the last page of a protocol, the stream gets comment markers and a padding of
			// 262144 spaces; a return protocol also gets an extra marker.
			if (protokoll && seite == seiten.Last()) graphic.Append(rueckgabe ? "\n%SK-RETURN-1" : "").Append("\n%SK-HANDOVER-1-BEGIN\n").Append(' ', 262144).Append("\n%SK-HANDOVER-1-END\n");
			inhalte.Add(pdf.Stream(Pdf.Bytes(graphic.ToString())));
		}
		// Fonts are embedded only now, after all pages are encoded, so the subsets contain every
		// glyph the pages use.
		int f0 = Einbetten(pdf, fonts[0], false), f1 = Einbetten(pdf, fonts[1], true); var kids = new List<string>();
		// Protocols also list a Helvetica font under /FS in every page's resources.
		string fsProtokoll = protokoll ? " /FS << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" : "";
		foreach (var i in inhalte) kids.Add(pdf.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + breite + " " + hoehe + "] /Resources << /Font << /F0 " + f0 + " 0 R /F1 " + f1 + " 0 R" + fsProtokoll + " >> >> /Contents " + i + " 0 R >>") + " 0 R");
		pdf.obj[1] = Pdf.Bytes("<< /Type /Pages /Count " + kids.Count + " /Kids [" + string.Join(" ", kids) + "] >>"); return pdf;
	}
	public byte[] Inhalt() { using (var buffer = new MemoryStream()) { Dokument().Schreiben(buffer); return buffer.ToArray(); } }
	public void Speichern(string pfad) {
		// The temporary file sits in the target folder, so the move or replace stays within that
		// folder.
		var pdf = Dokument(); string temp = Path.Combine(Path.GetDirectoryName(pfad), Guid.NewGuid().ToString("N") + ".tmp");
		// CreateNew fails instead of overwriting an existing file. The finally block deletes the
		// temporary file if writing or moving failed.
		try { using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) pdf.Schreiben(f); if (File.Exists(pfad)) File.Replace(temp, pfad, null); else File.Move(temp, pfad); }
		finally { if (File.Exists(temp)) File.Delete(temp); }
	}
}
