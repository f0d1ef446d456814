using System.Diagnostics;

namespace WelbeVio;

/// <summary>Посилання програми (сторінка покупки тощо).</summary>
public static class AboutForm
{
    /// <summary>Відкриває адресу в браузері; збій — лише в журнал.</summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("Не вдалося відкрити " + url + ": " + ex.Message); }
    }
}
