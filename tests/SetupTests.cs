/*
 * Tests the installer's SetupForm from a separately referenced assembly: texts and layout by UI
 * culture, an install that copies the program, registers it to start with the user and starts it
 * on a second click, and an install that fails. The constructor removes language.txt and the
 * install folder's parent, so each test installs afresh.
 */
extern alias setup;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Installer = setup::Program;
using SetupForm = setup::SetupForm;

public class SetupTests
{
    public SetupTests()
    {
        Scratch.Clear("language.txt");
        string dir = Path.GetDirectoryName(InstallDir());
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static string InstallDir() { return Installer.InstallDir(true); }

    static SetupForm Open(string culture)
    {
        // The culture is set before the form is built so its texts follow it; ar-EG must give
        // right-to-left layout.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
        var form = new SetupForm(true);
        Desk.Show(form);
        return form;
    }

    /// <summary>
    /// Single throws unless the form has exactly one button.
    /// </summary>
    static Button Button(Form form) { return form.Controls.OfType<Button>().Single(); }

    [Fact]
    public void TheGuideIsInTheSystemLanguage()
    {
        using (var form = Open("de-DE")) Assert.Equal(new[] { "Tippdeck Bluetooth installieren", "Installieren" }, new[] { form.Text, Button(form).Text });
        using (var form = Open("ar-EG")) Assert.Equal(RightToLeft.Yes, form.RightToLeft);
    }

    [Fact]
    public void InstallCopiesTheProgramRegistersItAndStartsItOnTheSecondClick()
    {
        using (var form = Open("de-DE"))
        {
            Button(form).PerformClick();
            string exe = Path.Combine(InstallDir(), "TippdeckBluetooth.exe");
            Assert.True(File.Exists(exe));
            Assert.True(File.Exists(Path.Combine(InstallDir(), "libwinstub.so")));
            // The setup program itself is not copied.
            Assert.False(File.Exists(Path.Combine(InstallDir(), "TippdeckSetup.exe")));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + exe + "\"", run.GetValue("TippdeckBluetooth"));
            Assert.Equal("Starten", Button(form).Text);

            Button(form).PerformClick();
            // The second click starts the program and closes or hides the form.
            Assert.True(form.IsDisposed || !form.Visible);
            Process started = null;
            // Finds the process whose command line, read from /proc, holds the exe path; Line
            // gives an empty string when it cannot be read.
            Desk.Pump(() => (started = Process.GetProcesses().FirstOrDefault(p => Line(p).Contains(exe))) != null, 5000);
            Assert.NotNull(started);
            started.Kill();
        }
    }

    static string Line(Process process)
    {
        try { return File.ReadAllText("/proc/" + process.Id + "/cmdline"); } catch { return ""; }
    }

    [Fact]
    public void AFailedInstallShowsTheErrorAndCanBeTriedAgain()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(InstallDir()));
        // A file at the install path blocks the install.
        File.WriteAllText(InstallDir(), "in the way");
        using (var form = Open("de-DE"))
        {
            string shown = null;
            // The error box is modal, so PerformClick blocks; this timer still ticks inside the
            // modal loop, finds the box by the form's title, keeps its texts and closes it, which
            // lets PerformClick return.
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += delegate
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form && open.Text == form.Text);
                if (box == null) return;
                timer.Stop();
                shown = string.Join(" ", box.Controls.Cast<Control>().Select(control => control.Text));
                box.Close();
            };
            timer.Start();
            Button(form).PerformClick();
            Assert.NotNull(shown);
            // After the failure the button is enabled again and shows Installieren.
            Assert.True(Button(form).Enabled);
            Assert.Equal("Installieren", Button(form).Text);
        }
        // Removes the blocking file.
        File.Delete(InstallDir());
    }
}
