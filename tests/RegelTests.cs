/*
 * Checks the rules behind the domain objects: saving and loading the user name, the checks on
 * issuing a key, the warning levels by loan age and due date, and the validation of a loaded
 * stock. A failed check throws with a message for the user. The tests also confirm that a refused
 * action leaves the name, the key and the data file as they were.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class RegelTests {
    [Fact]
    public void BenutzernameWirdGespeichertGeladenUndGeprueft() {
        string pfad = Path.Combine(Daten.Kopie(), "Profil", "Benutzer.txt");
        // Speichern trims the name before writing it.
        Benutzer.Speichern(pfad, "  Anna Test \n");
        Assert.Equal("Anna Test", File.ReadAllText(pfad));
        // Saving a second file must not change what Laden reads from the first. Laden returns true
        // and sets Benutzer.Name.
        Benutzer.Speichern(Path.Combine(Path.GetDirectoryName(pfad), "Anderer.txt"), "Jemand");
        Assert.True(Benutzer.Laden(pfad));
        Assert.Equal("Anna Test", Benutzer.Name);
        // The log name adds the Windows account in parentheses. A missing file makes Laden return
        // false.
        Assert.Equal("Anna Test (Windows: " + Environment.UserName + ")", Benutzer.Protokollname());
        Assert.False(Benutzer.Laden(pfad + ".fehlt"));

        // These are refused: empty, blank, 81 characters after trimming, and a tab inside. Exactly
        // 80 characters, accepted below, is the upper bound.
        foreach (string falsch in new[] { "", "   ", " " + new string('x', 81) + " ", "Anna\tTest" }) {
            var fehler = Assert.Throws<Exception>(() => Benutzer.Speichern(pfad, falsch));
            Assert.Equal("Bitte einen Benutzernamen mit 1 bis 80 Zeichen eingeben.", fehler.Message);
            Assert.Equal("Anna Test", File.ReadAllText(pfad));
            // A refused name changes neither the file nor Name.
            Assert.Equal("Anna Test", Benutzer.Name);
        }
        Benutzer.Speichern(pfad, " " + new string('x', 80) + " ");
        // When the name equals the Windows account apart from case, the log name is the name
        // alone.
        Benutzer.Speichern(pfad, Environment.UserName.ToUpperInvariant());
        Assert.Equal(Benutzer.Name, Benutzer.Protokollname());
    }

    /// <summary>
    /// Builds a box holding one key and returns that key through s for direct bookings.
    /// </summary>
    static Kasten Kasten(out Schluessel s) {
        s = new Schluessel { Nummer = "7", Adresse = "Testweg 1" };
        return new Kasten { Name = "Test", Schluessel = { s } };
    }

    [Fact]
    public void AusgabeRegeln() {
        Schluessel s; var k = Kasten(out s);
        string heute = DateTime.Today.ToString("dd.MM.yyyy");
        // Each case gives recipient, issue date, return date and the expected message. The cases
        // are a blank recipient, a future issue date, an impossible calendar date, an unreadable
        // return date, and a return before the issue.
        var faelle = new[] {
            Tuple.Create(" ", "", "", "Bitte Empfänger angeben."),
            Tuple.Create("Eva", DateTime.Today.AddDays(1).ToString("dd.MM.yyyy"), "", "Das Ausgabedatum darf nicht in der Zukunft liegen."),
            Tuple.Create("Eva", "31.02.2026", "", "Bitte ein gültiges Ausgabedatum im Format TT.MM.JJJJ eingeben oder das Feld leer lassen."),
            Tuple.Create("Eva", heute, "morgen", "Bitte ein gültiges Rückgabedatum wählen oder das Feld leer lassen."),
            Tuple.Create("Eva", heute, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), "Das Rückgabedatum liegt vor der Ausgabe.") };
        foreach (var f in faelle) {
            Assert.Equal(f.Item4, Assert.Throws<Exception>(() => s.Buchen(k, f.Item1, f.Item2, f.Item3)).Message);
            // A refused booking leaves the key in the box and writes no history entry.
            Assert.False(s.Unterwegs());
            Assert.Empty(s.Historie);
        }

        var tag = DateTime.Today.AddDays(-3);
        // Dates are accepted as d.M.yyyy and yyyy-MM-dd and stored as dd.MM.yyyy. The recipient is
        // trimmed.
        s.Buchen(k, " Eva Roth ", tag.ToString("d.M.yyyy"), tag.AddDays(10).ToString("yyyy-MM-dd"));
        Assert.Equal(tag.ToString("dd.MM.yyyy"), s.Seit);
        Assert.Equal(tag.AddDays(10).ToString("dd.MM.yyyy"), s.Bis);
        Assert.Contains("   ·   7   ·   Ausgabe an Eva Roth (Ausgabedatum " + s.Seit + ") · Geplante Rückgabe " + s.Bis + "   ·   ", s.Historie[0]);
        // A second issue is refused while the key is out, and holder and history stay unchanged.
        Assert.Equal("Bereits ausgegeben.", Assert.Throws<Exception>(() => s.Buchen(k, "Tom Berg")).Message);
        Assert.Equal("Eva Roth", s.Person);
        Assert.Single(s.Historie);

        var speicher = new Speicher(Daten.Kopie());
        string version = speicher.Laden().Version;
        byte[] stand = File.ReadAllBytes(speicher.Datei);
        // Speicher.Buchen checks the current loan state. Returning key 0, which is in the box,
        // fails, and so does issuing key 2, which is out; the file stays byte for byte the same.
        Assert.Equal("Der Ausleihstatus hat sich geändert. Bitte neu laden.", Assert.Throws<InvalidOperationException>(() => speicher.Buchen(version, 0, 0, true, "", "", "")).Message);
        Assert.Equal("Der Ausleihstatus hat sich geändert. Bitte neu laden.", Assert.Throws<InvalidOperationException>(() => speicher.Buchen(version, 0, 2, false, "Tom Berg", "", "")).Message);
        Assert.Equal(stand, File.ReadAllBytes(speicher.Datei));
    }

    [Fact]
    public void Warnstufen() {
        var b = new Bestand { GelbAb = 3, RotAb = 10 };
        var heute = new DateTime(2026, 12, 15, 9, 30, 0);
        Func<int, string> vor = tage => heute.AddDays(-tage).ToString("dd.MM.yyyy");
        // At two days old the level is Normal, from 3 to 9 days Gelb, and from 10 days Rot. A date
        // after the reference day counts as Normal.
        Assert.Equal(Warnung.Normal, b.Stufe(vor(2), heute));
        Assert.Equal(Warnung.Gelb, b.Stufe(vor(3), heute));
        Assert.Equal(Warnung.Gelb, b.Stufe(vor(9), heute));
        Assert.Equal(Warnung.Rot, b.Stufe(vor(10), heute));
        Assert.Equal(Warnung.Normal, b.Stufe("20.12.2026", heute));
        // A time and offset may follow the date. Age is counted in calendar days, so late on the
        // day three days back still gives Gelb.
        Assert.Equal(Warnung.Gelb, b.Stufe("12.12.2026 23:59 " + DateTimeOffset.Now.ToString("zzz"), heute));
        // Empty text or an ISO date gives Unbekannt.
        Assert.Equal(Warnung.Unbekannt, b.Stufe("", heute));
        Assert.Equal(Warnung.Unbekannt, b.Stufe("2026-12-01", heute));

        // The key is due on the reference day. It is not overdue that day, but a day later it is,
        // and Farbe turns Rot even though the loan is only two days old. Without a due date it is
        // never overdue.
        var s = new Schluessel { Person = "Eva", Seit = vor(1), Bis = "15.12.2026" };
        Assert.False(s.Ueberfaellig(heute));
        Assert.Equal(Warnung.Normal, b.Farbe(s, heute));
        Assert.True(s.Ueberfaellig(heute.AddDays(1)));
        Assert.Equal(Warnung.Rot, b.Farbe(s, heute.AddDays(1)));
        s.Bis = "";
        Assert.False(s.Ueberfaellig(heute.AddDays(30)));
    }

    [Fact]
    public void DatenpruefungWeistFehlerAb() {
        var speicher = new Speicher(Daten.Kopie());
        // Each case changes a fresh load and names the message Pruefen must throw, or null when
        // the data must still pass.
        var faelle = new Tuple<Action<Bestand>, string>[] {
            Tuple.Create<Action<Bestand>, string>(b => b.Kaesten[0].Flaechen[0].SetLimit(3, 1), "Rückwand, Haken 3 hat zu wenig Plätze für 2 zugewiesene Schlüssel. Auch ausgegebene Schlüssel zählen."),
            Tuple.Create<Action<Bestand>, string>(b => b.Kaesten[0].Schluessel[1].Nummer = "n1", null),
            Tuple.Create<Action<Bestand>, string>(b => b.Kaesten[1].Schluessel.Add(new Schluessel { Nummer = "n1", Adresse = "Hof", Platz = 2 }), "Diese Schlüsselnummer ist im Kasten schon vergeben."),
            Tuple.Create<Action<Bestand>, string>(b => b.Kaesten[0].Schluessel[0].Bis = "31.12.2099", "Ungültige Rückgabefrist."),
            Tuple.Create<Action<Bestand>, string>(b => b.Kaesten[0].Schluessel[0].Gruppen.Add(Guid.NewGuid().ToString("N")), "Schlüsselgruppe nicht gefunden."),
            Tuple.Create<Action<Bestand>, string>(b => b.RotAb = b.GelbAb, "Rot muss später beginnen als Gelb.") };
        foreach (var f in faelle) {
            var b = speicher.Laden();
            f.Item1(b);
            if (f.Item2 == null) b.Pruefen();
            else Assert.Equal(f.Item2, Assert.Throws<Exception>(() => b.Pruefen()).Message);
        }
    }
}
