/*
 * Builds the JSON text the phone gets for board widgets, from the set of placed ids that Note
 * replaces. BarsJson turns the newest loopback samples from LiveBars into a bars message. Json
 * walks the placed widgets and adds one title/detail/missing item for each widget that needs PC
 * data. Weather, sun and the three Steam widgets go through Cached, which answers at once from the
 * last stored result and queues a background fetch when that result is missing or stale, so the
 * first call after a start gives an empty entry. The gate lock guards the placed set, the photo
 * counter and all cache dictionaries, and the pool threads take it too.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// The widgets' data that only the PC has, for the widgets placed on the board: the spectrum
/// bars, and one board message with an entry per widget that needs PC data. Web look-ups run in
/// the background and are kept, so Json never waits on the network.
/// </summary>
internal static class BoardFeed
{
    /// <summary>
    /// Guards every static field below; it is held only briefly and never across a network call,
    /// since fetches run on pool threads outside it.
    /// </summary>
    private static readonly object gate = new object();
    private static readonly HashSet<string> placed = new HashSet<string>();
    /// <summary>
    /// Counter for Photo's rotation; it is taken modulo the current file count, so it keeps
    /// advancing when the folder's contents change.
    /// </summary>
    private static int photoIndex;
    /// <summary>
    /// Last successful result per cache key, such as "meteo|" plus the place; it is kept when a
    /// later refresh fails.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> fetched = new Dictionary<string, Dictionary<string, string>>();
    /// <summary>
    /// When a fetch for the key last finished, whether or not it returned data; freshness is judged
    /// from this time.
    /// </summary>
    private static readonly Dictionary<string, DateTime> fetchedWhen = new Dictionary<string, DateTime>();
    /// <summary>
    /// Keys with a fetch queued or running, so a second caller doesn't queue another one.
    /// </summary>
    private static readonly HashSet<string> fetching = new HashSet<string>();

    public static string Quote(string value)
    {
        var b = new StringBuilder("\"");
        foreach (char c in value ?? "")
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c == '\n') b.Append("\\n");
            else if (c == '\r') b.Append("\\r");
            else if (c == '\t') b.Append("\\t");
            else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    // Called with what is placed, so a placed widget starts its source after a restart too.
    public static void Note(IEnumerable<string> ids)
    {
        // The set is replaced, not merged: an id left out of this call is no longer placed.
        lock (gate)
        {
            placed.Clear();
            foreach (string id in ids) placed.Add(id);
        }
        // Called outside the lock; LiveBars.Start does nothing after its first call, so repeating
        // Note doesn't start a second capture.
        if (Placed("spectrum")) LiveBars.Start();
        if (Placed("discord")) DiscordLink.Kick();
    }

    private static bool Placed(string id)
    {
        lock (gate) return placed.Contains(id);
    }

    public static string BarsJson()
    {
        // Empty string while the spectrum isn't placed or fewer than 1024 samples have arrived;
        // LiveBars keeps at most 4096.
        if (!Placed("spectrum")) return "";
        int rate;
        List<float> samples = LiveBars.Recent(out rate);
        if (samples.Count < 1024) return "";
        return "{\"t\":\"bars\",\"v\":[" + string.Join(",", Array.ConvertAll(BandMath.Bands(samples, rate), level => level.ToString())) + "]}";
    }

    public static string Json()
    {
        var items = new List<string>();
        // Items appear in this fixed order, whatever order the ids came in through Note.
        if (Placed("weather")) items.Add(Item("weather", Meteo(false)));
        if (Placed("sun")) items.Add(Item("sun", Meteo(true)));
        foreach (string steam in new[] { "steam", "steam-activity", "steam-library" })
            if (Placed(steam)) items.Add(Item(steam, Steam(steam)));
        if (Placed("discord")) items.Add(Item("discord", Discord()));
        if (Placed("photos")) items.Add(Item("photos", Photo()));
        // With nothing placed, the result is {"t":"board","items":{}}.
        return "{\"t\":\"board\",\"items\":{" + string.Join(",", items.ToArray()) + "}}";
    }

    private static string Item(string id, Dictionary<string, string> entry)
    {
        // Any key the entry lacks is written as an empty string, so every item carries all three
        // fields.
        Func<string, string> field = key => entry.ContainsKey(key) ? entry[key] : "";
        return Quote(id) + ":{\"title\":" + Quote(field("title")) + ",\"detail\":" + Quote(field("detail")) + ",\"missing\":" + Quote(field("missing")) + "}";
    }

    private static Dictionary<string, string> Missing(string text)
    {
        // Only missing is filled, with the text passed through Tongue.T.
        return new Dictionary<string, string> { { "title", "" }, { "detail", "" }, { "missing", Tongue.T(text) } };
    }

    private static Dictionary<string, string> Discord()
    {
        Dictionary<string, string> snap = DiscordLink.Snap();
        // An empty snapshot counts as not signed in.
        return snap.Count == 0 ? Missing("Bitte im Programm anmelden.") : snap;
    }

    // One picture of the folder per call, the next one on the following call.
    private static Dictionary<string, string> Photo()
    {
        string folder = WidgetSetup.Read("folder");
        // A blank setting and a folder that no longer exists give the same message as a folder
        // without pictures.
        if (folder.Length == 0 || !Directory.Exists(folder)) return Missing("Bitte im Programm einen Ordner wählen.");
        var files = new List<string>();
        foreach (string file in Directory.GetFiles(folder))
        {
            string kind = Path.GetExtension(file).ToLowerInvariant();
            // The extension is lowered first, so ".JPG" counts as well.
            if (kind == ".jpg" || kind == ".jpeg" || kind == ".png" || kind == ".bmp" || kind == ".gif") files.Add(file);
        }
        if (files.Count == 0) return Missing("Bitte im Programm einen Ordner wählen.");
        // Directory.GetFiles gives no guaranteed order, so sorting keeps the rotation the same
        // from call to call.
        files.Sort(StringComparer.OrdinalIgnoreCase);
        string chosen;
        // Read and advance under the lock, so two callers get different pictures; with 3 files the
        // calls show index 0, 1, 2, 0 and so on.
        lock (gate) { chosen = files[photoIndex % files.Count]; photoIndex++; }
        // detail carries the picture as Base64 JPEG text; an unreadable file gives an empty detail
        // but still a title.
        return new Dictionary<string, string> { { "title", Path.GetFileNameWithoutExtension(chosen) }, { "detail", SmallJpeg(chosen) }, { "missing", "" } };
    }

    private static string SmallJpeg(string file)
    {
        // Any failure to load, scale or encode ends in an empty string.
        try
        {
            using (Image source = Image.FromFile(file))
            {
                // The longer side becomes 320 pixels, enough for a tile on the phone.
                float scale = 320f / Math.Max(source.Width, source.Height);
                // A 4000×3000 photo gets scale 0.08 and becomes 320×240; smaller pictures are
                // enlarged the same way, and Math.Max keeps a very thin side at 1 pixel instead of
                // 0.
                int w = Math.Max(1, (int)(source.Width * scale)), h = Math.Max(1, (int)(source.Height * scale));
                using (Bitmap small = new Bitmap(w, h))
                using (Graphics g = Graphics.FromImage(small))
                using (MemoryStream output = new MemoryStream())
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(source, 0, 0, w, h);
                    small.Save(output, ImageFormat.Jpeg);
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }
        catch { return ""; }
    }

    // A service's base address: the setting of that name, else the real service.
    internal static string Address(string key, string real)
    {
        // A trailing slash is cut because callers append paths that start with "/", which would
        // otherwise give a double slash.
        string set = WidgetSetup.Read(key).Trim().TrimEnd('/');
        return set.Length == 0 ? real : set;
    }

    // The last result of a look-up; a missing or stale one is fetched again in the background.
    private static Dictionary<string, string> Cached(string key, int seconds, Func<Dictionary<string, string>> fetch)
    {
        lock (gate)
        {
            Dictionary<string, string> have;
            fetched.TryGetValue(key, out have);
            DateTime when;
            // A key never fetched is stale; with seconds = 600, a result finished 10 minutes ago
            // or earlier triggers a refetch.
            bool fresh = fetchedWhen.TryGetValue(key, out when) && (DateTime.UtcNow - when).TotalSeconds < seconds;
            // fetching.Add returns false while a fetch for the key is pending, so concurrent
            // callers queue at most one.
            if (!fresh && fetching.Add(key))
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Dictionary<string, string> got = null;
                    // An exception counts like a null result.
                    try { got = fetch(); } catch { }
                    lock (gate)
                    {
                        fetching.Remove(key);
                        // The time is stamped even on failure, so a failing source is retried only
                        // after the period ends, and the older result stays in fetched.
                        fetchedWhen[key] = DateTime.UtcNow;
                        if (got != null) fetched[key] = got;
                    }
                });
            }
            // Returns the stale or empty dictionary now; the new result shows on a later call.
            return have ?? new Dictionary<string, string>();
        }
    }

    private static Dictionary<string, object> Get(string url)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        // Connecting and reading are each limited to 8 seconds; errors and timeouts throw into the
        // delegate that Cached runs on a pool thread.
        request.Timeout = 8000;
        request.ReadWriteTimeout = 8000;
        request.UserAgent = "Tippdeck";
        using (WebResponse response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
    }

    // Walks nested objects by key; null when a step is missing.
    private static object Node(object body, params string[] path)
    {
        foreach (string part in path)
        {
            var map = body as Dictionary<string, object>;
            // A step that is not an object, or that lacks the key, ends the walk with null.
            if (map == null || !map.ContainsKey(part)) return null;
            body = map[part];
        }
        return body;
    }

    private static List<Dictionary<string, object>> List(object body, params string[] path)
    {
        var list = new List<Dictionary<string, object>>();
        // Only an ArrayList node counts as an array here; any other node, and elements that are
        // not objects, are skipped.
        var items = Node(body, path) as System.Collections.ArrayList;
        if (items != null) foreach (object item in items) if (item is Dictionary<string, object>) list.Add((Dictionary<string, object>)item);
        return list;
    }

    private static string Text(object body, params string[] path)
    {
        object found = Node(body, path);
        // The invariant culture keeps numbers such as coordinates in dot-decimal form, as the
        // query strings need.
        return found == null ? "" : Convert.ToString(found, CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, string> Entry(string title, string detail)
    {
        return new Dictionary<string, string> { { "title", title }, { "detail", detail }, { "missing", "" } };
    }

    // Weather and sun share one look-up of the place: its name, the temperature and sky now, and
    // today's sunrise and sunset.
    private static Dictionary<string, string> Meteo(bool sun)
    {
        string place = WidgetSetup.Read("place");
        if (place.Length == 0) return Missing("Bitte im Programm einen Ort eintragen.");
        // The cache key holds only the place, so weather and sun share one fetch every 10 minutes.
        Dictionary<string, string> now = Cached("meteo|" + place, 600, delegate
        {
            var found = List(Get(Address("meteoGeoUrl", "https://geocoding-api.open-meteo.com") + "/v1/search?count=1&name=" + Uri.EscapeDataString(place)), "results");
            // A place the geocoder doesn't know yields null, which keeps any previous result.
            if (found.Count == 0) return null;
            // Only the first geocoding match is used, and its coordinates go straight into the
            // forecast query.
            string at = "latitude=" + Text(found[0], "latitude") + "&longitude=" + Text(found[0], "longitude");
            var forecast = Get(Address("meteoUrl", "https://api.open-meteo.com") + "/v1/forecast?" + at + "&current=temperature_2m,weather_code&daily=sunrise,sunset&timezone=auto");
            var rise = Node(forecast, "daily", "sunrise") as System.Collections.ArrayList;
            var set = Node(forecast, "daily", "sunset") as System.Collections.ArrayList;
            // Temperature is rounded with Math.Round's default round-half-to-even rule: 21.5 gives
            // 22, and 22.5 also gives 22.
            return new Dictionary<string, string> {
                { "name", Text(found[0], "name") },
                { "temperature", Math.Round(Convert.ToDouble(Node(forecast, "current", "temperature_2m"), CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture) },
                { "code", Text(forecast, "current", "weather_code") },
                { "sunrise", rise != null && rise.Count > 0 ? Clock(Convert.ToString(rise[0])) : "" },
                { "sunset", set != null && set.Count > 0 ? Clock(Convert.ToString(set[0])) : "" } };
        });
        // Before the first fetch finishes, or when nothing was found, the item is blank but
        // carries no missing text.
        if (!now.ContainsKey("name")) return Entry("", "");
        // Gives a detail such as "↑ 08:12  ↓ 16:30".
        if (sun) return Entry(now["name"], "↑ " + now["sunrise"] + "  ↓ " + now["sunset"]);
        int code;
        // A code that doesn't parse leaves 0, which Sky shows as Klar.
        int.TryParse(now["code"], out code);
        return Entry(now["name"], now["temperature"] + " °C  " + Tongue.T(Sky(code)));
    }

    // "2026-12-13T08:12" shows as "08:12".
    private static string Clock(string stamp)
    {
        int t = stamp.IndexOf('T');
        return t < 0 ? stamp : stamp.Substring(t + 1);
    }

    // The WMO weather code in the words the widget shows.
    private static string Sky(int code)
    {
        // The checks run in order, so 2 and 3 reach the <= 3 test, and any code outside every
        // range falls back to Bewölkt.
        if (code == 0) return "Klar";
        if (code == 1) return "Überwiegend klar";
        if (code <= 3) return "Bewölkt";
        if (code == 45 || code == 48) return "Nebel";
        if (code >= 51 && code <= 57) return "Niesel";
        if (code >= 61 && code <= 67) return "Regen";
        if ((code >= 71 && code <= 77) || code == 85 || code == 86) return "Schnee";
        if (code >= 80 && code <= 82) return "Schauer";
        if (code >= 95) return "Gewitter";
        return "Bewölkt";
    }

    private static Dictionary<string, string> Steam(string id)
    {
        string key = WidgetSetup.Read("steamKey"), who = WidgetSetup.Read("steamId");
        // Both the API key and the account setting are required before any look-up.
        if (key.Length == 0 || who.Length == 0) return Missing("Bitte im Programm anmelden.");
        // The key holds the widget id, the API key and the account, so each Steam widget and each
        // change of settings gets its own 60-second cache.
        Dictionary<string, string> got = Cached(id + "|" + key + "|" + who, 60, delegate
        {
            string api = Address("steamUrl", "https://api.steampowered.com");
            string self = SteamId(api, key, who);
            // An account that can't be resolved gives null, leaving the previous result in place.
            if (self.Length == 0) return null;
            var lines = new List<string>();
            if (id == "steam-library")
            {
                var games = List(Get(api + "/IPlayerService/GetOwnedGames/v1/?include_appinfo=1&key=" + Uri.EscapeDataString(key) + "&steamid=" + self), "response", "games");
                // Sorts by total playtime, most first; a game without the field counts as 0.
                games.Sort((a, b) => Convert.ToInt64(Node(b, "playtime_forever")).CompareTo(Convert.ToInt64(Node(a, "playtime_forever"))));
                // At most eight games; playtime is in minutes and divides to whole hours, so 125
                // minutes shows as 2.
                foreach (var game in games.GetRange(0, Math.Min(8, games.Count)))
                    lines.Add(Text(game, "name") + "  " + (Convert.ToInt64(Node(game, "playtime_forever")) / 60) + " " + Tongue.T("Stunden"));
                var owner = Names(api, key, new List<string> { self });
                return Entry(owner.Count > 0 ? Text(owner[0], "personaname") : "", string.Join("\n", lines.ToArray()));
            }
            // The own id goes first, so Names puts the own profile at the head of its answer.
            var friends = new List<string> { self };
            foreach (var friend in List(Get(api + "/ISteamUser/GetFriendList/v1/?relationship=friend&key=" + Uri.EscapeDataString(key) + "&steamid=" + self), "friendslist", "friends"))
                if (friends.Count < 100) friends.Add(Text(friend, "steamid"));
            var players = Names(api, key, friends);
            // The title is the own persona name only when the service returned the own profile,
            // which Names sorts first.
            string title = players.Count > 0 && Text(players[0], "steamid") == self ? Text(players[0], "personaname") : "";
            var playing = new List<string>(); var online = new List<string>(); var offline = new List<string>();
            int asked = 0;
            foreach (var player in players)
            {
                if (Text(player, "steamid") == self) continue;
                string name = Text(player, "personaname");
                // Activity lists only recent games; the other widget sorts friends by their state
                // instead.
                if (id == "steam-activity")
                {
                    // Asks only the first ten friends, to keep the look-up short.
                    if (asked++ >= 10) break;
                    // One request per friend for the single most recent game; a friend without one
                    // adds no line.
                    var recent = List(Get(api + "/IPlayerService/GetRecentlyPlayedGames/v1/?count=1&key=" + Uri.EscapeDataString(key) + "&steamid=" + Text(player, "steamid")), "response", "games");
                    if (recent.Count > 0) lines.Add(name + ": " + Text(recent[0], "name"));
                }
                else if (Text(player, "gameextrainfo").Length > 0) playing.Add(name + " " + Tongue.F("spielt %@", Text(player, "gameextrainfo")));
                else if (Text(player, "personastate") != "0") online.Add(name + " " + Tongue.T("ist online"));
                else offline.Add(name + " " + Tongue.T("ist offline"));
            }
            // Playing friends come first, then online, then offline; within each group the order
            // of ids is kept.
            lines.AddRange(playing); lines.AddRange(online); lines.AddRange(offline);
            return Entry(title, string.Join("\n", lines.ToArray()));
        });
        // No title key means no result has arrived yet.
        return got.ContainsKey("title") ? got : Entry("", "");
    }

    // The players of these SteamIDs, the first asked for first.
    private static List<Dictionary<string, object>> Names(string api, string key, List<string> ids)
    {
        // All ids go in one comma-separated request.
        var players = List(Get(api + "/ISteamUser/GetPlayerSummaries/v2/?key=" + Uri.EscapeDataString(key) + "&steamids=" + string.Join(",", ids.ToArray())), "response", "players");
        // Reorders the answer to follow ids; a returned id that is not in the list gets -1 and
        // sorts first.
        players.Sort((a, b) => ids.IndexOf(Text(a, "steamid")).CompareTo(ids.IndexOf(Text(b, "steamid"))));
        return players;
    }

    // A SteamID as it is, from a profile link, or from the name of a custom profile link.
    private static string SteamId(string api, string key, string who)
    {
        // Matches 17 digits on their own or after /profiles/, with an optional trailing slash.
        Match id = Regex.Match(who, @"(?:^|/profiles/)(\d{17})/?$");
        if (id.Success) return id.Groups[1].Value;
        string name = who.TrimEnd('/');
        int slash = name.LastIndexOf('/');
        // For a link, the last path part is the name, so a link ending in /id/abc/ gives abc.
        if (slash >= 0) name = name.Substring(slash + 1);
        var answer = Get(api + "/ISteamUser/ResolveVanityURL/v1/?key=" + Uri.EscapeDataString(key) + "&vanityurl=" + Uri.EscapeDataString(name));
        // An unresolved name gives an empty string, which the caller treats as failure.
        return Text(answer, "response", "success") == "1" ? Text(answer, "response", "steamid") : "";
    }
}
