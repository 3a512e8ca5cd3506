/*
 * Records a key combination in a focusable panel. Clicking the panel or its label gives it focus.
 * Any key press except a lone modifier goes to KeyChord.Capture, and a resulting chord is shown in
 * the label and raised through Chosen. The captured chord stays in pending and keeps its text
 * across focus changes until ShowIdle clears it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Feld zum Aufnehmen eines Tastenkürzels. Fokus, dann das Kürzel reindrücken.
internal sealed class ChordWell : Panel
{
    readonly Label label = new Label();
    /// <summary>
    /// Last captured chord. While it is non-null, the focus handlers leave the label text alone.
    /// </summary>
    private KeyChord pending;

    public event Action<KeyChord> Chosen;

    public ChordWell()
    {
        TabStop = true;
        SetStyle(ControlStyles.Selectable, true);
        this.BackColor = SystemColors.Window;
        BorderStyle = BorderStyle.FixedSingle;

        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.MiddleCenter;
        label.Text = Tongue.T("Hier klicken und die Tasten drücken.");
        // The label fills the whole panel and would swallow clicks, so it forwards them as a focus
        // request.
        label.MouseDown += delegate { Focus(); };
        Controls.Add(label);
    }

    public void ShowIdle()
    {
        pending = null;
        label.Text = Tongue.T("Hier klicken und die Tasten drücken.");
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Returning true for every key sends arrows, Tab and similar keys to OnKeyDown instead of
        // letting them move focus, so they can be recorded too.
        return true;
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        if (pending == null) label.Text = Tongue.T("Jetzt die Tasten drücken.");
        BackColor = Color.FromArgb(232, 242, 252);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        BackColor = SystemColors.Window;
        if (pending == null) label.Text = Tongue.T("Hier klicken und die Tasten drücken.");
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // A lone Ctrl, Shift, Alt or Windows key yields no chord and is swallowed; the chord is
        // read when the main key arrives with the modifiers held.
        if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey
            || e.KeyCode == Keys.Menu || e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin)
        {
            e.Handled = true;
            return;
        }
        KeyChord chord = KeyChord.Capture(e);
        if (chord == null)
        {
            // A null chord is rejected with a beep, and the previous pending chord stays in place.
            System.Media.SystemSounds.Beep.Play();
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        pending = chord;
        label.Text = chord.Display;
        if (Chosen != null) Chosen(chord);
        e.Handled = true;
        e.SuppressKeyPress = true;
    }
}
