/*
 * Drives the Windows Forms views: clicks on the drawn plan of a Schrank control, and the main
 * window's search, loan list and group overview. Private members of App and the protected click
 * handler are reached by reflection using their names. Renaming them therefore breaks these tests
 * only when they run. The window is created through its non-public constructor and given a
 * Speicher on a data copy directly.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Läuft unter Xvfb: Schrank und Hauptfenster sind Windows-Forms-Steuerelemente.
public class AnsichtTests {
    const BindingFlags Privat = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public void KlicksAufDenSchrankplan() {
        var b = new Speicher(Daten.Kopie()).Laden();
        Schluessel gebucht = null; string haken = null;
        using (var schrank = new Schrank(b.Kaesten[0], (w, p) => haken = w + "/" + p, s => gebucht = s, b, DateTime.Today)) {
            schrank.Skalieren(0, 1);
            // OnMouseClick is not public, so a left click at the given point is invoked by
            // reflection. Both results are cleared first, so each assertion sees only what this
            // click reported.
            Action<int, int> klick = (x, y) => { gebucht = null; haken = null; typeof(Schrank).GetMethod("OnMouseClick", Privat).Invoke(schrank, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) }); };
            // Tür 1 liegt links ab x 22 (3 Spalten, 356 breit, oben 25, geneigt um 19/356), die
            // Rückwand daneben ab x 390 (oben 44). Haken sind 104 breit und beginnen 22 rechts
            // und 70 unter dem Flächenrand; das erste Schild liegt 81 unter dem Haken, 46 um seine Mitte.
            klick(390 + 22 + 52, 44 + 70 + 81 + 10);
            Assert.Equal("101", gebucht.Nummer); Assert.Null(haken);
            // The door's top edge drops 19 px over 356. At x 200, which is 178 px into the door,
            // it lies 178 * 19 / 356 = 9 px lower after integer division.
            klick(22 + 126 + 52, 25 + 178 * 19 / 356 + 70 + 81 + 10);
            Assert.Equal("201", gebucht.Nummer); Assert.Null(haken);
            // The third hook on the back wall, 29 px below the spot of the first plate, is where
            // key 103 hangs.
            klick(390 + 22 + 2 * 104 + 52, 44 + 70 + 81 + 26 + 3 + 10);
            Assert.Equal("103", gebucht.Nummer);
            // Clicking the hook itself reports the wall and the hook, but no key. The back wall is
            // 0, and hooks count from 1, so the second hook gives 0/2.
            klick(390 + 22 + 104 + 52, 44 + 70 + 30);
            Assert.Equal("0/2", haken); Assert.Null(gebucht);
            // A hook on the door (wall 1) in the third column, 260 px into the door, so the tilt
            // adds 260 * 19 / 356 = 13 px. With three columns, hook 6 is the last one of the
            // second row.
            klick(22 + 2 * 104 + 52, 25 + 260 * 19 / 356 + 70 + 119 + 30);
            Assert.Equal("1/6", haken);
            // A point on the back wall that is on no hook or plate reports nothing.
            klick(390 + 10, 44 + 100);
            Assert.Null(haken); Assert.Null(gebucht);
        }
    }

    /// <summary>
    /// Read a private field and call a private method of App by name.
    /// </summary>
    static object Feld(App app, string name) { return typeof(App).GetField(name, Privat).GetValue(app); }
    static void Aufrufen(App app, string name, params object[] werte) { typeof(App).GetMethod(name, Privat).Invoke(app, werte); }

    [Fact]
    public void SucheAusleihenUndGruppen() {
        var speicher = new Speicher(Daten.Kopie());
        var b = speicher.Laden();
        Application.EnableVisualStyles();
        // Passing true lets Activator use the non-public constructor.
        using (var app = (App)Activator.CreateInstance(typeof(App), true)) {
            // Wie Verbinden, aber ohne die Einstellungen des Benutzers zu schreiben.
            typeof(App).GetField("db", Privat).SetValue(app, speicher);
            // With index 0 the plan shows the first box, as the title check below confirms.
            typeof(App).GetField("index", Privat).SetValue(app, 0);
            Aufrufen(app, "Setzen", b);
            var plan = (Panel)Feld(app, "plan"); var suche = (TextBox)Feld(app, "suche");
            var titel = (Label)Feld(app, "titel"); var zahlen = (Label)Feld(app, "zahlen");
            Assert.IsType<Schrank>(plan.Controls[0]);
            Assert.Equal("Hauptkasten", titel.Text);

            // Each result button joins its fields with '   ·   '. The third field is the key
            // number.
            Func<string[]> treffer = () => plan.Controls.OfType<Button>().Select(k => k.Text.Split(new[] { "   ·   " }, StringSplitOptions.None)[2]).ToArray();
            // Search covers all boxes and ignores case: n1 finds N1, KELLER finds two keys, and a
            // group name finds the keys of that group.
            foreach (var t in new[] { Tuple.Create("n1", "N1"), Tuple.Create("KELLER", "102 103"), Tuple.Create("Technik", "103 201 N1"), Tuple.Create("Brandt", "201") }) {
                suche.Text = t.Item1;
                Assert.Equal("Suche in allen Kästen", titel.Text);
                Assert.Equal(t.Item2, string.Join(" ", treffer()));
                Assert.Equal(treffer().Length + " Treffer", zahlen.Text);
            }
            suche.Text = "nebenkasten";
            // A box name also matches. The single result lists box, wall and hook, number, address
            // and status.
            Assert.Equal("Nebenkasten   ·   Rückwand / 1   ·   N1   ·   Bahnhofstraße 7, Büro   ·   Im Kasten", Assert.Single(plan.Controls.Cast<Control>()).Text);
            suche.Text = "Zebra";
            Assert.Empty(treffer());
            Assert.Equal("0 Treffer", zahlen.Text);

            // Ansicht(true) switches to the loan list and clears the search box.
            Aufrufen(app, "Ansicht", true);
            Assert.Equal("", suche.Text);
            var grid = (DataGridView)plan.Controls[0];
            Func<DataGridViewRow, string> zeile = r => string.Join(" | ", new[] { "Nummer", "Person", "Tage", "Bis" }.Select(s => Convert.ToString(r.Cells[s].Value)));
            // Tage counts whole days since the issue date, so the expected values are computed
            // from today. An exclamation mark follows an overdue return date, and a dash stands
            // for no return date.
            int tage103 = (DateTime.Today - new DateTime(2026, 11, 2)).Days, tage201 = (DateTime.Today - new DateTime(2026, 12, 10)).Days;
            Assert.Equal(new[] { "103 | Maria Keller | " + tage103 + " | 20.11.2026  !", "201 | Jonas Brandt | " + tage201 + " | –" }, grid.Rows.Cast<DataGridViewRow>().Select(zeile));
            // Search also filters the loan list. The count then shows how many of all the loans
            // remain.
            suche.Text = "brandt";
            grid = (DataGridView)plan.Controls[0];
            Assert.Equal(new[] { "201 | Jonas Brandt | " + tage201 + " | –" }, grid.Rows.Cast<DataGridViewRow>().Select(zeile));
            Assert.StartsWith("1 von 2 Ausleihen", zahlen.Text);

            // The group overview clears the search and lists the group's keys from both boxes,
            // with status and holder.
            Aufrufen(app, "AnsichtGruppe", b.Gruppen[1].Id);
            Assert.Equal("", suche.Text);
            Assert.Equal("Gruppenübersicht   ·   Technik", titel.Text);
            grid = (DataGridView)plan.Controls[0];
            Assert.Equal(new[] { "103 Hauptkasten Ausgeliehen · überfällig Maria Keller", "201 Hauptkasten Ausgeliehen Jonas Brandt", "N1 Nebenkasten Im Kasten –" },
                grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", new[] { "Nummer", "Kasten", "Status", "Person" }.Select(s => r.Cells[s].Value))));
        }
    }
}
