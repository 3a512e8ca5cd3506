/*
 * Checks the widget entries BoardFeed builds for the phone (weather, sun, steam, discord, photos)
 * and the spectrum bars built from audio blocks. Each test clears the scratch folder and points
 * the four service URL settings at a local HTTP server on port 7020. Board then polls BoardFeed
 * until the entry's look-up has returned. Tests change settings with WidgetSetup.Write between
 * look-ups, so one widget is asked again under new settings within the same test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using NAudio.Wave;
using Xunit;

/// <summary>
/// The widgets' PC data, with the outside services' stand-in (stubs/services.py) on port 7020.
/// </summary>
public class FeedTests
{
    const string Services = "http://127.0.0.1:7020";

    public FeedTests()
    {
        // With no names, Clear deletes nothing, but touching Scratch runs its static constructor,
        // which moves the settings folders.
        Scratch.Clear();
        PointAtServices();
    }

    // Apart from the constructor, so the settings are not read before Scratch moved them.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void PointAtServices()
    {
        // The four URL settings all get the same local base address.
        foreach (string key in new[] { "meteoGeoUrl", "meteoUrl", "steamUrl", "discordUrl" }) WidgetSetup.Write(key, Services);
    }

    // The board entry of a widget once its look-up has come back.
    static Dictionary<string, object> Board(string id, Func<Dictionary<string, object>, bool> done = null)
    {
        // Each poll notes the id, reads the whole feed and takes that entry; by default it is done
        // when title or missing is non-empty. A check that always returns false makes it wait the
        // full 6 seconds, and the last entry is returned even on time-out.
        Dictionary<string, object> entry = null;
        Desk.Pump(delegate
        {
            BoardFeed.Note(new[] { id });
            // MaxJsonLength is raised because a photos entry carries a whole base64 picture.
            var items = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(BoardFeed.Json())["items"];
            entry = (Dictionary<string, object>)items[id];
            return done == null ? (string)entry["title"] != "" || (string)entry["missing"] != "" : done(entry);
        }, 6000);
        return entry;
    }

    [Fact]
    public void WeatherAndSunComeForTheChosenPlace()
    {
        WidgetSetup.Write("place", "");
        // An empty place gives the missing text instead of a look-up.
        Assert.Equal("Bitte im Programm einen Ort eintragen.", Board("weather")["missing"]);
        WidgetSetup.Write("place", "Hamburg");
        var weather = Board("weather");
        Assert.Equal("Hamburg", weather["title"]);
        Assert.Equal("-1 °C  Schnee", weather["detail"]);
        Assert.Equal("↑ 08:27  ↓ 15:57", Board("sun")["detail"]);
        WidgetSetup.Write("place", "Atlantis");
        // An unknown place still has no title after the full 6 seconds.
        Assert.Equal("", Board("weather", entry => false)["title"]);
    }

    [Fact]
    public void SteamShowsFriendsTheirGamesAndTheLibrary()
    {
        WidgetSetup.Write("steamKey", "");
        Assert.Equal("Bitte im Programm anmelden.", Board("steam")["missing"]);
        WidgetSetup.Write("steamKey", "STEAMKEY");
        // A profile URL is accepted as the steam id; later a numeric id is used.
        WidgetSetup.Write("steamId", "https://steamcommunity.com/id/annapc/");
        var friends = Board("steam");
        Assert.Equal("Anna", friends["title"]);
        Assert.Equal("Ben spielt Dota 2\nDan ist online\nCara ist offline", friends["detail"]);
        WidgetSetup.Write("steamId", "76561198000000001");
        Assert.Equal("Ben: Dota 2\nDan: Terraria", Board("steam-activity")["detail"]);
        Assert.Equal("Half-Life  25 Stunden\nPortal 2  12 Stunden", Board("steam-library")["detail"]);
        WidgetSetup.Write("steamKey", "wrong");
        // A wrong key leaves the library entry without a title after the full wait.
        Assert.Equal("", Board("steam-library", entry => false)["title"]);
    }

    [Fact]
    public void DiscordShowsTheUserAndVoiceChannelAfterTheClientApproved()
    {
        WidgetSetup.Write("discordId", "");
        Assert.Equal("Bitte im Programm anmelden.", Board("discord")["missing"]);
        WidgetSetup.Write("discordId", "1234");
        WidgetSetup.Write("discordSecret", "geheim");
        WidgetSetup.Write("discordToken", "");
        // Waits for the user name, which needs the token to be fetched first; the fetched token is
        // then kept in the discordToken setting.
        var discord = Board("discord", entry => (string)entry["title"] == "anna");
        Assert.Equal("Lobby", discord["detail"]);
        Assert.Equal("discord-token", WidgetSetup.Read("discordToken"));
    }

    [Fact]
    public void PhotosShowOnePictureOfTheFolderAfterAnother()
    {
        // A folder that does not exist gives the missing text.
        WidgetSetup.Write("folder", Path.Combine(Scratch.Config, "nowhere"));
        Assert.Equal("Bitte im Programm einen Ordner wählen.", Board("photos")["missing"]);
        string folder = Path.Combine(Scratch.Config, "photos");
        Directory.CreateDirectory(folder);
        using (var wide = new Bitmap(640, 480)) wide.Save(Path.Combine(folder, "a.png"));
        using (var tall = new Bitmap(300, 600)) tall.Save(Path.Combine(folder, "b.jpg"));
        // The text file is no picture, so two reads show exactly a and b, in either order.
        File.WriteAllText(Path.Combine(folder, "c.txt"), "");
        WidgetSetup.Write("folder", folder);
        var first = Board("photos");
        var second = Board("photos");
        Assert.Equal(new[] { "a", "b" }, new[] { first["title"], second["title"] }.OrderBy(title => title).ToArray());
        // Whichever came first, its longer side is scaled to 320: 640x480 gives 320x240, 300x600
        // gives 160x320.
        using (var picture = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)first["detail"]))))
            Assert.Equal(320, Math.Max(picture.Width, picture.Height));
    }

    [Fact]
    public void SpectrumBarsPeakInTheToneBand()
    {
        BoardFeed.Note(new[] { "stat" });
        // With only stat noted, the bars are not built and BarsJson is empty.
        Assert.Equal("", BoardFeed.BarsJson());
        BoardFeed.Note(new[] { "spectrum" });
        var format = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        // 2048 stereo float frames of 8 bytes each (4 per channel), 16384 bytes in all.
        var block = new byte[2048 * 8];
        for (int i = 0; i < 2048; i++)
        {
            // A 1000 Hz sine at amplitude 0.5 repeats every 48 samples at 48000 Hz; the same
            // sample goes to both channels.
            byte[] sample = BitConverter.GetBytes((float)(0.5 * Math.Sin(2 * Math.PI * 1000 * i / 48000.0)));
            Buffer.BlockCopy(sample, 0, block, i * 8, 4);
            Buffer.BlockCopy(sample, 0, block, i * 8 + 4, 4);
        }
        LiveBars.Take(block, block.Length, format);
        var bars = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(BoardFeed.BarsJson());
        var levels = ((ArrayList)bars["v"]).Cast<int>().ToList();
        // The block yields 16 bands.
        Assert.Equal(16, levels.Count);
        // 1 kHz lies in band 8 (800 to 1163 Hz).
        Assert.Equal(8, levels.IndexOf(levels.Max()));
    }
}
