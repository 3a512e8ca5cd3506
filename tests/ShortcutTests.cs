/*
 * Drives the shortcut and tray windows through their real controls, reading private fields by name
 * through Inside and sending real key presses with xdotool. Results are checked both on the live
 * objects and on a freshly loaded ProgramBook, so saving to disk is tested as well. The
 * constructor clears the scratch files before each fact, so every test starts with no programs,
 * pairings, widgets or language choice. The first fact takes a page through its whole life while
 * it counts push callbacks. The second pairs a phone with the tray and checks that ticks reach the
 * phone and that a language switch relabels windows already open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ShortcutTests
{
    public ShortcutTests() { Scratch.Clear("programs.json", "paired.txt", "widgets.txt", "language.txt"); }

    [Fact]
    public void APageIsMadeFilledWithARecordedChordAndASymbolAndRemovedAgain()
    {
        // An empty .lnk file in a Programs folder under the current directory is enough for the
        // app list to offer "Notizen", the file name without its extension.
        string folder = Path.Combine(Environment.CurrentDirectory, "Programs");
        Directory.CreateDirectory(folder);
        string app = Path.Combine(folder, "Notizen.lnk");
        File.WriteAllText(app, "");
        Thread.Sleep(5100);
        int pushes = 0;
        // Later steps build new ProgramBook instances with the same name to prove that each change
        // was written out, not just held in memory.
        var book = new ProgramBook("TippdeckBluetooth");
        using (var window = new ShortcutWindow(book, delegate { pushes++; }))
        {
            Desk.Show(window);
            var apps = Inside.Get<ComboBox>(window, "apps");
            apps.SelectedItem = apps.Items.Cast<AppChoice>().Single(choice => choice.Name == "Notizen");
            Inside.Button(window, "Seite anlegen").PerformClick();
            Inside.Button(window, "Seite anlegen").PerformClick();
            // A second page for the same app is named with a " 2" suffix, and each page creation
            // calls the push delegate once, so the count is 2.
            Assert.Equal(new[] { "Notizen", "Notizen 2" }, book.Decks().Select(deck => deck.Name).ToArray());
            Assert.Equal(2, pushes);

            var well = Inside.Get<ChordWell>(window, "well");
            well.Focus();
            // A lone Ctrl press must not finish a chord, so pending has to stay null after the 300
            // ms pump.
            Desk.Pump(() => false, 200);
            Desk.Run("xdotool", "key ctrl");
            Desk.Pump(() => false, 300);
            Assert.Null(Inside.Get<KeyChord>(window, "pending"));
            Desk.Run("xdotool", "key ctrl+shift+s");
            // Pump keeps the message loop running until the condition holds or 2000 ms pass, and
            // returns whether the condition was met.
            Assert.True(Desk.Pump(() => Inside.Get<KeyChord>(window, "pending") != null, 2000));
            Assert.Equal("Strg+Umschalt+S", Inside.Get<TextBox>(window, "title").Text);
            Inside.Get<TextBox>(window, "title").Text = "Sichern";

            Inside.Button(window, "Symbol").PerformClick();
            var picker = Inside.Get<SymbolPicker>(window, "picker");
            // The German search word "speichern" still finds the symbol named "Save", so the
            // search matches more than the English names.
            Inside.Get<TextBox>(picker, "search").Text = "speichern";
            var shown = Inside.Get<List<SymbolGlyphs.Item>>(picker, "shown");
            Assert.Contains("Save", shown.Select(item => item.Name));
            var list = Inside.Get<ListView>(picker, "list");
            // The index is looked up in shown and then applied to the ListView, so this relies on
            // the list rows being in the same order as shown.
            list.SelectedIndices.Add(shown.FindIndex(item => item.Name == "Save"));
            Inside.Button(picker, "Übernehmen").PerformClick();
            Assert.Equal("Save", Inside.Get<Label>(window, "symbolNote").Text);
            Inside.Button(window, "Auf die Seite").PerformClick();

            string page = book.Decks()[1].Id;
            var key = book.Decks()[1].Keys.Single();
            // The stored chord uses the lowercase "control+shift+s" form, not the German label
            // that the title box showed.
            Assert.Equal(new[] { "Sichern", "control+shift+s", "Save" }, new[] { key.Title, key.Chord, key.Symbol });
            var sent = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(book.OrderMessage(""));
            var sentKey = ((ArrayList)sent["items"]).Cast<Dictionary<string, object>>().Single(one => (string)one["id"] == "key:" + key.Id);
            // The order message names the page by its display name and gives the app path relative
            // to the current directory.
            Assert.Equal(new object[] { "Notizen 2", "control+shift+s", Path.Combine("Programs", "Notizen.lnk") }, new[] { sentKey["page"], sentKey["chord"], sentKey["app"] });

            // With the key selected, "Programmbild" takes its symbol away again.
            Inside.Get<ListBox>(window, "keys").SelectedIndex = 0;
            Inside.Button(window, "Symbol").PerformClick();
            // The picker field read earlier is reused, and the fresh ProgramBook confirms that the
            // cleared symbol was saved as an empty string.
            Inside.Button(picker, "Programmbild").PerformClick();
            Assert.Equal("", new ProgramBook("TippdeckBluetooth").Decks()[1].Keys[0].Symbol);

            Inside.Get<ListBox>(window, "keys").SelectedIndex = 0;
            Inside.Button(window, "Shortkey löschen").PerformClick();
            Assert.Empty(new ProgramBook("TippdeckBluetooth").Decks()[1].Keys);
            Inside.Button(window, "Seite löschen").PerformClick();
            Assert.Equal(new[] { "Notizen" }, new ProgramBook("TippdeckBluetooth").Decks().Select(deck => deck.Name).ToArray());
            // Four more pushes after the two page creations come from the steps between adding the
            // key and deleting the page.
            Assert.Equal(6, pushes);
        }
    }

    [Fact]
    public void WindowsOpenedFromTheTrayPushToThePhoneAndFollowTheLanguage()
    {
        using (var tray = new Tray())
        using (var phone = tray.Connect())
        {
            phone.Pair(tray, "p1");
            // Sends a buttons message for phone "p1" with an empty item list, together with
            // "programs".
            phone.Ask("{\"t\":\"buttons\",\"phone\":\"p1\",\"items\":[]}", "programs");
            tray.Click("Programme zuordnen");
            tray.Click("Widgets");
            // Last() takes the newest instance in case a window of the same type is still open.
            var assign = Application.OpenForms.OfType<AssignWindow>().Last();
            var widgets = Application.OpenForms.OfType<WidgetWindow>().Last();
            Inside.Get<List<CheckBox>>(assign, "macroBoxes")[0].Checked = true;
            // Next waits up to 3000 ms for a "programs" message that matches, so an earlier
            // message with no items does not satisfy it.
            var deck = phone.Next("programs", 3000, message => ((ArrayList)message["items"]).Count == 1);
            Assert.Equal("macro:volume-down", ((Dictionary<string, object>)((ArrayList)deck["items"])[0])["id"]);

            Inside.Get<Panel>(widgets, "list").Controls.OfType<CheckBox>().Single(box => box.Text == "Uhr").Checked = true;
            Assert.NotNull(phone.Next("widgets", 3000, message => ((ArrayList)message["items"]).Cast<Dictionary<string, object>>().Any(item => (string)item["id"] == "clock")));

            var language = (ToolStripMenuItem)tray.Menu.Cast<ToolStripItem>().Single(item => item.Text == "Sprache");
            language.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "English").PerformClick();
            Desk.Pump(() => false, 300);
            Assert.Equal("Assign programs", assign.Text);
            // The same first macro box reads "Quieter" in English, and its id is
            // macro:volume-down.
            Assert.Equal("Quieter", Inside.Get<List<CheckBox>>(assign, "macroBoxes")[0].Text);
            Assert.Contains(tray.Menu.Cast<ToolStripItem>(), item => item.Text == "Quit");
            Assert.Contains(Inside.Get<Panel>(widgets, "list").Controls.Cast<Control>(), control => control.Text == "Weather");
            // Tongue.Code is shared static state, so it goes back to German before other tests
            // run, and the tray-opened windows are disposed here because no using block owns them.
            Tongue.Code = "de";
            assign.Dispose();
            widgets.Dispose();
        }
    }
}
