// Stand-in for WPF's System.Windows.Media.GlyphTypeface (PresentationCore), which Mono lacks.
// It holds only the members Bericht.Schrift calls and reads the TrueType file itself: the table
// directory, head, hhea, maxp, hmtx and the Windows Unicode (3, 1) cmap subtable of format 4.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Media {
	public class GlyphTypeface {
		readonly byte[] datei;
		readonly Dictionary<string, int> tabellen = new Dictionary<string, int>();
		public IDictionary<int, ushort> CharacterToGlyphMap { get; private set; }
		public IDictionary<ushort, double> AdvanceWidths { get; private set; }
		public GlyphTypeface(Uri typefaceSource) {
			datei = File.ReadAllBytes(typefaceSource.LocalPath);
			int anzahl = U16(4);
			for (int i = 0; i < anzahl; i++) tabellen[System.Text.Encoding.ASCII.GetString(datei, 12 + 16 * i, 4)] = (int)U32(12 + 16 * i + 8);
			double em = U16(Tabelle("head") + 18);
			int metriken = U16(Tabelle("hhea") + 34), glyphen = U16(Tabelle("maxp") + 4), hmtx = Tabelle("hmtx");
			var breiten = new Dictionary<ushort, double>();
			// Glyphs past the last full metric share its advance width.
			for (int g = 0; g < glyphen; g++) breiten[(ushort)g] = U16(hmtx + 4 * Math.Min(g, metriken - 1)) / em;
			AdvanceWidths = breiten;
			CharacterToGlyphMap = Zeichen();
		}
		int Tabelle(string tag) { int o; if (!tabellen.TryGetValue(tag, out o)) throw new InvalidDataException("Schrift ohne Tabelle " + tag + "."); return o; }
		int U16(int o) { return datei[o] << 8 | datei[o + 1]; }
		uint U32(int o) { return (uint)(U16(o) << 16 | U16(o + 2)); }
		Dictionary<int, ushort> Zeichen() {
			int cmap = Tabelle("cmap"), t = -1;
			for (int i = 0; i < U16(cmap + 2); i++) if (U16(cmap + 4 + 8 * i) == 3 && U16(cmap + 6 + 8 * i) == 1) t = cmap + (int)U32(cmap + 8 + 8 * i);
			if (t < 0 || U16(t) != 4) throw new InvalidDataException("Schrift ohne Unicode-Zeichentabelle.");
			int n = U16(t + 6) / 2, ende = t + 14, start = ende + 2 * n + 2, delta = start + 2 * n, versatz = delta + 2 * n;
			var r = new Dictionary<int, ushort>();
			for (int s = 0; s < n; s++) {
				int von = U16(start + 2 * s), bis = U16(ende + 2 * s), d = U16(delta + 2 * s), v = U16(versatz + 2 * s);
				for (int c = von; c <= bis && c != 0xFFFF; c++) {
					// A zero range offset adds the delta to the code itself; otherwise the offset,
					// counted from its own position, points into the glyph id array.
					int g = v == 0 ? c : U16(versatz + 2 * s + v + 2 * (c - von));
					if (g != 0) g = (g + d) & 0xFFFF;
					if (g != 0) r[c] = (ushort)g;
				}
			}
			return r;
		}
		/// <summary>
		/// The whole font program: the PDF keeps glyph ids through its Identity CIDToGIDMap, so
		/// every glyph in the list is in it.
		/// </summary>
		public byte[] ComputeSubset(ICollection<ushort> glyphs) { return (byte[])datei.Clone(); }
	}
}
