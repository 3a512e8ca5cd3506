using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Only the Bluetooth variant ships from this repository.
        Application.Run(new SetupForm(true));
    }

    // One of the guides' language keys, as the program itself picks its language.
    public static string Lang()
    {
        return Tongue.Resolved();
    }

    public static string InstallDir(bool bluetooth)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", bluetooth ? "Tippdeck Bluetooth" : "Tippdeck");
    }

    public static string ExeName(bool bluetooth)
    {
        return bluetooth ? "TippdeckBluetooth.exe" : "Tippdeck.exe";
    }

    // Copies the program's files from beside the setup, adds the Start menu shortcut and starts
    // the program with Windows. A failure throws, and SetupForm shows it.
    public static void Install(bool bluetooth)
    {
        string from = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        string to = InstallDir(bluetooth);
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
        {
            if (Path.GetFileName(file).StartsWith("TippdeckSetup", StringComparison.OrdinalIgnoreCase)) continue;
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }
        string exe = Path.Combine(to, ExeName(bluetooth));
        // The shortcut needs the shell's COM class, which Mono has not; the rest goes on without it.
        try
        {
            object link = new ShellLink();
            ((IShellLinkW)link).SetPath(exe);
            ((IShellLinkW)link).SetWorkingDirectory(to);
            string menu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(Path.Combine(menu, Path.GetFileNameWithoutExtension(exe) + ".lnk"), true);
            Marshal.ReleaseComObject(link);
        }
        catch { }
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            run.SetValue(Path.GetFileNameWithoutExtension(exe), "\"" + exe + "\"");
    }

    // The slots of the shell link interface up to SetPath; only the setters are called here.
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath(); void GetIDList(); void SetIDList(); void GetDescription(); void SetDescription(); void GetWorkingDirectory();
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments(); void SetArguments(); void GetHotkey(); void SetHotkey(); void GetShowCmd(); void SetShowCmd();
        void GetIconLocation(); void SetIconLocation(); void SetRelativePath(); void Resolve();
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
