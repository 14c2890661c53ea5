using System.Threading;
using System.Windows;
using System.Windows.Threading;

using Velopack;

namespace Velralin.Desktop;

public static class Program {
    /// <summary>
    /// Velopack muss zuerst laufen – installieren, deinstallieren, beim
    /// Deinstallieren den Autostart entfernen. Danach sorgt der einzige zulässige Mutex
    /// dafür, dass kein zweites Fenster aufgeht: Wer schon läuft, bekommt per
    /// benanntem Ereignis den Befehl, sich zu zeigen, und beendet sich.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) {
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => { try { Autostart.Apply(false); } catch { } Toasts.Aufraeumen(); })
            .SetAutoApplyOnStartup(false)
            .SetArgs(args)
            .Run();

        using var mutex = new Mutex(false, SingleInstance.MutexName);
        bool erste;
        try {
            // Beim Update wartet der Neue, bis der Alte wirklich weg ist.
            erste = mutex.WaitOne(args.Contains("--restart") ? TimeSpan.FromSeconds(15) : TimeSpan.Zero);
        } catch (AbandonedMutexException) {
            erste = true;
        }

        var stelle = Array.IndexOf(args, "--oeffne");
        string? url = stelle >= 0 && stelle + 1 < args.Length && args[stelle + 1].StartsWith('/')
            ? args[stelle + 1]
            : null;

        if (!erste) {
            // Das Ereignis des Vorhandenen holt ihn nach vorn – auch aus dem Infobereich.
            SingleInstance.SignalFirstInstance(url);
            return;
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, e) => {
            AppInfo.Log($"Unbehandelter Fehler: {e.Exception}");
            e.Handled = true;
        };

        var shell = new Shell(args.Contains("--tray") && url is null, url);
        app.Startup += (_, _) => shell.Start();
        app.Exit += (_, _) => shell.Dispose();
        app.Run();
    }
}
