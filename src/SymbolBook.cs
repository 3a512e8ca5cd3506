/*
 * Maps symbol names from SymbolGlyphs.All to code points and draws them with an icon font. Match
 * filters names by substring or through the Alias pairs of a German word and an English name part.
 * Picture draws a 32x32 bitmap for the interface. Jpeg renders a 256x256 JPEG, returns it as
 * Base64 and caches it per name under gate. Font finds an installed icon font once and remembers
 * it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Threading;
using System.Collections.Generic;


internal static class SymbolBook
{
    /// <summary>
    /// Null until Font() first runs.
    /// </summary>
    static string fontName;

    /// <summary>
    /// Keys ignore case; when a name repeats, the later item overwrites the earlier one.
    /// </summary>
    static readonly Dictionary<string, int> codes = Build();

    static Dictionary<string, int> Build()
    {
        Dictionary<string, int> values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (SymbolGlyphs.Item item in SymbolGlyphs.All) values[item.Name] = item.Code;
        return values;
    }

    static readonly object gate = new object();
    static readonly Dictionary<string, string> jpeg = new Dictionary<string, string>();

    public static bool Known(string name)
    {
        return !string.IsNullOrEmpty(name) && codes.ContainsKey(name);
    }

    /// <summary>
    /// Each entry is "word name-part", split at the first space. The German word is searched for,
    /// and the English part must occur in a symbol name.
    /// </summary>
    static readonly string[] Alias =
    {
        "speichern Save","sichern Save","ordner Folder","suche Search","finden Find",
        "wiedergabe Play","pause Pause","stopp Stop","mail Mail","haus Home",
        "einstellungen Setting","löschen Delete","loeschen Delete","plus Add","stift Edit",
        "foto Photo","kamera Camera","musik Music","lautstärke Volume","lautstaerke Volume",
        "hell Brightness","dunkel Brightness","pfeil Chevron","warnung Warning","fehler Error",
        "dokument Page","drucken Print","teilen Share","herz Heart","stern Favorite",
        "schloss Lock","kalender Calendar","uhr Clock","wolke Cloud","herunterladen Download",
        "hochladen Upload","kopieren Copy","einfügen Paste","einfuegen Paste","ausschneiden Cut",
        "rückgängig Undo","rueckgaengig Undo","wiederholen Redo","öffnen Open","oeffnen Open",
        "schließen Cancel","schliessen Cancel","person Contact","welt Globe","link Link",
        "bluetooth Bluetooth","wlan Wifi","batterie Battery","mikrofon Microphone","video Video",
        "kommentar Comment","haken Check","kreuz Cancel","code Code","terminal CommandPrompt",
        "bauen Build","hammer Repair","schlüssel Permissions","schluessel Permissions",
    };

    public static List<SymbolGlyphs.Item> Match(string query)
    {
        List<SymbolGlyphs.Item> found = new List<SymbolGlyphs.Item>();
        string text = (query ?? "").Trim();
        foreach (SymbolGlyphs.Item item in SymbolGlyphs.All)
        {
            if (text.Length == 0 || Hits(item.Name, text)) found.Add(item);
        }
        return found;
    }

    /// <summary>
    /// Example: query "spei" lies inside "speichern", so names containing "Save" match. Query "sp"
    /// is also related but shorter than 3 and not the whole word, so it is skipped; this keeps
    /// short queries from pulling in many aliases. A query containing a whole word, such as
    /// "speichern datei", matches as well.
    /// </summary>
    static bool Hits(string name, string query)
    {
        if (name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        foreach (string pair in Alias)
        {
            int space = pair.IndexOf(' ');
            // Entries with no word before a space are ignored.
            if (space < 1) continue;
            string word = pair.Substring(0, space);
            string keyword = pair.Substring(space + 1);
            bool related = word.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                || query.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
            if (!related) continue;
            if (query.Length < 3 && !string.Equals(word, query, StringComparison.OrdinalIgnoreCase)) continue;
            if (name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    public static string Jpeg(string name)
    {
        int code;
        // Unknown names return "" and leave nothing in the cache.
        if (!codes.TryGetValue(name, out code)) return "";
        // The lock covers only cache access; rendering runs outside it. Two callers may render the
        // same name at once, and the later store replaces the earlier.
        lock (gate)
        {
            string hit;
            if (jpeg.TryGetValue(name, out hit)) return hit;
        }
        string picture = Render(code);
        // A failed render is not cached, so the next call tries again.
        if (picture.Length == 0) return "";
        lock (gate) jpeg[name] = picture;
        return picture;
    }

    /// <summary>
    /// Returns a new bitmap the caller must dispose, or null for an unknown name. size is the font
    /// height in pixels.
    /// </summary>
    public static Image Picture(string name, float size)
    {
        int code;
        if (!codes.TryGetValue(name, out code)) return null;
        Bitmap bitmap = new Bitmap(32, 32);
        using (Graphics draw = Graphics.FromImage(bitmap))
        using (Font font = new Font(Font(), size, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            draw.Clear(Color.White);
            draw.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            string text = char.ConvertFromUtf32(code);
            SizeF measured = draw.MeasureString(text, font);
            // The glyph is centered from its measured size. Example: a measured width of 20 gives
            // x = (32-20)/2 = 6.
            draw.DrawString(text, font, Brushes.Black, (32 - measured.Width) / 2f, (32 - measured.Height) / 2f);
        }
        return bitmap;
    }

    static string Render(int code)
    {
        try
        {
            using (Bitmap bitmap = new Bitmap(256, 256))
            using (Graphics draw = Graphics.FromImage(bitmap))
            using (Font font = new Font(Font(), 150, FontStyle.Regular, GraphicsUnit.Pixel))
            using (MemoryStream output = new MemoryStream())
            {
                draw.Clear(Color.White);
                draw.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                string text = char.ConvertFromUtf32(code);
                SizeF measured = draw.MeasureString(text, font);
                draw.DrawString(text, font, Brushes.Black, (256 - measured.Width) / 2f, (256 - measured.Height) / 2f);

                // The JPEG encoder is looked up to set quality 68; if none is found, the default
                // JPEG save is used.
                ImageCodecInfo codec = null;
                foreach (ImageCodecInfo info in ImageCodecInfo.GetImageEncoders())
                {
                    if (info.FormatID == ImageFormat.Jpeg.Guid) { codec = info; break; }
                }
                if (codec == null) bitmap.Save(output, ImageFormat.Jpeg);
                else
                {
                    EncoderParameters set = new EncoderParameters(1);
                    set.Param[0] = new EncoderParameter(Encoder.Quality, 68L);
                    bitmap.Save(output, codec, set);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }
        catch
        {
            // Any failure in drawing or encoding yields "".
            return "";
        }
    }

    /// <summary>
    /// GDI+ silently substitutes another family for a font name that is not installed. Comparing
    /// test.Name with the requested name therefore tells whether the font exists. If neither is
    /// found, Segoe UI Symbol is used without a check.
    /// </summary>
    static string Font()
    {
        if (fontName != null) return fontName;
        foreach (string wanted in new string[] { "Segoe MDL2 Assets", "Segoe Fluent Icons" })
        {
            try
            {
                using (Font test = new Font(wanted, 12f))
                {
                    if (test.Name == wanted)
                    {
                        fontName = wanted;
                        return fontName;
                    }
                }
            }
            catch
            {
            }
        }
        fontName = "Segoe UI Symbol";
        return fontName;
    }
}
