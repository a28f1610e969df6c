using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Globalization;

// Der gemeinsame Datenbestand liegt als XML-Datei in einem Netzordner.
// Änderungen werden in eine neue Datei geschrieben und danach ersetzt; die
// alte Fassung bleibt zusätzlich als Sicherung (.bak) daneben liegen.
// Eine Sperrdatei verhindert gleichzeitige Änderungen. Die Prüfung sorgt
// zusätzlich dafür, dass der Bestand zum Zeitpunkt des Speicherns noch der
// Programmstand beim letzten Lesen ist.
public class Speicher
{
    static readonly XmlSerializer alt = new XmlSerializer(typeof(Bestand));
    static readonly XmlSerializer v2 = new XmlSerializer(typeof(Bestand), new XmlRootAttribute("BestandV2"));
    static readonly XmlSerializer v3 = new XmlSerializer(typeof(Bestand), new XmlRootAttribute("BestandV3"));
    static readonly XmlSerializer v4 = new XmlSerializer(typeof(Bestand), new XmlRootAttribute("BestandV4"));
    static readonly XmlSerializer xml = new XmlSerializer(typeof(Bestand), new XmlRootAttribute("BestandV5"));
    public readonly string Datei;

    public Speicher(string ordner)
    {
        Datei = Path.Combine(ordner, "Schluessel.xml");
    }

