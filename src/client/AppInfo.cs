using System.IO;

namespace Velralin.Desktop;

/// <summary>
/// Was alle Teile über das Programm wissen müssen: Namen, Version, Server,
/// Datenordner und Protokoll.
/// </summary>
public static class AppInfo {
    /// <summary>Name des Autostart-Eintrags, des Mutex und des Ereignisses.</summary>
    public const string AppId = "Velralin.Desktop";

    public const string DisplayName = "Velralin";

    public static readonly string Version =
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Der Velralin-Server ohne Schrägstrich am Ende; VELRALIN_SERVER setzt einen anderen.</summary>
    public static readonly string ServerUrl =
        (Environment.GetEnvironmentVariable("VELRALIN_SERVER") is { Length: > 0 } s ? s : "https://velralin.app").TrimEnd('/');

    public static readonly Uri Server = new(ServerUrl + "/");

    public static readonly string DataDir = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velralin")).FullName;

    /// <summary>Hängt eine Zeile mit Zeitstempel an das Protokoll an – wirft nie.</summary>
    public static void Log(string text) {
        try {
            File.AppendAllText(Path.Combine(DataDir, "velralin.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
        } catch (Exception) { }
    }
}
