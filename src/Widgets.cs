/*
 * Keeps widget placements on a paged grid of twelve columns by six rows, saves them in a text file
 * and lets the user edit them in a window. WidgetCatalog lists the ids that can be chosen.
 * WidgetLayout supplies default sizes and finds the first free spot. WidgetBook.Shared owns the
 * list of places behind a lock, loads it when Shared is created and rewrites the file after each
 * change. WidgetWindow's checkboxes call Set to add or remove widgets, WidgetBoard draws the page
 * held in ShownPage and turns mouse drags into Move calls, and both report edits through the push
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// One catalog entry: the id used in the places file and on the grid, plus two group names and two
/// display names.
/// </summary>
internal sealed class WidgetKind
{
    public readonly string Id, GroupDe, GroupEn, De, En;
    public WidgetKind(string id, string groupDe, string groupEn, string de, string en)
    {
        Id = id;
        GroupDe = groupDe;
        GroupEn = groupEn;
        De = de;
        En = en;
    }
}

internal static class WidgetCatalog
{
    /// <summary>
    /// BuildList walks this array in order, so entries of one group kept next to each other share
    /// one heading. Only ids listed here survive loading and appear in Json.
    /// </summary>
    public static readonly WidgetKind[] All =
    {
        new WidgetKind("clock", "Time", "Time", "Uhr", "Clock"),
        new WidgetKind("analog", "Time", "Time", "Analoge Uhr", "Analog clock"),
        new WidgetKind("worldclock", "Time", "Time", "Weltuhren", "World clocks"),
        new WidgetKind("calendar", "Time", "Time", "Kalender", "Calendar"),
        new WidgetKind("progress", "Time", "Time", "Zeitfortschritt", "Time progress"),
        new WidgetKind("countdown", "Time", "Time", "Countdown", "Countdown"),
        new WidgetKind("pomodoro", "Time", "Time", "Pomodoro", "Pomodoro"),
        new WidgetKind("timer", "Time", "Time", "Quick Timer", "Quick timer"),
        new WidgetKind("stopwatch", "Time", "Time", "Stoppuhr", "Stopwatch"),
        new WidgetKind("note", "Personal", "Personal", "Anmerkung", "Note"),
        new WidgetKind("checklist", "Personal", "Personal", "Checkliste", "Checklist"),
        new WidgetKind("counter", "Personal", "Personal", "Counter", "Counter"),
        new WidgetKind("breathe", "Personal", "Personal", "Breathe", "Breathe"),
        new WidgetKind("quote", "Personal", "Personal", "Zitat", "Quote"),
        new WidgetKind("battery", "Personal", "Personal", "Telefon Akku", "Phone battery"),
        new WidgetKind("photos", "Personal", "Personal", "Fotorahmen", "Photo frame"),
        new WidgetKind("weather", "Wetter & Himmel", "Weather & sky", "Wetter", "Weather"),
        new WidgetKind("sun", "Wetter & Himmel", "Weather & sky", "Sonne & Mond", "Sun & moon"),
        new WidgetKind("moon", "Wetter & Himmel", "Weather & sky", "Moon", "Moon"),
        new WidgetKind("stat", "Computer", "Computer", "CPU", "CPU"),
        new WidgetKind("chart", "Computer", "Computer", "Chart", "Chart"),
        new WidgetKind("meters", "Computer", "Computer", "RAM", "RAM"),
        new WidgetKind("gpu", "Computer", "Computer", "GPU", "GPU"),
        new WidgetKind("net", "Computer", "Computer", "Netzwerk", "Network"),
        new WidgetKind("topprocs", "Computer", "Computer", "Top Prozesse", "Top processes"),
        new WidgetKind("processes", "Computer", "Computer", "Prozesse", "Processes"),
        new WidgetKind("media", "Computer", "Computer", "Spielt jetzt", "Now playing"),
        new WidgetKind("volume", "Computer", "Computer", "Volume", "Volume"),
        new WidgetKind("spectrum", "Computer", "Computer", "Spektrumbalken", "Spectrum bars"),
        new WidgetKind("trackpad", "Computer", "Computer", "Trackpad", "Trackpad"),
        new WidgetKind("discord", "Computer", "Computer", "Discord", "Discord"),
        new WidgetKind("steam", "Computer", "Computer", "Steam-Freunde", "Steam friends"),
        new WidgetKind("steam-activity", "Computer", "Computer", "Steam-Freundesaktivität", "Steam friend activity"),
        new WidgetKind("steam-library", "Computer", "Computer", "Steam-Bibliothek", "Steam library")
    };

    public static bool Known(string id)
    {
        // The match is exact and case-sensitive.
        foreach (var entry in All) if (entry.Id == id) return true;
        return false;
    }
}

// One widget occupies an area of the page measured in twelve columns and six
// rows. A board of that shape exists on every page.
internal sealed class WidgetPlace
{
    public string Id;
    /// <summary>
    /// X and Y count cells from the page's top-left corner, W and H count cells, and Page counts
    /// from zero.
    /// </summary>
    public int X, Y, W, H, Page;
}

internal static class WidgetLayout
{
    public const int Columns = 12, Rows = 6;

    public static void Span(string id, out int w, out int h)
    {
        // Every id starts at four columns by three rows, and the listed ids override that; chart,
        // for example, gets 8 by 3. The span only matters when a widget is placed without stored
        // coordinates.
        w = 4; h = 3;
        if (id == "chart") { w = 8; h = 3; return; }
        if (id == "stat" || id == "meters" || id == "gpu" || id == "net") { w = 4; h = 2; return; }
        if (id == "gauge") { w = 4; h = 4; return; }
        if (id == "media") { w = 6; h = 3; return; }
        if (id == "clock" || id == "analog" || id == "label") { w = 4; h = 2; return; }
    }

    public static bool Overlaps(WidgetPlace a, WidgetPlace b)
    {
        // Each rectangle is half-open, so widgets that merely touch don't collide. With a at X 0,
        // W 4 and b at X 4, the test b.X < a.X + a.W is 4 < 4, which is false. Widgets on
        // different pages never overlap.
        return a.Page == b.Page && a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.H && b.Y < a.Y + a.H;
    }

    public static bool Free(int w, int h, List<WidgetPlace> placed, int page, out int x, out int y)
    {
        // Sizes are clamped to between 2 cells and the full grid, so a requested width of 20 is
        // tested as 12.
        int cw = Math.Min(Columns, Math.Max(2, w)), ch = Math.Min(Rows, Math.Max(2, h));
        if (cw > Columns || ch > Rows) { x = 0; y = 0; return false; }
        // Scans row by row, left to right, and returns the first spot clear of every widget on
        // this page. Example: with a 4 by 2 widget at 0,0, a second 4 by 2 lands at x 4, y 0.
        for (int top = 0; top <= Rows - ch; top++)
        for (int left = 0; left <= Columns - cw; left++)
        {
            var test = new WidgetPlace { Id = "", X = left, Y = top, W = cw, H = ch, Page = page };
            bool blocked = false;
            foreach (var other in placed) if (Overlaps(test, other)) { blocked = true; break; }
            if (!blocked) { x = left; y = top; return true; }
        }
        x = 0; y = 0;
        return false;
    }

    // The first page with room to start another widget.
    public static bool Opening(int w, int h, List<WidgetPlace> placed, out int x, out int y, out int page)
    {
        // Tries pages 0 through 11, bounded by Columns. If none has room, it returns false with
        // every output zero.
        for (int search = 0; search < Columns; search++)
        {
            if (Free(w, h, placed, search, out x, out y)) { page = search; return true; }
        }
        x = 0; y = 0; page = 0;
        return false;
    }
}

internal sealed class WidgetBook
{
    /// <summary>
    /// The single store read by the board, the window and Json; creating it loads and rewrites the
    /// file.
    /// </summary>
    public static readonly WidgetBook Shared = new WidgetBook();
    /// <summary>
    /// Every read or change of places goes through this lock, and CopyUnlocked expects it to be
    /// held already.
    /// </summary>
    private readonly object gate = new object();
    private List<WidgetPlace> places;
    /// <summary>
    /// The page shown in the editor. Set moves it to the page where a new widget landed, and
    /// RefreshPage pulls it back when pages disappear.
    /// </summary>
    public int ShownPage;

    private WidgetBook()
    {
        var loaded = new List<WidgetPlace>();
        var waiting = new List<string>();
        string path = PathOf();
        if (File.Exists(path))
        {
            // Each line holds an id, optionally followed by x, y, w, h and page, all separated by
            // spaces.
            foreach (string raw in File.ReadAllLines(path))
            {
                var parts = (raw ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and unknown ids are skipped here, so they vanish when the file is
                // rewritten below.
                if (parts.Length == 0 || !WidgetCatalog.Known(parts[0])) continue;
                int x, y, w, h;
                if (parts.Length >= 5 && int.TryParse(parts[1], out x) && int.TryParse(parts[2], out y) && int.TryParse(parts[3], out w) && int.TryParse(parts[4], out h))
                {
                    // A missing or unparsable page number leaves page at 0.
                    int page = 0; if (parts.Length >= 6) int.TryParse(parts[5], out page);
                    // Width and height are raised to at least 2 and page to at least 0; the
                    // coordinates are kept as read.
                    loaded.Add(new WidgetPlace { Id = parts[0], X = x, Y = y, W = Math.Max(2, w), H = Math.Max(2, h), Page = Math.Max(0, page) });
                }
                else waiting.Add(parts[0]); // a pre-grid file carried only the ids
            }
        }
        else { waiting.Add("stat"); waiting.Add("meters"); }
        // Some ids need a spot: lines carrying no coordinates, or the two defaults used when no
        // file exists. Each gets its default span and the first opening after all loaded widgets,
        // and an id that finds no room is left out.
        foreach (string id in waiting)
        {
            int w, h; WidgetLayout.Span(id, out w, out h);
            int x, y, page;
            if (WidgetLayout.Opening(w, h, loaded, out x, out y, out page))
                loaded.Add(new WidgetPlace { Id = id, X = x, Y = y, W = w, H = h, Page = page });
        }
        places = loaded;
        // Writing at once replaces id-only lines with full six-field lines.
        Write(loaded);
    }

    /// <summary>
    /// Returns copies, so callers can iterate over them or change them without the lock and without
    /// touching the stored places.
    /// </summary>
    public List<WidgetPlace> Copy()
    {
        lock (gate)
        {
            var copy = new List<WidgetPlace>();
            foreach (var p in places)
                copy.Add(new WidgetPlace { Id = p.Id, X = p.X, Y = p.Y, W = p.W, H = p.H, Page = p.Page });
            return copy;
        }
    }

    // Pages follow what is placed on them. At least one always exists.
    public int PageCount()
    {
        lock (gate)
        {
            int count = 1;
            // Example: widgets on pages 0 and 2 give a count of 3, with page 1 empty.
            foreach (var p in places) if (p.Page + 1 > count) count = p.Page + 1;
            return count;
        }
    }

    public bool Contains(string id)
    {
        lock (gate)
        {
            foreach (var p in places) if (p.Id == id) return true;
            return false;
        }
    }

    public void Set(string id, bool on)
    {
        lock (gate)
        {
            // Removing first means that turning a widget on again places it anew, and any
            // duplicate entries for the id collapse into one.
            places.RemoveAll(item => item.Id == id);
            if (on)
            {
                int w, h; WidgetLayout.Span(id, out w, out h);
                int x, y, page;
                // If no page has room, the widget stays off, but the file is still rewritten.
                if (WidgetLayout.Opening(w, h, places, out x, out y, out page))
                {
                    places.Add(new WidgetPlace { Id = id, X = x, Y = y, W = w, H = h, Page = page });
                    ShownPage = page;
                }
            }
            Write(places);
        }
    }

    /// <summary>
    /// Returns true only when the new place was stored; the board calls this on every mouse step.
    /// </summary>
    public bool Move(WidgetPlace place)
    {
        lock (gate)
        {
            WidgetPlace existing = null;
            // Only the argument's id selects the entry. The page comes from the stored entry, so a
            // move never changes page.
            foreach (var item in places) if (item.Id == place.Id) existing = item;
            if (existing == null) return false;
            int w = Math.Min(WidgetLayout.Columns, Math.Max(2, place.W));
            var moved = new WidgetPlace { Id = place.Id };
            int h = Math.Min(WidgetLayout.Rows, Math.Max(2, place.H));
            // Clamping keeps the widget on the grid: with W 4 and a requested X of 10, X becomes
            // min(12 - 4, 10) = 8.
            moved.X = Math.Min(WidgetLayout.Columns - w, Math.Max(0, place.X));
            moved.Y = Math.Min(WidgetLayout.Rows - h, Math.Max(0, place.Y));
            moved.W = w; moved.H = h; moved.Page = existing.Page;
            // Any overlap with another widget rejects the whole move and leaves the entry
            // unchanged.
            foreach (var other in places) if (other.Id != moved.Id && WidgetLayout.Overlaps(moved, other)) return false;
            // The stored object is updated in place, so its list position, and therefore its
            // drawing order, stays the same.
            existing.X = moved.X; existing.Y = moved.Y; existing.W = moved.W; existing.H = moved.H;
            Write(places);
            return true;
        }
    }

    public string Json()
    {
        var b = new StringBuilder();
        // The message has the form {"t":"widgets","cols":12,"items":[...]}, with each item holding
        // id, display name, x, y, w, h and page.
        b.Append("{\"t\":\"widgets\",\"cols\":").Append(WidgetLayout.Columns).Append(",\"items\":[");
        bool first = true;
        List<WidgetPlace> copy;
        // Copies under the lock, then builds the text outside it.
        lock (gate) { copy = CopyUnlocked(); }
        foreach (var p in copy)
        {
            WidgetKind kind = null;
            foreach (var entry in WidgetCatalog.All) if (entry.Id == p.Id) kind = entry;
            if (kind == null) continue;
            if (!first) b.Append(',');
            first = false;
            string name = WidgetWords.Name(kind.Id);
            b.Append("{\"id\":").Append(Q(kind.Id)).Append(",\"name\":").Append(Q(name));
            b.Append(",\"x\":").Append(p.X).Append(",\"y\":").Append(p.Y);
            b.Append(",\"w\":").Append(p.W).Append(",\"h\":").Append(p.H);
            b.Append(",\"page\":").Append(p.Page).Append('}');
        }
        b.Append("]}");
        return b.ToString();
    }

    private List<WidgetPlace> CopyUnlocked()
    {
        var copy = new List<WidgetPlace>();
        foreach (var p in places)
            copy.Add(new WidgetPlace { Id = p.Id, X = p.X, Y = p.Y, W = p.W, H = p.H, Page = p.Page });
        return copy;
    }

    /// <summary>
    /// Writes each place in the same six-field order the constructor parses. Callers hold the lock,
    /// and during construction the instance is not yet shared.
    /// </summary>
    private static void Write(List<WidgetPlace> placed)
    {
        var lines = new List<string>();
        foreach (var p in placed) lines.Add(p.Id + " " + p.X + " " + p.Y + " " + p.W + " " + p.H + " " + p.Page);
        File.WriteAllLines(PathOf(), lines);
    }

    private static string PathOf()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tippdeck");
        // The folder under the roaming application data is created on each call, so reads and
        // writes always find a directory.
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "widgets.txt");
    }

    private static string Q(string value)
    {
        // Backslashes are doubled before quotes are escaped, so the backslash added in front of a
        // quote is not doubled again.
        return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}

// The page is drawn as a grid; one cell is Cell pixels.
internal sealed class WidgetBoard : Panel
{
    /// <summary>
    /// Drawing starts after an 8-pixel margin, so the board measures 12 × 36 + 16 = 448 by 6 × 36 +
    /// 16 = 232 pixels.
    /// </summary>
    private const int Cell = 36;
    /// <summary>
    /// Called once when a drag ends, to pass the new layout on.
    /// </summary>
    private readonly Action push;
    /// <summary>
    /// A snapshot of the widget taken when the press began; each mouse step is measured against it,
    /// not against the previous step.
    /// </summary>
    private WidgetPlace origin;
    private Point start;
    private bool resizing;
    private bool dragging;

    public WidgetBoard(Action push)
    {
        this.push = push;
        DoubleBuffered = true;
        BackColor = SystemColors.Window;
        ResizeBoard();
    }

    public void ResizeBoard()
    {
        Size = new Size(WidgetLayout.Columns * Cell + 16, WidgetLayout.Rows * Cell + 16);
        // Callers use this as the repaint request after moves, toggles and page changes, because
        // OnPaint reads the book again.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        int rows = WidgetLayout.Rows;
        using (Pen ruled = new Pen(Color.FromArgb(120, SystemColors.ControlDark)))
        {
            for (int row = 0; row <= rows; row++) g.DrawLine(ruled, 8, 8 + row * Cell, 8 + WidgetLayout.Columns * Cell, 8 + row * Cell);
            for (int col = 0; col <= WidgetLayout.Columns; col++) g.DrawLine(ruled, 8 + col * Cell, 8, 8 + col * Cell, 8 + rows * Cell);
        }
        foreach (var placed in WidgetBook.Shared.Copy())
        {
            // Only the shown page is drawn, and each frame is inset by 3 pixels so neighbouring
            // widgets keep a gap.
            if (placed.Page != WidgetBook.Shared.ShownPage) continue;
            Rectangle frame = Frame(placed);
            frame.Inflate(-3, -3);
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(40, SystemColors.Highlight))) g.FillRectangle(fill, frame);
            using (Pen edge = new Pen(SystemColors.Highlight, 1.5f)) g.DrawRectangle(edge, frame);
            string name = placed.Id;
            // An id outside the catalog keeps its raw id as its label.
            foreach (var entry in WidgetCatalog.All) if (entry.Id == placed.Id) name = WidgetWords.Name(entry.Id);
            Rectangle label = new Rectangle(frame.X + 8, frame.Y + 8, Math.Max(8, frame.Width - 16), Math.Max(8, frame.Height - 16));
            g.DrawString(name, Font, SystemBrushes.ControlText, label);
            // The dot marks the resize handle that OnMouseDown tests for.
            g.FillEllipse(SystemBrushes.Highlight, frame.Right - 14, frame.Bottom - 14, 10, 10);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        WidgetPlace hit = null;
        foreach (var placed in WidgetBook.Shared.Copy())
        {
            if (placed.Page != WidgetBook.Shared.ShownPage) continue;
            Rectangle frame = Frame(placed); frame.Inflate(-3, -3);
            // The last hit wins, which is the widget drawn on top.
            if (frame.Contains(e.Location)) hit = placed;
        }
        if (hit == null) { dragging = false; return; }
        Rectangle rect = Frame(hit);
        rect.Inflate(-3, -3);
        origin = hit;
        start = e.Location;
        // A press within 16 pixels of the inset frame's bottom-right corner resizes the widget
        // instead of moving it.
        resizing = e.X >= rect.Right - 16 && e.Y >= rect.Bottom - 16;
        dragging = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!dragging || origin == null || e.Button != MouseButtons.Left) return;
        // Travel is rounded to whole cells: 50 pixels is 1.39, giving one cell, while 55 pixels is
        // 1.53, giving two.
        int dx = (int)Math.Round((e.X - start.X) / (double)Cell);
        int dy = (int)Math.Round((e.Y - start.Y) / (double)Cell);
        var candidate = new WidgetPlace
        {
            Id = origin.Id,
            X = resizing ? origin.X : origin.X + dx,
            Y = resizing ? origin.Y : origin.Y + dy,
            W = resizing ? origin.W + dx : origin.W,
            H = resizing ? origin.H + dy : origin.H
        };
        // Move does its own clamping and overlap checks, so a successful move only needs a
        // repaint.
        if (WidgetBook.Shared.Move(candidate)) ResizeBoard();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Reports once per press that started on a widget, whether or not any step was accepted.
        if (dragging && push != null) push();
        dragging = false;
    }

    private static Rectangle Frame(WidgetPlace place)
    {
        return new Rectangle(8 + place.X * Cell, 8 + place.Y * Cell, place.W * Cell, place.H * Cell);
    }
}

internal sealed class WidgetWindow : Form
{
    private readonly Action push;
    private readonly TextBox search = new TextBox();
    private readonly Label note = new Label();
    private readonly Panel list = new Panel();
    private readonly WidgetBoard board;
    private readonly Panel boardHost = new Panel();
    private readonly Label pageLabel = new Label();
    private readonly Button pageBack = new Button();
    private readonly Button pageForward = new Button();
    /// <summary>
    /// Set while OnToggle unchecks a box itself, so the CheckedChanged event that raises is
    /// ignored.
    /// </summary>
    private bool toggleGuard;

    public WidgetWindow(Action push)
    {
        this.push = push;
        board = new WidgetBoard(push);
        Text = Tongue.T("Widgets");
        Width = 980;
        Height = 720;
        MinimumSize = new Size(860, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9f);
        note.AutoSize = false;
        note.Height = 52;
        note.Dock = DockStyle.Top;
        note.Padding = new Padding(12, 8, 12, 0);
        Panel center = new Panel { Dock = DockStyle.Fill };
        search.Dock = DockStyle.Top;
        search.Width = 300;
        search.TextChanged += delegate { BuildList(); };
        list.Dock = DockStyle.Left;
        list.Width = 380;
        list.AutoScroll = true;
        boardHost.Dock = DockStyle.Fill;
        boardHost.AutoScroll = true;
        boardHost.Controls.Add(board);
        Panel boardArea = new Panel { Dock = DockStyle.Fill };
        Panel pageRow = new Panel { Dock = DockStyle.Top, Height = 36 };
        pageBack.Text = "‹";
        pageBack.SetBounds(8, 4, 36, 28);
        pageBack.Click += delegate { Step(-1); };
        pageForward.Text = "›";
        pageForward.SetBounds(120, 4, 36, 28);
        pageForward.Click += delegate { Step(1); };
        pageLabel.TextAlign = ContentAlignment.MiddleCenter;
        pageLabel.SetBounds(48, 6, 68, 24);
        pageRow.Controls.Add(pageBack);
        pageRow.Controls.Add(pageForward);
        pageRow.Controls.Add(pageLabel);
        boardArea.Controls.Add(boardHost);
        // In WinForms a control added later is docked first, so pageRow takes the top strip before
        // boardHost fills the rest. The same order puts list at the left of center and note above
        // search.
        boardArea.Controls.Add(pageRow);
        center.Controls.Add(boardArea);
        RefreshPage();
        center.Controls.Add(list);
        Controls.Add(center);
        Controls.Add(search);
        Controls.Add(note);
        ApplyLanguage();
    }

    public void ApplyLanguage()
    {
        Text = Tongue.T("Widgets");
        note.Text = Tongue.T("Ein Haken setzt das Widget auf das Raster. Ziehen verschiebt es, der Punkt in der Ecke ändert Breite und Höhe. Auf dem Handy lässt sich die Seite nach unten schieben.");
        BuildList();
        board.ResizeBoard();
    }

    private void BuildList()
    {
        // The old rows are disposed, each heading with its own bold font.
        for (int i = list.Controls.Count - 1; i >= 0; i--)
        {
            Control old = list.Controls[i];
            // Headings carry their own bold Font, while other rows inherit the list's font, which
            // must stay alive. Only a font that differs from the list's is disposed after its
            // control.
            Font own = old.Font == list.Font ? null : old.Font;
            old.Dispose();
            if (own != null) own.Dispose();
        }
        list.Controls.Clear();
        string filter = (search.Text ?? "").Trim().ToLowerInvariant();
        int y = 8;
        string lastGroup = "";
        int lineWidth = Math.Max(240, list.ClientSize.Width - 28);
        foreach (var entry in WidgetCatalog.All)
        {
            string name = WidgetWords.Name(entry.Id);
            string group = WidgetWords.Group(entry.Id);
            string detail = WidgetWords.Detail(entry.Id);
            // An entry stays if the lowercased filter occurs in its lowercased name, group or
            // detail, or in its id as written.
            if (filter.Length > 0 && name.ToLowerInvariant().IndexOf(filter) < 0 && group.ToLowerInvariant().IndexOf(filter) < 0 && detail.ToLowerInvariant().IndexOf(filter) < 0 && entry.Id.IndexOf(filter) < 0) continue;
            // A heading is added whenever the group differs from the previous shown entry's group,
            // so a filtered group still gets a heading above its first match.
            if (group != lastGroup)
            {
                lastGroup = group;
                Label head = new Label();
                head.Text = group;
                // "Wetter & Himmel" is shown as written, not with H as a mnemonic.
                head.UseMnemonic = false;
                head.Font = new Font(Font, FontStyle.Bold);
                head.ForeColor = SystemColors.GrayText;
                head.SetBounds(12, y, lineWidth, 22);
                list.Controls.Add(head);
                y += 24;
            }
            CheckBox check = new CheckBox();
            check.Text = name;
            check.UseMnemonic = false;
            check.Tag = entry.Id;
            // Checked is set before the handler is attached, so building the list never stores
            // anything.
            check.Checked = WidgetBook.Shared.Contains(entry.Id);
            check.SetBounds(12, y, lineWidth, 22);
            check.CheckedChanged += OnToggle;
            list.Controls.Add(check);
            Label detailLabel = new Label();
            detailLabel.Text = detail;
            detailLabel.ForeColor = SystemColors.GrayText;
            int detailWidth = Math.Max(40, lineWidth - 20);
            // The detail height follows the wrapped text, with a minimum of 16. The next row
            // starts 24 plus that height lower, so a 32-pixel detail moves y down by 56.
            Size need = TextRenderer.MeasureText(detail, detailLabel.Font, new Size(detailWidth, 0), TextFormatFlags.WordBreak);
            int detailHeight = Math.Max(16, need.Height);
            detailLabel.SetBounds(32, y + 20, detailWidth, detailHeight);
            list.Controls.Add(detailLabel);
            y += 24 + detailHeight;
        }
        board.ResizeBoard();
    }

    private void Step(int delta)
    {
        // Clamps the page to the range 0 to count − 1. With one page, Step(1) gives 1, which is
        // clamped back to 0.
        int count = WidgetBook.Shared.PageCount();
        int next = WidgetBook.Shared.ShownPage + delta;
        if (next < 0) next = 0;
        if (next > count - 1) next = Math.Max(0, count - 1);
        WidgetBook.Shared.ShownPage = next;
        RefreshPage();
        board.ResizeBoard();
    }

    private void RefreshPage()
    {
        int count = WidgetBook.Shared.PageCount();
        // Pulls the shown page back when removed widgets have made pages disappear; the label
        // counts from one.
        if (WidgetBook.Shared.ShownPage >= count) WidgetBook.Shared.ShownPage = Math.Max(0, count - 1);
        pageLabel.Text = (WidgetBook.Shared.ShownPage + 1) + " / " + count;
    }

    private void OnToggle(object sender, EventArgs e)
    {
        if (toggleGuard) return;
        var check = sender as CheckBox;
        if (check == null) return;
        string id = check.Tag as string;
        if (string.IsNullOrEmpty(id)) return;
        // If WidgetAccess.Prepare returns false for a widget being turned on, the box is unchecked
        // again and nothing is stored.
        if (check.Checked && !WidgetAccess.Prepare(id))
        {
            toggleGuard = true;
            check.Checked = false;
            toggleGuard = false;
            return;
        }
        // Set rewrites the file and may move ShownPage, so the label and the board are refreshed
        // before the change is pushed.
        WidgetBook.Shared.Set(id, check.Checked);
        RefreshPage();
        board.ResizeBoard();
        if (push != null) push();
    }
}
