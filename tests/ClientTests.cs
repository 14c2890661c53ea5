using System.IO;
using System.Runtime.CompilerServices;

using Velralin.Desktop;
using Xunit;

namespace Velralin.Tests;

public static class Datenordner {
    /// <summary>Die Tests schreiben in einen eigenen Datenordner, nie in den des Benutzers.</summary>
    [ModuleInitializer]
    public static void Umlenken() => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
        Directory.CreateTempSubdirectory("velralin-tests").FullName);
}

public class SingleInstanceTests {
    private static void Signal(string url) {
        // Benannte Ereignisse gibt es nur unter Windows; die Datei liegt vorher schon.
        try { SingleInstance.SignalFirstInstance(url); } catch (PlatformNotSupportedException) { }
    }

    [Fact]
    public void ZweiterStartReichtPfadEinmalAnDieErsteKopie() {
        Signal("/calendar");
        Assert.Equal("/calendar", SingleInstance.TakeUrl());
        Assert.Null(SingleInstance.TakeUrl());
    }

    [Fact]
    public void PfadOhneSchraegstrichWirdAbgelehnt() {
        Signal("https://fremd.example/calendar");
        Assert.Null(SingleInstance.TakeUrl());
    }
}

public class SettingsTests {
    private static readonly string Pfad = Path.Combine(AppInfo.DataDir, "einstellungen.json");

    [Fact]
    public void SchalterUeberlebenSpeichernUndLaden() {
        new Settings { NichtStoeren = true, CloseToTray = false }.Save();
        var geladen = Settings.Load();
        Assert.True(geladen.NichtStoeren);
        Assert.False(geladen.CloseToTray);
    }

    [Fact]
    public void KaputteDateiGibtStandardwerte() {
        File.WriteAllText(Pfad, "{ kaputt");
        var geladen = Settings.Load();
        Assert.False(geladen.NichtStoeren);
        Assert.True(geladen.CloseToTray);
    }
}
