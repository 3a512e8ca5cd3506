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
        form.Text = "target-" + Guid.NewGuid().ToString("N");
        form.StartPosition = FormStartPosition.Manual;
        form.SetBounds(100, 100, 400, 300);
        form.Show();
        Pump(() => false, 500);
        Run("xdotool", "search --name \"^" + form.Text + "$\" windowfocus");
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
