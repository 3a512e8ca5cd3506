using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// A key chord as the secondary-key page records it: the same component names as the Android
/// picker and the Mac reader (control, option, shift, command and the key itself), so a page
/// does what it did on the other systems. Played back with keybd_event and the Windows side's
/// own virtual key codes.
/// </summary>
sealed class KeyChord {
    public readonly bool Control;
    public readonly bool Alt;
    public readonly bool Shift;
    public readonly string Token;

    KeyChord(bool control, bool alt, bool shift, string token) {
        Control = control;
        Alt = alt;
        Shift = shift;
        Token = token;
    }

    public string Storage {
        get {
            List<string> parts = new List<string>();
            if (Control) parts.Add("control");
            if (Alt) parts.Add("option");
            if (Shift) parts.Add("shift");
            parts.Add(Token);
            return string.Join("+", parts.ToArray());
        }
    }

    public string Display {
        get {
            string text = "";
            if (Control) text += "Strg+";
            if (Alt) text += "Alt+";
            if (Shift) text += "Umschalt+";
            return text + Shown(Token);
        }
    }

    public static KeyChord Capture(KeyEventArgs e) {
        if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu || e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin) return null;
        string token = TokenOf(e.KeyCode);
        if (token == null) return null;
        return new KeyChord(e.Control, e.Alt, e.Shift, token);
    }

    public static KeyChord Parse(string storage) {
        if (string.IsNullOrWhiteSpace(storage)) return null;
        string[] parts = storage.Split('+');
        if (parts.Length == 0) return null;
        string token = parts[parts.Length - 1];
        if (Code(token) == 0) return null;
        bool control = false, alt = false, shift = false;
        for (int i = 0; i < parts.Length - 1; i++) {
            if (parts[i] == "control" || parts[i] == "command") control = true;
            else if (parts[i] == "option") alt = true;
            else if (parts[i] == "shift") shift = true;
            else return null;
        }
        return new KeyChord(control, alt, shift, token);
    }

    public static bool Play(string path, string storage) {
        KeyChord chord = Parse(storage);
        if (chord == null) return false;
        // On its own thread so a slow target never holds up the input reader.
        new System.Threading.Thread(() => { try { Front(path); chord.Run(); } catch { } }) { IsBackground = true }.Start();
        return true;
    }

    /// <summary>
    /// Brings the page's program forward, so the chord reaches it and not whatever had focus.
    /// </summary>
    static void Front(string path) {
        IntPtr window = FindWindow(ProgramBook.Executable(path));
        if (window == IntPtr.Zero) return;
        ShowWindow(window, 9);
        SetForegroundWindow(window);
    }

    void Run() {
        byte key = Code(Token);
        if (key == 0) return;
        if (Control) Tap(0x11, true);
        if (Alt) Tap(0x12, true);
        if (Shift) Tap(0x10, true);
        Tap(key, true);
        Tap(key, false);
        if (Shift) Tap(0x10, false);
        if (Alt) Tap(0x12, false);
        if (Control) Tap(0x11, false);
    }

    static void Tap(byte key, bool down) {
        keybd_event(key, 0, down ? 0u : 2u, UIntPtr.Zero);
    }

    static IntPtr FindWindow(string exe) {
        string name = System.IO.Path.GetFileNameWithoutExtension(exe);
        if (string.IsNullOrEmpty(name)) return IntPtr.Zero;
        try {
            foreach (System.Diagnostics.Process proc in System.Diagnostics.Process.GetProcessesByName(name))
                if (proc.MainWindowHandle != IntPtr.Zero) return proc.MainWindowHandle;
        } catch { }
        return IntPtr.Zero;
    }

    static string Shown(string token) {
        if (token == "return") return "Enter";
        if (token == "tab") return "Tab";
        if (token == "escape") return "Esc";
        if (token == "space") return "Leertaste";
        if (token == "minus") return "-";
        if (token == "equal") return "=";
        if (token == "comma") return ",";
        if (token == "period") return ".";
        if (token == "slash") return "/";
        if (token == "delete") return "Rück";
        if (token == "forwarddelete") return "Entf";
        if (token == "left") return "←";
        if (token == "right") return "→";
        if (token == "down") return "↓";
        if (token == "up") return "↑";
        return token.ToUpperInvariant();
    }

    static string TokenOf(Keys key) {
        if (key >= Keys.A && key <= Keys.Z) return ((char)('a' + (key - Keys.A))).ToString();
        if (key >= Keys.D0 && key <= Keys.D9) return ((char)('0' + (key - Keys.D0))).ToString();
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return ((char)('0' + (key - Keys.NumPad0))).ToString();
        if (key >= Keys.F1 && key <= Keys.F12) return "f" + ((int)(key - Keys.F1 + 1));
        if (key == Keys.Return) return "return";
        if (key == Keys.Tab) return "tab";
        if (key == Keys.Space) return "space";
        if (key == Keys.Escape) return "escape";
        if (key == Keys.Left) return "left";
        if (key == Keys.Right) return "right";
        if (key == Keys.Down) return "down";
        if (key == Keys.Up) return "up";
        if (key == Keys.OemMinus || key == Keys.Subtract) return "minus";
        if (key == Keys.Oemplus || key == Keys.Add) return "equal";
        if (key == Keys.Oemcomma) return "comma";
        if (key == Keys.OemPeriod || key == Keys.Decimal) return "period";
        if (key == Keys.OemQuestion || key == Keys.Divide) return "slash";
        if (key == Keys.OemSemicolon) return "semicolon";
        if (key == Keys.OemQuotes) return "quote";
        if (key == Keys.OemOpenBrackets) return "bracketleft";
        if (key == Keys.OemCloseBrackets) return "bracketright";
        if (key == Keys.OemPipe) return "backslash";
        if (key == Keys.Oemtilde) return "grave";
        if (key == Keys.Back) return "delete";
        if (key == Keys.Delete) return "forwarddelete";
        return null;
    }

    /// <summary>Windows virtual key code for a token, 0 when it is unknown.</summary>
    static byte Code(string token) {
        if (token.Length == 1) {
            char c = token[0];
            if (c >= 'a' && c <= 'z') return (byte)('A' + (c - 'a'));
            if (c >= '0' && c <= '9') return (byte)c;
        }
        int number;
        if (token.Length >= 2 && token[0] == 'f' && int.TryParse(token.Substring(1), out number) && number >= 1 && number <= 12)
            return (byte)(0x70 + (number - 1));
        if (token == "return") return 0x0D;
        if (token == "tab") return 0x09;
        if (token == "space") return 0x20;
        if (token == "escape") return 0x1B;
        if (token == "left") return 0x25;
        if (token == "up") return 0x26;
        if (token == "right") return 0x27;
        if (token == "down") return 0x28;
        if (token == "minus") return 0xBD;
        if (token == "equal") return 0xBB;
        if (token == "comma") return 0xBC;
        if (token == "period") return 0xBE;
        if (token == "slash") return 0xBF;
        if (token == "semicolon") return 0xBA;
        if (token == "quote") return 0xDE;
        if (token == "bracketleft") return 0xDB;
        if (token == "bracketright") return 0xDD;
        if (token == "backslash") return 0xDC;
        if (token == "grave") return 0xC0;
        if (token == "delete") return 0x08;
        if (token == "forwarddelete") return 0x2E;
        return 0;
    }

    [DllImport("user32.dll")] static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
}
