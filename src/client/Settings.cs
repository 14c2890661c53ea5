using System.IO;
using System.Text.Json;

namespace Velralin.Desktop;

/// <summary>
/// Die beiden Schalter aus dem Infobereich, als JSON im Datenordner.
/// </summary>
public sealed class Settings {
    private static string Pfad => Path.Combine(AppInfo.DataDir, "einstellungen.json");

    public bool NichtStoeren { get; set; }

    /// <summary>Schließen legt das Fenster in den Infobereich, damit Mitteilungen ankommen.</summary>
    public bool CloseToTray { get; set; } = true;

    /// <summary>Fehlt die Datei oder ist sie kaputt, gelten die Standardwerte.</summary>
    public static Settings Load() {
        try {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Pfad)) ?? new Settings();
        } catch (Exception) {
            return new Settings();
        }
    }

    public void Save() {
        try {
            File.WriteAllText(Pfad, JsonSerializer.Serialize(this));
        } catch (Exception e) { AppInfo.Log("Einstellungen nicht gespeichert: " + e.Message); }
    }
}
