using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class TextBoxHint
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr word, string text);

    // Hinweistext im leeren Textfeld. Haengt sich an, sobald es ein Fenster gibt.
    public static void Cue(this TextBox box, string text)
    {
        EventHandler attach = delegate { SendMessage(box.Handle, 0x1501, (IntPtr)1, text); };
        box.HandleCreated += attach;
        // A box that already has a handle would never see HandleCreated, so the hint is sent at
        // once.
        if (box.IsHandleCreated) attach(box, EventArgs.Empty);
    }
}
