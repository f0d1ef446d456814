namespace WelbeVio.Tests;

/// <summary>Answers the modal dialogs that the code under test opens, as a user would.</summary>
static class Ui
{
    /// <summary>Runs <paramref name="act"/>; each dialog that opens meanwhile is answered with the
    /// button whose DialogResult is <paramref name="answer"/>; returns the texts it showed.</summary>
    public static List<string> Answering(DialogResult answer, Action act)
    {
        var seen = new List<string>();
        var known = Application.OpenForms.Cast<Form>().ToList();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !known.Contains(f)).ToList())
            {
                seen.Add(string.Join(" ", All(f).Select(c => c.Text)));
                var button = All(f).OfType<Button>().FirstOrDefault(b => b.DialogResult == answer)
                             ?? All(f).OfType<Button>().First();
                button.PerformClick();
                known.Add(f);
            }
        };
        timer.Start();
        act();
        return seen;
    }

    public static IEnumerable<Control> All(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
}
