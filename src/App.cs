/*
 * A Windows Forms main window for a key room that lends out keys. It connects to a shared data
 * folder through a Speicher and keeps the loaded Bestand in the daten field. Zeigen rebuilds the
 * whole right side from shared state: the index of the selected box, the two view flags, the group
 * id, the search text and the display day. That gives one of three views: the hook plan of one
 * box, a group table, or a table of all keys that are lent out. Bookings go through db.Buchen with
 * the data version and are followed by Setzen, which triggers a full rebuild. A 5-second timer
 * reloads, but it only rebuilds when the version has changed. Documents open as read-only
 * temporary copies that are deleted on close. The tablet pairing is stored encrypted for the
 * current Windows user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

class App : Fenster {
    /// <summary>
    /// Plain-text file holding the path of the last data folder that connected successfully; the
    /// profile and tablet files sit in the same local folder.
    /// </summary>
    static string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Schluesselkasten", "Ordner.txt");
    static string profil = Path.Combine(Path.GetDirectoryName(config), "Benutzer.txt");
    /// <summary>
    /// Null until Verbinden succeeds; the buttons, the timer and Laden all check for null before
    /// use.
    /// </summary>
    Speicher db;
    /// <summary>
    /// Replaced as a whole by every Setzen; nothing edits the loaded data in place.
    /// </summary>
    Bestand daten;
    /// <summary>
    /// Position in daten.Kaesten of the box shown in plan view; -1 means there is no box to show,
    /// and Setzen clamps it to the current box count.
    /// </summary>
    int index = -1;
    ListBox liste = new ListBox { Width = 215, Height = 195, BorderStyle = BorderStyle.None, BackColor = Blau, ForeColor = Color.White, Font = new Font("Segoe UI", 13) };
    TextBox suche = new TextBox { Width = 290 };
    Label status = Textfeld("", 900, 34, 10), titel = Textfeld("", 780, 46, 18), zahlen = Textfeld("", 800, 34, 10);
    Panel plan = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
    FlowLayoutPanel menue = Zeile(900, 46);
    FlowLayoutPanel statistik = Zeile(850, 43);
    /// <summary>
    /// True while Setzen refills the list, so the SelectedIndexChanged handler does not reset the
    /// zoom or switch views during the refill.
    /// </summary>
    bool baut;
    /// <summary>
    /// 0 means fit to width; any other value is a fixed scale factor set by Zoom and limited to 0.4
    /// to 2.
    /// </summary>
    float zoom;
    Schrank schrank;
    /// <summary>
    /// At most one of these is true; both false means the box plan view. Ansicht and AnsichtGruppe
    /// set them together.
    /// </summary>
    bool ausleihen, gruppenAnsicht;
    /// <summary>
    /// Remembers the chosen group across rebuilds and reloads; if the id no longer exists,
    /// GruppenListe falls back to the first group by name.
    /// </summary>
    string gruppenId = "";
    Button gruppenKnopf, profilKnopf;
    Label suchTitel = Textfeld("Alle Kästen durchsuchen", 184, 27, 10);
    /// <summary>
    /// Day for which the current view was computed; overdue markers depend on it, so Laden rebuilds
    /// the view once the date changes.
    /// </summary>
    DateTime anzeigeTag;
    Button ausleihKnopf;
    /// <summary>
    /// Sort column and direction of the loans table. They are kept here because that table is
    /// recreated on every Zeigen; the default is "Seit", ascending.
    /// </summary>
    string sortierung = "Seit";
    ListSortDirection richtung = ListSortDirection.Ascending;
    /// <summary>
    /// Paths of the temporary read-only copies made by Lesekopie, removed by KopienEntfernen when
    /// the form closes.
    /// </summary>
    readonly List<string> kopien = new List<string>();

    /// <summary>
    /// Single-threaded apartment is required by Windows Forms for the shell dialogs such as the
    /// folder browser.
    /// </summary>
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new App()); }

    App() {
        Text = "Schlüsselraum 1.0   |   Mitarbeitende   ·   BRIRERIX Applikationen";
        ClientSize = new Size(1320, 860);
        MinimumSize = new Size(990, 620);
        // Removes the temporary document copies on exit; if some are still open in a viewer,
        // KopienEntfernen shows a message.
        FormClosed += (o, e) => KopienEntfernen();

        // Left sidebar stacked top to bottom without wrapping; it scrolls when the window is too
        // short.
        var leiste = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 248, Padding = new Padding(12, 18, 8, 0), BackColor = Blau, ForeColor = Color.White, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        leiste.Controls.Add(Textfeld("Schlüsselraum", 216, 58, 18));
        ausleihKnopf = Knopf("Ausgeliehene Schlüssel", 210, () => Ansicht(true)); ausleihKnopf.Height = 58; leiste.Controls.Add(ausleihKnopf);
        gruppenKnopf = Knopf("Gruppenübersicht", 210, () => AnsichtGruppe("")); leiste.Controls.Add(gruppenKnopf);
        leiste.Controls.Add(Textfeld("K Ä S T E N", 210, 42, 9));
        leiste.Controls.Add(liste);
        leiste.Controls.Add(Textfeld("AUSGABE UND RÜCKGABE", 210, 44, 9));
        leiste.Controls.Add(Knopf("Datenordner wählen", 210, Ordner));
        leiste.Controls.Add(Knopf("Tablet verbinden", 210, TabletEinrichten));
        leiste.Controls.Add(Knopf("Neu laden", 210, () => Laden(true)));
        // Two-line button whose text ProfilAnzeige keeps in sync with the current user name.
        profilKnopf = Knopf("", 210, () => Profil(false)); profilKnopf.Height = 54; profilKnopf.AutoEllipsis = true; leiste.Controls.Add(profilKnopf);
        ProfilAnzeige();

        // The box list is owner-drawn so that ListeZeichnen can hide the selection highlight
        // outside the plan view.
        liste.DrawMode = DrawMode.OwnerDrawFixed;
        liste.ItemHeight = 42;
        liste.DrawItem += ListeZeichnen;
        // Rescales the box plan whenever the plan area is resized; Anpassen does nothing in the
        // table views.
        plan.SizeChanged += (o, e) => Anpassen();

        var titelseite = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 12, 12, 0) };
        var kopf = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 187, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var sucheZeile = Zeile(850, 38);
        sucheZeile.Controls.Add(suchTitel);
        var rahmen = new Panel { Width = 298, Height = 29, BackColor = Color.White, Padding = new Padding(7, 4, 7, 3), BorderStyle = BorderStyle.FixedSingle };
        suche.BorderStyle = BorderStyle.None; suche.Dock = DockStyle.Fill; rahmen.Controls.Add(suche);
        sucheZeile.Controls.Add(rahmen);
        sucheZeile.Controls.Add(Textfeld("Nummer, Adresse, Beschreibung oder Person", 315, 27, 9));
        kopf.Controls.Add(sucheZeile); kopf.Controls.Add(titel); kopf.Controls.Add(zahlen); kopf.Controls.Add(statistik); kopf.Controls.Add(menue);
        status.Dock = DockStyle.Bottom;
        // Fill panels are added before their top, bottom and left siblings because Windows Forms
        // docks in reverse order of addition, so the edge panels claim their space first and the
        // fill panel takes the rest.
        titelseite.Controls.Add(plan); titelseite.Controls.Add(kopf); titelseite.Controls.Add(status);
        Controls.Add(titelseite); Controls.Add(leiste);
        // Choosing a box resets the zoom to fit and leaves the loans or group view.
        liste.SelectedIndexChanged += (o, e) => { if (!baut) { index = liste.SelectedIndex; zoom = 0; Ansicht(false); } };
        // Clicking the box that is already selected fires no SelectedIndexChanged, so this handler
        // returns to the plan view from the loans or group view in that case.
        liste.Click += (o, e) => { if ((ausleihen || gruppenAnsicht) && liste.SelectedIndex >= 0) Ansicht(false); };
        // Each keystroke rebuilds the current view; the search filters the box plan, the group
        // table and the loans table differently.
        suche.TextChanged += (o, e) => Zeigen();

        // Startup runs after the window is visible, so the profile prompt and the folder prompt
        // have a parent: first the user name, then the saved folder or a folder choice.
        Shown += (o, e) => {
            bool geladen = false;
            try { geladen = Benutzer.Laden(profil); } catch (Exception ex) { Fenster.Fehler(ex); }
            if (!geladen) Profil(true);
            ProfilAnzeige();
            // The saved folder is tried directly; if it fails, the error is shown and the window
            // stays empty until a folder is chosen.
            try { if (File.Exists(config)) Verbinden(File.ReadAllText(config), false); else Ordner(); } catch (Exception ex) { Fenster.Fehler(ex); }
            Zeigen();
        };
        var timer = new System.Windows.Forms.Timer { Interval = 5000 };
        // Automatic reload runs only when the main window is enabled and no other form is open, so
        // a rebuild never happens underneath an open dialog that holds references to the old data.
        timer.Tick += (o, e) => { if (Enabled && Application.OpenForms.Count == 1 && db != null) Laden(false); };
        timer.Start();
        FormClosed += (o, e) => timer.Dispose();
    }

    void ProfilAnzeige() { profilKnopf.Text = "Benutzer ändern\n" + Benutzer.Name; }

    /// <summary>
    /// In first-start mode the cancel button becomes "Später" and the Windows name stays in use.
    /// The code relies on the first control of the dialog bar being the closing button and the
    /// second being the one added by Aktion.
    /// </summary>
    void Profil(bool neu) {
        using (var d = new Dialog(neu ? "Willkommen im Schlüsselraum" : "Benutzer ändern", 315)) {
            d.Inhalt.Controls.Add(Textfeld(neu ? "Wie möchtest du heissen?" : "Benutzername", 438, 42, 16));
            d.Info("Dieser Name erscheint bei deinen Buchungen im Verlauf. Er wird auf diesem PC für dein Windows-Konto gespeichert. Du kannst ihn jederzeit links ändern.", 80);
            var name = d.Feld("Benutzername", Benutzer.Name); name.MaxLength = 80;
            if (neu) { d.Leiste.Controls[0].Text = "Später"; d.Info("Mit «Später» verwendest du vorerst deinen Windows-Namen.", 39); }
            d.Aktion("Speichern", () => { Benutzer.Speichern(profil, name.Text); ProfilAnzeige(); }, true);
            d.AcceptButton = (Button)d.Leiste.Controls[1];
            d.Shown += (o, e) => { name.Focus(); name.SelectAll(); };
            d.ShowDialog(this);
        }
    }

    /// <summary>
    /// A cancelled folder choice changes nothing; a failed connection only shows the error.
    /// </summary>
    void Ordner() {
        using (var d = new FolderBrowserDialog { Description = "Gemeinsamen Ordner auf dem Netzlaufwerk wählen. Zum Testen ist auch ein lokaler Ordner möglich." })
            if (d.ShowDialog(this) == DialogResult.OK) { try { Verbinden(d.SelectedPath, true); } catch (Exception ex) { Fenster.Fehler(ex); } }
    }
    /// <summary>
    /// Loads the data from the new folder before touching any state. A folder without the data
    /// file, or one that fails to load, throws and leaves the previous db, daten and saved path
    /// unchanged. Only after a successful load is the path written to the config file and the new
    /// storage made current, with the first box selected.
    /// </summary>
    void Verbinden(string pfad, bool neu) {
        var neuerSpeicher = new Speicher(pfad);
        if (!File.Exists(neuerSpeicher.Datei)) throw new IOException("Bitte den Ordner mit der bestehenden Schluessel.xml auswählen.");
        Bestand neueDaten = neuerSpeicher.Laden();
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, pfad);
        db = neuerSpeicher; index = 0; Setzen(neueDaten);
    }
    /// <summary>
    /// Called by the 5-second timer (manuell false) and by the reload button (manuell true). A
    /// manual reload always rebuilds. An automatic reload rebuilds only when the version number
    /// differs, so scrolling and table state survive when nothing has changed; otherwise it only
    /// refreshes the checked time.
    /// </summary>
    void Laden(bool manuell) {
        // The date check comes first so that overdue markers update after midnight even while the
        // data is unchanged.
        if (anzeigeTag != DateTime.Today) Zeigen();
        if (db == null) { Ordner(); return; }
        try {
            var neu = db.Laden();
            if (manuell || neu.Version != daten.Version) Setzen(neu); else Status();
        } catch (Exception ex) {
            // On failure the view keeps the old data but is marked as possibly stale; a dialog
            // appears only on manual reload, so the timer cannot stack error boxes every 5
            // seconds.
            status.ForeColor = Color.DarkRed;
            status.Text = "Stand möglicherweise veraltet. Zugriff fehlgeschlagen oder Datei belegt. " + ex.Message;
            if (manuell) Fenster.Fehler(ex);
        }
    }
    void Status() {
        status.ForeColor = Gruen;
        status.Text = "Geprüft um " + DateTime.Now.ToString("HH:mm:ss") + "    ·    " + db.Datei;
    }

    /// <summary>
    /// Replaces the data, refills the box list under the baut guard and rebuilds the view. The
    /// index is clamped, for example 5 with three boxes becomes 2 and -1 becomes 0. With no boxes
    /// it ends at -1 and Zeigen shows the placeholder.
    /// </summary>
    void Setzen(Bestand b) {
        daten = b;
        baut = true;
        liste.Items.Clear();
        foreach (var k in b.Kaesten) liste.Items.Add(k.Name);
        index = Math.Min(Math.Max(index, 0), b.Kaesten.Count - 1);
        liste.SelectedIndex = index;
        baut = false;
        Status();
        Zeigen();
    }

    /// <summary>
    /// Disposing a child also removes it from its parent's Controls, so the loop empties the
    /// container and frees every window handle; Clear alone would leave them allocated.
    /// </summary>
    static void Leeren(Control c) { while (c.Controls.Count > 0) c.Controls[0].Dispose(); }

    /// <summary>
    /// Clearing a non-empty search fires TextChanged, which already calls Zeigen, so either branch
    /// rebuilds exactly once.
    /// </summary>
    void Ansicht(bool offen) { gruppenAnsicht = false; ausleihen = offen; liste.Invalidate(); if (suche.Text.Length > 0) suche.Clear(); else Zeigen(); }

    /// <summary>
    /// Rebuilds the header, the menu row, the statistics row and the plan area from the shared
    /// state. The order of checks decides the view: group view, then loans view, then the no-box
    /// placeholder, then search results across all boxes, then the plan of the selected box. Layout
    /// is suspended for the whole rebuild, and the finally block resumes it even on the early
    /// returns.
    /// </summary>
    void Zeigen() {
        anzeigeTag = DateTime.Today;
        plan.SuspendLayout();
        try {
        schrank = null; Leeren(plan); Leeren(menue); Leeren(statistik);
        // Resets the scroll position so that the manually positioned search buttons below start at
        // y = 0 of the visible area.
        statistik.Visible = false; zahlen.Visible = true; plan.AutoScrollPosition = Point.Empty;
        // The loan count always covers every box, whichever view is active; it feeds the sidebar
        // badge and the loans view totals.
        int unterwegs = daten == null ? 0 : daten.Kaesten.Sum(k => k.Schluessel.Count(s => s.Unterwegs()));
        ausleihKnopf.Text = "Ausgeliehene Schlüssel\n(" + unterwegs + ")";
        ausleihKnopf.Enabled = db != null;
        ausleihKnopf.BackColor = ausleihen ? Gold : Color.White;
        gruppenKnopf.Enabled = db != null;
        gruppenKnopf.BackColor = gruppenAnsicht ? Gold : Color.White;
        suchTitel.Text = gruppenAnsicht ? "Gruppe durchsuchen" : "Alle Kästen durchsuchen";
        if (gruppenAnsicht && daten != null) { GruppenListe(); return; }
        if (ausleihen && daten != null) { AusleihListe(unterwegs); return; }
        if (index < 0) { titel.Text = db == null ? "Datenordner wählen" : "Keine Kästen eingerichtet"; zahlen.Text = "Die Verwaltung richtet die Kästen in der gemeinsamen Datenbank ein."; return; }
        string q = suche.Text.Trim(); int top = 0;
        if (q != "") {
            titel.Text = "Suche in allen Kästen";
            int n = 0;
            foreach (var k in daten.Kaesten)
            foreach (var s in k.Schluessel) {
                // A key matches when the search text appears, ignoring case, anywhere in its
                // number, address, short text, person, group names or box name joined together.
                if ((s.Nummer + " " + s.Adresse + " " + s.Kurztext() + " " + s.Person + " " + Gruppennamen(s) + " " + k.Name).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                string text = k.Name + "   ·   " + Kasten.Titel(s.Wand) + " / " + s.Platz + "   ·   " + s.Nummer + "   ·   " + s.Adresse + "   ·   " + (s.Unterwegs() ? s.Person : "Im Kasten") + (s.Kurztext() == "" ? "" : "   ·   " + s.Kurztext());
                var b = Knopf(text, 650, () => SchluesselDialog(k, s, s.Wand, s.Platz));
                // Results are placed by hand 44 pixels apart, since the plan panel is not a flow
                // layout.
                b.AutoEllipsis = true; b.Location = new Point(0, top); plan.Controls.Add(b); top += 44; n++;
            }
            zahlen.Text = n + " Treffer";
            menue.Controls.Add(Knopf("Suche beenden", 155, suche.Clear));
            return;
        }
        var kast = daten.Kaesten[index];
        titel.Text = kast.Name;
        int ausgegeben = kast.Schluessel.Count(s => s.Unterwegs());
        // Capacity is the sum of Limit over hooks 1 to Haken on every surface, minus all keys in
        // the box. For example, two surfaces with 3 hooks each and a limit of 2 give 12 places;
        // with 9 keys that leaves 3 free.
        int freiePlaetze = kast.Flaechen.Sum(f => Enumerable.Range(1, f.Haken).Sum(p => f.Limit(p))) - kast.Schluessel.Count;
        zahlen.Visible = false;
        statistik.Visible = true;
        BerichtKnopfe(statistik, this, () => Bericht.Kastenliste(daten, kast, anzeigeTag), true);
        Kennzahl(kast.Schluessel.Count - ausgegeben + " im Kasten", Color.FromArgb(207, 239, 229), Gruen);
        Kennzahl("↗ " + ausgegeben + " ausgegeben", Warnfarben.Hintergrund(Warnung.Normal), Blau);
        Kennzahl(freiePlaetze + " freie Plätze", Color.FromArgb(222, 231, 238), Blau);
        menue.Controls.Add(Knopf("−", 44, () => Zoom(-.2f))); menue.Controls.Add(Knopf("+", 44, () => Zoom(.2f))); menue.Controls.Add(Knopf("Einpassen", 100, () => { zoom = 0; Anpassen(); }));
        menue.Controls.Add(Textfeld("Nummer zum Buchen anklicken\nPro Haken: zugewiesen / maximal", 245, 36, 9));
        // The plan calls HakenDialog when a hook is clicked and DirektBuchen when a key is
        // clicked, so both lead to the same booking dialog.
        schrank = new Schrank(kast, HakenDialog, s => DirektBuchen(kast, s), daten, anzeigeTag);
        plan.Controls.Add(schrank); Anpassen();
        } finally { plan.ResumeLayout(); }
    }

    /// <summary>
    /// Shared read-only table style for the group and loans views: full-row selection, fill-width
    /// columns, and rows that grow with wrapped text from a minimum of 45 pixels.
    /// </summary>
    DataGridView Tabelle() {
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Hell, BorderStyle = BorderStyle.None, GridColor = Color.FromArgb(218, 228, 234), CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, EnableHeadersVisualStyles = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 42 };
        grid.ColumnHeadersDefaultCellStyle.BackColor = Blau; grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White; grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Blau;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(205, 235, 230); grid.DefaultCellStyle.SelectionForeColor = Blau; grid.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0); grid.RowTemplate.Height = 45;
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True; grid.RowTemplate.MinimumHeight = 45; grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(247, 250, 251);
        return grid;
    }

    /// <summary>
    /// An empty id keeps the remembered group, which is how the sidebar button reopens the last
    /// group.
    /// </summary>
    void AnsichtGruppe(string id) { if (id != "") gruppenId = id; gruppenAnsicht = true; ausleihen = false; liste.Invalidate(); if (suche.Text.Length > 0) suche.Clear(); else Zeigen(); }

    /// <summary>
    /// Shows every key of one group across all boxes. The search text filters the rows, while the
    /// statistics always count the whole group.
    /// </summary>
    void GruppenListe() {
        titel.Text = "Gruppenübersicht";
        var gruppen = daten.Gruppen.OrderBy(x => x.Name).ToList();
        if (gruppen.Count == 0) { zahlen.Text = "Keine Gruppen vorhanden."; return; }
        // Falls back to the first group by name when the remembered id is empty or no longer
        // exists, and then stores that id.
        var gruppe = gruppen.FirstOrDefault(x => x.Id == gruppenId) ?? gruppen[0];
        gruppenId = gruppe.Id;
        titel.Text = "Gruppenübersicht   ·   " + gruppe.Name;
        var gruppenMenue = new ContextMenuStrip();
        foreach (var g in gruppen) {
            // Ampersands are doubled because menu items treat a single & as a mnemonic marker.
            ToolStripMenuItem item = new ToolStripMenuItem(g.Name.Replace("&", "&&")) { Checked = g.Id == gruppe.Id };
            string id = g.Id;
            // Deferred with BeginInvoke because switching groups rebuilds the menu row and
            // disposes this menu while its click is still being handled.
            item.Click += (o, e) => BeginInvoke((Action)(() => AnsichtGruppe(id)));
            gruppenMenue.Items.Add(item);
        }
        Button auswahl = null;
        // Declared first so the lambda can refer to the button to anchor the menu just below it.
        auswahl = Knopf("Gruppe wechseln  ▼", 185, () => gruppenMenue.Show(auswahl, new Point(0, auswahl.Height)), true);
        // The menu has no parent control, so it is disposed together with its button when Leeren
        // clears the menu row.
        auswahl.Disposed += (o, e) => gruppenMenue.Dispose();
        menue.Controls.Add(auswahl);
        if (gruppe.Plan != "") menue.Controls.Add(Knopf("Schliessplan öffnen", 166, () => PlanOeffnen(gruppe)));
        menue.Controls.Add(Knopf("Dokumente", 115, () => Dokumente(gruppe)));
        string q = suche.Text.Trim();
        if (q != "") menue.Controls.Add(Knopf("Filter löschen", 118, suche.Clear));
        var grid = Tabelle();
        string[] felder = { "Nummer", "Kasten", "Flaeche", "Haken", "Status", "Person", "Adresse" };
        string[] namen = { "Nummer", "Kasten", "Tür / Rückwand", "Haken", "Status", "Ausgegeben an", "Adresse" };
        int[] breiten = { 80, 132, 126, 66, 130, 142, 155 };
        for (int i = 0; i < felder.Length; i++) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = felder[i], HeaderText = namen[i], MinimumWidth = breiten[i], FillWeight = breiten[i], SortMode = DataGridViewColumnSortMode.Automatic });
        // An integer value type makes the hook column sort numerically, so 10 comes after 9.
        grid.Columns["Haken"].ValueType = typeof(int);
        grid.Columns.Add(new DataGridViewButtonColumn { Name = "Aktion", HeaderText = "", MinimumWidth = 99, FillWeight = 99, FlatStyle = FlatStyle.Flat });
        int gesamt = 0, ausgegeben = 0, ueber = 0;
        // Boxes keep their data order; within each box the keys are ordered by surface, hook and
        // number.
        foreach (var kast in daten.Kaesten)
        foreach (var s in kast.Schluessel.Where(x => x.Gruppen.Contains(gruppe.Id)).OrderBy(x => x.Wand).ThenBy(x => x.Platz).ThenBy(x => x.Nummer)) {
            bool unterwegs = s.Unterwegs();
            bool rot = s.Ueberfaellig(anzeigeTag);
            gesamt++; if (unterwegs) ausgegeben++; if (rot) ueber++;
            string flaeche = Kasten.Titel(s.Wand), status = unterwegs ? (rot ? "Ausgeliehen · überfällig" : "Ausgeliehen") : "Im Kasten";
            string[] inhalt = { kast.Name, flaeche, "Haken " + s.Platz, s.Nummer, s.Adresse, s.Kurztext(), s.Person, status };
            // With an empty search, IndexOf of an empty string returns 0, so every row passes.
            if (string.Join(" ", inhalt).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
            // Values are positional and must match the column order above; the last one becomes
            // the text of the button column.
            int row = grid.Rows.Add(s.Nummer, kast.Name, flaeche, s.Platz, status, unterwegs ? s.Person : "–", s.Adresse, unterwegs ? "Rückgabe" : "Ausgabe");
            // The Tag keeps the box and key so that button clicks and reports still find the right
            // key after the user sorts.
            var eintrag = grid.Rows[row]; eintrag.Tag = Tuple.Create(kast, s);
            var warnung = daten.Farbe(s, anzeigeTag);
            // The selection colours are set equal to the normal ones so that selecting a row does
            // not hide the warning colour.
            eintrag.Cells["Status"].Style.BackColor = eintrag.Cells["Status"].Style.SelectionBackColor = unterwegs ? Warnfarben.Hintergrund(warnung) : Color.FromArgb(207, 239, 229);
            eintrag.Cells["Status"].Style.ForeColor = eintrag.Cells["Status"].Style.SelectionForeColor = unterwegs ? Warnfarben.Text(warnung) : Gruen;
            eintrag.Cells["Status"].ToolTipText = eintrag.Cells["Nummer"].ToolTipText = s.Details();
            eintrag.Cells["Aktion"].Style.SelectionBackColor = eintrag.Cells["Aktion"].Style.BackColor = Gruen; eintrag.Cells["Aktion"].Style.SelectionForeColor = eintrag.Cells["Aktion"].Style.ForeColor = Color.White;
        }
        zahlen.Visible = false; statistik.Visible = true;
        // The PDF target folder is resolved against a fresh load of the group rather than the
        // displayed copy. Single throws if the group is gone, and BerichtKnopfe shows that error.
        BerichtKnopfe(statistik, this, () => Bericht.Gruppenliste(daten, gruppe, Tabellenzeilen(grid), q, anzeigeTag), false, () => {
            var aktuell = db.Laden().Gruppen.Single(x => x.Id == gruppe.Id);
            aktuell.Ablage();
            return db.PlanOrdner(aktuell);
        });
        Kennzahl(gesamt + " Schlüssel", Color.White, Blau, 99);
        Kennzahl((gesamt - ausgegeben) + " im Kasten", Color.FromArgb(207, 239, 229), Gruen, 96);
        Kennzahl(ausgegeben + " ausgeliehen", Warnfarben.Hintergrund(Warnung.Normal), Blau, 115);
        Kennzahl(ueber + " überfällig", ueber > 0 ? Warnfarben.Hintergrund(Warnung.Rot) : Color.White, Blau, 99);
        if (q != "") titel.Text += "   ·   " + grid.Rows.Count + " Treffer";
        // An empty table is replaced by a message that tells apart a group without keys and a
        // search without matches.
        if (grid.Rows.Count == 0) { grid.Dispose(); plan.Controls.Add(Textfeld(gesamt == 0 ? "Dieser Gruppe sind noch keine Schlüssel zugeordnet." : "Keine passenden Schlüssel in dieser Gruppe.", 610, 42, 10)); return; }
        grid.CellContentClick += (o, e) => {
            // Only clicks on the button column book; header clicks have a RowIndex of -1.
            if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns["Aktion"].Index) return;
            var ziel = (Tuple<Kasten, Schluessel>)grid.Rows[e.RowIndex].Tag;
            // Deferred so the booking dialog opens after the grid's click handling ends; the
            // rebuild after a booking disposes this grid, hence the check.
            BeginInvoke((Action)(() => { if (!grid.IsDisposed) DirektBuchen(ziel.Item1, ziel.Item2); }));
        };
        plan.Controls.Add(grid); grid.ClearSelection();
    }

    /// <summary>
    /// Lazily read when a report is created, so the report follows the table's current row order; a
    /// disposed grid yields no rows.
    /// </summary>
    static IEnumerable<Tuple<Kasten, Schluessel>> Tabellenzeilen(DataGridView grid) {
        if (grid.IsDisposed) return Enumerable.Empty<Tuple<Kasten, Schluessel>>();
        return grid.Rows.Cast<DataGridViewRow>().Select(r => (Tuple<Kasten, Schluessel>)r.Tag);
    }

    /// <summary>
    /// With an ordner callback, a null result, for example a cancelled group choice, skips the
    /// export; without one, Export receives null as the target. Exceptions from creating or
    /// exporting are shown rather than thrown.
    /// </summary>
    void BerichtKnopfe(FlowLayoutPanel leiste, Form owner, Func<Bericht> erstellen, bool liste = false, Func<string> ordner = null) {
        leiste.Controls.Add(Knopf(liste ? "Liste als PDF" : "PDF speichern", 135, () => {
            try { var ziel = ordner == null ? null : ordner(); if (ordner == null || ziel != null) erstellen().Export(owner, ziel); }
            catch (Exception ex) { Fenster.Fehler(ex); }
        }, true));
        leiste.Controls.Add(Knopf(liste ? "Liste drucken" : "Drucken", liste ? 120 : 100, () => { try { erstellen().Drucken(owner); } catch (Exception ex) { Fenster.Fehler(ex); } }));
    }

    /// <summary>
    /// gesamt is the count of lent keys in all boxes, computed by Zeigen; anzeigeTag is refreshed
    /// so the day counts and the overdue checks use today.
    /// </summary>
    void AusleihListe(int gesamt) {
        anzeigeTag = DateTime.Today;
        titel.Text = "Ausgeliehene Schlüssel";
        string q = suche.Text.Trim();
        menue.Controls.Add(Knopf("Zur Kastenansicht", 164, () => Ansicht(false)));
        if (q != "") menue.Controls.Add(Knopf("Filter löschen", 125, suche.Clear));
        menue.Controls.Add(Textfeld("Gelb ab Tag " + daten.GelbAb + "    ·    Rot ab Tag " + daten.RotAb, 240, 36, 9));
        var grid = Tabelle();
        string[] felder = { "Nummer", "Person", "Seit", "Tage", "Bis", "Kasten", "Platz", "Adresse" };
        string[] namen = { "Nummer", "Empfänger", "Ausgeliehen seit", "Tage", "Rückgabe bis", "Kasten", "Haken", "Adresse" };
        int[] breiten = { 72, 100, 139, 58, 115, 114, 103, 110 };
        for (int i = 0; i < felder.Length; i++) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = felder[i], HeaderText = namen[i], MinimumWidth = breiten[i], FillWeight = breiten[i], SortMode = DataGridViewColumnSortMode.Automatic });
        // Cells with no day count show a dash; the integer type keeps numeric sorting.
        var tage = grid.Columns["Tage"]; tage.ValueType = typeof(int); tage.DefaultCellStyle.NullValue = "–"; tage.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter; tage.ToolTipText = "Kalendertage seit der Ausgabe. Heute = 0, gestern = 1.";
        grid.Columns.Add(new DataGridViewButtonColumn { Name = "Aktion", HeaderText = "", Text = "Rückgabe", UseColumnTextForButtonValue = true, MinimumWidth = 100, FillWeight = 100, FlatStyle = FlatStyle.Flat });
        grid.Columns["Aktion"].DefaultCellStyle.BackColor = Gruen; grid.Columns["Aktion"].DefaultCellStyle.ForeColor = Color.White;
        grid.Columns["Aktion"].DefaultCellStyle.SelectionBackColor = Gruen; grid.Columns["Aktion"].DefaultCellStyle.SelectionForeColor = Color.White;
        foreach (var kast in daten.Kaesten)
        foreach (var s in kast.Schluessel.Where(x => x.Unterwegs())) {
            string platz = Kasten.Titel(s.Wand) + " / " + s.Platz;
            // Besides the visible columns, the search also matches the short text, the group names
            // and the raw due date.
            if (string.Join(" ", new[] { kast.Name, s.Nummer, s.Person, s.Seit, s.Adresse, s.Kurztext(), platz, s.Bis, Gruppennamen(s) }).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
            // A blank issue date shows as "Unbekannt", and an overdue due date gets a trailing
            // "!".
            int row = grid.Rows.Add(s.Nummer, s.Person, string.IsNullOrWhiteSpace(s.Seit) ? "Unbekannt" : s.Seit, Ausgabe.Tage(s.Seit, anzeigeTag), s.Bis == "" ? "–" : s.Bis + (s.Ueberfaellig(anzeigeTag) ? "  !" : ""), kast.Name, platz, s.Adresse);
            grid.Rows[row].Tag = Tuple.Create(kast, s);
            var warnung = daten.Farbe(s, anzeigeTag);
            if (s.Ueberfaellig(anzeigeTag)) grid.Rows[row].Cells["Bis"].ToolTipText = "Rückgabetermin überschritten";
            // Every text cell takes the warning colours of the key; the button cell keeps its
            // green.
            foreach (DataGridViewCell zelle in grid.Rows[row].Cells) {
                if (zelle is DataGridViewButtonCell) continue;
                zelle.Style.SelectionBackColor = zelle.Style.BackColor = Warnfarben.Hintergrund(warnung);
                zelle.Style.SelectionForeColor = zelle.Style.ForeColor = Warnfarben.Text(warnung);
            }
            grid.Rows[row].Cells["Aktion"].Style.BackColor = Gruen; grid.Rows[row].Cells["Adresse"].ToolTipText = s.Details();
        }
        int angezeigt = grid.Rows.Count;
        // For example, 3 loans with no search give "3 Ausleihen", and 2 matches give "2 von 3
        // Ausleihen". The overdue figure always counts every box and ignores the search.
        zahlen.Text = gesamt == 0 ? "Aktuell ist kein Schlüssel ausgeliehen." : ((q == "" ? gesamt.ToString() : angezeigt + " von " + gesamt) + (gesamt == 1 ? " Ausleihe" : " Ausleihen") + "   ·   Alle Kästen   ·   " + daten.Kaesten.Sum(k => k.Schluessel.Count(s => s.Ueberfaellig(anzeigeTag))) + " überfällig insgesamt (!)");
        zahlen.Visible = false; statistik.Visible = true;
        BerichtKnopfe(statistik, this, () => Bericht.Ausleihen(daten, Tabellenzeilen(grid), q, anzeigeTag));
        // zahlen itself is hidden here; its text is shown as a label in the statistics row
        // instead.
        statistik.Controls.Add(Textfeld(zahlen.Text, 438, 36, 9));
        // No message is added when there are no loans at all, since the statistics text already
        // says so.
        if (angezeigt == 0) { grid.Dispose(); if (gesamt > 0) plan.Controls.Add(Textfeld("Keine Ausleihe passt zum Suchbegriff.", 500, 42, 10)); return; }
        // The due-date column shows decorated text, so it is compared through the raw due date of
        // the key in the row Tag. The issue-date column compares the parsed cell text. Other
        // columns use the default comparison.
        grid.SortCompare += (o, e) => {
            if (e.Column.Name == "Bis") {
                var zeile1 = (Tuple<Kasten, Schluessel>)grid.Rows[e.RowIndex1].Tag;
                var zeile2 = (Tuple<Kasten, Schluessel>)grid.Rows[e.RowIndex2].Tag;
                e.SortResult = Ausgabe.Zeitpunkt(zeile1.Item2.Bis).CompareTo(Ausgabe.Zeitpunkt(zeile2.Item2.Bis));
                e.Handled = true;
            } else if (e.Column.Name == "Seit") {
                e.SortResult = Ausgabe.Zeitpunkt((string)e.CellValue1).CompareTo(Ausgabe.Zeitpunkt((string)e.CellValue2));
                e.Handled = true;
            }
        };
        // Remembers the user's sort so the next rebuild, for example after a booking or a reload,
        // restores it.
        grid.Sorted += (o, e) => { if (grid.SortedColumn != null) { sortierung = grid.SortedColumn.Name; richtung = grid.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending; } };
        grid.CellContentClick += (o, e) => {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if ((!grid.Columns.Contains("Bearbeiten") || e.ColumnIndex != grid.Columns["Bearbeiten"].Index) && e.ColumnIndex != grid.Columns["Aktion"].Index) return;
            // The Tag is read now, while the row index is still valid for this grid.
            var eintrag = (Tuple<Kasten, Schluessel>)grid.Rows[e.RowIndex].Tag;
            // Rasterzugriff erst nach Beendigung der Klick-Ereignisbehandlung zulassen.
            BeginInvoke((Action)(() => { if (grid.IsDisposed) return; DirektBuchen(eintrag.Item1, eintrag.Item2); }));
        };
        plan.Controls.Add(grid);
        // Reapplies the remembered sort; on first display that is the issue date, ascending.
        grid.Sort(grid.Columns[sortierung], richtung);
        grid.ClearSelection();
    }

    void Kennzahl(string text, Color hintergrund, Color farbe, int breite = 132) { var l = Textfeld(text, breite, 31, 10); l.TextAlign = ContentAlignment.MiddleCenter; l.BackColor = hintergrund; l.ForeColor = farbe; statistik.Controls.Add(l); }

    /// <summary>
    /// The selected box is painted green only in the plan view, so in the table views no box looks
    /// selected. NoPrefix shows &amp; literally.
    /// </summary>
    void ListeZeichnen(object sender, DrawItemEventArgs e) {
        if (e.Index < 0) return;
        using (var brush = new SolidBrush(!ausleihen && !gruppenAnsicht && (e.State & DrawItemState.Selected) != 0 ? Gruen : Blau)) e.Graphics.FillRectangle(brush, e.Bounds);
        var text = e.Bounds; text.X += 12; text.Width -= 16;
        TextRenderer.DrawText(e.Graphics, liste.Items[e.Index].ToString(), liste.Font, text, Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Scales the box plan to the usable width. The scrollbar width is subtracted while no
    /// scrollbar is visible, so the plan still fits once one appears. Adding the scroll offset
    /// keeps the position correct in a scrolled panel: a width of 1000 and a plan of 800 give x =
    /// 100 at the top.
    /// </summary>
    void Anpassen() {
        if (schrank == null) return;
        int breite = Math.Max(1, plan.ClientSize.Width - (plan.VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth));
        schrank.Skalieren(breite, zoom);
        schrank.Location = new Point(Math.Max(0, (breite - schrank.Width) / 2) + plan.AutoScrollPosition.X, plan.AutoScrollPosition.Y);
    }
    /// <summary>
    /// When leaving fit mode, the zoom starts from the plan's current factor, so the first step is
    /// relative to what is shown; for example 1.9 + 0.2 is capped at 2.
    /// </summary>
    void Zoom(float delta) { if (zoom == 0) zoom = schrank.Faktor; zoom = Math.Max(.4f, Math.Min(2, zoom + delta)); Anpassen(); }

    /// <summary>
    /// Adds a date text box with a calendar picker. The calendar stops at today for issue dates and
    /// has no upper limit for due dates. It preselects the current text when that parses inside the
    /// allowed range, and otherwise today. A picked date is written as dd.MM.yyyy regardless of
    /// culture.
    /// </summary>
    static TextBox DatumFeld(Dialog d, string bisher = null, bool frist = false) {
        d.Info(frist ? "Geplante Rückgabe (optional, leer für keine Frist)" : bisher == null ? "Ausgabedatum (leer für heute)" : "Ausgabedatum (leer für unverändert)", 30);
        var z = Zeile(440, 45);
        var feld = new TextBox { Width = 260, Text = bisher ?? "", Margin = new Padding(3, 8, 5, 3) };
        z.Controls.Add(feld);
        z.Controls.Add(Knopf("Kalender öffnen", 164, () => {
            using (var fenster = new Form { Text = frist ? "Geplante Rückgabe wählen" : "Ausgabedatum wählen", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = d.Font }) {
                var kalender = new MonthCalendar { MaxSelectionCount = 1, MaxDate = frist ? DateTimePicker.MaximumDateTime : DateTime.Today, Location = new Point(14, 14), FirstDayOfWeek = Day.Monday };
                DateTime bisherDatum = Ausgabe.Zeitpunkt(feld.Text.Trim()); kalender.SetDate(bisherDatum >= kalender.MinDate && bisherDatum <= kalender.MaxDate ? bisherDatum.Date : DateTime.Today);
                // The picker window is at least 300 pixels wide, with the calendar centred in it.
                int breite = Math.Max(300, kalender.Width + 28); kalender.Left = (breite - kalender.Width) / 2;
                var ok = Knopf("Übernehmen", 136, () => fenster.DialogResult = DialogResult.OK, true);
                var abbruch = Knopf("Abbrechen", 124, () => fenster.DialogResult = DialogResult.Cancel);
                abbruch.Location = new Point(14, kalender.Bottom + 12);
                ok.Location = new Point(breite - 150, abbruch.Top);
                fenster.ClientSize = new Size(breite, ok.Bottom + 14);
                fenster.Controls.AddRange(new Control[] { kalender, abbruch, ok });
                fenster.AcceptButton = ok; fenster.CancelButton = abbruch;
                if (fenster.ShowDialog(d) == DialogResult.OK) feld.Text = kalender.SelectionStart.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
        }));
        d.Inhalt.Controls.Add(z); return feld;
    }

    /// <summary>
    /// One dialog for issuing and for returning, chosen by whether the key is out. Positions are
    /// taken before the booking because Setzen replaces daten. db.Buchen gets the current version
    /// plus the box and key positions, so it works on indexes, not on object references.
    /// </summary>
    void DirektBuchen(Kasten k, Schluessel s) {
        int ki = daten.Kaesten.IndexOf(k), si = k.Schluessel.IndexOf(s);
        bool rueckgabe = s.Unterwegs();
        using (var d = new Dialog(rueckgabe ? "Schlüssel zurücknehmen" : "Schlüssel ausgeben", rueckgabe ? 520 : 620)) {
            d.Inhalt.Controls.Add(Textfeld("Schlüssel " + s.Nummer, 438, 44, 18));
            d.Info(k.Name + "   ·   " + Kasten.Titel(s.Wand) + "   ·   Haken " + s.Platz, 30); d.Info(s.Adresse, 40);
            if (s.Beschreibung.Length > 0) d.Info(s.Beschreibung, 56);
            TextBox person = null, datum = null, bis = null;
            if (rueckgabe) {
                if (s.Bis != "") d.Info("Geplante Rückgabe " + s.Bis + (s.Ueberfaellig(DateTime.Today) ? "  ·  Überfällig" : ""), 30);
                d.Info("Ausgegeben an " + s.Person + (s.Seit.Length > 0 ? "\nSeit " + s.Seit : ""), 58);
            } else {
                person = d.Feld("Ausgabe an", "");
                datum = DatumFeld(d); bis = DatumFeld(d, "", true);
            }
            var protokoll = ProtokollOption(d, rueckgabe);
            SchluesselLinks(d, s);
            // The getter returns negative offsets and the setter expects positive ones, hence the
            // sign flip; the rebuild resets the scroll to the top. On failure the status line is
            // marked and the exception rethrown. The protocol then reads the key at the same
            // positions from the new data.
            d.Aktion(rueckgabe ? "Rückgabe buchen" : "Ausgabe buchen", () => { var position = plan.AutoScrollPosition; try { Setzen(db.Buchen(daten.Version, ki, si, rueckgabe, rueckgabe ? "" : person.Text, rueckgabe ? "" : datum.Text, rueckgabe ? "" : bis.Text)); plan.AutoScrollPosition = new Point(-position.X, -position.Y); } catch { status.ForeColor = Color.DarkRed; status.Text = "Buchung nicht bestätigt. Bitte neu laden und prüfen."; throw; } if (protokoll.Checked) Protokoll(d, daten.Kaesten[ki], daten.Kaesten[ki].Schluessel[si]); }, true);
            if (!rueckgabe) d.AcceptButton = (Button)d.Leiste.Controls[1];
            d.Shown += (o, e) => { if (person != null) person.Focus(); else d.Leiste.Controls[1].Focus(); };
            d.ShowDialog(this);
        }
    }

    /// <summary>
    /// Lists every key on one hook of the selected box. The chosen key is booked only after this
    /// dialog is disposed, so the two dialogs do not nest.
    /// </summary>
    void HakenDialog(int w, int p) {
        var kast = daten.Kaesten[index];
        Schluessel ziel = null;
        using (var d = new Dialog(kast.Name + " · " + Kasten.Titel(w) + " · Haken " + p, 425)) {
            d.Leiste.Controls[0].Text = "Schliessen";
            foreach (var s in kast.Schluessel.Where(x => x.Wand == w && x.Platz == p)) {
                var b = Knopf(s.Nummer + " · " + s.Adresse + " · " + (s.Unterwegs() ? "Rückgabe" : "Ausgabe"), 430, () => { ziel = s; d.Close(); });
                b.Height = 52;
                b.AutoEllipsis = true;
                d.Inhalt.Controls.Add(b);
            }
            // An empty content area means no key is assigned to this hook.
            if (d.Inhalt.Controls.Count == 0) d.Info("Diesem Haken ist kein Schlüssel zugeordnet.", 30);
            d.ShowDialog(this);
        }
        if (ziel != null) DirektBuchen(kast, ziel);
    }

    void SchluesselDialog(Kasten k, Schluessel s, int w, int p) {
        DirektBuchen(k, s);
    }

    /// <summary>
    /// Names follow the order of daten.Gruppen, joined with commas.
    /// </summary>
    string Gruppennamen(Schluessel s) { return string.Join(", ", daten.Gruppen.Where(g => s.Gruppen.Contains(g.Id)).Select(g => g.Name)); }

    void Dokumente(Gruppe gruppe) { DokumenteZeigen(this, gruppe); }

    /// <summary>
    /// Looks the group up again by id in the current data; Single throws if it is missing or
    /// duplicated.
    /// </summary>
    void DokumenteZeigen(Form owner, Gruppe gruppe) {
        string id = gruppe.Id;
        while (true) {
            var aktuell = daten.Gruppen.Single(x => x.Id == id); bool neu = false;
            using (var d = new Dialog("Dokumente · " + aktuell.Name, 525)) {
                d.Leiste.Controls[0].Text = "Schliessen";
                d.Info("Zum Anzeigen eine Datei anklicken. Die App öffnet eine schreibgeschützte Kopie auf diesem PC.", 58);
                try {
                    // A failure to list the documents is shown inside the dialog instead of
                    // closing it.
                    string[] dateien = db.Dokumente(aktuell);
                    d.Info(dateien.Length + " Dokumente", 34);
                    foreach (var pfad in dateien) {
                        var b = Knopf(Path.GetFileName(pfad), 430, () => DateiOeffnen(pfad)); b.AutoEllipsis = true; b.TextAlign = ContentAlignment.MiddleLeft; d.Inhalt.Controls.Add(b);
                    }
                } catch (Exception ex) { d.Info(ex.Message, 75); }
                d.ShowDialog(owner); if (!neu) return;
            }
        }
    }

    void PlanOeffnen(Gruppe g) { try { DateiOeffnen(db.PlanPfad(g)); } catch (Exception ex) { Fenster.Fehler(ex); } }

    /// <summary>
    /// Each copy gets its own folder named by a new GUID, so files with the same name never collide
    /// and each keeps its name. The path is registered before copying so that cleanup also covers a
    /// partly created copy. The read-only attribute discourages editing the copy.
    /// </summary>
    string Lesekopie(string quelle) {
        string ordner = Path.Combine(Path.GetTempPath(), "Schluesselkasten-Ansicht", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        string ziel = Path.Combine(ordner, Path.GetFileName(quelle));
        kopien.Add(ziel);
        File.Copy(quelle, ziel, false);
        File.SetAttributes(ziel, File.GetAttributes(ziel) | FileAttributes.ReadOnly);
        return ziel;
    }
    /// <summary>
    /// Each copy's read-only attribute is cleared first because File.Delete refuses read-only
    /// files, then its now empty folder is removed. Files still open in a viewer raise an error and
    /// are reported once at the end.
    /// </summary>
    void KopienEntfernen() {
        bool gesperrt = false;
        foreach (var datei in kopien) {
            try { if (File.Exists(datei)) { File.SetAttributes(datei, File.GetAttributes(datei) & ~FileAttributes.ReadOnly); File.Delete(datei); } Directory.Delete(Path.GetDirectoryName(datei), false); }
            catch (IOException) { gesperrt = true; } catch (UnauthorizedAccessException) { gesperrt = true; }
        }
        kopien.Clear();
        if (gesperrt) MessageBox.Show("Einige lokale Ansichtskopien konnten nicht entfernt werden. Schliesse die Dokumente und prüfe den Ordner " + Path.Combine(Path.GetTempPath(), "Schluesselkasten-Ansicht"), "Schlüsselkasten");
    }

    /// <summary>
    /// The file must exist and have an extension on the list. The extension is lower-cased, so .PDF
    /// matches. The copy opens with the application Windows associates with it.
    /// </summary>
    void DateiOeffnen(string pfad) {
        try {
            if (!File.Exists(pfad)) throw new IOException("Datei nicht gefunden: " + pfad); string endung = Path.GetExtension(pfad).ToLowerInvariant();
            bool anzeigbar = new[] { ".pdf", ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif", ".webp", ".xlsx", ".docx", ".ods", ".odt", ".odp", ".dwg", ".dxf", ".txt", ".pptx", ".csv", ".rtf", ".doc", ".xls", ".ppt" }.Contains(endung);
            if (!anzeigbar) throw new IOException("Für diesen Dateityp ist keine Ansicht eingerichtet. Bitte die Verwaltung um eine PDF-Version bitten.");
            pfad = Lesekopie(pfad);
            Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
        } catch (Exception ex) { Fenster.Fehler(ex); }
    }

    /// <summary>
    /// Returns "" when the key has no group, the only group's id when there is one, and otherwise
    /// asks the user. Null means cancelled, and callers then skip the protocol or the export.
    /// </summary>
    string Zielgruppe(Form owner, Schluessel s) {
        var r = daten.Gruppen.Where(g => s.Gruppen.Contains(g.Id)).OrderBy(g => g.Name).ToArray();
        if (r.Length == 0) return "";
        if (r.Length == 1) return r[0].Id;
        using (var d = new Dialog("Gruppe für die PDF-Ablage", 230)) {
            d.Info("In welcher Gruppe soll das Protokoll abgelegt werden?", 52);
            var auswahl = new ComboBox { Width = 430, DropDownStyle = ComboBoxStyle.DropDownList };
            auswahl.Items.AddRange(r); auswahl.SelectedIndex = 0;
            d.Inhalt.Controls.Add(auswahl);
            d.Aktion("Übernehmen", () => { }, true);
            return d.ShowDialog(owner) == DialogResult.OK ? ((Gruppe)auswahl.SelectedItem).Id : null;
        }
    }

    /// <summary>
    /// Checked by default only when a tablet is paired, because then the protocol is also sent to
    /// the tablet.
    /// </summary>
    CheckBox ProtokollOption(Dialog d, bool ausgeliehen) {
        bool netz = File.Exists(TabletDatei);
        var option = new CheckBox { Width = 435, Height = 36, Checked = netz, Text = (ausgeliehen ? "Rückgabeprotokoll" : "Übergabeprotokoll") + (netz ? " automatisch ans Tablet senden" : " nach der Buchung öffnen") };
        d.Inhalt.Controls.Add(option); return option;
    }

    /// <summary>
    /// Runs after a booking or from a key dialog. It picks the storage group, builds the report
    /// once, and offers PDF, print and tablet signing. It returns true only when the tablet reports
    /// a stored PDF, and then reloads the data. Any error is reported with the note that the
    /// booking itself stays.
    /// </summary>
    bool Protokoll(Form owner, Kasten k, Schluessel s) {
        try {
            string gruppe = Zielgruppe(owner, s);
            if (gruppe == null) return false;
            Bericht bericht = Bericht.Uebergabe(k, s);
            // The key's state after the booking chooses the title: still out means an issue
            // protocol, otherwise a return protocol.
            using (var d = new Dialog(s.Unterwegs() ? "Übergabeprotokoll" : "Rückgabeprotokoll", 380)) {
                d.Leiste.Controls[0].Text = "Schliessen";
                d.Info("Schlüssel " + s.Nummer + "   ·   " + (s.Unterwegs() ? s.Person : "Rückgabe " + s.ZurueckAm + " · Ausleihe an " + s.ZurueckVon), 55);
                d.Info("Für die Unterschrift auf Papier direkt drucken.", 44);
                BerichtKnopfe(d.Leiste, d, () => bericht, false, () => db.Zielordner(k.Name, s, gruppe));
                if (TabletAnzeige(d, owner, k, s, bericht, gruppe)) { Laden(true); return true; }
            }
        } catch (Exception ex) { Fenster.Fehler(new Exception("Die Buchung bleibt bestehen. Das Protokoll konnte nicht geöffnet werden. " + ex.Message)); }
        return false;
    }

    void SchluesselLinks(Dialog d, Schluessel s) {
        // The protocol button appears only for a key that is out or has a recorded return; the key
        // dialog closes once the protocol has been stored.
        if (s.Unterwegs() || s.ZurueckAm != "") d.Inhalt.Controls.Add(Knopf(s.Unterwegs() ? "Übergabeprotokoll" : "Letztes Rückgabeprotokoll", 260, () => { if (Protokoll(d, daten.Kaesten.First(x => x.Schluessel.Contains(s)), s)) d.Close(); }));
        d.Inhalt.Controls.Add(Knopf("Historie anzeigen", 218, () => {
            string[] zeilen = s.Historie.Count == 0 ? new[] { "Noch keine Buchungen für diesen Schlüssel." } : s.Historie.ToArray();
            // Speicher.Beleg turns a history line into a receipt path or null; only non-null
            // results are offered.
            string[] belege = zeilen.Select(Speicher.Beleg).Where(x => x != null).ToArray();
            using (var h = new Dialog("Historie · Schlüssel " + s.Nummer + " · Nur lesen", 520)) {
                h.Width = 890; h.Leiste.Controls[0].Text = "Schliessen";
                h.Info(s.Unterwegs() ? "Aktuell ausgeliehen an " + s.Person + " seit " + s.Seit : "Aktuell im Kasten", 42);
                if (belege.Length > 0) {
                    h.Height += 66;
                    var z = Zeile(820, 46);
                    var auswahl = new ComboBox { Width = 560, DropDownStyle = ComboBoxStyle.DropDownList };
                    auswahl.Items.AddRange(belege.Select(x => Path.GetFileName(x) + "   ·   " + x).ToArray());
                    auswahl.SelectedIndex = 0; z.Controls.Add(auswahl);
                    // The receipt path is taken relative to the folder that contains the data
                    // file, and the combo index matches the array index because both come from
                    // belege.
                    z.Controls.Add(Knopf("Unterschriebene PDF öffnen", 240, () => DateiOeffnen(Path.Combine(Path.GetDirectoryName(db.Datei), belege[auswahl.SelectedIndex]))));
                    h.Inhalt.Controls.Add(z);
                }
                h.Inhalt.Controls.Add(new TextBox { Width = 820, Height = 340, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Lines = zeilen });
                // The report is built when a button is pressed, and the box is found by searching
                // for the key.
                Func<Bericht> erstellen = () => { var kasten = daten.Kaesten.First(x => x.Schluessel.Contains(s)); string titel = kasten.Name + "   ·   " + Kasten.Titel(s.Wand) + "   ·   Haken " + s.Platz; string kopfzeile = s.Unterwegs() ? "Ausgeliehen an " + s.Person + " seit " + s.Seit + (s.Bis == "" ? "" : "   ·   Rückgabe bis " + s.Bis) : "Im Kasten"; return Bericht.Historie(s.Nummer, titel, new[] { s.Adresse, s.Beschreibung, kopfzeile }, s.Historie); };
                BerichtKnopfe(h.Leiste, h, erstellen, false, () => { string gruppe = Zielgruppe(h, s); return gruppe == null ? null : db.Zielordner(daten.Kaesten.First(x => x.Schluessel.Contains(s)).Name, s, gruppe); });
                h.ShowDialog(d);
            }
        }));
        // Each group of the key gets a plan button, or just a label when it has no plan, and also
        // a documents button when it has a folder.
        foreach (var g in daten.Gruppen.Where(x => s.Gruppen.Contains(x.Id))) {
            if (g.Plan == "") d.Info("Gruppe · " + g.Name, 30);
            else d.Inhalt.Controls.Add(Knopf("Schliessplan öffnen · " + g.Name, 430, () => PlanOeffnen(g)));
            if (g.Ordner != "") d.Inhalt.Controls.Add(Knopf("Dokumente · " + g.Name, 430, () => DokumenteZeigen(d, g)));
        }
    }

    static string TabletDatei { get { return Path.Combine(Path.GetDirectoryName(config), "Tablet.dat"); } }
    /// <summary>
    /// Decrypts the pairing file for the current Windows user and splits it into address and key,
    /// the format written by speichern in TabletEinrichten.
    /// </summary>
    static string[] Verbindung() { return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TabletDatei), null, DataProtectionScope.CurrentUser)).Split('|'); }

    /// <summary>
    /// Pairing dialog for the tablet. Picking an address, or pressing the QR button, disposes any
    /// previous pairing and starts a new Kopplung. A 220 ms timer then polls it: status text, QR
    /// image, when the PIN field is enabled, and storing the pairing after a scan. On close, the
    /// timer stops and the pairing and image are disposed.
    /// </summary>
    void TabletEinrichten() {
        try {
        using (var d = new Dialog("Tablet verbinden", 665))
        using (var auffrischung = new System.Windows.Forms.Timer { Interval = 220 }) {
            var gespeichert = File.Exists(TabletDatei) ? Verbindung() : null;
            d.Leiste.Controls[0].Text = "Schliessen";
            d.Info(gespeichert == null ? "PC-Adresse im Tablet-Netz wählen." : "Eingerichtet für " + gespeichert[0] + ". Eine neue Kopplung ersetzt die bisherige.", 48);
            var ip = new ComboBox { Width = 430, DropDownStyle = ComboBoxStyle.DropDownList };
            // Only IPv4 addresses of this PC are offered.
            foreach (IPAddress a in Dns.GetHostAddresses(Dns.GetHostName()).Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)) ip.Items.Add(a.ToString());
            if (gespeichert != null) ip.SelectedItem = gespeichert[0];
            if (ip.SelectedIndex < 0 && ip.Items.Count > 0) ip.SelectedIndex = 0;
            d.Inhalt.Controls.Add(ip);
            Kopplung paar = null; string adresse = null;
            var bild = new PictureBox { Width = 430, Height = 250, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
            var status = Textfeld("", 430, 75, 10); var pin = new TextBox { Width = 120, MaxLength = 4, Enabled = false };
            // Stores the address and key in the form "address|key", encrypted so only the same
            // Windows user can read it.
            Action<string> speichern = key => { Directory.CreateDirectory(Path.GetDirectoryName(TabletDatei)); File.WriteAllBytes(TabletDatei, ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(adresse + "|" + key), null, DataProtectionScope.CurrentUser)); };
            // Disposes the old QR bitmap after detaching it, so the picture box never draws a
            // disposed image.
            Action leeren = () => { if (bild.Image != null) { var alt = bild.Image; bild.Image = null; alt.Dispose(); } };
            Action starten = () => { try { if (ip.SelectedIndex < 0) throw new IOException("Kein lokales IPv4-Netzwerk gefunden."); if (paar != null) paar.Dispose(); paar = null; leeren(); pin.Clear(); adresse = ip.Text; paar = new Kopplung(IPAddress.Parse(adresse)); status.Text = "Kopplung wird vorbereitet …"; } catch (Exception ex) { status.Text = ex.Message; } };
            d.Inhalt.Controls.Add(Knopf("QR-Code anzeigen / neu starten", 425, starten, true));
            d.Inhalt.Controls.Add(bild); d.Inhalt.Controls.Add(status);
            d.Info("Ohne Kamera hier den vierstelligen Code vom Tablet eingeben.", 44);
            var z = Zeile(435, 50);
            z.Controls.Add(pin);
            var verbinden = Knopf("Verbinden", 150, () => { try { paar.Bestaetigen(pin.Text, speichern); } catch (Exception ex) { Fenster.Fehler(ex); } }); z.Controls.Add(verbinden); d.Inhalt.Controls.Add(z);
            d.Info("Der QR-Code gilt zwei Minuten. Nur dem gewünschten Tablet zeigen.", 48);
            d.Leiste.Controls.Add(Knopf("Deaktivieren", 125, () => { try { File.Delete(TabletDatei); d.Close(); } catch (Exception ex) { Fenster.Fehler(ex); } }));
            ip.SelectedIndexChanged += (o, e) => starten();
            auffrischung.Tick += (o, e) => {
                // The PIN can be entered only while the pairing is ready and no scan has happened.
                pin.Enabled = verbinden.Enabled = paar != null && paar.Bereit && !paar.Gescannt;
                if (paar == null) return;
                status.Text = paar.Status;
                // The QR code is hidden once the pairing is connected or ready, or the status
                // mentions expiry or a wrong code; otherwise it is created once from paar.QR.
                if (paar.Verbunden || paar.Bereit || status.Text.Contains("abgelaufen") || status.Text.Contains("falsch")) leeren();
                else if (bild.Image == null && paar.QR != null) bild.Image = TabletQr.Bild(paar.QR);
                if (paar.Gescannt && paar.Bereit) { try { paar.ScanSpeichern(speichern); } catch (Exception ex) { paar.Dispose(); Fenster.Fehler(ex); } }
            };
            // An existing pairing is not replaced automatically; a new pairing starts only on
            // request.
            if (gespeichert == null) starten(); else status.Text = "Zum Koppeln eines neuen Tablets oben den QR-Code anzeigen.";
            auffrischung.Start();
            try { d.ShowDialog(this); } finally { auffrischung.Stop(); if (paar != null) paar.Dispose(); leeren(); }
        }
        } catch (Exception ex) { Fenster.Fehler(ex); }
    }

    /// <summary>
    /// With a paired tablet, it starts a TabletDienst that sends the report and stores the returned
    /// PDF through the storage captured now. The status text is refreshed every 300 ms. Closing
    /// before the tablet has stored the PDF needs confirmation. The return value says whether the
    /// tablet stored it.
    /// </summary>
    bool TabletAnzeige(Dialog h, Form owner, Kasten k, Schluessel s, Bericht bericht, string gruppe) {
        var info = Textfeld("Für die automatische Unterschrift zuerst links «Tablet verbinden» wählen. Alternativ die PDF manuell auf das Tablet übertragen.", 440, 146, 10);
        h.Inhalt.Controls.Add(info);
        TabletDienst dienst = null;
        using (var auffrischung = new System.Windows.Forms.Timer { Interval = 300 }) {
        if (File.Exists(TabletDatei)) {
            try {
                var v = Verbindung();
                var speicher = db;
                // The callback captures this local copy of db instead of the field.
                dienst = new TabletDienst(IPAddress.Parse(v[0]), v[1], bericht.Inhalt(), pdf => speicher.Ablegen(k.Name, s, bericht.Dateiname, pdf, gruppe));
                Action status = () => info.Text = "Tablet · " + v[0] + "   |   TCP " + TabletDienst.Port + "\n" + dienst.Meldung;
                status(); auffrischung.Tick += (o, e) => status(); auffrischung.Start();
                h.FormClosing += (o, e) => { if (dienst.Ablage == null && !Ja("Noch keine bestätigte Ablage. Übertragung beenden? Die Buchung bleibt bestehen.")) e.Cancel = true; };
            } catch (Exception ex) { info.Text = "Tablet nicht erreichbar. Bitte unter «Tablet verbinden» die Adresse prüfen und andere Protokollfenster schliessen.\n" + ex.Message; }
        }
        try { h.ShowDialog(owner); } finally { auffrischung.Stop(); if (dienst != null) dienst.Dispose(); }
        return dienst != null && dienst.Ablage != null;
        }
    }
}
