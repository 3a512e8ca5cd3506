using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Assigns installed programs and macros to the deck. The left column is every installed
/// program, checked by what is on the deck; the right side previews the selection, which can
/// be dragged into order.
/// </summary>
sealed class AssignWindow : Form {
    static readonly int[] gridCols = { 2, 2, 2, 3, 3, 3, 4, 4 };
    static readonly int[] gridRows = { 2, 3, 4, 3, 4, 5, 4, 5 };

    readonly ProgramBook book;
    readonly Action push;

    /// <summary>
    /// Reused while it has not been disposed.
    /// </summary>
    ShortcutWindow shortcutWindow;
    bool filling;
    /// <summary>
    /// Tile to scroll into view after the next refresh of the preview.
    /// </summary>
    string reveal;

    readonly Panel leftCard = new Panel();
    readonly Panel rightCard = new Panel();
    readonly ListView left = new ListView();
    readonly ListView right = new ListView();
    readonly Label note = new Label();
    readonly Label leftTitle = new Label();
    readonly Label rightTitle = new Label();
    readonly Label countLabel = new Label();
    readonly Label emptyLeft = new Label();
    readonly Label emptyRight = new Label();
    readonly Button removeButton = new Button();
    readonly Button okButton = new Button();
    readonly Button shortcutButton = new Button();
    readonly FlowLayoutPanel macroPanel = new FlowLayoutPanel();
    readonly Label macroTitle = new Label();
    readonly List<CheckBox> macroBoxes = new List<CheckBox>();
    readonly PreviewPanel preview = new PreviewPanel();
    readonly ComboBox raster = new ComboBox();

    public AssignWindow(ProgramBook book, Action push) {
        this.book = book;
        this.push = push;
        Font = new Font("Segoe UI", 11f);
        Text = Tongue.T("Programme zuordnen");
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(860, 560);
        ClientSize = new Size(980, 720);
        BackColor = SystemColors.Control;
        DoubleBuffered = true;
        KeyPreview = true;
        AcceptButton = okButton;

        note.ForeColor = SystemColors.GrayText;
        leftTitle.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        rightTitle.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        countLabel.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        countLabel.ForeColor = SystemColors.GrayText;
        countLabel.TextAlign = ContentAlignment.MiddleRight;
        emptyLeft.ForeColor = SystemColors.GrayText;
        emptyLeft.TextAlign = ContentAlignment.MiddleCenter;
        emptyRight.ForeColor = SystemColors.GrayText;
        emptyRight.TextAlign = ContentAlignment.MiddleCenter;

        // Details view without a header strip: one row per program with its icon and name.
        PrepareList(left, true);
        PrepareList(right, false);

        left.ItemCheck += OnLeftCheck;
        left.MouseUp += OnLeftMouse;
        right.MouseDoubleClick += OnRightDouble;
        right.SelectedIndexChanged += (object a, EventArgs b) => removeButton.Enabled = right.SelectedItems.Count > 0;
        removeButton.Click += OnRemove;
        okButton.Click += (object a, EventArgs b) => Hide();
        shortcutButton.Click += (object a, EventArgs b) => ShowShortcuts();
        FormClosing += OnClosing;
        KeyDown += OnKey;
        Resize += (object a, EventArgs b) => Place();

        leftCard.BackColor = SystemColors.Window;
        leftCard.BorderStyle = BorderStyle.FixedSingle;
        rightCard.BackColor = SystemColors.Window;
        rightCard.BorderStyle = BorderStyle.FixedSingle;
        left.BorderStyle = BorderStyle.None;
        right.BorderStyle = BorderStyle.None;
        leftCard.Controls.Add(left); leftCard.Controls.Add(leftTitle); leftCard.Controls.Add(emptyLeft);
        rightCard.Controls.Add(right); rightCard.Controls.Add(rightTitle); rightCard.Controls.Add(countLabel);
        rightCard.Controls.Add(emptyRight); rightCard.Controls.Add(removeButton);
        // The preview took the flat list's place. It is still built and laid out, just not shown.
        right.Visible = false;
        removeButton.Visible = false;

        preview.Reorder = (string path, string before) => { book.Move(path, before); push(); FillChosen(); };
        preview.Remove = (string path) => Drop(path);
        rightCard.Controls.Add(preview);

        raster.DropDownStyle = ComboBoxStyle.DropDownList;
        raster.Font = new Font("Segoe UI", 10f);
        for (int i = 0; i < gridCols.Length; i++) raster.Items.Add(gridCols[i] + " × " + gridRows[i]);
        raster.SelectedIndexChanged += OnRaster;
        rightCard.Controls.Add(raster);

        macroTitle.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        macroTitle.Text = Tongue.T("Makros");
        // Each macro is a toggle button; checking it puts the macro on the deck like a program.
        macroPanel.WrapContents = true;
        macroPanel.AutoScroll = false;
        macroPanel.BackColor = SystemColors.Control;
        foreach (DeskMacro macro in DeskMacro.All) {
            CheckBox box = new CheckBox();
            box.Appearance = Appearance.Button;
            box.Text = macro.Title();
            box.Image = macro.Icon();
            box.TextImageRelation = TextImageRelation.ImageBeforeText;
            box.Tag = macro.Id;
            box.AutoSize = true;
            box.Margin = new Padding(4);
            box.CheckedChanged += (object a, EventArgs b) => {
                if (filling) return;
                book.Set((string)box.Tag, box.Checked);
                push();
                reveal = box.Checked ? (string)box.Tag : null;
                FillChosen();
            };
            macroBoxes.Add(box);
            macroPanel.Controls.Add(box);
        }

        Controls.Add(leftCard); Controls.Add(rightCard); Controls.Add(note);
        Controls.Add(macroTitle); Controls.Add(macroPanel); Controls.Add(shortcutButton); Controls.Add(okButton);
        ApplyLanguage();
        Place();
    }