    FileStream Sperre()
    {
        // FileShare.None makes this file a cross-machine mutex: while one instance holds it, any
        // other open fails with IOException instead of waiting.
        return new FileStream(Datei + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    Bestand Lesen()
    {
        using (FileStream f = File.OpenRead(Datei))
        using (XmlReader r = XmlReader.Create(f))
        {
            r.MoveToContent();
            // Nur die aktuelle Fassung (V5) wird gelesen; ältere Fassungen
            // (V1 bis V4) werden abgewiesen.
            XmlSerializer s = r.LocalName == "Bestand" ? alt : r.LocalName == "BestandV2" ? v2 : r.LocalName == "BestandV3" ? v3 : r.LocalName == "BestandV4" ? v4 : xml;
            if (s != xml)
                throw new InvalidDataException("Bitte den Datenbestand zuerst mit der Verwaltungs-App aktualisieren.");
            Bestand b = (Bestand)s.Deserialize(r);
            if (s != xml) b.Altverlauf(); // ältere Fassungen hatten noch keinen gemeinsamen Verlauf
            if (string.IsNullOrEmpty(b.Version))
                throw new InvalidDataException("Ungültiger Datenstand.");
            b.Pruefen();
            return b;
        }
    }

    // Nur lesen, ohne zu ändern.
    public Bestand Laden()
    {
        // Reading also takes the lock so it never sees the data file while File.Replace is
        // swapping it.
        using (Sperre()) return Lesen();
    }

    // Die Buchung gilt nur, wenn der Bestand noch dem zuletzt gelesenen
    // Datenstand entspricht; sonst bricht der Vorgang ab und verlangt die
    // Wiederholung mit den aktuellen Daten.
    public Bestand Buchen(string version, int kasten, int schluessel, bool rueckgabe, string person, string datum, string bis)
    {
        return Aktualisieren(version, delegate(Bestand b)
        {
            // The indices refer to the order read under this lock; the version check in
            // Aktualisieren ensures it matches the order the caller saw.
            Kasten k = b.Kaesten[kasten];
            Schluessel s = k.Schluessel[schluessel];
            // A return is accepted only for a key that is out, and a handover only for one that is
            // not, so a repeated click from a stale screen fails here.
            if (s.Unterwegs() != rueckgabe)
                throw new InvalidOperationException("Der Ausleihstatus hat sich geändert. Bitte neu laden.");
            s.Buchen(k, rueckgabe ? "" : person, rueckgabe ? "" : datum, rueckgabe ? "" : bis);
        });
    }

    // Ordner der Gruppe im Netzlaufwerk (Arbeitsordner / Ablage)
    public string PlanOrdner(Gruppe g)
    {
        g.Pruefen();
        if (g.Ordner == "")
            throw new Exception("Für diese Gruppe wurde noch kein Ordner angelegt.");
        return Path.Combine(Path.GetDirectoryName(Datei), "Schliessplaene", g.Ordner);
    }

    // Alle Dateien im dazugehörigen Unterordner "Dokumente" des Gruppenordners,
    // ohne Unterordner, alphabetisch sortiert
    public string[] Dokumente(Gruppe g)
    {
        if (g.Ordner == "")
            return new string[0];
        string ordner = Path.Combine(PlanOrdner(g), "Dokumente");
        try
        {
            // Sorted case-insensitively in the current culture for display, not by ordinal.
            return Directory.GetFiles(ordner).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
        catch (DirectoryNotFoundException)
        {
            // A missing "Dokumente" subfolder counts as empty only if the group folder exists; a
            // missing group folder is rethrown.
            if (Directory.Exists(PlanOrdner(g))) return new string[0];
            throw;
        }
    }

    // vollständiger Pfad des hinterlegten Schließplans der Gruppe
    public string PlanPfad(Gruppe g)
    {
        g.Pruefen();
        if (g.Plan == "")
            throw new Exception("Für diese Gruppe ist kein Schliessplan hinterlegt.");
        return Path.Combine(PlanOrdner(g), g.Plan);
    }

    // Änderung mit Sperre, Versionsprüfung und Sicherung (gemeinsame Routine)
    Bestand Aktualisieren(string version, Action<Bestand> a)
    {
        // Order matters: lock, read, compare version, change, validate, write. Any exception
        // before Schreiben leaves the file untouched.
        using (FileStream sperre = Sperre())
        {
            Bestand b = Lesen();
            if (b.Version != version)
                throw new InvalidOperationException("Die Daten wurden inzwischen geändert. Bitte neu laden und die Eingabe wiederholen.");
            a(b);
            b.Pruefen();
            Schreiben(b, false);
            return b;
        }
    }

    void Schreiben(Bestand b, bool neu)
    {
        // Every write gets a new version, so every earlier reader's version becomes stale; the
        // temp name is unique per write and CreateNew refuses to reuse it.
        b.Version = Guid.NewGuid().ToString("N");
        string neuDatei = Datei + "." + b.Version + ".tmp";
        using (FileStream f = new FileStream(neuDatei, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            xml.Serialize(f, b);
            // Flushed to disk before the swap, so a half-written file is never put in place.
            f.Flush(true);
        }
        // File.Replace needs an existing target, so the first write renames instead.
        if (neu)
            File.Move(neuDatei, Datei);
        else
            File.Replace(neuDatei, Datei, Datei + ".bak");
    }

    // In den Verlaufseinträgen wird das unterschriebene Protokoll als PDF-Zeile
    // nachvollziehbar mitgeführt. Nur Dateien im gültigen eigenen Protokoll- oder
    // Gruppenplanordner werden erkannt; sonst ist das Ergebnis null.
    public static string Beleg(string zeile)
    {
        // Anchored with \z, so the PDF reference must end the line; path segments cannot contain
        // '/', '\' or ':'; the suffix is 12 uppercase hex characters.
        Match m = Regex.Match(zeile, @" · PDF ((?:Uebergabeprotokolle/[0-9]{4}/[0-9]{2}|Schliessplaene/(?:Gruppe_[^/\\:]+|Ohne_Gruppe)/Schluessel/Key_[^/\\:]+)/(?:Uebergabe|Rueckgabe)-[0-9]{4}-[0-9]{2}-[0-9]{2}-[A-F0-9]{12}(?:-signiert)?\.pdf)\z");
        return m.Success ? m.Groups[1].Value : null;
    }

    // Vergleicht zwei Schlüsselstände feldweise einschließlich Gruppen und Verlauf.
    static bool Gleich(Schluessel a, Schluessel b)
    {
        return a.ZurueckAm == b.ZurueckAm && a.ZurueckVon == b.ZurueckVon &&
            a.LetzteAusgabe == b.LetzteAusgabe && a.LetzteFrist == b.LetzteFrist &&
            a.Gruppen.SequenceEqual(b.Gruppen) && a.Nummer == b.Nummer &&
            a.Person == b.Person && a.Seit == b.Seit && a.Bis == b.Bis &&
            a.Adresse == b.Adresse && a.Beschreibung == b.Beschreibung &&
            a.Wand == b.Wand && a.Platz == b.Platz && a.Historie.SequenceEqual(b.Historie);
    }
    static string Kurz(string name)
    {
        // Invalid file-name characters become '_', the result is cut to 24 characters, and
        // trailing spaces and dots are removed because Windows drops them from names; "A/B." gives
        // "A_B".
        return new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).Take(24).ToArray()).TrimEnd(' ', '.');
    }

    // Jede Plandatei und jedes Protokoll liegt in einem Ordner je Schlüsselgruppe
    // und Schlüssel. Der Ordnername enthält je einen lesbaren Anteil und einen
    // Prüfkode zu Kasten und Nummer; doppelte Nummern in verschiedenen Kasten
    // kollidieren dadurch nicht.
    static string Unterordner(Bestand b, string kasten, Schluessel s, string gruppe)
    {
        // An unknown group id with gruppe set leaves g null; with gruppe null the key's first
        // group is used, and First throws if that id is not in b.Gruppen.
        Gruppe g = b.Gruppen.FirstOrDefault(x => x.Id == gruppe);
        if (g == null && s.Gruppen.Count > 0 && gruppe == null)
            g = b.Gruppen.First(x => x.Id == s.Gruppen[0]);
        // The key must belong to the chosen group, or have no groups when none is chosen.
        if (g == null ? s.Gruppen.Count != 0 : !s.Gruppen.Contains(g.Id))
            throw new IOException("Gruppenzuordnung bitte neu laden.");
        string pruefkode;
        // The "\0" separator keeps cabinet "ab" with key "c" apart from "a" with "bc"; 5 hash
        // bytes give 10 hex characters.
        using (SHA256 hash = SHA256.Create())
            pruefkode = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(kasten + "\0" + s.Nummer)), 0, 5).Replace("-", "");
        // Kurz can make two long names equal; the hash part keeps their folders apart.
        return "Schliessplaene/" + (g == null ? "Ohne_Gruppe" : g.Ablage()) + "/Schluessel/Key_" + Kurz(s.Nummer) + "_" + Kurz(kasten) + "_" + pruefkode;
    }

