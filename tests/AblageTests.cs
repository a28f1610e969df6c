/*
 * Checks how Speicher maps groups and keys onto folders in a copied data folder. It covers a
 * group's plan folder and plan file, the listing of group documents, the folder for each key's
 * handover records, and reading a record path back out of a history line. Each test works on its
 * own fresh copy, so the files it creates or deletes never touch the sample folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class AblageTests {
    [Fact]
    public void DokumenteUndSchliessplan() {
        string ordner = Daten.Kopie();
        var speicher = new Speicher(ordner);
        var b = speicher.Laden();
        // In the sample data only the first group has a folder and a plan. The second has neither,
        // and the last assertions depend on that.
        Gruppe nord = b.Gruppen[0], technik = b.Gruppen[1];
        string gruppenordner = Path.Combine(ordner, "Schliessplaene", "Gruppe_Hausverwaltung Nord_3f2a9c1e");
        Assert.Equal(gruppenordner, speicher.PlanOrdner(nord));
        Assert.Equal(Path.Combine(gruppenordner, "Schliessplan.pdf"), speicher.PlanPfad(nord));
        Assert.True(File.Exists(speicher.PlanPfad(nord)));

        File.WriteAllText(Path.Combine(gruppenordner, "Dokumente", "anlage.txt"), "a");
        File.WriteAllText(Path.Combine(gruppenordner, "Dokumente", "Zeichnung.pdf"), "z");
        Directory.CreateDirectory(Path.Combine(gruppenordner, "Dokumente", "Archiv"));
        // Only files count as documents, so the Archiv subfolder is left out. The expected order
        // ignores case: an ordinal sort would put anlage.txt last, after Zeichnung.pdf.
        Assert.Equal(new[] { "anlage.txt", "Hausordnung.txt", "Zeichnung.pdf" }, speicher.Dokumente(nord).Select(Path.GetFileName));
        Directory.Delete(Path.Combine(gruppenordner, "Dokumente"), true);
        // A missing Dokumente folder gives an empty list, but a missing group folder throws.
        Assert.Empty(speicher.Dokumente(nord));
        Directory.Delete(gruppenordner, true);
        Assert.Throws<DirectoryNotFoundException>(() => speicher.Dokumente(nord));

        // A group with no folder gives an empty document list, while PlanOrdner and PlanPfad throw
        // with a message for it.
        Assert.Empty(speicher.Dokumente(technik));
        Assert.Equal("Für diese Gruppe wurde noch kein Ordner angelegt.", Assert.Throws<Exception>(() => speicher.PlanOrdner(technik)).Message);
        Assert.Equal("Für diese Gruppe ist kein Schliessplan hinterlegt.", Assert.Throws<Exception>(() => speicher.PlanPfad(technik)).Message);
    }

    [Fact]
    public void ProtokollordnerUndBelege() {
        string ordner = Daten.Kopie();
        var speicher = new Speicher(ordner);
        var b = speicher.Laden();
        var k = b.Kaesten[0];
        string nord = b.Gruppen[0].Id, technik = b.Gruppen[1].Id;
        // The key folder name is built as Key_, then the key number, then the box name, then ten
        // hex digits. It sits in the Schluessel folder below the group folder.
        string ziel = speicher.Zielordner(k.Name, k.Schluessel[0], nord);
        Assert.Matches("^Key_101_Hauptkasten_[0-9A-F]{10}$", Path.GetFileName(ziel));
        Assert.Equal(Path.Combine(ordner, "Schliessplaene", "Gruppe_Hausverwaltung Nord_3f2a9c1e", "Schluessel"), Path.GetDirectoryName(ziel));
        // The hex suffix also depends on the box name, so the same key passed with another box
        // gets a different folder.
        Assert.NotEqual(ziel, speicher.Zielordner(b.Kaesten[1].Name, k.Schluessel[0], nord));
        // An empty group id files the key under Ohne_Gruppe.
        string ohne = speicher.Zielordner(k.Name, k.Schluessel[4], "");
        Assert.Equal(Path.Combine(ordner, "Schliessplaene", "Ohne_Gruppe", "Schluessel"), Path.GetDirectoryName(ohne));
        // The group id must match the key's own group assignment. A key in one group is refused
        // for another group, and a key with no group (index 4) is refused for any group.
        Assert.Equal("Gruppenzuordnung bitte neu laden.", Assert.Throws<IOException>(() => speicher.Zielordner(k.Name, k.Schluessel[0], technik)).Message);
        Assert.Equal("Gruppenzuordnung bitte neu laden.", Assert.Throws<IOException>(() => speicher.Zielordner(k.Name, k.Schluessel[4], nord)).Message);

        // Beleg reads the record path from the end of a history line. The two accepted examples
        // are a signed handover in a key folder and a return record under Uebergabeprotokolle with
        // year and month folders.
        const string Zeile = "15.12.2026 10:00 +01:00   ·   202   ·   Übergabe unterschrieben von Eva Roth   ·   Anna · PDF ";
        string rel = "Schliessplaene/Ohne_Gruppe/Schluessel/" + Path.GetFileName(ohne) + "/Uebergabe-2026-12-15-0123456789AB-signiert.pdf";
        Assert.Equal(rel, Speicher.Beleg(Zeile + rel));
        Assert.Equal("Uebergabeprotokolle/2026/12/Rueckgabe-2026-12-15-0123456789AB.pdf", Speicher.Beleg(Zeile + "Uebergabeprotokolle/2026/12/Rueckgabe-2026-12-15-0123456789AB.pdf"));
        // Beleg returns null for each rejected path. They step out with .. using forward or back
        // slashes, add a second extension, or use a record name other than Uebergabe or Rueckgabe.
        foreach (string falsch in new[] {
                "../Uebergabeprotokolle/2026/12/Uebergabe-2026-12-15-0123456789AB.pdf",
                "Schliessplaene/Gruppe_x/../../Schluessel/Key_1/Uebergabe-2026-12-15-0123456789AB.pdf",
                "Schliessplaene/Ohne_Gruppe/Schluessel/Key_1\\..\\..\\Uebergabe-2026-12-15-0123456789AB.pdf",
                "Schliessplaene/Ohne_Gruppe/Schluessel/Key_1/Uebergabe-2026-12-15-0123456789AB.pdf.exe",
                "Schliessplaene/Ohne_Gruppe/Schluessel/Key_1/Bericht-2026-12-15-0123456789AB.pdf" })
            Assert.Null(Speicher.Beleg(Zeile + falsch));
    }
}
