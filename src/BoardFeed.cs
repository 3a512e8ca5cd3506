using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

/// <summary>
/// The widgets' data that only the PC has, for the widgets placed on the board: the spectrum
/// bars, and one board message with an entry per widget that needs PC data.
/// </summary>
internal static class BoardFeed
{
    private static readonly object gate = new object();
    private static readonly HashSet<string> placed = new HashSet<string>();
    private static int photoIndex;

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
        lock (gate)
        {
            placed.Clear();
            foreach (string id in ids) placed.Add(id);
        }
        if (Placed("spectrum")) LiveBars.Start();
        if (Placed("discord")) DiscordLink.Kick();
    }

    private static bool Placed(string id)
    {
        lock (gate) return placed.Contains(id);
    }

    public static string BarsJson()
    {
        if (!Placed("spectrum")) return "";
        int rate;
        List<float> samples = LiveBars.Recent(out rate);
        if (samples.Count < 1024) return "";
        return "{\"t\":\"bars\",\"v\":[" + string.Join(",", Array.ConvertAll(BandMath.Bands(samples, rate), level => level.ToString())) + "]}";
    }

    public static string Json()
    {
        var items = new List<string>();
        if (Placed("discord")) items.Add(Item("discord", Discord()));
        if (Placed("photos")) items.Add(Item("photos", Photo()));
        return "{\"t\":\"board\",\"items\":{" + string.Join(",", items.ToArray()) + "}}";
    }

    private static string Item(string id, Dictionary<string, string> entry)
    {
        Func<string, string> field = key => entry.ContainsKey(key) ? entry[key] : "";
        return Quote(id) + ":{\"title\":" + Quote(field("title")) + ",\"detail\":" + Quote(field("detail")) + ",\"missing\":" + Quote(field("missing")) + "}";
    }

    private static Dictionary<string, string> Missing(string text)
    {
        return new Dictionary<string, string> { { "title", "" }, { "detail", "" }, { "missing", Tongue.T(text) } };
    }

    private static Dictionary<string, string> Discord()
    {
        Dictionary<string, string> snap = DiscordLink.Snap();
        return snap.Count == 0 ? Missing("Bitte im Programm anmelden.") : snap;
    }

    // One picture of the folder per call, the next one on the following call.
    private static Dictionary<string, string> Photo()
    {
        string folder = WidgetSetup.Read("folder");
        if (folder.Length == 0 || !Directory.Exists(folder)) return Missing("Bitte im Programm einen Ordner wählen.");
        var files = new List<string>();
        foreach (string file in Directory.GetFiles(folder))
        {
            string kind = Path.GetExtension(file).ToLowerInvariant();
            if (kind == ".jpg" || kind == ".jpeg" || kind == ".png" || kind == ".bmp" || kind == ".gif") files.Add(file);
        }
        if (files.Count == 0) return Missing("Bitte im Programm einen Ordner wählen.");
        files.Sort(StringComparer.OrdinalIgnoreCase);
        string chosen;
        lock (gate) { chosen = files[photoIndex % files.Count]; photoIndex++; }
        return new Dictionary<string, string> { { "title", Path.GetFileNameWithoutExtension(chosen) }, { "detail", SmallJpeg(chosen) }, { "missing", "" } };
    }

    private static string SmallJpeg(string file)
    {
        try
        {
            using (Image source = Image.FromFile(file))
            {
                // The longer side becomes 320 pixels, enough for a tile on the phone.
                float scale = 320f / Math.Max(source.Width, source.Height);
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
}
