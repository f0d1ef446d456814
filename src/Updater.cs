using System.Diagnostics;
using System.Text.Json;

namespace WelbeVio;

/// <summary>
/// Перевірка оновлень: маніфест версії ({"version": "1.2.0", "url": "…"}) з сайту програми
/// (WELBEVIO_UPDATE_URL, якщо задано), завантаження й запуск нової версії.
/// </summary>
public static class Updater
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    static string ManifestUrl => Environment.GetEnvironmentVariable("WELBEVIO_UPDATE_URL") is { Length: > 0 } url
        ? url : "https://store.example/welbevio/version.json";

    public static string Current => typeof(Updater).Assembly.GetName().Version!.ToString(3);

    /// <returns>true — оновлення завантажено й запущено (програма має завершитися).</returns>
    public static async Task<bool> CheckAndPromptAsync(IWin32Window? owner, AppSettings settings, bool silent)
    {
        string version, url;
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(ManifestUrl));
            version = doc.RootElement.GetProperty("version").GetString()!;
            url = doc.RootElement.GetProperty("url").GetString()!;
        }
        catch (Exception ex)
        {
            Log.Write("Перевірка оновлень не вдалася: " + ex.Message);
            if (!silent) Show(owner, Loc.F("Не вдалося перевірити оновлення (немає звʼязку?):\n{0}", ex.Message), MessageBoxIcon.Warning);
            return false;
        }

        // A version skipped with Cancel is not offered again by the check at start-up.
        if (new Version(version) <= new Version(Current) || (silent && settings.SkippedVersion == version))
        {
            if (!silent) Show(owner, Loc.F("У вас остання версія ({0}).", Current), MessageBoxIcon.Information);
            return false;
        }

        var answer = MessageBox.Show(owner, Loc.F("Доступна нова версія {0} (у вас {1}).", version, Current) + "\n\n"
            + Loc.T("Так — оновити зараз (програма перезапуститься).\nНі — нагадати пізніше.\nСкасувати — не нагадувати про цю версію."),
            "WelbeVio", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
        if (answer == DialogResult.Cancel) settings.SkippedVersion = version;
        if (answer != DialogResult.Yes) return false;

        try
        {
            Log.Write(Loc.F("Завантажую версію {0}…", version));
            var dir = Path.Combine(Path.GetTempPath(), "WelbeVio-update");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, Path.GetFileName(new Uri(url).LocalPath));
            File.WriteAllBytes(file, await Http.GetByteArrayAsync(url));
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("Оновлення не вдалося: " + ex.Message);
            Show(owner, Loc.F("Не вдалося завантажити оновлення:\n{0}", ex.Message), MessageBoxIcon.Warning);
            return false;
        }
    }

    static void Show(IWin32Window? owner, string text, MessageBoxIcon icon) =>
        MessageBox.Show(owner, text, "WelbeVio", MessageBoxButtons.OK, icon);
}