    static void PrepareList(ListView list, bool checks) {
        list.View = View.Details;
        list.FullRowSelect = true;
        list.MultiSelect = false;
        list.HideSelection = false;
        list.HeaderStyle = ColumnHeaderStyle.None;
        list.CheckBoxes = checks;
        list.UseCompatibleStateImageBehavior = false;
        list.ShowItemToolTips = true;
        list.Columns.Add("", 400);
    }

    public void ApplyLanguage() {
        bool rtl = Tongue.RightToLeftLanguage;
        RightToLeft = rtl ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No;
        RightToLeftLayout = rtl;
        Text = Tongue.T("Programme zuordnen");
        leftTitle.Text = Tongue.T("Alle Programme");
        rightTitle.Text = Tongue.T("Vorschau");
        macroTitle.Text = Tongue.T("Makros");
        foreach (CheckBox box in macroBoxes) {
            DeskMacro macro = DeskMacro.Find((string)box.Tag);
            if (macro != null) box.Text = macro.Title();
        }
        shortcutButton.Text = Tongue.T("Shortkey-Seiten");
        removeButton.Text = Tongue.T("Entfernen");
        okButton.Text = Tongue.T("OK");
        emptyLeft.Text = Tongue.T("Auf diesem Rechner wurden keine Programme gefunden.");
        emptyRight.Text = Tongue.T("Noch nichts ausgewählt.");
        Reload();
    }

    /// <summary>
    /// Rebuilds the two columns when the screen is shown again: programs can appear or go away
    /// between dialogs, and the selection may have changed since the last time.
    /// </summary>
    public void Reload() {
        string name = book.ActiveName;
        note.Text = name.Length == 0 ? Tongue.T("Verbinde das Handy. Die Haken gelten für dieses Smartphone.") :
            Tongue.F("Was auf %@ läuft, wird eingelesen. Gehaltene Taste ist ein Kreis, Doppeltipp schickt mehr zurück. Tiles ziehen oder per Doppelklick ein- und ausbauen.", name);
        List<AppChoice> apps = ProgramBook.Installed();
        if (!Same(apps)) Rebuild(apps); else SyncChecks();
        FillChosen();
    }

    bool Same(List<AppChoice> apps) {
        if (left.Items.Count != apps.Count) return false;
        for (int i = 0; i < apps.Count; i++)
            if ((string)left.Items[i].Tag != apps[i].Path) return false;
        return true;
    }

