using System;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// A window of the test process on the X display, and what reaches it.
/// </summary>
static class Desk
{
    public static string Run(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    // Shows the form and gives it the keyboard, as a window manager would on a click.
    public static void Show(Form form)
    {
        string title = form.Text;
        form.Text = "target-" + Guid.NewGuid().ToString("N");
        form.StartPosition = FormStartPosition.Manual;
        form.SetBounds(100, 100, 400, 300);
        form.Show();
        Pump(() => false, 500);
        Run("xdotool", "search --name \"^" + form.Text + "$\" windowfocus");
        form.Text = title;
        Pump(() => false, 300);
    }

    // Runs the message loop until the condition holds or the time is up.
    public static bool Pump(Func<bool> done, int milliseconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            if (done()) return true;
            System.Threading.Thread.Sleep(20);
        }
        return done();
    }
}

/// <summary>
/// The controls a window keeps to itself, as the user reaches them.
/// </summary>
static class Inside
{
    public static T Get<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner);
    }

    public static Button Button(Control owner, string text)
    {
        foreach (Control control in owner.Controls) if (control is Button && control.Text == text) return (Button)control;
        throw new InvalidOperationException("no button " + text);
    }

    // The pointer at a point of the control, on the screen.
    public static string At(Control control, System.Drawing.Point point)
    {
        var screen = control.PointToScreen(point);
        return screen.X + " " + screen.Y;
    }
}
