using System.IO;
using System.Threading;

namespace Velralin.Desktop;

/// <summary>
/// Nur eine Kopie darf laufen. Die zweite Kopie holt die erste nach vorn,
/// statt ein zweites Fenster aufzumachen.
/// </summary>
public static class SingleInstance {
    public static readonly string MutexName =
        AppInfo.AppId + ".SingleInstance." + Environment.UserName;

    private static readonly string EventName =
        AppInfo.AppId + ".ShowWindow." + Environment.UserName;

    private static string UrlFile => Path.Combine(AppInfo.DataDir, "oeffne.txt");

    /// <summary>
    /// Holt die bereits laufende Kopie nach vorn. Eine mitgegebene Adresse
    /// wird vorher in einer Datei abgelegt, die die erste Kopie dann liest.
    /// </summary>
    public static void SignalFirstInstance(string? url = null) {
        // Erst ablegen, dann das Ereignis setzen: Wartet schon jemand darauf
        // und sieht die Datei nicht, läuft die Anzeige ohne oeffne.txt auf.
        if (url is not null) {
            try { File.WriteAllText(UrlFile, url); } catch (Exception) { }
        }
        try {
            using var evt = EventWaitHandle.OpenExisting(EventName);
            evt.Set();
        } catch (WaitHandleCannotBeOpenedException) {
            // Keine erste Kopie erreichbar.
        }
    }

    /// <summary>Was eine wartende zweite Kopie hereingereicht hat.</summary>
    public static string? TakeUrl() {
        try {
            var path = UrlFile;
            if (!File.Exists(path)) return null;
            var url = File.ReadAllText(path).Trim();
            File.Delete(path);
            return url.StartsWith('/') ? url : null;
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Hört auf das Ereignis und ruft show auf einem Hintergrund-Thread auf –
    /// der Aufrufer wechselt selbst auf den UI-Thread.
    /// </summary>
    public static void Listen(Action show) {
        var evt = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        new Thread(() => {
            while (evt.WaitOne()) show();
        }) { IsBackground = true, Name = "Velralin.SingleInstance" }.Start();
    }
}
