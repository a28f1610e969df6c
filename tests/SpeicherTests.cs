/*
 * Loads and books against a copied data file through Speicher. Laden checks the format version and
 * the version stamp. Every booking writes a new file with a new version, which the caller has to
 * pass back for the next booking. A booking on an old version is refused and leaves the file
 * unchanged.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class SpeicherTests {
    [Fact]
    public void LaedtDenBeispielordner() {
        var b = new Speicher(Daten.Kopie()).Laden();
        Assert.Equal(new[] { "Hauptkasten", "Nebenkasten" }, b.Kaesten.Select(k => k.Name));
        Assert.Equal(new[] { "Hausverwaltung Nord", "Technik" }, b.Gruppen.Select(g => g.Name));
    }

    [Fact]
    public void WeistAelterenOderUngueltigenBestandAb() {
        var speicher = new Speicher(Daten.Kopie());
        string text = File.ReadAllText(speicher.Datei);
        // Renaming the root element to the older format makes Laden refuse the file.
        File.WriteAllText(speicher.Datei, text.Replace("BestandV5>", "BestandV4>"));
        Assert.Equal("Bitte den Datenbestand zuerst mit der Verwaltungs-App aktualisieren.", Assert.Throws<InvalidDataException>(() => speicher.Laden()).Message);
        // Without a Version element the file counts as invalid.
        File.WriteAllText(speicher.Datei, System.Text.RegularExpressions.Regex.Replace(text, "<Version>.*</Version>", ""));
        Assert.Equal("Ungültiger Datenstand.", Assert.Throws<InvalidDataException>(() => speicher.Laden()).Message);
    }

    [Fact]
    public void GibtAusUndNimmtZurueck() {
        var speicher = new Speicher(Daten.Kopie());
        var vorher = speicher.Laden();
        // An issue without an issue date is still recorded. The history line ends with the user's
        // log name and is also added to the box's Verlauf.
        var aus = speicher.Buchen(vorher.Version, 0, 0, false, " Eva Roth ", "", "31.12.2099");
        var s = aus.Kaesten[0].Schluessel[0];
        Assert.Equal("101", s.Nummer);
        Assert.Equal("Eva Roth", s.Person);
        Assert.Equal("31.12.2099", s.Bis);
        Assert.EndsWith("   ·   101   ·   Ausgabe an Eva Roth · Geplante Rückgabe 31.12.2099   ·   " + Benutzer.Protokollname(), s.Historie[0]);
        Assert.Equal(s.Historie[0], aus.Kaesten[0].Verlauf[0]);
        // Before writing, the previous file is kept as .bak, which still holds the old version
        // stamp.
        Assert.Contains(vorher.Version, File.ReadAllText(speicher.Datei + ".bak"));
        Assert.Equal(aus.Version, speicher.Laden().Version);

        // A return clears the due date, keeps who had the key, since when and until when, and adds
        // a second history entry.
        var zurueck = speicher.Buchen(aus.Version, 0, 0, true, "", "", "").Kaesten[0].Schluessel[0];
        Assert.False(zurueck.Unterwegs());
        Assert.Equal("", zurueck.Bis);
        Assert.Equal("Eva Roth", zurueck.ZurueckVon);
        Assert.Equal(s.Seit, zurueck.LetzteAusgabe);
        Assert.Equal("31.12.2099", zurueck.LetzteFrist);
        Assert.Contains("   ·   101   ·   Rückgabe von Eva Roth (ausgegeben " + s.Seit + ", geplant bis 31.12.2099)", zurueck.Historie[0]);
        Assert.Equal(2, zurueck.Historie.Count);
    }

    [Fact]
    public void WeistBuchungAufVeraltetemStandAb() {
        var speicher = new Speicher(Daten.Kopie());
        var alt = speicher.Laden().Version;
        // After this booking, the version the test still holds is stale. The next booking on it
        // fails even though it is for another key.
        speicher.Buchen(alt, 0, 0, false, "Eva Roth", "", "");
        byte[] stand = File.ReadAllBytes(speicher.Datei);
        var fehler = Assert.Throws<InvalidOperationException>(() => speicher.Buchen(alt, 0, 1, false, "Tom Berg", "", ""));
        Assert.Equal("Die Daten wurden inzwischen geändert. Bitte neu laden und die Eingabe wiederholen.", fehler.Message);
        Assert.Equal(stand, File.ReadAllBytes(speicher.Datei));
    }
}
