/*
 * Tests AssignWindow against a ProgramBook. The constructor clears programs.json, creates a folder
 * of empty shortcut files and waits out the scan cache. Open shows the window at a fixed size and
 * pumps messages. Each test then ticks list items and macro boxes in code, or drives the mouse and
 * keys with xdotool. It checks the book's order, the count label, the number of pushes and the
 * saved file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class AssignTests
{
    readonly string alpha, zeta;
    /// <summary>
    /// Counts calls of the callback passed to AssignWindow, so a test can check how often a change
    /// was pushed.
    /// </summary>
    int pushes;

    public AssignTests()
    {
        Scratch.Clear("programs.json");
        string folder = Path.Combine(Environment.CurrentDirectory, "Programs", "Sub");
        Directory.CreateDirectory(folder);
        // "Alpha Uninstall" sits next to the real shortcuts so the first test can check that it is
        // left out of the list.
        foreach (string name in new[] { "Zeta", "Alpha", "Alpha Uninstall" }) File.WriteAllText(Path.Combine(folder, name + ".lnk"), "");
        // These relative paths are the form in which the book's Order reports Start menu programs.
        alpha = Path.Combine("Programs", "Sub", "Alpha.lnk");
        zeta = Path.Combine("Programs", "Sub", "Zeta.lnk");
        // The Start menu scan is kept for five seconds.
        Thread.Sleep(5100);
    }

    AssignWindow Open(ProgramBook book)
    {
        var window = new AssignWindow(book, delegate { pushes++; });
        Desk.Show(window);
        window.ClientSize = new Size(860, 560);
        // The fixed size keeps the tile layout predictable for the pixel maths in the drag test,
        // and the pump lets the window lay itself out first.
        Desk.Pump(() => false, 300);
        return window;
    }

    static string[] Names(ListView list) { return list.Items.Cast<ListViewItem>().Select(item => item.Text).ToArray(); }

    [Fact]
    public void TickingAStartMenuProgramOrAMacroPutsItOnTheDeck()
    {
        var book = new ProgramBook("TippdeckBluetooth");
        book.Seen("p1", "Pixel");
        book.Set(zeta, true);
        using (var window = Open(book))
        {
            var left = Inside.Get<ListView>(window, "left");
            string[] names = Names(left);
            // The list must already be sorted in current-culture, case-insensitive order.
            Assert.Equal(names.OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToArray(), names);
            Assert.Contains("Alpha", names);
            Assert.DoesNotContain("Alpha Uninstall", names);
            Assert.True(left.Items.Cast<ListViewItem>().Single(item => item.Text == "Zeta").Checked);

            left.Items.Cast<ListViewItem>().Single(item => item.Text == "Alpha").Checked = true;
            Desk.Pump(() => false, 300);
            // Zeta was set before the window opened, so ticking Alpha appends it after Zeta rather
            // than sorting the two.
            Assert.Equal(new[] { zeta, alpha }, book.Order());
            Assert.Equal("2", Inside.Get<Label>(window, "countLabel").Text);
            Assert.Equal(1, pushes);
            Assert.Contains("Alpha.lnk", File.ReadAllText(Path.Combine(Scratch.App, "programs.json")));

            // The third macro box maps to "macro:mute". Three tiles give a grid of 4 columns and 2
            // rows.
            Inside.Get<List<CheckBox>>(window, "macroBoxes")[2].Checked = true;
            Assert.Equal(new[] { zeta, alpha, "macro:mute" }, book.Order());
            Assert.Equal("3", Inside.Get<Label>(window, "countLabel").Text);
            Assert.Equal(4, book.Columns);
            Assert.Equal(2, book.Rows);
        }
    }

    [Fact]
    public void TilesAreDraggedIntoOrderRemovedByDoubleClickAndScrolledIntoView()
    {
        var book = new ProgramBook("TippdeckBluetooth");
        book.Seen("p1", "Pixel");
        book.Set(zeta, true); book.Set("macro:mute", true); book.Set("macro:next", true);
        using (var window = Open(book))
        {
            var preview = Inside.Get<PreviewPanel>(window, "preview");
            // The preview shows four tiles per row with 8 px gaps, five gaps in all. For a client
            // width of 400: side = (400 - 40) / 4 = 90, and middle(2) = (8 + 2*98 + 45, 8 + 45) =
            // (249, 53).
            int side = (preview.ClientSize.Width - 8 * 5) / 4;
            Func<int, Point> middle = index => new Point(8 + index * (side + 8) + side / 2, 8 + side / 2);
            // Drags the third tile (macro:next) onto the first. The dragged tile takes index 0 and
            // the others shift right.
            Desk.Run("xdotool", "mousemove " + Inside.At(preview, middle(2)) + " mousedown 1 sleep 0.2 mousemove " + Inside.At(preview, middle(0)) + " sleep 0.2 mouseup 1");
            Assert.True(Desk.Pump(() => book.Order()[0] == "macro:next", 2000));
            Assert.Equal(new[] { "macro:next", zeta, "macro:mute" }, book.Order());

            // Double-clicking the second tile (Zeta) removes it from the book and unticks it in
            // the left list.
            Desk.Run("xdotool", "mousemove " + Inside.At(preview, middle(1)) + " click --repeat 2 --delay 80 1");
            Assert.True(Desk.Pump(() => book.Order().Length == 2, 2000));
            Assert.False(Inside.Get<ListView>(window, "left").Items.Cast<ListViewItem>().Single(item => item.Text == "Zeta").Checked);

            Assert.Equal(0, preview.AutoScrollPosition.Y);
            // Nine tiles need more rows than the preview shows, so it must scroll. WinForms
            // reports a scrolled-down AutoScrollPosition as a negative Y.
            foreach (CheckBox box in Inside.Get<List<CheckBox>>(window, "macroBoxes")) box.Checked = true;
            Inside.Get<ListView>(window, "left").Items.Cast<ListViewItem>().Single(item => item.Text == "Alpha").Checked = true;
            Desk.Pump(() => false, 300);
            Assert.Equal(9, book.Order().Length);
            Assert.True(preview.AutoScrollPosition.Y < 0);
        }
    }

    [Fact]
    public void EscapeOrClosingHidesTheWindowWithItsState()
    {
        var book = new ProgramBook("TippdeckBluetooth");
        book.Seen("p1", "Pixel");
        book.Set("macro:mute", true);
        using (var window = Open(book))
        {
            Desk.Run("xdotool", "key Escape");
            Assert.True(Desk.Pump(() => !window.Visible, 2000));
            window.Show();
            Desk.Pump(() => false, 200);
            // Closing only hides the window: it is not disposed, and the count still shows the one
            // ticked macro.
            window.Close();
            Desk.Pump(() => false, 200);
            Assert.False(window.Visible);
            Assert.False(window.IsDisposed);
            window.Show();
            Assert.Equal("1", Inside.Get<Label>(window, "countLabel").Text);
        }
    }
}
