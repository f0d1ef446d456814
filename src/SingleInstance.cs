using System.Diagnostics;

namespace WelbeVio;

/// <summary>
/// Лише одна копія програми. Нова копія на старті сигналізує вже запущеній
/// «покажися» й після цього закривається.
/// </summary>
public static class SingleInstance
{
    // Імена подій без префікса «Global\» — діють у межах сесії користувача.
    const string ShowEventName = "WelbeVio.ShowExisting.7f3a1c";
    const string AckEventName = "WelbeVio.ShowExistingAck.7f3a1c";

    static EventWaitHandle? _show;   // сигнал «покажися» від нової копії
    static EventWaitHandle? _ack;    // підтвердження: запущена копія показалася

    /// <summary>Запущена копія: чекає сигналу й показує вікно в потоці UI.</summary>
    public static void Listen(Action onShow)
    {
        var ui = SynchronizationContext.Current;
        // Creating an event with an existing name opens that event. Auto-reset means each Set
        // wakes one wait.
        var show = _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        var ack = _ack = new EventWaitHandle(false, EventResetMode.AutoReset, AckEventName);
        new Thread(() =>
        {
            while (true)
            {
                // If the handle can no longer be waited on, the loop ends and the thread exits.
                try { show.WaitOne(); }
                catch { break; }
                // Without a captured synchronization context nothing is shown and no ack is set,
                // so the new copy waits out its timeout.
                ui?.Post(_ =>
                {
                    try { onShow(); }
                    catch (Exception ex) { Log.Write("Не вдалося показати програму: " + ex.Message); }
                    // The ack is set even if showing failed, so the new copy is not kept waiting.
                    try { ack.Set(); } catch { }
                }, null);
            }
        })
        {
            IsBackground = true,
            Name = "SingleInstance",
        }.Start();
    }
    /// <summary>
    /// Знаходить запущену копію й просить її показатися. Повертає true, якщо вона відповіла.
    /// </summary>
    public static bool SignalExisting(int timeoutMs)
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(ShowEventName, out var show))
                return false; // запущеної копії нема
            using (show)
            using (var ack = new EventWaitHandle(false, EventResetMode.AutoReset, AckEventName))
            {
                // Clear any ack left over from an earlier signal whose reply came after that
                // caller's timeout.
                ack.Reset();
                show.Set();
                // Returns false when no reply arrives in time.
                return ack.WaitOne(timeoutMs);
            }
        }
        catch (Exception ex) { Log.Write("Не вдалося зв'язатися із запущеною копією: " + ex.Message); return false; }
    }

    /// <summary>
    /// Завершує інші копії програми (зокрема під старою назвою) у поточній сесії.
    /// Повертає кількість завершених процесів.
    /// </summary>
    public static int KillOthers()
    {
        int killed = 0, me = Environment.ProcessId;
        int session = Process.GetCurrentProcess().SessionId;
        foreach (var name in new[] { "WelbeVio", "QuickTextSnip" })
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                using (p)
                {
                    try
                    {
                        // Only other processes in this user's session are terminated.
                        if (p.Id == me || p.SessionId != session) continue;
                        p.Kill();
                        // A process is counted even if it has not exited within 5 s.
                        p.WaitForExit(5000);
                        killed++;
                        Log.Write($"Завершено завислу копію програми (PID {p.Id})");
                    }
                    catch (Exception ex) { Log.Write("Не вдалося завершити процес " + name + ": " + ex.Message); }
                }
            }
        }
        return killed;
    }
}
