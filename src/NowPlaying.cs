/*
 * Reads the current Windows media session through WinRT and turns it into a compact JSON status
 * packet, and forwards play, pause and skip commands to that session. The session is cached in a
 * static field and dropped whenever a call throws, so the next call asks the session manager
 * again. Cover art comes from the session's own thumbnail; when there is none, a thread-pool
 * worker looks the track up on the iTunes search API, then Deezer, and stores the result under a
 * lock for later polls to pick up. Every image is turned into a 240x240 JPEG, and the packet
 * carries it as base64 only when it changes or every 20 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Windows.Foundation;
using Windows.Media.Control;
using Windows.Storage.Streams;

// Now playing for Tippdeck: reads the media session via WinRT and supplies cover art.
internal static class NowPlaying
{
    /// <summary>
    /// Guards coverJpeg, coverKey and coverPending, which the thread-pool fetch writes while Json
    /// reads them.
    /// </summary>
    private static readonly object gate = new object();
    private static GlobalSystemMediaTransportControlsSession session;
    private static string cachedTitle = "";
    private static byte[] lastArt = new byte[0];
    private static DateTime artSent = DateTime.MinValue;
    /// <summary>
    /// Result of the last online lookup for coverKey; an empty array marks a finished lookup that
    /// found nothing.
    /// </summary>
    private static byte[] coverJpeg;
    private static string coverKey = "";
    private static bool coverPending;

    // One JSON status packet, or null when nothing is playing.
    public static string Json()
    {
        try
        {
            GlobalSystemMediaTransportControlsSession current = Session();
            if (current == null) return null;
            GlobalSystemMediaTransportControlsSessionMediaProperties props =
                Wait(current.TryGetMediaPropertiesAsync(), 400);
            if (props == null || string.IsNullOrEmpty(props.Title)) return null;

            // With lastArt cleared, ArtField sees any cover as changed, so the new track's art
            // goes out on the first packet.
            if (props.Title != cachedTitle) // new track: forget the last cover
            {
                cachedTitle = props.Title;
                lastArt = new byte[0];
                artSent = DateTime.MinValue;
            }

            GlobalSystemMediaTransportControlsSessionPlaybackInfo info = current.GetPlaybackInfo();
            bool playing = info != null && info.PlaybackStatus
                == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            // Without timeline data, pos and dur are both 0; EndTime serves as the track length.
            GlobalSystemMediaTransportControlsSessionTimelineProperties timeline = current.GetTimelineProperties();
            double pos = timeline == null ? 0 : timeline.Position.TotalSeconds;
            double dur = timeline == null ? 0 : timeline.EndTime.TotalSeconds;

            // A poll that has to start a background fetch sends no art; a later poll finds the
            // finished cover through CachedCover.
            byte[] art = Thumbnail(props);
            if (art == null) art = CachedCover(props.Title, props.Artist);
            if (art == null) EnsureCover(props.Title, props.Artist);

            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"t\":\"media\"");
            sb.Append(",\"title\":").Append(Q(props.Title));
            sb.Append(",\"artist\":").Append(Q(props.Artist));
            sb.Append(",\"app\":").Append(Q(Short(current.SourceAppUserModelId)));
            sb.Append(",\"playing\":").Append(playing ? "true" : "false");
            // The invariant culture keeps the decimal point as '.', so a comma-decimal locale
            // cannot break the JSON number.
            sb.Append(",\"pos\":").Append(pos.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"dur\":").Append(dur.ToString(CultureInfo.InvariantCulture));
            sb.Append(ArtField(art));
            sb.Append('}');
            return sb.ToString();
        }
        catch { session = null; return null; }
    }

    public static void Command(string name)
    {
        try
        {
            GlobalSystemMediaTransportControlsSession current = Session();
            if (current == null) return;
            // The async calls are started but never awaited. Any name other than "next" or "prev"
            // toggles play and pause.
            if (name == "next") current.TrySkipNextAsync();
            else if (name == "prev") current.TrySkipPreviousAsync();
            else current.TryTogglePlayPauseAsync();
        }
        catch { session = null; }
    }

    private static GlobalSystemMediaTransportControlsSession Session()
    {
        // Once a session is cached, it is reused until an exception in Json or Command clears the
        // field.
        if (session != null) return session;
        GlobalSystemMediaTransportControlsSessionManager manager =
            Wait(GlobalSystemMediaTransportControlsSessionManager.RequestAsync(), 700);
        // Null when RequestAsync has not finished within 700 ms or did not complete successfully.
        if (manager == null) return null;
        session = manager.GetCurrentSession();
        return session;
    }

    // Blocking wait on a WinRT async operation.
    private static T Wait<T>(IAsyncOperation<T> op, int ms) where T : class
    {
        if (op == null) return null;
        ManualResetEvent done = new ManualResetEvent(false);
        op.Completed = delegate(IAsyncOperation<T> a, AsyncStatus b)
        {
            try { done.Set(); } catch { }
        };
        // On timeout, or on an error or cancelled status, this returns null, so callers treat a
        // slow or failed call like an empty one.
        if (!done.WaitOne(ms)) return null;
        if (op.Status != AsyncStatus.Completed) return null;
        return op.GetResults();
    }

    // ---- packet fields ----

    private static string Short(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";
        // Keeps the text after the last '!' and drops a trailing ".exe", case-insensitive:
        // "Vendor.App_abc!Player" gives "Player" and "player.EXE" gives "player".
        int bang = id.LastIndexOf('!');
        string name = bang >= 0 ? id.Substring(bang + 1) : id;
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
        return name;
    }

    private static string Q(string value)
    {
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again; line breaks become spaces.
        return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")
            .Replace("\n", " ").Replace("\r", " ") + "\"";
    }

    // Cover rule: sent when the cover changes (or every 20 s), otherwise left out.
    private static string ArtField(byte[] jpeg)
    {
        // The compared bytes come from the 240x240 re-encode, so lastArt holds the last cover
        // actually sent.
        if (jpeg == null || jpeg.Length == 0) return ""; // empty part: leave the last art in place
        bool changed = !Same(lastArt, jpeg);
        if (changed) lastArt = jpeg;
        // Example: the same cover 5 s after it was sent is left out; at 21 s it is sent again.
        if (!changed && (DateTime.UtcNow - artSent).TotalSeconds < 20) return "";
        artSent = DateTime.UtcNow;
        return ",\"art\":\"" + Convert.ToBase64String(jpeg) + "\"";
    }

    private static bool Same(byte[] left, byte[] right)
    {
        if (left == null || right == null || left.Length != right.Length) return false;
        for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
        return true;
    }

    // ---- cover art ----

    private static byte[] Thumbnail(GlobalSystemMediaTransportControlsSessionMediaProperties props)
    {
        try
        {
            if (props.Thumbnail == null) return null;
            // The stream and the reader are closed on every way out.
            using (IRandomAccessStreamWithContentType stream = Wait(props.Thumbnail.OpenReadAsync(), 800))
            {
                // The 6,000,000-byte cap also keeps the cast to int below in range.
                if (stream == null || stream.Size == 0 || stream.Size > 6000000) return null;
                int count = (int)stream.Size;
                using (DataReader reader = new DataReader(stream))
                {
                    DataReaderLoadOperation load = reader.LoadAsync((uint)count);
                    ManualResetEvent done = new ManualResetEvent(false);
                    // The load gets its own 800 ms wait, separate from the 800 ms allowed for
                    // opening the stream.
                    load.Completed = delegate(IAsyncOperation<uint> a, AsyncStatus b) { try { done.Set(); } catch { } };
                    if (!done.WaitOne(800) || load.Status != AsyncStatus.Completed) return null;
                    byte[] raw = new byte[count];
                    reader.ReadBytes(raw);
                    return Jpeg(raw);
                }
            }
        }
        catch { return null; }
    }

    // Squared centre crop to 240x240 JPEG.
    private static byte[] Jpeg(byte[] bytes)
    {
        try
        {
            using (MemoryStream input = new MemoryStream(bytes))
            using (System.Drawing.Image source = System.Drawing.Image.FromStream(input))
            using (System.Drawing.Bitmap target = new System.Drawing.Bitmap(240, 240))
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(target))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.Clear(System.Drawing.Color.Black);
                // The larger factor fills the square and crops the overflow. A 480x360 image gets
                // max(0.5, 0.667) = 0.667 and becomes 320x240, drawn at x = -40, so 40 px are cut
                // from each side.
                float scale = Math.Max(240f / Math.Max(source.Width, 1), 240f / Math.Max(source.Height, 1));
                float w = source.Width * scale;
                float h = source.Height * scale;
                g.DrawImage(source, (240 - w) / 2, (240 - h) / 2, w, h);
                using (MemoryStream output = new MemoryStream())
                {
                    target.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return output.ToArray();
                }
            }
        }
        catch { return null; }
    }

    private static byte[] CachedCover(string title, string artist)
    {
        // The key joins artist and title with a newline, so the same title by another artist
        // misses.
        string key = artist + "\n" + title;
        lock (gate)
        {
            // An empty array counts as no cover, so a failed lookup leaves the packet without art.
            if (coverKey != key || coverJpeg == null || coverJpeg.Length == 0) return null;
            return coverJpeg;
        }
    }

    private static void EnsureCover(string title, string artist)
    {
        string key = artist + "\n" + title;
        lock (gate)
        {
            // Returns while a fetch for this key is pending or has finished, even with an empty
            // result, so each artist and title is looked up once until another track takes the
            // key.
            if (coverKey == key && (coverPending || coverJpeg != null)) return;
            coverKey = key;
            coverJpeg = null;
            coverPending = true;
        }
        ThreadPool.QueueUserWorkItem(delegate
        {
            // A failed fetch is stored as an empty array rather than null, which marks the key as
            // done.
            byte[] jpeg = FetchCover(title, artist) ?? new byte[0];
            lock (gate)
            {
                // A fetch that finishes after the track changed is dropped, since coverKey now
                // names a different artist and title, whose fetch is still pending.
                if (coverKey == key) { coverPending = false; coverJpeg = jpeg; }
            }
        });
    }

    // iTunes first (exact album covers), Deezer as a fallback.
    private static byte[] FetchCover(string title, string artist)
    {
        string query = Terms(title, artist);
        // Queries under two characters are not sent.
        if (query.Length < 2) return null;
        string art = ItunesArt(query);
        if (!string.IsNullOrEmpty(art))
        {
            byte[] bytes = Jpeg(GetBytes(art));
            // If the iTunes image cannot be downloaded or decoded, Deezer is tried next.
            if (bytes != null && bytes.Length > 0) return bytes;
        }
        art = DeezerArt(query);
        if (!string.IsNullOrEmpty(art)) return Jpeg(GetBytes(art));
        return null;
    }

    private static string Terms(string title, string artist)
    {
        string cleaned = title ?? "";
        string[] noise = { " (Official Music Video)", " (Official Video)", " (Official Audio)",
                           " (Lyric Video)", " (Lyrics)", " (Audio)", " [Official Video]",
                           " - YouTube", " | YouTube" };
        for (int i = 0; i < noise.Length; i++)
        {
            int cut = cleaned.IndexOf(noise[i], StringComparison.OrdinalIgnoreCase);
            // A noise phrase is cut only when it is not at the very start, so a title made only of
            // that phrase stays whole.
            if (cut > 0) cleaned = cleaned.Substring(0, cut);
        }
        cleaned = cleaned.Trim();
        string who = (artist ?? "").Trim();
        int dash = cleaned.IndexOf(" - ");
        // Example: title "Band - Song (Official Video)" with no artist becomes "Band - Song", then
        // who "Band" and title "Song", so the query is "Band Song".
        if (who.Length == 0 && dash > 0) // browsers often report "Artist - Title"
        {
            who = cleaned.Substring(0, dash).Trim();
            cleaned = cleaned.Substring(dash + 3).Trim();
        }
        string query = (who + " " + cleaned).Trim();
        // The query is capped at 80 characters before URL escaping.
        if (query.Length > 80) query = query.Substring(0, 80);
        return query;
    }

    private static string ItunesArt(string query)
    {
        string json = GetText("https://itunes.apple.com/search?term=" + Uri.EscapeDataString(query)
            + "&entity=song&limit=1");
        string art = Field(json, "artworkUrl100");
        if (!art.StartsWith("https://")) return "";
        // Rewrites the size part of the returned 100x100 artwork URL to ask for a 600x600 image.
        return art.Replace("100x100bb", "600x600bb");
    }

    private static string DeezerArt(string query)
    {
        string json = GetText("https://api.deezer.com/search?q=" + Uri.EscapeDataString(query) + "&limit=1");
        string art = Field(json, "cover_xl");
        // Falls back to cover_big when cover_xl is missing or not an https link.
        if (!art.StartsWith("https://")) art = Field(json, "cover_big");
        if (!art.StartsWith("https://")) return "";
        return art;
    }

    // Reads "key":"value" out of a JSON document (good enough for the cover URLs there).
    private static string Field(string text, string key)
    {
        if (string.IsNullOrEmpty(text)) return "";
        string marker = "\"" + key + "\":\"";
        // Only the first match counts, and the value must be a string directly after the colon
        // with no spaces.
        int start = text.IndexOf(marker);
        if (start < 0) return "";
        start += marker.Length;
        // The value ends at the next quote, and only escaped slashes are undone.
        int end = text.IndexOf('"', start);
        if (end < 0) return "";
        return text.Substring(start, end - start).Replace("\\/", "/");
    }

    private static string GetText(string url)
    {
        byte[] bytes = GetBytes(url);
        // An empty string stands for any failed or empty download, so Field then returns "".
        return bytes == null || bytes.Length == 0 ? "" : Encoding.UTF8.GetString(bytes);
    }

    private static byte[] GetBytes(string url)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // Connection and read each get 4 s. A failed request, including an error status that
            // makes GetResponse throw, returns null.
            request.Timeout = 4000;
            request.ReadWriteTimeout = 4000;
            request.UserAgent = "Tippdeck";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (MemoryStream output = new MemoryStream())
            {
                if (input == null) return null;
                input.CopyTo(output);
                return output.ToArray();
            }
        }
        catch { return null; }
    }
}
