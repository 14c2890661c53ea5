using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Velralin.Desktop;

/// <summary>
/// Das Hüllfenster: die Velralin-Web-App in einem WebView2. Was die Seite per
/// <c>window.chrome.webview.postMessage</c> meldet, geht als Ereignis an die Shell.
/// </summary>
public sealed class MainWindow : Window {
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Settings _settings;
    private readonly WebView2 _web = new();
    private string? _startPfad;
    private string? _update;

    public event Action<Nachricht>? Notification;
    public event Action<int>? UnreadChanged;
    public event Action? UpdateRequested;
    public event Action? HiddenToTray;
    public event Action<BitmapSource?>? IconChanged;

    /// <summary>Beim Beenden gesetzt: dann schließt das Fenster wirklich.</summary>
    public bool ReallyClose { get; set; }

    public MainWindow(Settings settings) {
        _settings = settings;
        Title = AppInfo.DisplayName;
        Width = 1200;
        Height = 800;
        Content = _web;
    }

    /// <summary>Ob die WebView2-Laufzeit installiert ist.</summary>
    public static bool RuntimeInstalled {
        get {
            try { return CoreWebView2Environment.GetAvailableBrowserVersionString() is not null; }
            catch (Exception) { return false; }
        }
    }

    public string? CurrentUrl => _web.Source?.ToString();

    /// <summary>
    /// Startet WebView2 mit seinen Daten im Datenordner und öffnet die Seite,
    /// die <see cref="Open"/> vorher bekam – sonst den Server.
    /// </summary>
    public async Task InitializeAsync() {
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppInfo.DataDir, "WebView2"));
        await _web.EnsureCoreWebView2Async(env);
        var core = _web.CoreWebView2;
        core.WebMessageReceived += (_, e) => Empfangen(e.WebMessageAsJson);
        core.FaviconChanged += async (_, _) => await SymbolAsync();
        core.NavigationCompleted += (_, _) => MeldeUpdate();
        core.Navigate(_startPfad is null ? AppInfo.ServerUrl : new Uri(AppInfo.Server, _startPfad).ToString());
    }

    /// <summary>Öffnet einen Pfad wie <c>/calendar</c> auf dem Server in diesem Fenster.</summary>
    public void Open(string url) {
        if (_web.CoreWebView2 is null) _startPfad = url;
        else _web.CoreWebView2.Navigate(new Uri(AppInfo.Server, url).ToString());
    }

    public void Reload() => _web.CoreWebView2?.Reload();

    /// <summary>Führt js in der Seite aus: das Ergebnis als JSON, <c>null</c> wenn das nicht ging.</summary>
    public async Task<string?> RunAsync(string js) {
        if (_web.CoreWebView2 is null) return null;
        try {
            return await _web.CoreWebView2.ExecuteScriptAsync(js);
        } catch (Exception e) {
            AppInfo.Log("Skript nicht ausgeführt: " + e.Message);
            return null;
        }
    }

    /// <summary>Die Cookie-Zeile des Servers, <c>null</c> solange WebView2 nicht bereit ist.</summary>
    public async Task<string?> CookieAsync() {
        if (_web.CoreWebView2 is null) return null;
        var cookies = await _web.CoreWebView2.CookieManager.GetCookiesAsync(AppInfo.ServerUrl);
        return string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
    }

    /// <summary>Was die Seite meldet; das Feld <c>typ</c> sagt, was es ist.</summary>
    private void Empfangen(string json) {
        try {
            using var doc = JsonDocument.Parse(json);
            switch (doc.RootElement.GetProperty("typ").GetString()) {
                case "mitteilung": Notification?.Invoke(doc.RootElement.Deserialize<Nachricht>(Json)!); break;
                case "ungelesen": UnreadChanged?.Invoke(doc.RootElement.GetProperty("anzahl").GetInt32()); break;
                case "update": UpdateRequested?.Invoke(); break;
                default: AppInfo.Log("Unbekannte Nachricht der Seite: " + json); break;
            }
        } catch (Exception e) { AppInfo.Log("Nachricht der Seite nicht verstanden: " + e.Message); }
    }

    /// <summary>Das Symbol der Seite wird das des Fensters und geht an den Infobereich.</summary>
    private async Task SymbolAsync() {
        try {
            using var daten = new MemoryStream();
            using (var s = await _web.CoreWebView2.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png))
                if (s is not null) await s.CopyToAsync(daten);
            daten.Position = 0;
            BitmapSource? bild = daten.Length > 0
                ? BitmapFrame.Create(daten, BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
                : null;
            Icon = bild;
            IconChanged?.Invoke(bild);
        } catch (Exception e) { AppInfo.Log("Seitensymbol nicht geladen: " + e.Message); }
    }

    /// <summary>Ungelesene im Fenstertitel.</summary>
    public void SetUnread(int anzahl) =>
        Title = anzahl > 0 ? $"({anzahl}) {AppInfo.DisplayName}" : AppInfo.DisplayName;

    /// <summary>Eine neue Version ist geladen: die Seite darf sie anbieten.</summary>
    public void SetUpdate(string version) {
        _update = version;
        MeldeUpdate();
    }

    private void MeldeUpdate() {
        if (_update is not null)
            _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { typ = "update", version = _update }));
    }

    /// <summary>Lässt den Taskleisten-Knopf blinken, bis das Fenster vorn ist.</summary>
    public void Flash() {
        if (IsActive) return;
        var info = new FlashInfo {
            Groesse = (uint)Marshal.SizeOf<FlashInfo>(),
            Fenster = new WindowInteropHelper(this).Handle,
            Art = 3 | 12 // FLASHW_ALL | FLASHW_TIMERNOFG
        };
        FlashWindowEx(ref info);
    }

    public void ShowAndActivate() {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Schließen legt das Fenster in den Infobereich, außer beim Beenden.</summary>
    protected override void OnClosing(CancelEventArgs e) {
        if (!ReallyClose && _settings.CloseToTray) {
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke();
        }
        base.OnClosing(e);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo {
        public uint Groesse;
        public IntPtr Fenster;
        public uint Art;
        public uint Anzahl;
        public uint Takt;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);
}
