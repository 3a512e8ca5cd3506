using System;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points the program's settings folder (%AppData%, ~/.config under Mono), the local
/// application data and the home folder (Mono keeps its registry there) at a folder of this
/// test run, before any of its classes read them.
/// </summary>
static class Scratch
{
    public static readonly string Config = Path.Combine(Path.GetTempPath(), "tippdeck-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

    static Scratch()
    {
        Directory.CreateDirectory(Config);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Config, "local"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Config, "home"));
    }

    public static string App { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tippdeck"); } }

    // Forgets the files one job leaves for the next.
    public static void Clear(params string[] names)
    {
        foreach (string name in names) File.Delete(Path.Combine(App, name));
    }
}
