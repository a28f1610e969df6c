/*
 * Finds the sample data folder by walking up from the test binaries, and gives each test its own
 * copy in the temp directory.
 */
using System;
using System.IO;
using Xunit;

// Buchungen, Benutzername und Fenster teilen statischen Zustand; die Tests laufen deshalb nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Daten {
    public static string Beispiel {
        get {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "Datenordner"))) d = d.Parent;
            return Path.Combine(d.FullName, "stubs", "Datenordner");
        }
    }

    // Eine Kopie des Beispielordners, da Buchungen hineinschreiben.
    public static string Kopie() {
        // A new GUID-named folder on every call keeps the copies apart.
        string quelle = Beispiel, ziel = Path.Combine(Path.GetTempPath(), "Schluesselraum-Test", Guid.NewGuid().ToString("N"));
        foreach (var datei in Directory.GetFiles(quelle, "*", SearchOption.AllDirectories)) {
            // Cutting off the source path and its separator leaves the relative path. Only files
            // are copied, so empty folders are not recreated.
            string neu = Path.Combine(ziel, datei.Substring(quelle.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(neu));
            File.Copy(datei, neu);
        }
        return ziel;
    }
}
