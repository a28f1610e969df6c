/*
 * Builds the shared look and control factories for the program's WinForms masks, plus a dialog
 * that stacks content top-down above a bottom button bar. Fenster sets font, colours, centring and
 * DPI scaling in its constructor, and its static helpers create labels, flat buttons, rows and
 * message boxes with that same styling. Dialog fills the form with Inhalt, docks Leiste at the
 * bottom and puts a cancel button there first. Each button added through Aktion runs its action,
 * then closes with OK, or shows the error and keeps the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Gemeinsamer Rahmen für alle Masken dieser Software.
class Fenster : Form
{
    protected static Color Blau = Color.FromArgb(26, 51, 76), Gruen = Color.FromArgb(0, 107, 96),
        Hell = Color.FromArgb(242, 246, 249), Gold = Color.FromArgb(255, 228, 177);

    protected Fenster()
    {
        Font = new Font("Segoe UI", 10);
        ForeColor = Blau;
        BackColor = Hell;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    /// <summary>
    /// Text only turns bold above 11 pt, so size 12 gives a bold heading and the default 10 stays
    /// regular. With UseMnemonic off, an ampersand shows as written, and AutoEllipsis cuts text
    /// that overflows the fixed size.
    /// </summary>
    protected static Label Textfeld(string t, int w, int h, float size = 10)
    {
        return new Label {
            Text = t,
            Width = w,
            Height = h,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            UseMnemonic = false,
            Font = new Font("Segoe UI", size, size > 11 ? FontStyle.Bold : FontStyle.Regular)
        };
    }

    protected static Button Knopf(string t, int w, Action a, bool aktiv = false)
    {
        var b = new Button {
            Text = t,
            Width = w,
            Height = 37,
            FlatStyle = FlatStyle.Flat,
            BackColor = aktiv ? Gruen : Color.White,
            ForeColor = aktiv ? Color.White : Blau,
            Cursor = Cursors.Hand,
            UseMnemonic = false
        };
        b.FlatAppearance.BorderColor = aktiv ? Gruen : Color.FromArgb(208, 220, 228);
        // The caller's parameterless action runs on every click, and any exception it throws is
        // not caught here.
        b.Click += (o, e) => a();
        return b;
    }

    protected static FlowLayoutPanel Zeile(int w, int h)
    {
        return new FlowLayoutPanel {
            Width = w,
            Height = h,
            WrapContents = false,
            Margin = Padding.Empty
        };
    }

    /// <summary>
    /// The default button is No, so pressing Enter declines.
    /// </summary>
    protected static bool Ja(string t)
    {
        return MessageBox.Show(t, "Schlüsselverwaltung", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
            == DialogResult.Yes;
    }

    /// <summary>
    /// GetBaseException shows the innermost cause, so a wrapped failure reports its inner message.
    /// </summary>
    protected static void Fehler(Exception e)
    {
        MessageBox.Show(e.GetBaseException().Message, "Schlüsselverwaltung",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}

// Ein Dialog; der Inhalt steht in „Inhalt“, ein Klick auf eine Schaltfläche in der Leiste
// führt die Aktion aus und schließt den Dialog erst, wenn sie gelingt.
class Dialog : Fenster
{
    public FlowLayoutPanel Inhalt = new FlowLayoutPanel {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        Padding = new Padding(15),
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false
    };
    public FlowLayoutPanel Leiste = Zeile(470, 55);

    public Dialog(string titel, int h)
    {
        Text = titel;
        ClientSize = new Size(500, h);
        MinimumSize = new Size(520, 300);
        StartPosition = FormStartPosition.CenterParent;
        Leiste.Dock = DockStyle.Bottom;
        Leiste.Padding = new Padding(15, 4, 0, 0);
        // Inhalt is added before Leiste so the bottom bar is docked first and the fill panel takes
        // only the space left above it.
        Controls.Add(Inhalt);
        Controls.Add(Leiste);
        Button a = Knopf("Abbrechen", 108, Close, false);
        Leiste.Controls.Add(a);
        // As CancelButton, this button is pressed by Esc.
        CancelButton = a;
    }

    public void Info(string t, int h = 30) { Inhalt.Controls.Add(Textfeld(t, 440, h, 10)); }

    /// <summary>
    /// Returns the text box so the caller's action can read its Text when a button is clicked.
    /// </summary>
    public TextBox Feld(string t, string v)
    {
        Info(t, 30);
        var x = new TextBox { Width = 434, Text = v };
        Inhalt.Controls.Add(x);
        return x;
    }

    /// <summary>
    /// A failing action leaves the dialog open with its inputs, so the user can correct them and
    /// click again.
    /// </summary>
    public void Aktion(string t, Action a, bool aktiv = true)
    {
        Action va = delegate {
            try {
                a();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception e) {
                Fehler(e);
            }
        };
        Leiste.Controls.Add(Knopf(t, 150, va, aktiv));
    }
}
