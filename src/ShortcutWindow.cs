/*
 * Edits shortcut pages (decks). Each deck is created for a program picked in the combo box and
 * holds named keys, each with a chord and an optional symbol. Every change goes through the
 * ProgramBook, then calls push and rebuilds the lists from book.Decks(), keeping the current deck
 * through its id in selected. Chords arrive from the ChordWell through OnChord into pending, and
 * PlaceKey combines them with the title and chosenSymbol. When the user closes the window it is
 * only hidden, so it can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal sealed class ShortcutWindow : Form
{
    private readonly ProgramBook book;
    /// <summary>
    /// Invoked after every change to book and before Reload.
    /// </summary>
    private readonly Action push;
    private KeyChord pending;
    /// <summary>
    /// Id of the current deck, or "" when none. Handlers check its Length before calling into book.
    /// </summary>
    private string selected = "";
    /// <summary>
    /// Symbol for the next key placed. "" means none, which ShowSymbol displays as a hint text.
    /// </summary>
    private string chosenSymbol = "";

    private readonly ComboBox apps = new ComboBox();
    private readonly TextBox pageName = new TextBox();
    private readonly ListBox pages = new ListBox();
    private readonly ListBox keys = new ListBox();
    private readonly ChordWell well = new ChordWell();
    private readonly TextBox title = new TextBox();
    private readonly PictureBox preview = new PictureBox();
    private readonly Label symbolNote = new Label();

    /// <summary>
    /// Created on first use and reused until it has been disposed.
    /// </summary>
    private SymbolPicker picker;

    public ShortcutWindow(ProgramBook book, Action push)
    {
        this.book = book;
        this.push = push;

        Text = Tongue.T("Shortkey-Seiten");
        Font = new Font("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(860, 560);
        ClientSize = new Size(920, 600);

        Button add = ButtonOf(Tongue.T("Seite anlegen"), AddPage);
        Button place = ButtonOf(Tongue.T("Auf die Seite"), PlaceKey);
        Button symbol = ButtonOf(Tongue.T("Symbol"), ChooseSymbol);
        Button removeKey = ButtonOf(Tongue.T("Shortkey löschen"), RemoveKey);
        Button removePage = ButtonOf(Tongue.T("Seite löschen"), RemovePage);

        apps.DropDownStyle = ComboBoxStyle.DropDownList;
        pages.SelectedIndexChanged += delegate { SelectPage(); };
        pageName.Cue(Tongue.T("Name der Seite"));

        TextBoxHint.Cue(title, Tongue.T("Name des Buttons"));

        well.Chosen += OnChord;

        preview.SizeMode = PictureBoxSizeMode.Zoom;
        preview.BackColor = Color.White;
        symbolNote.AutoEllipsis = true;

        Controls.AddRange(new Control[] { apps, pageName, add, pages, keys, well, title, preview, symbolNote, place, symbol, removeKey, removePage });
        // Layout is absolute, so it is recomputed on every resize. The direct call below sets the
        // first layout.
        Resize += delegate { Place(add, place, symbol, removeKey, removePage); };
        FormClosing += OnClosing;
        Place(add, place, symbol, removeKey, removePage);
        ReloadApps();
        Reload();
        ShowSymbol();
    }

    public void FocusWell()
    {
        well.Focus();
    }

    private static Button ButtonOf(string text, EventHandler click)
    {
        Button button = new Button { Text = text };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Pages take the left column and the key editor starts at x=252. Example with a 920x600 client
    /// area: width is 920-16-252=652 and keys spans y 56..406. The well sits at 416..460, title at
    /// 468..496, preview at 504, and the bottom buttons at y=554.
    /// </summary>
    private void Place(Button add, Button place, Button symbol, Button removeKey, Button removePage)
    {
        const int top = 16, margin = 16;
        int w = ClientSize.Width, h = ClientSize.Height;
        apps.SetBounds(margin, top, 240, 28);
        pageName.SetBounds(264, top, 200, 28);
        add.SetBounds(472, top - 2, 140, 30);
        pages.SetBounds(margin, 56, 220, Math.Max(120, h - 112));
        removePage.SetBounds(margin, h - 46, 140, 30);
        int left = 252;
        int width = w - margin - left;
        keys.SetBounds(left, 56, Math.Max(120, width), Math.Max(80, h - 250));
        well.SetBounds(left, keys.Bottom + 10, keys.Width, 44);
        title.SetBounds(left, well.Bottom + 8, keys.Width, 28);
        preview.SetBounds(left, title.Bottom + 8, 28, 28);
        symbolNote.SetBounds(left + 36, title.Bottom + 8, Math.Max(40, keys.Width - 36), 28);
        place.SetBounds(left, h - 46, 130, 30);
        symbol.SetBounds(place.Right + 8, h - 46, 100, 30);
        removeKey.SetBounds(symbol.Right + 8, h - 46, 130, 30);
    }

    private void ReloadApps()
    {
        // The old selection is matched by path, ignoring case. Without a match the first program
        // is selected. With no programs nothing is selected, and AddPage then does nothing.
        AppChoice selectedApp = apps.SelectedItem as AppChoice;
        apps.Items.Clear();
        foreach (AppChoice choice in ProgramBook.Installed()) apps.Items.Add(choice);
        if (selectedApp != null)
        {
            for (int index = 0; index < apps.Items.Count; index++)
            {
                AppChoice choice = apps.Items[index] as AppChoice;
                if (choice != null && string.Equals(choice.Path, selectedApp.Path, StringComparison.OrdinalIgnoreCase))
                {
                    apps.SelectedIndex = index;
                    return;
                }
            }
        }
        if (apps.Items.Count > 0) apps.SelectedIndex = 0;
    }

    private void Reload()
    {
        List<ShortcutDeck> decks = book.Decks();
        // Clearing the list may raise SelectPage, which empties selected, so the id is read first.
        string wanted = selected;
        pages.Items.Clear();
        // keep stays 0 when the wanted id is missing, for example after RemovePage, so the first
        // deck gets selected.
        int keep = 0;
        for (int i = 0; i < decks.Count; i++)
        {
            pages.Items.Add(new DeckRow(decks[i]));
            if (decks[i].Id == wanted) keep = i;
        }
        if (pages.Items.Count == 0)
        {
            selected = "";
            keys.Items.Clear();
            return;
        }
        pages.SelectedIndex = keep;
        // Called directly so the keys list is rebuilt even if setting SelectedIndex raised no
        // change event.
        SelectPage();
    }

    /// <summary>
    /// Replaces the keys list with the rows of the selected deck. Any selection in keys is lost.
    /// </summary>
    private void SelectPage()
    {
        DeckRow row = pages.SelectedItem as DeckRow;
        selected = row == null ? "" : row.Deck.Id;
        keys.Items.Clear();
        if (row == null) return;
        foreach (ShortcutKey key in row.Deck.Keys) keys.Items.Add(new KeyRow(key));
    }

    private void AddPage(object sender, EventArgs e)
    {
        AppChoice choice = apps.SelectedItem as AppChoice;
        if (choice == null) return;
        string typed = pageName.Text.Trim();
        // An empty page name falls back to the program's name.
        string name = typed.Length == 0 ? choice.Name : typed;
        // The new deck id is stored so that the following Reload selects the new deck.
        selected = book.AddDeck(name, choice.Path);
        pageName.Text = "";
        push();
        Reload();
        well.Focus();
    }

    private void OnChord(KeyChord chord)
    {
        pending = chord;
        // The title is only prefilled when empty, so a typed name survives re-recording the chord.
        if (title.Text.Trim().Length == 0) title.Text = chord.Display;
    }

    private void PlaceKey(object sender, EventArgs e)
    {
        // Without a deck or a chord nothing is added; focus moves to the well to prompt recording.
        if (selected.Length == 0 || pending == null)
        {
            well.Focus();
            return;
        }
        string typed = title.Text.Trim();
        string name = typed.Length == 0 ? pending.Display : typed;
        // The chord is handed to book in its pending.Storage form; KeyRow later parses Key.Chord
        // for display.
        book.AddShortcut(selected, name, pending.Storage, chosenSymbol);
        // Clearing the chord, symbol and title lets the next key start from scratch.
        pending = null;
        chosenSymbol = "";
        title.Text = "";
        well.ShowIdle();
        ShowSymbol();
        push();
        Reload();
        well.Focus();
    }

    private void RemoveKey(object sender, EventArgs e)
    {
        KeyRow row = keys.SelectedItem as KeyRow;
        if (row == null || selected.Length == 0) return;
        book.RemoveShortcut(selected, row.Key.Id);
        push();
        Reload();
    }

    private void RemovePage(object sender, EventArgs e)
    {
        if (selected.Length == 0) return;
        book.RemoveDeck(selected);
        selected = "";
        push();
        Reload();
    }

    private void ChooseSymbol(object sender, EventArgs e)
    {
        if (picker == null || picker.IsDisposed)
        {
            picker = new SymbolPicker();
            picker.Picked += ApplySymbol;
        }
        picker.Show();
        picker.Activate();
    }

    /// <summary>
    /// Picker result. With a key selected, the symbol is written to that key. Otherwise it is
    /// remembered for the next key placed.
    /// </summary>
    private void ApplySymbol(string name)
    {
        KeyRow row = keys.SelectedItem as KeyRow;
        if (row != null && selected.Length > 0)
        {
            // Reload rebuilds the keys list, so the index is saved and restored when still valid.
            // Example: the third key (index 2) is reselected if at least three keys remain.
            int keep = keys.SelectedIndex;
            book.SetSymbol(selected, row.Key.Id, name);
            push();
            Reload();
            if (keep >= 0 && keep < keys.Items.Count) keys.SelectedIndex = keep;
            return;
        }
        // The picker's clear button sends "", which removes the pending symbol.
        chosenSymbol = name ?? "";
        ShowSymbol();
    }

    private void ShowSymbol()
    {
        if (chosenSymbol.Length == 0)
        {
            symbolNote.Text = Tongue.T("Programmbild für den nächsten Shortkey. Eine Auswahl in der Liste behält das Symbol.");
            // The image is detached before it is disposed, so the PictureBox never holds a
            // disposed image.
            Image none = preview.Image;
            preview.Image = null;
            if (none != null) none.Dispose();
            return;
        }
        symbolNote.Text = chosenSymbol;
        Image picture = SymbolBook.Picture(chosenSymbol, 22f);
        Image old = preview.Image;
        preview.Image = picture;
        if (old != null) old.Dispose();
    }

    private void OnClosing(object sender, FormClosingEventArgs e)
    {
        // Only closing by the user is turned into Hide; other close reasons go through.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
    }

    private sealed class DeckRow
    {
        public readonly ShortcutDeck Deck;
        public DeckRow(ShortcutDeck deck) { Deck = deck; }
        public override string ToString() { return Deck.Name; }
    }

    private sealed class KeyRow
    {
        public readonly ShortcutKey Key;
        public KeyRow(ShortcutKey key) { Key = key; }
        /// <summary>
        /// Shows the title, then the readable chord, or the raw stored text if Parse returns null,
        /// then the symbol name, each separated by four spaces.
        /// </summary>
        public override string ToString()
        {
            KeyChord chord = KeyChord.Parse(Key.Chord);
            string text = Key.Title + "    " + (chord == null ? Key.Chord : chord.Display);
            if (!string.IsNullOrEmpty(Key.Symbol)) text = text + "    " + Key.Symbol;
            return text;
        }
    }
}