    /// <summary>
    /// The ticks are only rewritten when one of them differs from the book, and the top row is
    /// put back afterwards so the list does not jump.
    /// </summary>
    void SyncChecks() {
        foreach (ListViewItem item in left.Items)
            if (item.Checked != book.IsOn((string)item.Tag)) { int top = left.TopItem == null ? 0 : left.TopItem.Index; filling = true; left.BeginUpdate(); foreach (ListViewItem one in left.Items) one.Checked = book.IsOn((string)one.Tag); left.EndUpdate(); PinTop(left, top); filling = false; return; }
    }

    void Rebuild(List<AppChoice> apps) {
        int top = left.TopItem == null ? 0 : left.TopItem.Index;
        filling = true;
        left.BeginUpdate();
        DisposeImages();
        left.Items.Clear();
        ImageList images = new ImageList();
        images.ImageSize = new Size(32, 32);
        images.ColorDepth = ColorDepth.Depth32Bit;
        for (int i = 0; i < apps.Count; i++) {
            AppChoice app = apps[i];
            Image icon = ProgramBook.ListIcon(app.Path);
            images.Images.Add(icon == null ? SystemIcons.Application.ToBitmap() : icon);
            ListViewItem item = new ListViewItem(app.Name);
            item.Tag = app.Path;
            item.ImageIndex = i;
            item.Checked = book.IsOn(app.Path);
            item.ToolTipText = app.Name;
            left.Items.Add(item);
        }
        left.SmallImageList = images;
        right.SmallImageList = images;
        left.EndUpdate();
        emptyLeft.Visible = apps.Count == 0;
        if (left.Items.Count > 0) PinTop(left, Math.Min(top, left.Items.Count - 1));
        filling = false;
    }

    /// <summary>
    /// Both columns share one ImageList, so it is taken off before it is disposed.
    /// </summary>
    void DisposeImages() {
        ImageList images = left.SmallImageList;
        left.SmallImageList = null;
        right.SmallImageList = null;
        if (images != null) images.Dispose();
    }

    /// <summary>
    /// The grid is fixed at 4 × 2, so the dropdown stays hidden and the book is brought back
    /// to that size.
    /// </summary>
    void SyncRaster() {
        raster.Visible = false;
        if (book.Columns != 4 || book.Rows != 2) book.SetGrid(4, 2);
    }

    void OnRaster(object sender, EventArgs e) {
        if (filling) return;
        int pick = raster.SelectedIndex;
        if (pick < 0 || pick >= gridCols.Length) return;
        book.SetGrid(gridCols[pick], gridRows[pick]);
        push();
        FillChosen();
    }

    void FillChosen() {
        SyncRaster();
        string[] order = book.Order();
        string[] titles = new string[order.Length];
        Image[] images = new Image[order.Length];
        ImageList list = left.SmallImageList;
        for (int i = 0; i < order.Length; i++) {
            DeskMacro macro = DeskMacro.Find(order[i]);
            if (macro != null) { titles[i] = macro.Title(); images[i] = macro.Icon(); continue; }
            titles[i] = System.IO.Path.GetFileNameWithoutExtension(order[i]);
            foreach (ListViewItem item in left.Items)
                if ((string)item.Tag == order[i]) {
                    titles[i] = item.Text;
                    // The same cached copy the left column draws.
                    if (list != null && item.ImageIndex >= 0 && item.ImageIndex < list.Images.Count) images[i] = list.Images[item.ImageIndex];
                    break;
                }
        }
        preview.Set(order, titles, images, book.Columns, book.Rows);
        if (!string.IsNullOrEmpty(reveal)) {
            preview.Reveal(reveal);
            reveal = null;
        }
        countLabel.Text = order.Length.ToString();
        emptyRight.Visible = order.Length == 0;
        filling = true;
        foreach (CheckBox box in macroBoxes) box.Checked = book.IsOn((string)box.Tag);
        filling = false;
    }

    static void PinTop(ListView list, int index) {
        if (index < 0 || index >= list.Items.Count) return;
        // Setting TopItem can throw in some list states; the position is only a nicety.
        try { list.TopItem = list.Items[index]; } catch { }
    }

