/*
 * Exercises pairing with the tablet and the signing of a handover record over the loopback
 * address. Kopplung runs the PC side of pairing, and Tablet plays the tablet, pairing either by
 * the shown code or by the QR text. TabletDienst then serves the record PDF to the paired tablet
 * and passes the signed bytes to a callback that files them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Der Stellvertreter des Tablets (stubs/Tablet) ist die Gegenseite; alles läuft über 127.0.0.1 und
// den festen Port, daher nacheinander.
public class TabletTests {
    static readonly IPAddress Lo = IPAddress.Loopback;

    static void Warten(Func<bool> bedingung) {
        // Polls every 50 ms, at most 200 times, which is about ten seconds. It then checks once
        // more so that a timeout fails the test.
        for (int i = 0; i < 200 && !bedingung(); i++) Thread.Sleep(50);
        Assert.True(bedingung());
    }

    [Fact]
    public void KoppeltPerCode() {
        using (var paar = new Kopplung(Lo)) {
            string code = null, gespeichert = null;
            // The tablet runs in a task and reports the code it shows through the callback.
            // Without QR text it pairs by code.
            var tablet = Task.Run(() => Tablet.Koppeln(Lo, null, c => code = c));
            Warten(() => paar.Bereit && code != null);
            Assert.False(paar.Gescannt);
            // Confirming the right code stores the same key that the tablet returns.
            paar.Bestaetigen(code, k => gespeichert = k);
            Assert.Equal(tablet.Result, gespeichert);
            Warten(() => paar.Verbunden);
        }
        using (var paar = new Kopplung(Lo)) {
            string code = null;
            var tablet = Task.Run(() => Tablet.Koppeln(Lo, null, c => code = c));
            Warten(() => paar.Bereit && code != null);
            // The test picks 0000 or 0001, whichever differs from the shown code, so the code is
            // always wrong.
            var fehler = Assert.Throws<IOException>(() => paar.Bestaetigen(code == "0000" ? "0001" : "0000", k => Assert.True(false)));
            Assert.Equal("Code falsch. Bitte die Kopplung neu starten.", fehler.Message);
            // After a wrong code the pairing ends, the tablet task fails, and even the correct
            // code is refused afterwards.
            Assert.False(paar.Bereit);
            Assert.Throws<AggregateException>(() => tablet.Wait());
            Assert.Throws<IOException>(() => paar.Bestaetigen(code, k => Assert.True(false)));
        }
    }

    [Fact]
    public void KoppeltPerQrUndStartetNeu() {
        // The first pairing is disposed, so the next one has to start anew on the same port.
        var laufend = new Kopplung(Lo);
        Warten(() => laufend.QR != null);
        laufend.Dispose();
        using (var paar = new Kopplung(Lo)) {
            Warten(() => paar.QR != null);
            // The QR text begins with a format tag and the PC's address.
            Assert.StartsWith("SK2|127.0.0.1|", paar.QR);
            var tablet = Task.Run(() => Tablet.Koppeln(Lo, paar.QR, c => { }));
            Warten(() => paar.Bereit && paar.Gescannt);
            string gespeichert = null;
            // After a scan the key is stored without typing a code.
            paar.ScanSpeichern(k => gespeichert = k);
            Assert.Equal(tablet.Result, gespeichert);
            Warten(() => paar.Verbunden);
        }
    }

    [Fact]
    public void UnterschreibtUndLegtAb() {
        string ordner = Daten.Kopie();
        var speicher = new Speicher(ordner);
        var b = speicher.Buchen(speicher.Laden().Version, 0, 0, false, "Eva Roth", "", "");
        var k = b.Kaesten[0]; var s = k.Schluessel[0];
        var bericht = Bericht.Uebergabe(k, s);
        byte[] pdf = bericht.Inhalt();
        // The service key is 32 random bytes encoded as Base64.
        string key = Convert.ToBase64String(TabletDienst.Zufall(32));
        // Tinte builds ink data from point lists: each line is an x y point, and a blank line ends
        // a stroke.
        byte[] tinte = Tablet.Tinte("220 200\n260 240\n300 210\n\n400 180\n450 280\n", DateTime.Today);
        using (var dienst = new TabletDienst(Lo, key, pdf, p => speicher.Ablegen(k.Name, s, bericht.Dateiname, p, b.Gruppen[0].Id))) {
            // A wrong key has the connection closed, and the service then reports a refused
            // connection.
            Assert.Throws<EndOfStreamException>(() => Tablet.Holen(Lo, Convert.ToBase64String(TabletDienst.Zufall(32))));
            Warten(() => dienst.Meldung == "Verbindung abgelehnt. Bitte Kopplungscode prüfen.");
            // With the right key the tablet receives the exact PDF. A successful signature upload
            // returns null.
            Assert.Equal(pdf, Tablet.Holen(Lo, key));
            Assert.Null(Tablet.Unterschreiben(Lo, key, pdf, tinte));
            Assert.StartsWith("Gespeichert und in der Historie hinterlegt.", dienst.Meldung);
            // Sending the same ink again also returns null, while different ink is refused.
            // Afterwards Holen returns null.
            Assert.Null(Tablet.Unterschreiben(Lo, key, pdf, tinte));
            Assert.Equal("Eine andere Unterschrift wurde bereits gespeichert. Bitte die Historie am PC prüfen.", Tablet.Unterschreiben(Lo, key, pdf, Tablet.Tinte("230 200\n240 210\n", DateTime.Today)));
            Assert.Null(Tablet.Holen(Lo, key));
        }
        // The filing callback added a history line whose record path ends in the key folder with
        // -signiert.
        string zeile = speicher.Laden().Kaesten[0].Schluessel[0].Historie[0];
        Assert.Contains("   ·   101   ·   Übergabe unterschrieben von Eva Roth   ·   ", zeile);
        string rel = Speicher.Beleg(zeile);
        Assert.Matches("^Schliessplaene/Gruppe_Hausverwaltung Nord_3f2a9c1e/Schluessel/Key_101_Hauptkasten_[0-9A-F]{10}/" + Path.GetFileNameWithoutExtension(bericht.Dateiname) + "-signiert\\.pdf$", rel);
        byte[] signiert = File.ReadAllBytes(Path.Combine(ordner, rel));
        // The signed file keeps the original length. The BEGIN marker with both newlines is 22
        // bytes, and the first changed byte is the one right after it. Every changed byte lies
        // within the ink's length from there.
        Assert.Equal(pdf.Length, signiert.Length);
        int bereich = Encoding.ASCII.GetString(pdf).IndexOf("\n%SK-HANDOVER-1-BEGIN\n", StringComparison.Ordinal) + 22;
        var anders = Enumerable.Range(0, pdf.Length).Where(i => pdf[i] != signiert[i]).ToList();
        Assert.Equal(bereich, anders.First());
        Assert.True(anders.Last() < bereich + tinte.Length);
    }

    [Fact]
    public void WeistTinteAusserhalbOderOhneStrichAb() {
        var b = new Speicher(Daten.Kopie()).Laden();
        byte[] pdf = Bericht.Uebergabe(b.Kaesten[0], b.Kaesten[0].Schluessel[2]).Inhalt();
        // Ink exactly on the corners 216 176 and 555 289 is accepted, and the PDF length stays the
        // same.
        Assert.Equal(pdf.Length, Speicher.MitUnterschrift(pdf, Tablet.Tinte("216 176\n555 289\n", DateTime.Today)).Length);
        // All of these throw: a point at x 215, a point at y 290, a single point, and a stroke
        // whose two points are equal.
        foreach (string striche in new[] { "215 200\n300 250\n", "300 200\n300 290\n", "220 200\n", "220 200\n220 200\n\n300 250\n" })
            Assert.Throws<InvalidDataException>(() => Speicher.MitUnterschrift(pdf, Tablet.Tinte(striche, DateTime.Today)));
    }
}
