/*
 * Draws the deck layout from the parallel arrays passed to Set and turns mouse gestures into
 * callbacks. The layout follows the width: Side, PageHeight and Pages feed Tile, and painting, hit
 * testing and Reveal all place tiles through Tile, while Measure sizes the scroll area to match. A
 * press stores the tile index, the release hands the ids of the pressed and released tiles to
 * Reorder, and a double-click passes one id to Remove.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The phone deck as the assign window previews it: tiles of cols × rows per page, the pages one
/// under another. Dragging a tile onto another puts it before that one, a double-click takes it
/// off the deck.
/// </summary>
sealed class PreviewPanel : Panel {
    const int Gap = 8;
    const int PageGap = 22;

    public Action<string, string> Reorder;
    public Action<string> Remove;

    string[] order = new string[0];
    string[] titles = new string[0];
    Image[] images = new Image[0];
    int cols = 4, rows = 2;
    /// <summary>
    /// Index of the tile under the pressed mouse button, -1 when none.
    /// </summary>
    int pressed = -1;

    public PreviewPanel() {
        DoubleBuffered = true;
        AutoScroll = true;
        BackColor = SystemColors.Window;
        // Tile size depends on the width, so a resize recomputes the scroll height.
        Resize += (object a, EventArgs b) => Measure();
    }

    /// <summary>
    /// order, titles and images are read by the same index, so titles and images need at least as
    /// many entries as order.
    /// </summary>
    public void Set(string[] order, string[] titles, Image[] images, int cols, int rows) {
        this.order = order;
        this.titles = titles;
        this.images = images;
        this.cols = cols;
        this.rows = rows;
        Measure();
    }

    /// <summary>
    /// Scrolls so the tile of path is in view.
    /// </summary>
    public void Reveal(string path) {
        int index = Array.IndexOf(order, path);
        if (index < 0) return;
        Rectangle tile = Tile(index);
        AutoScrollPosition = new Point(0, Math.Max(0, tile.Y - Gap));
        Invalidate();
    }

    /// <summary>
    /// Square tile side from the width left after cols + 1 gaps, never under 24 pixels; 4 columns
    /// in 400 pixels give (400 - 40) / 4 = 90.
    /// </summary>
    int Side { get { return Math.Max(24, (ClientSize.Width - Gap * (cols + 1)) / cols); } }

    int PageHeight { get { return rows * (Side + Gap) + Gap; } }

    /// <summary>
    /// Pages are rounded up, with at least one even when there are no tiles; 9 tiles at 4×2 give (9
    /// + 7) / 8 = 2.
    /// </summary>
    int Pages { get { return Math.Max(1, (order.Length + cols * rows - 1) / (cols * rows)); } }

    /// <summary>
    /// The tile's place on the unscrolled surface.
    /// </summary>
    Rectangle Tile(int index) {
        // With 4×2, index 9 is page 1, slot 1, which is column 1 and row 0 of the second page.
        int page = index / (cols * rows), slot = index % (cols * rows);
        int x = Gap + (slot % cols) * (Side + Gap);
        int y = page * (PageHeight + PageGap) + Gap + (slot / cols) * (Side + Gap);
        return new Rectangle(x, y, Side, Side);
    }

    void Measure() {
        AutoScrollMinSize = new Size(0, Pages * (PageHeight + PageGap));
        Invalidate();
    }

    int HitTile(Point location) {
        // AutoScrollPosition is zero or negative once scrolled, so subtracting it turns client
        // points into the surface coordinates Tile uses.
        Point at = new Point(location.X - AutoScrollPosition.X, location.Y - AutoScrollPosition.Y);
        for (int i = 0; i < order.Length; i++) if (Tile(i).Contains(at)) return i;
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // Shifts drawing by the scroll offset, so Tile's unscrolled rectangles land where they are
        // seen.
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        using (Pen frame = new Pen(SystemColors.ControlDark))
        using (Brush page = new SolidBrush(SystemColors.Control)) {
            for (int p = 0; p < Pages; p++) {
                Rectangle back = new Rectangle(0, p * (PageHeight + PageGap), cols * (Side + Gap) + Gap, PageHeight);
                g.FillRectangle(page, back);
            }
            for (int i = 0; i < order.Length; i++) {
                Rectangle tile = Tile(i);
                g.FillRectangle(i == pressed ? SystemBrushes.Highlight : SystemBrushes.Window, tile);
                g.DrawRectangle(frame, tile);
                Image image = images[i];
                int icon = Math.Min(32, tile.Width / 2);
                if (image != null) g.DrawImage(image, tile.X + (tile.Width - icon) / 2, tile.Y + tile.Height / 4, icon, icon);
                Rectangle label = new Rectangle(tile.X + 2, tile.Y + tile.Height / 4 + icon + 2, tile.Width - 4, tile.Height - tile.Height / 4 - icon - 4);
                TextRenderer.DrawText(g, titles[i], Font, label, SystemColors.ControlText, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
            }
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        pressed = HitTile(e.Location);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        // pressed is cleared before any callback, so the highlight goes away even when no reorder
        // follows; releasing over empty space or over the same tile does nothing.
        int from = pressed;
        pressed = -1;
        Invalidate();
        int to = HitTile(e.Location);
        if (from < 0 || to < 0 || to == from || Reorder == null) return;
        Reorder(order[from], order[to]);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e) {
        base.OnMouseDoubleClick(e);
        int index = HitTile(e.Location);
        if (index >= 0 && Remove != null) Remove(order[index]);
    }
}
