/*
 * Lists the symbols from SymbolBook.Match for the search text in a virtual, owner-drawn ListView:
 * column 0 draws the glyph and column 1 the name. Each edit of the search text refills shown and
 * sets VirtualListSize; the item and draw callbacks read shown by row index. A row click, the take
 * button on the selection, or the clear button with "" raises Picked and hides the form, so the
 * same window can be shown again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Auswahl fuer die Hilfebilder auf den Buttons. Die Zeichen liegen als Daten in
// der Zeichensatzdatei von Windows. Gesucht wird auf Deutsch und Englisch.
internal sealed class SymbolPicker : Form
{
    /// <summary>
    /// Receives a symbol name, or "" from the clear button.
    /// </summary>
    public event Action<string> Picked;

    private readonly TextBox search = new TextBox();
    private readonly ListView list = new ListView();
    private readonly Label count = new Label();
    private readonly Font glyphs;
    /// <summary>
    /// Current filter result. Row indices in the list map directly onto it.
    /// </summary>
    private List<SymbolGlyphs.Item> shown = new List<SymbolGlyphs.Item>();

    public SymbolPicker()
    {
        Text = Tongue.T("Symbol");
        Font = new Font("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(520, 560);
        ClientSize = new Size(560, 640);
        try
        {
            glyphs = new Font("Segoe MDL2 Assets", 16f, FontStyle.Regular, GraphicsUnit.Pixel);
        }
        catch
        {
            glyphs = new Font("Segoe UI", 16f, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        search.Text = "";

        Button clear = new Button { Text = Tongue.T("Programmbild") };
        clear.Click += delegate { Choose(""); };

        list.View = View.Details;
        list.FullRowSelect = true;
        list.MultiSelect = false;
        // Rows are not stored; OnItem builds each one on demand from shown.
        list.VirtualMode = true;
        list.OwnerDraw = true;
        list.HeaderStyle = ColumnHeaderStyle.None;
        list.Columns.Add("", 48);
        list.Columns.Add("", 420);
        list.RetrieveVirtualItem += OnItem;
        list.DrawSubItem += OnDraw;
        // With OwnerDraw on, headers must be told to draw themselves.
        list.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs e) { e.DrawDefault = true; };
        list.MouseClick += delegate(object sender, MouseEventArgs e)
        {
            // Ein Klick irgendwo in die Zeile gibt das Symbol aus.
            ListViewHitTestInfo hit = list.HitTest(e.Location);
            if (hit.Item == null) return;
            int picked = hit.Item.Index;
            // Rejects row indices outside shown.
            if (picked < 0 || picked >= shown.Count) return;
            Choose(shown[picked].Name);
        };
        search.TextChanged += delegate { Fill(); };

        Button take = new Button { Text = Tongue.T("Übernehmen") };
        take.Click += delegate { Take(); };

        Controls.Add(search);
        Controls.Add(clear);
        Controls.Add(list);
        Controls.Add(count);
        Controls.Add(take);
        Resize += delegate { Arrange(clear, take); };
        Arrange(clear, take);
        Fill();
    }

    private void Arrange(Button clear, Button take)
    {
        const int pad = 16;
        // Leaves room for the clear button. Example: at width 560 the search box is 560-48-132 =
        // 380 wide.
        search.SetBounds(pad, pad, Math.Max(80, ClientSize.Width - pad * 3 - 132), 28);
        clear.SetBounds(ClientSize.Width - pad - 134, pad - 2, 134, 30);
        list.SetBounds(pad, 56, ClientSize.Width - pad * 2, Math.Max(80, ClientSize.Height - 120));
        // The name column fills what remains after the 48-pixel glyph column plus a small margin.
        if (list.Columns.Count > 1) list.Columns[1].Width = Math.Max(80, list.ClientSize.Width - 56);
        count.SetBounds(pad, ClientSize.Height - 46, 220, 28);
        take.SetBounds(ClientSize.Width - pad - 134, ClientSize.Height - 48, 134, 30);
    }

    private void Fill()
    {
        // An empty search returns every symbol.
        shown = SymbolBook.Match(search.Text);
        list.VirtualListSize = shown.Count;
        list.Invalidate();
        count.Text = shown.Count + " " + Tongue.T("Symbole");
    }

    private void OnItem(object sender, RetrieveVirtualItemEventArgs e)
    {
        // Rows outside shown get an empty name instead of throwing.
        string name = e.ItemIndex >= 0 && e.ItemIndex < shown.Count ? shown[e.ItemIndex].Name : "";
        e.Item = new ListViewItem(new string[] { "", name });
    }

    private void OnDraw(object sender, DrawListViewSubItemEventArgs e)
    {
        e.DrawBackground();
        // The background is drawn first, so rows without data appear empty.
        if (e.ItemIndex < 0 || e.ItemIndex >= shown.Count) return;
        if (e.ColumnIndex == 0)
        {
            TextRenderer.DrawText(e.Graphics, char.ConvertFromUtf32(shown[e.ItemIndex].Code),
                glyphs, e.Bounds, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        else
        {
            TextRenderer.DrawText(e.Graphics, shown[e.ItemIndex].Name, Font, e.Bounds,
                SystemColors.WindowText, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    private void Take()
    {
        // Does nothing without a selection.
        if (list.SelectedIndices.Count == 0) return;
        int row = list.SelectedIndices[0];
        if (row < 0 || row >= shown.Count) return;
        Choose(shown[row].Name);
    }

    private void Choose(string name)
    {
        if (Picked != null) Picked(name);
        // Hide instead of Close keeps the form alive; ShortcutWindow only creates a new picker
        // once this one has been disposed.
        Hide();
    }
}
