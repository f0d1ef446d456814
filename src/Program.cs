/*
 * Starts the tray application as a single instance, guarded by a named mutex. A second launch
 * first asks the running copy to respond and exits if it does. Only if that copy stays silent does
 * it offer to end the copy and take over. Migration, crash reporting and WinForms setup run only
 * once the mutex is held, and the mutex is released when the message loop ends.
 */
namespace WelbeVio;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Запуск під старою назвою переспрямовується на новий exe
        if (LegacyName.RedirectFromOldExe(args)) return;

        // Мову інтерфейсу читаємо одразу — до першого повідомлення користувачу
        Loc.InitFromFile();

        // A restart launch waits up to 10 seconds for the exiting copy to free the mutex; a normal
        // launch checks once with a zero timeout.
        bool restart = args.Contains("--restart");
        using var mutex = new Mutex(false, "QuickTextSnip.SingleInstance.7f3a1c");
        bool acquired;
        try { acquired = mutex.WaitOne(restart ? 10000 : 0); }
        catch (AbandonedMutexException) { acquired = true; }   // попередник упав – м'ютекс теж наш

        if (!acquired)
        {
            if (SingleInstance.SignalExisting(3000)) return;   // стара копія відповідає – далі працює вона
            // Стара копія не відповідає — питаємо, перш ніж її завершувати
            if (MessageBox.Show(Loc.T("WelbeVio уже запущено, але програма не відповідає (іконки в треї може не бути)." +
                    " Закрити стару копію й запустити WelbeVio заново?"),
                    "WelbeVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            SingleInstance.KillOthers();
            // After ending the other copies, waits up to 5 seconds for the mutex to become free;
            // an abandoned mutex counts as acquired here too.
            try { acquired = mutex.WaitOne(5000); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
            {
                MessageBox.Show(Loc.T("Не вдалося закрити стару копію WelbeVio. Завершіть її в Диспетчері завдань (Ctrl+Shift+Esc) і запустіть програму знову."),
                                "WelbeVio", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        try
        {
            LegacyName.Migrate();
            Loc.InitFromFile();
            CrashReporter.Install();
            ApplicationConfiguration.Initialize();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.Run(new TrayApp());
        }
        finally
        {
            // Every path into the try block holds the mutex, so this release always matches a
            // successful wait.
            mutex.ReleaseMutex();
        }
    }
}
