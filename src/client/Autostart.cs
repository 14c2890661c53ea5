using System.IO;

using Microsoft.Win32;

namespace Velralin.Desktop;

/// <summary>
/// Mit Windows starten – pro Benutzer, ohne Administratorrechte.
/// </summary>
public static class Autostart {
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string ExePath => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "Velralin.exe");

    public static bool IsEnabled {
        get {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(AppInfo.AppId) is string;
        }
    }

    public static void Apply(bool enabled) {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (enabled) key.SetValue(AppInfo.AppId, $"\"{ExePath}\" --tray");
        else key.DeleteValue(AppInfo.AppId, throwOnMissingValue: false);
    }

    /// <summary>
    /// Beim allerersten Start die Standard-Einstellung für Autostart setzen,
    /// danach einen vorhandenen Eintrag auf den aktuellen Pfad auffrischen.
    /// </summary>
    public static void Repair() {
        try {
            var marker = Path.Combine(AppInfo.DataDir, "autostart-eingerichtet");
            if (!File.Exists(marker)) {
                // Erster Start: Standard greift, sobald wirklich installiert.
                if (new Velopack.UpdateManager(new Velopack.Sources.SimpleWebSource(AppInfo.ServerUrl + "/desktop/updates/")).IsInstalled)
                    Apply(true);
                File.WriteAllText(marker, DateTime.Now.ToString("O"));
            }
            // Nach einem Update steht womöglich noch der alte Pfad im Lauf-Eintrag –
            // still neu schreiben, wenn Velralin dort eingetragen ist.
            else if (IsEnabled) Apply(true);
        }
        catch (Exception e) { AppInfo.Log("Autostart nicht eingerichtet: " + e.Message); }
    }
}
