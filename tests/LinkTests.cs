/*
 * Tests the tray's line protocol with phones over loopback TCP: pairing with the tray code,
 * refusals and code renewal, silence toward unpaired phones, the buttons reply with deck, widgets
 * and icons, open for programs, macros and page keys, now-playing media, and the tray menu.
 * Programs writes runnable shell scripts with .lnk names into the working directory, and Book
 * writes programs.json for phone p1 before a Tray starts, so the tray loads it at start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

public class LinkTests
{
    public LinkTests() { Scratch.Clear("programs.json", "paired.txt", "widgets.txt"); }

    static string Programs(string name, string script)
    {
        // The Programs folder lies under the working directory, not the scratch folder, so its
        // files outlive a test.
        string folder = Path.Combine(Environment.CurrentDirectory, "Programs");
        Directory.CreateDirectory(folder);
        string link = Path.Combine(folder, name + ".lnk");
        // A script of touch "$0.ran" creates its own path plus .ran when run, which tests poll
        // for; chmod makes it runnable.
        File.WriteAllText(link, "#!/bin/sh\n" + script + "\n");
        Desk.Run("chmod", "+x \"" + link + "\"");
        return link;
    }

    // The book a phone p1 left behind: its chosen entries and one shortcut page.
    static void Book(params string[] chosen)
    {
        // p1 is named Pixel and enabled for the chosen ids; chosen[0] also becomes the deck's app,
        // so Book needs at least one argument.
        var phones = new Dictionary<string, object> { { "p1", new Dictionary<string, object> { { "name", "Pixel" }, { "enabled", chosen } } } };
        // Page d1 Editor has one key k1 Sichern with chord control+s.
        var decks = new[] { new Dictionary<string, object> { { "id", "d1" }, { "name", "Editor" }, { "app", chosen[0] },
            { "keys", new[] { new Dictionary<string, string> { { "id", "k1" }, { "title", "Sichern" }, { "chord", "control+s" }, { "symbol", "" } } } } } };
        var root = new Dictionary<string, object> { { "active", "p1" }, { "phones", phones }, { "decks", decks } };
        Directory.CreateDirectory(Scratch.App);
        File.WriteAllText(Path.Combine(Scratch.App, "programs.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(root));
    }

    [Fact]
    public void APhonePairsWithTheCodeAndIsKnownAfterARestart()
    {
        string token;
        using (var tray = new Tray())
        using (var phone = tray.Connect())
        using (var other = tray.Connect())
        {
            // A token the tray never issued gets needPair.
            Assert.NotNull(phone.Ask("{\"t\":\"hello\",\"phone\":\"p1\",\"token\":\"made-up\"}", "needPair"));
            token = phone.Pair(tray, "p1");
            Assert.Equal(36, token.Length);
            // The token goes to the phone that typed the code, not to another one in reach.
            Assert.Null(other.Next("paired", 500));
            // With the issued token, hello is answered with ready carrying name and host.
            var ready = phone.Ask("{\"t\":\"hello\",\"phone\":\"p1\",\"token\":\"" + token + "\"}", "ready");
            Assert.True(ready.ContainsKey("name") && ready.ContainsKey("host"));
            // A paired phone gets the PC's figures every two seconds.
            Assert.NotNull(phone.Next("stats", 3500));
        }
        // A new Tray on the same scratch folder, with nothing cleared between, still accepts the
        // token.
        using (var tray = new Tray())
        using (var phone = tray.Connect())
            Assert.NotNull(phone.Ask("{\"t\":\"hello\",\"phone\":\"p1\",\"token\":\"" + token + "\"}", "ready"));
    }

    [Fact]
    public void WrongCodesAreRefusedAndTheEighthRenewsTheCode()
    {
        using (var tray = new Tray())
        using (var phone = tray.Connect())
        {
            string code = tray.Code;
            // The wrong code is chosen so it differs from the current one.
            string wrong = code == "000000" ? "111111" : "000000";
            // A refused pair is answered with a sent message whose id is pair and ok false.
            var refused = phone.Ask("{\"t\":\"pair\",\"phone\":\"p1\",\"code\":\"" + wrong + "\"}", "sent");
            Assert.Equal("pair", refused["id"]);
            Assert.Equal(false, refused["ok"]);
            // Six more wrong tries make seven and leave the code as it was; the eighth renews it.
            for (int i = 0; i < 6; i++) phone.Ask("{\"t\":\"pair\",\"phone\":\"p1\",\"code\":\"" + wrong + "\"}", "sent");
            Assert.Equal(code, tray.Code);
            phone.Ask("{\"t\":\"pair\",\"phone\":\"p1\",\"code\":\"" + wrong + "\"}", "sent");
            Assert.NotEqual(code, tray.Code);
        }
    }

    [Fact]
    public void AnUnpairedPhoneIsIgnored()
    {
        string app = Programs("Marker", "touch \"$0.ran\"");
        Book(app);
        using (var tray = new Tray())
        using (var phone = tray.Connect())
        {
            // hello without a token gets needPair; the open and buttons that follow get no reply
            // at all.
            phone.Ask("{\"t\":\"hello\",\"phone\":\"p1\"}", "needPair");
            // Quote makes the path a JSON string, with its quotes and escapes.
            phone.Send("{\"t\":\"open\",\"id\":\"1\",\"button\":" + BoardFeed.Quote(app) + "}");
            phone.Send("{\"t\":\"buttons\",\"phone\":\"p1\",\"items\":[]}");
            Assert.Null(phone.Next("sent", 1500));
            Assert.Null(phone.Next("programs", 100));
        }
    }

    [Fact]
    public void ButtonsBringTheDeckThenTheWidgetsThenOneIconAtATime()
    {
        string app = Programs("Editor", "true");
        Book(app, "macro:mute", "macro:next");
        using (var tray = new Tray())
        using (var phone = tray.Connect())
        {
            // A hello longer than one piece still arrives whole.
            Assert.NotNull(phone.Ask("{\"t\":\"hello\",\"phone\":\"p1\",\"name\":\"" + new string('P', 400) + "\"}", "needPair"));
            phone.Pair(tray, "p1");
            // The buttons reply lists the chosen entries in book order, then page keys as "key:"
            // plus their id; a script's name is its file name without .lnk, and a page key carries
            // its page name and chord.
            var deck = phone.Ask("{\"t\":\"buttons\",\"phone\":\"p1\",\"items\":[{\"id\":\"b1\",\"title\":\"\"}]}", "programs");
            var items = ((ArrayList)deck["items"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { app, "macro:mute", "macro:next", "key:k1" }, items.Select(item => (string)item["id"]).ToArray());
            Assert.Equal("Editor", items[0]["name"]);
            Assert.Equal("Editor", items[3]["page"]);
            Assert.Equal("control+s", items[3]["chord"]);
            // The widgets message comes after the programs list.
            Assert.NotNull(phone.Next("widgets"));
            var icons = new List<string>();
            // Then one programs message per icon, each with exactly one item carrying an icon; the
            // loop ends when none arrives within 2 seconds.
            for (var next = phone.Next("programs"); next != null; next = phone.Next("programs", 2000))
            {
                var withIcon = ((ArrayList)next["items"]).Cast<Dictionary<string, object>>().Where(item => item.ContainsKey("icon")).ToList();
                Assert.Single(withIcon);
                icons.Add((string)withIcon[0]["id"]);
                using (var picture = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)withIcon[0]["icon"])))) Assert.True(picture.Width > 0);
            }
            // Only the two macros get icon messages; the Editor script gets none.
            Assert.Equal(new[] { "macro:mute", "macro:next" }, icons.ToArray());
        }
    }

    [Fact]
    public void OpenStartsAChosenProgramAMacroOrAPageKey()
    {
        string app = Programs("Marker", "touch \"$0.ran\"");
        // Removes the marker an earlier run left in the Programs folder.
        File.Delete(app + ".ran");
        Book(app, "macro:mute");
        using (var tray = new Tray())
        using (var phone = tray.Connect())
        {
            phone.Pair(tray, "p1");
            Func<string, object> open = button => phone.Ask("{\"t\":\"open\",\"id\":\"o\",\"button\":" + BoardFeed.Quote(button) + "}", "sent")["ok"];
            Assert.Equal(true, open(app));
            Assert.True(Desk.Pump(() => File.Exists(app + ".ran"), 3000));
            // A missing file and an unknown key k9 are both answered with ok false.
            Assert.Equal(false, open(Path.Combine(Environment.CurrentDirectory, "Programs", "Missing.lnk")));
            Assert.Equal(true, open("macro:mute"));
            Assert.Equal(true, open("key:k1"));
            Assert.Equal(false, open("key:k9"));
        }
    }

    [Fact]
    public void NowPlayingFollowsThePlayerAndItsCommands()
    {
        string folder = Path.Combine(Scratch.Config, "player");
        Directory.CreateDirectory(folder);
        // A 300x200 red cover next to the player list.
        using (var cover = new Bitmap(300, 200)) { using (var g = Graphics.FromImage(cover)) g.Clear(Color.Red); cover.Save(Path.Combine(folder, "cover.png")); }
        string list = Path.Combine(folder, "player.json");
        // Two tracks of 200 and 100 seconds; only the first names a cover.
        File.WriteAllText(list, "{\"tracks\":[{\"title\":\"Erstes\",\"artist\":\"Band\",\"app\":\"Player.exe\",\"length\":200,\"cover\":\"cover.png\"},{\"title\":\"Zweites\",\"artist\":\"Band\",\"app\":\"Player.exe\",\"length\":100}]}");
        using (var tray = new Tray())
        using (var phone = tray.Connect())
        {
            phone.Pair(tray, "p1");
            // TIPPDECK_PLAYER names the player list; a missing file gives no media message in 2.5
            // seconds although stats still arrive.
            Environment.SetEnvironmentVariable("TIPPDECK_PLAYER", Path.Combine(folder, "none.json"));
            Assert.NotNull(phone.Next("stats", 3000));
            Assert.Null(phone.Next("media", 2500));
            Environment.SetEnvironmentVariable("TIPPDECK_PLAYER", list);
            var first = phone.Next("media", 3000);
            Assert.Equal("Erstes", first["title"]);
            // The app Player.exe is reported as Player.
            Assert.Equal("Player", first["app"]);
            Assert.Equal(true, first["playing"]);
            Assert.Equal(200, Convert.ToDouble(first["dur"]));
            // The 300x200 cover arrives as a 240x240 picture.
            using (var art = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)first["art"])))) Assert.Equal(new Size(240, 240), art.Size);
            phone.Send("{\"t\":\"media\",\"cmd\":\"next\"}");
            // next moves to Zweites, prev back to Erstes, and play while playing gives playing
            // false.
            Assert.NotNull(phone.Next("media", 4500, media => (string)media["title"] == "Zweites"));
            phone.Send("{\"t\":\"media\",\"cmd\":\"prev\"}");
            Assert.NotNull(phone.Next("media", 4500, media => (string)media["title"] == "Erstes"));
            phone.Send("{\"t\":\"media\",\"cmd\":\"play\"}");
            Assert.NotNull(phone.Next("media", 4500, media => (bool)media["playing"] == false));
        }
        // Unset so later tests see no player.
        Environment.SetEnvironmentVariable("TIPPDECK_PLAYER", null);
    }

    [Fact]
    public void TheMenuRenewsTheCodeAndForgetsEveryPairing()
    {
        using (var tray = new Tray())
        using (var phone = tray.Connect())
        {
            string token = phone.Pair(tray, "p1");
            string code = tray.Code;
            // Code erneuern must give a new code; Kopplungen lösen must make the old token get
            // needPair.
            tray.Click("Code erneuern");
            Assert.NotEqual(code, tray.Code);
            tray.Click("Kopplungen lösen");
            Assert.NotNull(phone.Ask("{\"t\":\"hello\",\"phone\":\"p1\",\"token\":\"" + token + "\"}", "needPair"));
        }
    }
}