    void OnLeftCheck(object sender, ItemCheckEventArgs e) {
        // Not while building and not before the window has a handle: BeginInvoke below needs
        // one.
        if (filling || !IsHandleCreated) return;
        string path = left.Items[e.Index].Tag as string;
        if (string.IsNullOrEmpty(path)) return;
        book.Set(path, e.NewValue == CheckState.Checked);
        reveal = e.NewValue == CheckState.Checked ? path : null;
        push();
        BeginInvoke(new Action(FillChosen));
    }

    void OnLeftMouse(object sender, MouseEventArgs e) {
        ListViewHitTestInfo hit = left.HitTest(e.Location);
        if (hit.Item == null) return;
        if (hit.Location != ListViewHitTestLocations.Label && hit.Location != ListViewHitTestLocations.Image) return;
        hit.Item.Checked = !hit.Item.Checked;
    }

    void OnRightDouble(object sender, MouseEventArgs e) {
        ListViewHitTestInfo hit = right.HitTest(e.Location);
        if (hit.Item == null) return;
        Drop(hit.Item.Tag as string);
    }

    void OnRemove(object sender, EventArgs e) {
        if (right.SelectedItems.Count == 0) return;
        Drop(right.SelectedItems[0].Tag as string);
    }

    void Drop(string path) {
        if (string.IsNullOrEmpty(path)) return;
        book.Set(path, false);
        filling = true;
        foreach (ListViewItem item in left.Items)
            if ((string)item.Tag == path) { item.Checked = false; break; }
        filling = false;
        push();
        FillChosen();
    }

    void OnClosing(object sender, FormClosingEventArgs e) {
        if (e.CloseReason != CloseReason.UserClosing) return;
        e.Cancel = true;
        Hide();
    }

    void ShowShortcuts() {
        if (shortcutWindow == null || shortcutWindow.IsDisposed) shortcutWindow = new ShortcutWindow(book, push);
        shortcutWindow.Show();
        shortcutWindow.Activate();
        shortcutWindow.FocusWell();
    }

    void OnKey(object sender, KeyEventArgs e) {
        if (e.KeyCode != Keys.Escape) return;
        Hide();
        e.Handled = true;
    }

    void Place() {
        int margin = 18;
        int gap = 14;
        int w = ClientSize.Width;
        int h = ClientSize.Height;
        note.SetBounds(margin, 8, Math.Max(80, w - margin * 2), 44);
        macroTitle.SetBounds(margin, 54, 120, 24);
        macroPanel.SetBounds(margin + 110, 50, Math.Max(80, w - margin * 2 - 110), 72);
        shortcutButton.SetBounds(margin, h - 46, 150, 32);
        okButton.SetBounds(w - margin - 110, h - 46, 110, 32);
        int cardTop = 130;
        int column = Math.Max(120, (w - margin * 2 - gap) / 2);
        int cardH = Math.Max(160, h - cardTop - 62);
        leftCard.SetBounds(margin, cardTop, column, cardH);
        rightCard.SetBounds(margin + column + gap, cardTop, column, cardH);
        leftTitle.SetBounds(12, 8, column - 24, 26);
        rightTitle.SetBounds(12, 8, Math.Max(40, column - 200), 26);
        raster.SetBounds(Math.Max(12, column - 186), 6, 108, 28);
        countLabel.SetBounds(column - 72, 8, 56, 26);
        left.SetBounds(1, 40, column - 2, cardH - 41);
        right.SetBounds(1, 40, column - 2, cardH - 86);
        preview.SetBounds(6, 40, Math.Max(40, column - 12), Math.Max(40, cardH - 48));
        removeButton.SetBounds(column - 128, cardH - 40, 112, 28);
        emptyLeft.SetBounds(12, 80, column - 24, 64);
        emptyRight.SetBounds(12, 80, column - 24, 64);
        if (left.Columns.Count > 0) left.Columns[0].Width = Math.Max(40, left.ClientSize.Width - 4);
        if (right.Columns.Count > 0) right.Columns[0].Width = Math.Max(40, right.ClientSize.Width - 4);
        emptyLeft.BringToFront();
        emptyRight.BringToFront();
    }

    protected override void OnFormClosed(FormClosedEventArgs e) {
        DisposeImages();
        base.OnFormClosed(e);
    }
}
