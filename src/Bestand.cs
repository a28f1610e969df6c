/*
 * Models a key cabinet inventory in which keys hang on numbered hooks on walls, are lent to a
 * person and returned, and each booking is logged as one text line in both the key's history and
 * its cabinet's log. Dates are kept as invariant-culture strings, either a plain day "dd.MM.yyyy"
 * or a timestamp with offset, and Ausgabe converts between typed input, stored form and DateTime.
 * Benutzer holds the user name that ends every log line. Bestand.Pruefen checks the whole
 * structure and throws on the first broken rule, while Stufe and Farbe grade how long a key has
 * been out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

public static class Benutzer {
  public static string Name { get; private set; }
  /// <summary>
  /// Name starts as the Windows account name and changes only once Pruefen has accepted a new
  /// value.
  /// </summary>
  static Benutzer() { Name = Environment.UserName; }

  public static string Protokollname() {
    // The comparison ignores case, so a name that differs from the account only in case is logged
    // alone, and any other name gets the account name appended in parentheses.
    return string.Equals(Name, Environment.UserName, StringComparison.OrdinalIgnoreCase)
      ? Name : Name + " (Windows: " + Environment.UserName + ")";
  }

  static string Pruefen(string wert) {
    // Null becomes empty and whitespace is trimmed before the length check, so a name of only
    // spaces is rejected as empty.
    var n = (wert ?? "").Trim();
    if (n.Length == 0 || n.Length > 80 || n.Any(char.IsControl))
      throw new Exception("Bitte einen Benutzernamen mit 1 bis 80 Zeichen eingeben.");
    return n;
  }

  public static bool Laden(string pfad) {
    // A missing file keeps the current name and returns false, and an invalid stored name throws
    // before Name is touched.
    if (!File.Exists(pfad)) return false;
    Name = Pruefen(File.ReadAllText(pfad));
    return true;
  }

  public static void Speichern(string pfad, string wert) {
    var n = Pruefen(wert);
    // The directory is created before writing, and Name is updated only after the write has
    // succeeded.
    Directory.CreateDirectory(Path.GetDirectoryName(pfad));
    File.WriteAllText(pfad, n);
    Name = n;
  }
}

public class Bestand {
  public string Version = "";
  public int GelbAb = 7;
  public int RotAb = 14;
  public List<Gruppe> Gruppen = new List<Gruppe>();
  public List<Kasten> Kaesten = new List<Kasten>();
  public Warnung Farbe(Schluessel s, DateTime heute) {
    // An overdue key is red whatever its age; otherwise the colour follows the days since Seit.
    return s.Ueberfaellig(heute) ? Warnung.Rot : Stufe(s.Seit, heute);
  }

  public void Altverlauf() {
    foreach (var k in Kaesten) {
      // Lines are split at the separator Protokoll writes, field 1 being the key number, and lines
      // with fewer than three fields are dropped; each key then gets a prefixed copy of every line
      // whose number matches it, ignoring case.
      var alt = k.Verlauf.Select(v => v.Split(new[] { "   ·   " }, StringSplitOptions.None))
        .Where(t => t.Length >= 3).ToLookup(t => t[1], StringComparer.OrdinalIgnoreCase);
      foreach (var s in k.Schluessel)
        foreach (var t in alt[s.Nummer]) s.Historie.Add("[Altbestand nach Nummer] " + string.Join("   ·   ", t));
    }
  }

  public Warnung Stufe(string seit, DateTime heute) {
    // Tage returns null when Seit cannot be parsed, which maps to Unbekannt.
    var t = Ausgabe.Tage(seit, heute);
    // With GelbAb 7 and RotAb 14, days 0 to 6 are normal, 7 to 13 yellow, and 14 or more red.
    return !t.HasValue ? Warnung.Unbekannt : t >= RotAb ? Warnung.Rot : t >= GelbAb ? Warnung.Gelb : Warnung.Normal;
  }
  public void Pruefen() {
    // One message covers empty names, malformed ids, names duplicated regardless of case, and
    // duplicate ids.
    if (Gruppen.Any(g => string.IsNullOrWhiteSpace(g.Name) || !Gruppe.IdGueltig(g.Id))
        || Gruppen.GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)
        || Gruppen.GroupBy(g => g.Id).Any(g => g.Count() > 1))
      throw new Exception("Bitte einen eindeutigen Gruppennamen wählen.");
    foreach (var g in Gruppen) g.Pruefen();
    // The thresholds must satisfy 0 ≤ GelbAb < RotAb ≤ 99999.
    if (GelbAb < 0 || RotAb <= GelbAb || RotAb > 99999) throw new Exception("Rot muss später beginnen als Gelb.");
    if (Kaesten.GroupBy(k => k.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
      throw new Exception("Dieser Kastenname ist bereits vergeben.");
    foreach (var k in Kaesten) {
      if (string.IsNullOrWhiteSpace(k.Name) || k.Flaechen.Count < 1 || k.Flaechen.Any(f => f.Haken < 0 || f.Spalten < 1)) throw new Exception("Bitte Namen und Aufteilung prüfen.");
      if (k.Schluessel.GroupBy(s => s.Nummer, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new Exception("Diese Schlüsselnummer ist im Kasten schon vergeben.");
      // Each wall's default capacity and every per-hook override lie in 1 to 999, and overrides
      // may only name existing hooks, one each.
      foreach (var f in k.Flaechen)
        if (f.Standard < 1 || f.Standard > 999 || f.Limits.Any(l => l.Platz < 1 || l.Platz > f.Haken || l.Max < 1 || l.Max > 999) || f.Limits.GroupBy(l => l.Platz).Any(g => g.Count() > 1)) throw new Exception("Ungültige Hakenkapazität.");
      foreach (var s in k.Schluessel) {
        if (s.Gruppen.Any(id => !Gruppen.Any(g => g.Id == id))) throw new Exception("Schlüsselgruppe nicht gefunden.");
        // A due date is allowed only on a lent key and must already be in the normalized form
        // Frist returns for it, which also keeps it from falling before Seit.
        if (s.Bis != "" && (!s.Unterwegs() || Ausgabe.Frist(s.Bis, s.Seit) != s.Bis)) throw new Exception("Ungültige Rückgabefrist.");
        if (string.IsNullOrWhiteSpace(s.Nummer) || string.IsNullOrWhiteSpace(s.Adresse)) throw new Exception("Nummer und Adresse sind erforderlich.");
        // This catches keys left on walls or hooks that no longer exist, for example after a
        // wall's hook count is reduced.
        if (s.Wand < 0 || s.Wand >= k.Flaechen.Count || s.Platz < 1 || s.Platz > k.Flaechen[s.Wand].Haken) throw new Exception("Der Platz für Schlüssel " + s.Nummer + " würde entfallen. Bitte den Schlüssel zuerst verschieben.");
      }
      // Keys are counted per wall and hook, lent ones included, against that hook's capacity.
      foreach (var p in k.Schluessel.GroupBy(s => new { s.Wand, s.Platz }))
        if (p.Count() > k.Flaechen[p.Key.Wand].Limit(p.Key.Platz)) throw new Exception(Kasten.Titel(p.Key.Wand) + ", Haken " + p.Key.Platz + " hat zu wenig Plätze für " + p.Count() + " zugewiesene Schlüssel. Auch ausgegebene Schlüssel zählen.");
    }
  }
}
public class Gruppe {
  public string Id = Guid.NewGuid().ToString("N");
  public string Name = "";
  public string Ordner = "";
  public string Plan = "";
  public override string ToString() { return Name; }
  /// <summary>
  /// The id must be 32 hex digits without hyphens, the "N" form the field initializer produces.
  /// </summary>
  public static bool IdGueltig(string id) { Guid g; return Guid.TryParseExact(id, "N", out g); }
  public static bool Dateiname(string s) { return !string.IsNullOrWhiteSpace(s) && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && s == s.TrimEnd(' ', '.'); }
  /// <summary>
  /// A folder must be a valid file name ending in "_" plus the first eight id characters, as Ablage
  /// builds it; a plan name is only valid once a folder exists.
  /// </summary>
  public void Pruefen() { if ((Ordner != "" && (!Dateiname(Ordner) || !Ordner.EndsWith("_" + Id.Substring(0, 8), StringComparison.Ordinal))) || (Plan != "" && (Ordner == "" || !Dateiname(Plan)))) throw new Exception("Ungültiger Ablagepfad für den Schliessplan."); }
  public string Ablage() {
    if (Ordner == "") {
      // Invalid file-name characters become underscores and at most 50 characters are kept, then
      // trailing spaces and dots are cut because Dateiname rejects them; a name "A/B" with an id
      // starting "1a2b3c4d" gives "Gruppe_A_B_1a2b3c4d". The folder is built once and kept even if
      // Name later changes.
      var basis = new string(Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).Take(50).ToArray());
      Ordner = "Gruppe_" + basis.TrimEnd(' ', '.') + "_" + Id.Substring(0, 8);
    }
    return Ordner;
  }
}
public class Kasten {
  public string Name = "";
  public List<ArchivEintrag> Archiv = new List<ArchivEintrag>();
  public List<Flaeche> Flaechen = new List<Flaeche>();
  public List<Schluessel> Schluessel = new List<Schluessel>();
  public List<string> Verlauf = new List<string>();
  /// <summary>
  /// Wall 0 is the back wall, and walls from 1 upward are doors.
  /// </summary>
  public static string Titel(int i) { return i == 0 ? "Rückwand" : "Tür " + i; }
}
public class ArchivEintrag { public string Titel = ""; public List<string> Eintraege = new List<string>(); }
public class Grenze { public int Platz; public int Max; }
public class Flaeche {
  public int Haken = 20, Spalten = 5, Standard = 1;
  public List<Grenze> Limits = new List<Grenze>();
  /// <summary>
  /// Hooks without an override fall back to Standard.
  /// </summary>
  public int Limit(int p) { var g = Limits.Find(x => x.Platz == p); return g == null ? Standard : g.Max; }
  /// <summary>
  /// Any earlier override for the hook is removed first, so a null max restores the default.
  /// </summary>
  public void SetLimit(int p, int? max) { Limits.RemoveAll(x => x.Platz == p); if (max != null) Limits.Add(new Grenze { Platz = p, Max = max.Value }); }
}

public static class Ausgabe {
  static readonly CultureInfo Kultur = CultureInfo.InvariantCulture;
  public static string Frist(string eingabe, string seit) {
    if (string.IsNullOrWhiteSpace(eingabe)) return "";
    DateTime bis;
    if (!DateTime.TryParseExact(eingabe.Trim(), new[] { "d.M.yyyy", "yyyy-MM-dd" }, Kultur, DateTimeStyles.None, out bis)) throw new Exception("Bitte ein gültiges Rückgabedatum wählen oder das Feld leer lassen.");
    var start = Zeitpunkt(seit);
    // DateTime.MaxValue means Seit could not be parsed, in which case no order check is made; a
    // due date on the issue day itself passes.
    if (start != DateTime.MaxValue && bis.Date < start.Date) throw new Exception("Das Rückgabedatum liegt vor der Ausgabe.");
    return bis.ToString("dd.MM.yyyy", Kultur);
  }
  public static string Datum(string eingabe, DateTimeOffset jetzt) {
    // An empty input yields the current moment with its time and offset, the form Zeitpunkt later
    // parses as a timestamp.
    if (string.IsNullOrWhiteSpace(eingabe)) return jetzt.ToString("dd.MM.yyyy HH:mm zzz", Kultur);
    DateTime tag;
    if (!DateTime.TryParseExact(eingabe.Trim(), new[] { "d.M.yyyy", "yyyy-MM-dd" }, Kultur, DateTimeStyles.None, out tag))
      throw new Exception("Bitte ein gültiges Ausgabedatum im Format TT.MM.JJJJ eingeben oder das Feld leer lassen.");
    // Only whole days are compared, so today is accepted but tomorrow is not.
    if (tag.Date > jetzt.Date) throw new Exception("Das Ausgabedatum darf nicht in der Zukunft liegen.");
    return tag.ToString("dd.MM.yyyy", Kultur);
  }
  public static DateTime Zeitpunkt(string wert) {
    DateTime tag;
    // The day-only form is tried first, then the timestamp form converted to local time, and
    // DateTime.MaxValue marks an unparseable value, which callers test for.
    if (DateTime.TryParseExact(wert, "dd.MM.yyyy", Kultur, DateTimeStyles.None, out tag)) return tag;
    DateTimeOffset alt;
    return DateTimeOffset.TryParseExact(wert, "dd.MM.yyyy HH:mm zzz", Kultur, DateTimeStyles.None, out alt) ? alt.LocalDateTime : DateTime.MaxValue;
  }
  public static int? Tage(string seit, DateTime heute) {
    var zeitpunkt = Zeitpunkt(seit);
    // An issue date after heute yields 0 rather than a negative count.
    return zeitpunkt == DateTime.MaxValue ? (int?)null : Math.Max(0, (heute.Date - zeitpunkt.Date).Days);
  }
}

public class Schluessel {
  public string Nummer = "";
  public string Adresse = "";
  public int Wand;
  public int Platz;
  public string Person = "";
  public string Seit = "";
  public string ZurueckVon = "";
  public string ZurueckAm = "";
  public string LetzteAusgabe = "";
  public string LetzteFrist = "";
  public string Bis = "";
  string beschreibung = "";
  public List<string> Gruppen = new List<string>();
  public List<string> Historie = new List<string>();
  public void Aenderung(Kasten k, string text) { Protokoll(k, Ausgabe.Datum("", DateTimeOffset.Now), text); }
  /// <summary>
  /// A key becomes overdue only from the day after Bis, not on the due day itself.
  /// </summary>
  public bool Ueberfaellig(DateTime heute) { return Unterwegs() && Bis != "" && heute.Date > Ausgabe.Zeitpunkt(Bis).Date; }
  void Protokoll(Kasten k, string zeit, string aktion) {
    var zeile = zeit + "   ·   " + Nummer + "   ·   " + aktion + "   ·   " + Benutzer.Protokollname();
    // Both lists keep the newest line first.
    Historie.Insert(0, zeile);
    k.Verlauf.Insert(0, zeile);
  }

  public string Beschreibung {
    get { return beschreibung; }
    // Any line-break style is stored as the platform newline, which Kurztext then flattens to
    // spaces.
    set { beschreibung = (value ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine); }
  }
  public string Kurztext() {
    return Beschreibung.Replace("\r", " ").Replace("\n", " ").Trim();
  }
  public string Details() {
    return Nummer + "  ·  " + (Unterwegs() ? "Ausgeliehen an " + Person + (Seit.Length > 0 ? " seit " + Seit : "") : "Im Kasten")
      + (Bis == "" ? "" : "\nGeplante Rückgabe " + Bis + (Ueberfaellig(DateTime.Today) ? " (überfällig)" : ""))
      + "\n" + Adresse + (Beschreibung.Length == 0 ? "" : "\n" + Beschreibung);
  }
  public bool Unterwegs() { return Person.Length > 0; }
  public string Kalendertag() {
    var zeitpunkt = Ausgabe.Zeitpunkt(Seit);
    return zeitpunkt == DateTime.MaxValue ? "" : zeitpunkt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
  }

  public void Buchen(Kasten k, string person, string datum = "", string bis = "") {
    var jetzt = DateTimeOffset.Now;
    var zeit = Ausgabe.Datum("", jetzt);
    string aktion;
    // Buchen toggles the state: a lent key is returned, which requires an empty person, while a
    // key in the cabinet is issued.
    if (Unterwegs()) {
      if (person != "") throw new Exception("Bereits ausgegeben.");
      ZurueckVon = Person;
      ZurueckAm = zeit;
      // The finished loan's start and due date are kept so they can still be shown after the
      // return.
      LetzteAusgabe = Seit;
      LetzteFrist = Bis;
      aktion = "Rückgabe von " + Person + " (ausgegeben " + Seit + (Bis == "" ? "" : ", geplant bis " + Bis) + ")";
      // Emptying Person is what marks the key as back in the cabinet.
      Person = Seit = Bis = "";
    } else {
      if (string.IsNullOrWhiteSpace(person)) throw new Exception("Bitte Empfänger angeben.");
      var ausDatum = Ausgabe.Datum(datum, jetzt);
      Bis = Ausgabe.Frist(bis, ausDatum);
      ZurueckVon = ZurueckAm = LetzteAusgabe = LetzteFrist = "";
      Seit = ausDatum;
      Person = person.Trim();
      aktion = "Ausgabe an " + Person;
      // With no typed date, Seit equals the timestamp zeit; a typed date is day-only and never
      // matches, so it is always noted.
      if (Seit != zeit) aktion += " (Ausgabedatum " + Seit + ")";
      if (Bis != "") aktion += " · Geplante Rückgabe " + Bis;
    }
    Protokoll(k, zeit, aktion);
  }
}
