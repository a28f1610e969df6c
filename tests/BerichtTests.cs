/*
 * Builds the PDF reports (box list, group list, loan list, key history, and the handover and
 * return records) and checks their file names and basic PDF structure. Pdf decodes the bytes as
 * ISO-8859-1 so that every byte becomes exactly one character. It then checks the header, the
 * trailer, and that the number of page objects equals Seitenzahl.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

public class BerichtTests {
    /// <summary>
    /// Report names end in today's date as yyyy-MM-dd, so the expected names follow the day the
    /// test runs.
    /// </summary>
    static readonly string Heute = DateTime.Today.ToString("yyyy-MM-dd");

    // Prüft das PDF und gibt seinen Text zurück.
    static string Pdf(Bericht bericht, byte[] inhalt) {
        string text = Encoding.GetEncoding("ISO-8859-1").GetString(inhalt);
        Assert.StartsWith("%PDF-", text);
        Assert.EndsWith("%%EOF\n", text);
        Assert.Equal(bericht.Seitenzahl, Regex.Matches(text, "/Type /Page /Parent").Count);
        return text;
    }

    [Fact]
    public void ListenAlsPdf() {
        var ordner = Daten.Kopie();
        var b = new Speicher(ordner).Laden();
        // Pairs of box and key from all boxes, the form in which the group and loan reports take
        // their keys.
        var alle = b.Kaesten.SelectMany(k => k.Schluessel, Tuple.Create).ToList();
        var berichte = new[] {
            Tuple.Create(Bericht.Kastenliste(b, b.Kaesten[0], DateTime.Today), "Kasten-Hauptkasten-"),
            Tuple.Create(Bericht.Gruppenliste(b, b.Gruppen[0], alle, "", DateTime.Today), "Gruppe-Hausverwaltung Nord-"),
            Tuple.Create(Bericht.Ausleihen(b, alle.Where(p => p.Item2.Unterwegs()), "", DateTime.Today), "Ausleihen-") };
        foreach (var t in berichte) {
            Assert.Equal(t.Item2 + Heute + ".pdf", t.Item1.Dateiname);
            string pfad = Path.Combine(ordner, t.Item1.Dateiname);
            t.Item1.Speichern(pfad);
            Assert.Equal(1, t.Item1.Seitenzahl);
            Pdf(t.Item1, File.ReadAllBytes(pfad));
        }
    }

    [Fact]
    public void LangeHistorieBrichtAufWeitereSeitenUm() {
        // Ninety history lines do not fit on one page, so the report has to continue on at least a
        // second one.
        var zeilen = Enumerable.Range(1, 90).Select(i => "01.12.2026 10:00 +01:00   ·   103   ·   Ausgabe an Person " + i + "   ·   Empfang");
        var bericht = Bericht.Historie("103", "Hauptkasten", new[] { "Lindenstraße 4" }, zeilen);
        Assert.Equal("Historie-103-" + Heute + ".pdf", bericht.Dateiname);
        Assert.True(bericht.Seitenzahl >= 2);
        Pdf(bericht, bericht.Inhalt());
    }

    [Fact]
    public void ProtokolleTragenDenUnterschriftsbereich() {
        var speicher = new Speicher(Daten.Kopie());
        var b = speicher.Laden();
        var uebergabe = Bericht.Uebergabe(b.Kaesten[0], b.Kaesten[0].Schluessel[2]);
        // In a record's file name, twelve hex digits follow the date.
        Assert.Matches("^Uebergabe-" + Heute + "-[0-9A-F]{12}\\.pdf$", uebergabe.Dateiname);
        string text = Pdf(uebergabe, uebergabe.Inhalt());
        // A handover record holds a space-filled reserve between the BEGIN and END markers, which
        // the tablet signature later overwrites. It has no return marker.
        Assert.Contains("\n%SK-HANDOVER-1-BEGIN\n" + new string(' ', 262144) + "\n%SK-HANDOVER-1-END\n", text);
        Assert.DoesNotContain("%SK-RETURN-1", text);

        // Booking the return of key index 2, which is out, turns the next record into a return
        // record. That record puts the return marker ahead of the same reserve.
        var k = speicher.Buchen(b.Version, 0, 2, true, "", "", "").Kaesten[0];
        var rueckgabe = Bericht.Uebergabe(k, k.Schluessel[2]);
        Assert.Matches("^Rueckgabe-" + Heute + "-[0-9A-F]{12}\\.pdf$", rueckgabe.Dateiname);
        Assert.Contains("\n%SK-RETURN-1\n%SK-HANDOVER-1-BEGIN\n" + new string(' ', 262144), Pdf(rueckgabe, rueckgabe.Inhalt()));
        // Key 0 is not out, so no record can be built for it.
        Assert.Throws<InvalidOperationException>(() => Bericht.Uebergabe(k, k.Schluessel[0]));
    }
}
