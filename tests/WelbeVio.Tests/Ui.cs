namespace WelbeVio.Tests;

/// <summary>Answers the modal dialogs that the code under test opens, as a user would.</summary>
static class Ui
{
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Queue = new();

    /// <summary>
    /// Runs a test's UI work on the one thread that all UI tests share: under Mono,
    /// WindowsFormsSynchronizationContext posts to the thread that first created it.
    /// </summary>
    public static void Run(Action act)
    {
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Queue.Add(() =>
        {
            try
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                act();
            }
            catch (Exception ex) { error = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }

    static Ui()
    {
        var t = new Thread(() => { foreach (var a in Queue.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "UI tests" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>Runs the program's TrayApp on the UI thread for the test, and ends it as Exit does.</summary>
    public static void RunTray(Action<TrayApp> act) => Run(() =>
    {
        var app = new TrayApp();
        try { act(app); }
        finally { app.ExitThread(); }
    });

    /// <summary>Pumps messages until the condition holds or about five seconds pass.</summary>
    public static void Until(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++) { Thread.Sleep(10); Application.DoEvents(); }
    }

    /// <summary>Runs <paramref name="act"/>; each dialog that opens meanwhile is answered with the
    /// button whose DialogResult is <paramref name="answer"/>; returns the texts it showed.</summary>
    public static List<string> Answering(DialogResult answer, Action act)
    {
        var seen = new List<string>();
        var known = Application.OpenForms.Cast<Form>().ToList();
        var answered = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // A dialog is answered on the tick after it shows, once its modal loop runs; one that
            // is still open later is clicked again.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !known.Contains(f)).ToList())
            {
                if (answered.Add(f)) { seen.Add(string.Join(" ", All(f).Select(c => c.Text))); continue; }
                // Mono's message box sets no DialogResult on its buttons: they are told by their text.
                var buttons = All(f).OfType<Button>().ToList();
                var button = buttons.FirstOrDefault(b => b.Text.Replace("&", "") == answer.ToString())
                             ?? buttons.FirstOrDefault(b => b.DialogResult == answer) ?? buttons.First();
                button.PerformClick();
            }
        };
        timer.Start();
        act();
        return seen;
    }

    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern nint XOpenDisplay(string? name);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XCloseDisplay(nint display);
    [System.Runtime.InteropServices.DllImport("libXtst.so.6")] static extern int XTestFakeMotionEvent(nint display, int screen, int x, int y, ulong delay);
    [System.Runtime.InteropServices.DllImport("libXtst.so.6")] static extern int XTestFakeButtonEvent(nint display, uint button, bool press, ulong delay);

    /// <summary>A real click of mouse button 1–3 on a control (its middle unless told), through the X server.</summary>
    public static void Click(Control c, uint button, Point? point = null)
    {
        var at = c.PointToScreen(point ?? new Point(c.Width / 2, c.Height / 2));
        var display = XOpenDisplay(null);
        XTestFakeMotionEvent(display, -1, at.X, at.Y, 0);
        XTestFakeButtonEvent(display, button, true, 0);
        XTestFakeButtonEvent(display, button, false, 0);
        XCloseDisplay(display);
        for (int i = 0; i < 30; i++) { Thread.Sleep(10); Application.DoEvents(); }
    }

    /// <summary>A private field of the window under test (its controls).</summary>
    public static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>A private method of the window under test, as its button or menu would call it.</summary>
    public static object? Call(object o, string name, params object[] args) =>
        o.GetType().GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(o, args);

    public static IEnumerable<Control> All(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
}
