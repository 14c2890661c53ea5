using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;

namespace Velralin.Desktop;

public sealed record Nachricht(
    string Titel,
    string Text,
    string Url,
    string Tag,
    string Symbol,
    string Bild,
    string EventId,
    bool Teilnehmen,
    bool Erwaehnung
);

/// <summary>
/// Windows-Mitteilungen der App. Ein Klick öffnet die Adresse der Mitteilung, der Knopf „Ich nehme teil"
/// meldet direkt aus der Mitteilung zu einem Termin an.
/// </summary>
/// <remarks>
/// Gleiches <c>Tag</c> ersetzt eine ältere Mitteilung. Bilder liegen im Ordner <c>bilder</c> des Datenordners.
/// </remarks>
public sealed class Toasts
{
    private readonly string _ordner = Directory.CreateDirectory(Path.Combine(AppInfo.DataDir, "bilder")).FullName;

    /// <summary>Liefert die Cookie-Zeile für Bilder.</summary>
    private readonly Func<Task<string?>> _cookie;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public Toasts(Func<Task<string?>> cookie)
    {
        _cookie = cookie;
        try
        {
            // Files older than one day are removed; errors here must not stop the constructor.
            foreach (var f in new DirectoryInfo(_ordner).GetFiles().Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1)))
                f.Delete();
        }
        catch (Exception) { }

        ToastNotificationManagerCompat.OnActivated += e =>
        {
            try
            {
                var a = ToastArguments.Parse(e.Argument);
                a.TryGetValue("url", out var url);
                // A missing or empty URL opens the start page.
                url = string.IsNullOrEmpty(url) ? "/" : url;

                // Zwei Knöpfe: Öffnen (Standard) und „Ich nehme teil" direkt aus der Mitteilung.
                if (a.TryGetValue("aktion", out var aktion) && aktion == "teilnehmen"
                    && a.TryGetValue("event", out var eventId))
                {
                    a.TryGetValue("tag", out var tag);
                    a.TryGetValue("titel", out var titel);
                    // eventId is set because TryGetValue returned true; a missing title falls back
                    // to the app name.
                    Teilnehmen?.Invoke(eventId!, url, tag, titel ?? AppInfo.DisplayName);
                }
                else
                {
                    Oeffnen?.Invoke(url);
                }
            }
            catch (Exception ex)
            {
                AppInfo.Log("Mitteilung nicht verstanden: " + ex.Message);
                // Unreadable arguments still open the start page.
                Oeffnen?.Invoke("/");
            }
        };
    }

    /// <summary>Knopf „Ich nehme teil": Termin, Adresse, Tag und Titel der Mitteilung.</summary>
    public event Action<string, string, string?, string>? Teilnehmen;
    public event Action<string>? Oeffnen;

    /// <summary>Zeigt eine Mitteilung. <c>false</c>, wenn das nicht ging.</summary>
    public async Task<bool> ShowAsync(Nachricht n)
    {
        try
        {
            var b = new ToastContentBuilder()
                .AddArgument("aktion", "oeffnen")
                .AddArgument("url", n.Url)
                .AddText(n.Titel)
                .AddText(n.Text);

            // A missing image leaves only that image out; the notification is still shown.
            var symbol = await LadeAsync(n.Symbol);
            if (symbol != null) b.AddAppLogoOverride(new Uri(symbol), ToastGenericAppLogoCrop.Circle);

            var bild = await LadeAsync(n.Bild);
            if (bild != null) b.AddHeroImage(new Uri(bild));

            // The buttons appear only when there is also an event id to sign up for.
            if (n.Teilnehmen && !string.IsNullOrEmpty(n.EventId))
            {
                b.AddButton(new ToastButton().SetContent("Ich nehme teil")
                    .AddArgument("aktion", "teilnehmen").AddArgument("event", n.EventId)
                    .AddArgument("url", n.Url).AddArgument("tag", n.Tag ?? "").AddArgument("titel", n.Titel));
                b.AddButton(new ToastButton().SetContent("Öffnen").AddArgument("aktion", "oeffnen").AddArgument("url", n.Url));
            }

            b.Show(t =>
            {
                // Keeps the last 64 characters, e.g. a 70-character tag keeps characters 6 to 69.
                // An equal tag replaces the earlier notification.
                if (!string.IsNullOrEmpty(n.Tag)) t.Tag = n.Tag.Length <= 64 ? n.Tag : n.Tag[^64..];
                t.Group = "velralin";
            });
            return true;
        }
        catch (Exception ex)
        {
            AppInfo.Log("Windows-Mitteilung ging nicht: " + ex.Message);
            return false;
        }
    }

    /// <summary>Bestätigung ohne Schaltflächen mit dem gleichen Tag wie die Aufforderung,
    /// so ersetzt die Bestätigung die Aufforderung.</summary>
    public void Bestaetigung(string titel, string? tag)
    {
        try
        {
            new ToastContentBuilder().AddText(titel).AddText("Du nimmst teil.").Show(t =>
            {
                if (!string.IsNullOrEmpty(tag)) t.Tag = tag.Length <= 64 ? tag : tag[^64..];
                t.Group = "velralin";
                t.SuppressPopup = false;
            });
        }
        catch (Exception ex) { AppInfo.Log("Bestätigung nicht gezeigt: " + ex.Message); }
    }

    /// <summary>Lädt ein Bild in den Zwischenspeicher; Dateien, die älter als ein Tag sind, räumt der Konstruktor weg.</summary>
    private async Task<string?> LadeAsync(string? url)
    {
        // Relative paths resolve against the server; other schemes and empty input give no image.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(AppInfo.Server, url, out var u)
            || u.Scheme is not ("http" or "https")) return null;
        // Only the path and query are kept, so even an absolute URL is fetched from
        // AppInfo.Server, and the cookie below only ever goes to that host.
        var quelle = new Uri(AppInfo.Server, u.PathAndQuery); // Mitteilungsbild nie von einem fremden Host
        try
        {
            // Same source URL gives the same file name: the 40-digit SHA-1 hex is cut to its first
            // 20 digits.
            var name = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(quelle.ToString()))).Substring(0, 20);

            // Any extension matches because the extension comes from the response's content type,
            // which is not known before downloading.
            var vorhanden = Directory.GetFiles(_ordner, name + ".*").FirstOrDefault();
            if (vorhanden != null) return vorhanden;

            using var req = new HttpRequestMessage(HttpMethod.Get, quelle);
            var cookie = await _cookie();
            if (cookie is { Length: > 0 }) req.Headers.Add("Cookie", cookie);

            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            // ContentLength is null when the server sends no length; the comparison is then false,
            // so the size is checked again after reading.
            if (!res.IsSuccessStatusCode || res.Content.Headers.ContentLength > 3_000_000) return null;

            var ext = res.Content.Headers.ContentType?.MediaType switch
            {
                "image/png" => ".png",
                "image/jpeg" => ".jpg",
                "image/gif" => ".gif",
                "image/webp" => ".webp",
                _ => null
            };
            // Kein WebP in Windows-Mitteilungen.
            if (ext == null || ext == ".webp") return null;
            var daten = await res.Content.ReadAsByteArrayAsync();
            if (daten.Length > 3_000_000) return null;
            var pfad = Path.Combine(_ordner, name + ext);
            await File.WriteAllBytesAsync(pfad, daten);
            return pfad;
        }
        catch (Exception ex)
        {
            AppInfo.Log("Bild für Mitteilung nicht geladen: " + ex.Message);
            return null;
        }
    }

    /// <summary>Entfernt die Mitteilungen und die Registrierung der App.</summary>
    public static void Aufraeumen()
    {
        try { ToastNotificationManagerCompat.Uninstall(); }
        catch (Exception) { }
    }
}