    public string Zielordner(string kasten, Schluessel s, string gruppe)
    {
        Bestand b = Laden();
        return Path.Combine(Path.GetDirectoryName(Datei), Unterordner(b, kasten, s, gruppe).Replace('/', Path.DirectorySeparatorChar));
    }

    // Signiertes PDF im Datenordner ablegen und erst danach den eindeutigen
    // aktuellen Buchungszustand fortschreiben. Der Zustand muss seit dem Öffnen
    // des Dialogs unverändert sein; sonst endet der Vorgang konfliktbehaftet ohne
    // Datenänderung.
    public string Ablegen(string kasten, Schluessel vorher, string name, byte[] pdf, string gruppe = null)
    {
        using (FileStream sperre = Sperre())
        {
            Bestand b = Lesen();
            bool rueck = !vorher.Unterwegs();
            // && binds tighter than ||: a return needs ZurueckAm set, and the name prefix must
            // always match the type.
            if (rueck && vorher.ZurueckAm == "" || !name.StartsWith(rueck ? "Rueckgabe-" : "Uebergabe-", StringComparison.Ordinal))
                throw new InvalidDataException("Falscher Protokolltyp.");
            string unterordner = Unterordner(b, kasten, vorher, gruppe);
            string rel = unterordner + "/" + Path.GetFileNameWithoutExtension(name) + "-signiert.pdf";
            // Round-tripping through Beleg ensures the history line written below will be
            // recognised again later.
            if (Beleg(" · PDF " + rel) != rel)
                throw new InvalidDataException("Ungültiger Protokollname.");
            string datei = Path.Combine(Path.GetDirectoryName(Datei), rel.Replace('/', Path.DirectorySeparatorChar));
            var alle = b.Kaesten.SelectMany(k => k.Schluessel, (k, s) => new { k, s });
            // Repeating an upload that already succeeded returns the same path without writing
            // anything.
            if (alle.Any(x => x.s.Historie.Any(z => Speicher.Beleg(z) == rel)) && File.ReadAllBytes(datei).SequenceEqual(pdf))
                return rel;
            // Exactly one key in the named cabinet must still match the state shown in the dialog.
            var passende = alle.Where(x => x.k.Name == kasten && Gleich(x.s, vorher)).ToList();
            if (passende.Count != 1)
                throw new InvalidOperationException("Buchung geändert oder nicht eindeutig. Bitte neu laden und das aktuelle Protokoll unterschreiben.");
            var f = passende[0];
            string zeile = Ausgabe.Datum("", DateTimeOffset.Now) + "   ·   " + f.s.Nummer +
                (rueck ? "   ·   Rückgabe unterschrieben (Ausleihe an " + f.s.ZurueckVon + ")"
                       : "   ·   Übergabe unterschrieben von " + f.s.Person) +
                "   ·   " + Benutzer.Protokollname() + " · PDF " + rel;
            f.s.Historie.Insert(0, zeile);
            f.k.Verlauf.Insert(0, zeile);
            // Validated before the PDF is written, so invalid data leaves no file behind.
            b.Pruefen();
            Directory.CreateDirectory(Path.GetDirectoryName(datei));
            if (File.Exists(datei))
            {
                // Identical bytes are accepted, so a retry after a failed data write can finish.
                if (!File.ReadAllBytes(datei).SequenceEqual(pdf)) throw new IOException("Protokollname bereits vergeben.");
            }
            else
            {
                // The temp file sits in the target folder, so Move is a rename on the same volume,
                // and Move fails if the target already exists.
                string neu = Path.Combine(Path.GetDirectoryName(datei), Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (FileStream f2 = new FileStream(neu, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        f2.Write(pdf, 0, pdf.Length);
                        f2.Flush(true);
                    }
                    File.Move(neu, datei);
                }
                finally
                {
                    if (File.Exists(neu)) File.Delete(neu);
                }
            }
            // The data is written only after the PDF exists, so history never points to a missing
            // file.
            Schreiben(b, false);
            return rel;
        }
    }

    // Das signierte Protokoll entsteht aus dem abgelegten PDF: Die geprüften
    // Zeichenbefehle der Unterschrift werden in den reservierten Bereich hinter
    // der Markierung geschrieben. Erlaubt sind nur Linienzüge im
    // Unterschriftsfeld zwischen q und Q sowie das sichtbare Signierdatum.
    public static byte[] MitUnterschrift(byte[] original, byte[] ink)
    {
        InvalidDataException ungültig = new InvalidDataException("Unterschrift ungültig. Bitte erneut unterschreiben.");
        // 262144 bytes is the reserved area size, and only ASCII is allowed.
        if (ink.Length > 262144 || ink.Any(c => c > 127)) throw ungültig;
        string[] lines = Encoding.ASCII.GetString(ink).Split('\n');
        // The last line must be empty, so ink ends with '\n'; at least 8 lines are needed for the
        // fixed head and tail plus one stroke.
        if (lines.Length < 8 ||
            lines[0] != "q" ||
            lines[1] != "0.05 0.19 0.46 RG 1.5 w 1 J 1 j" ||
            lines[lines.Length - 1] != "" || lines[lines.Length - 2] != "Q" ||
            lines[lines.Length - 4] != "S")
            throw ungültig;
        Match signierdatum = Regex.Match(lines[lines.Length - 3],
            @"\A0\.05 0\.19 0\.46 rg BT /FS 12 Tf 40 178 Td \(([0-9.]{10})\) Tj ET\z");
        DateTime gültigesDatum;
        // If the regex fails, the captured group is "" and parsing fails.
        if (!DateTime.TryParseExact(signierdatum.Groups[1].Value, "dd.MM.yyyy",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out gültigesDatum))
            throw ungültig;

        bool neuerStrich = true;
        bool hatZeichnung = false;
        int letztesX = 0;
        int letztesY = 0;
        for (int i = 2; i < lines.Length - 4; i++)
        {
            // A stroke starts with "m", continues with "l" and ends with "S"; an "S" with no point
            // before it is rejected.
            if (lines[i] == "S" && !neuerStrich) { neuerStrich = true; continue; }
            Match z = Regex.Match(lines[i], @"\A([0-9]{3}) ([0-9]{3}) ([ml])\z");
            if (!z.Success || (z.Groups[3].Value == "m") != neuerStrich) throw ungültig;
            int x = int.Parse(z.Groups[1].Value);
            int y = int.Parse(z.Groups[2].Value);
            if (x < 216 || x > 555 || y < 176 || y > 289) throw ungültig;
            // A stroke counts as drawing only if it moves; a single dot does not.
            if (!neuerStrich && (x != letztesX || y != letztesY)) hatZeichnung = true;
            neuerStrich = false;
            letztesX = x;
            letztesY = y;
        }
        // The last point must be closed by the fixed "S" before the date line.
        if (!hatZeichnung || neuerStrich) throw ungültig;
        // ASCII maps each byte to one character, so indices equal byte offsets.
        string nutzdaten = Encoding.ASCII.GetString(original);
        int einbindung = nutzdaten.IndexOf("\n%SK-HANDOVER-1-BEGIN\n", StringComparison.Ordinal);
        if (einbindung < 0 || original.Length < einbindung + ("\n%SK-HANDOVER-1-BEGIN\n".Length) + 262144) throw ungültig;
        byte[] signiert = (byte[])original.Clone();
        // The ink overwrites the start of the reserved area; the file length stays the same.
        Buffer.BlockCopy(ink, 0, signiert, einbindung + "\n%SK-HANDOVER-1-BEGIN\n".Length, ink.Length);
        return signiert;
    }
}
