using System;
using System.Drawing;
using System.Management;
using System.Runtime.InteropServices;

/// <summary>
/// A deck button that does something on this PC instead of opening a program: the volume and
/// media keys and the screen brightness. Its id stands in the book like a program path.
/// </summary>
sealed class DeskMacro {
    public static readonly DeskMacro[] All = {
        new DeskMacro("macro:volume-down", "Leiser", "Volume1", 0xAE),
        new DeskMacro("macro:volume-up", "Lauter", "Volume3", 0xAF),
        new DeskMacro("macro:mute", "Stumm", "Mute", 0xAD),
        new DeskMacro("macro:play-pause", "Wiedergabe", "Play", 0xB3),
        new DeskMacro("macro:previous", "Vorheriger Titel", "Previous", 0xB1),
        new DeskMacro("macro:next", "Nächster Titel", "Next", 0xB0),
        new DeskMacro("macro:darker", "Dunkler", "LowerBrightness", -10),
        new DeskMacro("macro:brighter", "Heller", "Brightness", 10)
    };

    public readonly string Id;
    readonly string german;
    readonly string symbol;
    /// <summary>
    /// A virtual key code to press, or a brightness step in percent when it is 10 or -10.
    /// </summary>
    readonly int action;

    DeskMacro(string id, string german, string symbol, int action) {
        Id = id;
        this.german = german;
        this.symbol = symbol;
        this.action = action;
    }

    public static DeskMacro Find(string id) {
        foreach (DeskMacro macro in All) if (macro.Id == id) return macro;
        return null;
    }

    public string Title() { return Tongue.T(german); }

    public Image Icon() { return SymbolBook.Picture(symbol, 22f); }

    public string Jpeg() { return SymbolBook.Jpeg(symbol); }

    public bool Run() {
        try {
            if (Math.Abs(action) == 10) return Brighten(action);
            keybd_event((byte)action, 0, 0, UIntPtr.Zero);
            keybd_event((byte)action, 0, 2, UIntPtr.Zero);
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Steps the built-in screen through WMI; an outside monitor has no such class and fails.
    /// </summary>
    static bool Brighten(int step) {
        int level = -1;
        using (ManagementObjectSearcher now = new ManagementObjectSearcher("root\\wmi", "SELECT CurrentBrightness FROM WmiMonitorBrightness"))
            foreach (ManagementBaseObject entry in now.Get()) level = Convert.ToInt32(entry["CurrentBrightness"]);
        if (level < 0) return false;
        int wanted = Math.Max(0, Math.Min(100, level + step));
        bool done = false;
        using (ManagementObjectSearcher set = new ManagementObjectSearcher("root\\wmi", "SELECT * FROM WmiMonitorBrightnessMethods"))
            foreach (ManagementObject entry in set.Get()) { entry.InvokeMethod("WmiSetBrightness", new object[] { 1u, (byte)wanted }); done = true; }
        return done;
    }

    [DllImport("user32.dll")] static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);
}
