/*
 * Tests the widget window against the shared WidgetBook, which holds the placements the tests read
 * back through Placed. Before each fact the constructor clears scratch data, sets German and
 * unticks every placed widget. Open shows the window at a fixed size so the board's cell geometry
 * is predictable. Answer must be armed before a tick that opens a modal setup dialog, because
 * setting Checked does not return until that dialog closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WidgetWindowTests
{
    /// <summary>
    /// Counts push callbacks, and xUnit creates a new instance for each fact.
    /// </summary>
    int pushes;

    public WidgetWindowTests()
    {
        Scratch.Clear();
        Empty();
    }

    // Apart from the constructor, so the board is not read before Scratch moved it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Empty()
    {
        // Catalog labels and dialog titles in these tests are the German ones.
        Tongue.Code = "de";
        foreach (WidgetPlace place in WidgetBook.Shared.Copy()) WidgetBook.Shared.Set(place.Id, false);
    }

    WidgetWindow Open()
    {
        var window = new WidgetWindow(delegate { pushes++; });
        Desk.Show(window);
        window.SetBounds(0, 0, 980, 720);
        Desk.Pump(() => false, 200);
        return window;
    }

    static CheckBox Box(WidgetWindow window, string name)
    {
        return Inside.Get<Panel>(window, "list").Controls.OfType<CheckBox>().Single(box => box.Text == name);
    }

    static WidgetPlace Placed(string id) { return WidgetBook.Shared.Copy().SingleOrDefault(place => place.Id == id); }

    // Answers the setup dialog that the next tick opens.
    static void Answer(string title, string text, bool save)
    {
        // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the modal
        // dialog's message loop.
        var timer = new Timer { Interval = 200 };
        timer.Tick += delegate
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title);
            // If the dialog has not opened yet, the timer tries again on its next tick, 200 ms
            // later.
            if (dialog == null) return;
            timer.Stop();
            // Only the first TextBox is filled, so a dialog with several fields gets just one of
            // them.
            if (text != null) dialog.Controls.OfType<TextBox>().First().Text = text;
            ((Button)(save ? dialog.AcceptButton : dialog.CancelButton)).PerformClick();
        };
        timer.Start();
    }

    [Fact]
    public void TheCatalogIsGroupedSearchableAndATickPlacesTheWidget()
    {
        using (var window = Open())
        {
            var list = Inside.Get<Panel>(window, "list");
            // Group headings are controls in the same panel, placed before the checkboxes of their
            // group.
            Assert.Equal("Time", list.Controls[0].Text);
            Assert.Equal("Uhr", list.Controls[1].Text);
            Control heading = list.Controls[0];
            Inside.Get<TextBox>(window, "search").Text = "wetter";
            // Filtering rebuilds the panel, so the old heading control is disposed rather than
            // hidden.
            Assert.True(heading.IsDisposed);
            // "Moon" is kept although its label lacks "wetter", so the filter matches more than
            // the label text.
            Assert.Equal(new[] { "Wetter", "Sonne & Mond", "Moon" }, list.Controls.OfType<CheckBox>().Select(box => box.Text).ToArray());
            Inside.Get<TextBox>(window, "search").Text = "";

            Box(window, "Uhr").Checked = true;
            Box(window, "CPU").Checked = true;
            // The first widget goes to the top left at 4×2 cells, and the next one starts at
            // column 4 beside it.
            Assert.Equal(new[] { 0, 0, 4, 2 }, new[] { Placed("clock").X, Placed("clock").Y, Placed("clock").W, Placed("clock").H });
            Assert.Equal(4, Placed("stat").X);
            // The file holds one line per placement: id, x, y, w, h and one more field.
            Assert.Contains("clock 0 0 4 2 0", File.ReadAllLines(Path.Combine(Scratch.App, "widgets.txt")));
            Box(window, "Uhr").Checked = false;
            Assert.Null(Placed("clock"));
            // Two ticks and one untick make three pushes.
            Assert.Equal(3, pushes);
        }
    }

    [Fact]
    public void OnTheBoardAWidgetIsDraggedResizedRefusedOnOverlapAndPagedThrough()
    {
        using (var window = Open())
        {
            Box(window, "Uhr").Checked = true;
            Box(window, "CPU").Checked = true;
            var board = Inside.Get<WidgetBoard>(window, "board");
            // Cell centres are an 8 px margin plus 36 px per cell plus 18 px, so cell(1,0) is
            // board point (62,26) before Inside.At turns it into a screen position.
            Func<int, int, string> cell = (x, y) => Inside.At(board, new System.Drawing.Point(8 + x * 36 + 18, 8 + y * 36 + 18));
            // Two cells to the right would cover the CPU widget: refused.
            Desk.Run("xdotool", "mousemove " + cell(1, 0) + " mousedown 1 mousemove " + cell(2, 0) + " mousemove " + cell(3, 0) + " mouseup 1");
            Desk.Pump(() => false, 300);
            Assert.Equal(0, Placed("clock").X);
            // The grab point in column 1 lies inside the clock, which covers columns 0 to 3, and
            // dropping it two rows down overlaps nothing.
            Desk.Run("xdotool", "mousemove " + cell(1, 0) + " mousedown 1 mousemove " + cell(1, 1) + " mousemove " + cell(1, 2) + " mouseup 1");
            Assert.True(Desk.Pump(() => Placed("clock").Y == 2, 2000));
            // The dot in the corner makes it wider.
            Desk.Run("xdotool", "mousemove " + Inside.At(board, new System.Drawing.Point(8 + 4 * 36 - 8, 8 + 4 * 36 - 8)) + " mousedown 1 mousemove " + cell(4, 3) + " mouseup 1");
            // Point (144,144) lies 8 px inside the bottom-right corner of the clock, which covers
            // rows 2 and 3, and dragging it to column 4 widens the clock to 5 cells.
            Assert.True(Desk.Pump(() => Placed("clock").W == 5, 2000));
            Assert.Equal(2, Placed("clock").Y);
            // The test checks for at least four pushes rather than an exact number.
            Assert.True(pushes >= 4);

            var label = Inside.Get<Label>(window, "pageLabel");
            // Six more widgets overflow the first page, and the label shows that the view moves to
            // the new second page.
            foreach (string name in new[] { "Anmerkung", "Checkliste", "Counter", "Breathe", "Zitat", "Telefon Akku" }) Box(window, name).Checked = true;
            Assert.Equal("2 / 2", label.Text);
            Inside.Get<Button>(window, "pageBack").PerformClick();
            Assert.Equal("1 / 2", label.Text);
            Inside.Get<Button>(window, "pageForward").PerformClick();
            // Going forward twice from page 1 stops at page 2, the last page.
            Inside.Get<Button>(window, "pageForward").PerformClick();
            Assert.Equal("2 / 2", label.Text);
        }
    }

    [Fact]
    public void AWidgetThatNeedsSetupStaysOffUntilItsFieldsAreSaved()
    {
        // Clearing the place makes the weather widget ask for setup when it is ticked.
        WidgetSetup.Write("place", "");
        using (var window = Open())
        {
            Answer("Ort für Wetter und Sonne", "Kiel", false);
            Box(window, "Wetter").Checked = true;
            Assert.False(Box(window, "Wetter").Checked);
            // A blank answer that is saved counts as no place: the box stays off and the stored
            // place stays empty.
            Answer("Ort für Wetter und Sonne", "  ", true);
            Box(window, "Wetter").Checked = true;
            Assert.False(Box(window, "Wetter").Checked);
            Assert.Null(Placed("weather"));
            Assert.Equal("", WidgetSetup.Read("place"));
            Answer("Ort für Wetter und Sonne", "Kiel", true);
            Box(window, "Wetter").Checked = true;
            Assert.NotNull(Placed("weather"));
            Assert.Equal("Kiel", WidgetSetup.Read("place"));

            WidgetSetup.Write("steamKey", "");
            WidgetSetup.Write("steamId", "");
            // Only the first field gets a value, so the widget stays unplaced and the key is not
            // stored.
            Answer("Steam Anmeldung", "KEY", true);
            Box(window, "Steam-Freunde").Checked = true;
            Assert.Null(Placed("steam"));
            Assert.Equal("", WidgetSetup.Read("steamKey"));
        }
    }
}
