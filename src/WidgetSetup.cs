/*
 * Keeps a few per-user text settings in a JSON file under the roaming application data folder, and
 * asks the user for them before a widget first opens. WidgetSetup loads that file once into a
 * string dictionary. After that it serves reads and writes under one lock, and each write saves
 * the whole dictionary again. WidgetAccess.Prepare picks a prompt by widget id, shows a folder
 * picker or a small modal form, and saves the trimmed answers through WidgetSetup.Write. Prepare
 * returns false when the user cancels, leaves a required field blank, or the last write fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Die wenigen Dinge, die nur der Rechner weiß: der Zugang zu
/// Discord, der Steam-Schlüssel, der Ort oder der Fotoordner. Sie
/// liegen im Nutzerordner, nicht in der App, also bleiben sie beim
/// Update erhalten. Eines gilt für alle Steam-Kacheln, damit die
/// Anmeldung nur einmal nötig ist.
/// </summary>
internal static class WidgetSetup
{
    /// <summary>
    /// Guards both the dictionary and the file, so Read never sees a half-made change and saves
    /// reach disk one at a time.
    /// </summary>
    static readonly object gate = new object();
    /// <summary>
    /// Filled once when the class is first used; the file is never read again, so later changes
    /// come only through Write.
    /// </summary>
    static Dictionary<string, string> values = Load();

    static Dictionary<string, string> Load()
    {
        // Any failure, such as malformed JSON or an unreadable file, yields an empty dictionary
        // instead of an exception; every key then reads as empty until the next Write overwrites
        // the file.
        try
        {
            string path = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "Tippdeck", "sources.json");
            if (!File.Exists(path)) return new Dictionary<string, string>();
            Dictionary<string, object> raw = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (raw == null) return result;
            foreach (KeyValuePair<string, object> pair in raw)
                result[pair.Key] = Convert.ToString(pair.Value) ?? "";
            return result;
        }
        catch { return new Dictionary<string, string>(); }
    }

    public static string Read(string key)
    {
        lock (gate)
        {
            string value;
            // A missing key reads as an empty string rather than null, which is what callers test
            // with Length == 0.
            return values.TryGetValue(key, out value) ? value : "";
        }
    }

    /// <summary>
    /// False when the file could not be written; the value still holds until the program ends.
    /// </summary>
    public static bool Write(string key, string value)
    {
        lock (gate)
        {
            // Null is stored as an empty string, so every stored value stays non-null.
            values[key] = value ?? "";
            // The file is written under the same lock, so an older state never lands after a
            // newer one.
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Tippdeck");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "sources.json"),
                    new JavaScriptSerializer().Serialize(values));
                return true;
            }
            catch { return false; }
        }
    }
}

internal static class WidgetAccess
{
    /// <summary>
    /// Lässt den Nutzer vor der ersten Oberfläche die Zugänge
    /// angeben.
    /// </summary>
    public static bool Prepare(string id)
    {
        // Weather and sun share the one "place" key; ids with no prompt fall through to true and
        // open without questions.
        if (id == "weather" || id == "sun") return AskPlace();
        if (id == "photos") return AskFolder();
        if (id == "discord")
        {
            if (!AskDiscord()) return false;
            // Reached only when the dialog was confirmed and the final save reported success.
            DiscordLink.Kick();
            return true;
        }
        // All three Steam ids read and write the same two keys, so one prompt fills them for every
        // Steam tile.
        if (id == "steam" || id == "steam-activity" || id == "steam-library")
            return AskSteam();
        if (id == "spectrum")
        {
            LiveBars.Start();
            return true;
        }
        return true;
    }

    static bool AskPlace()
    {
        string current = WidgetSetup.Read("place");
        if (!Ask(Tongue.T("Ort für Wetter und Sonne"), "",
            Tongue.T("Stadt"), ref current, false)) return false;
        // Ask has already trimmed the text, so an input of only spaces ends here as a refusal and
        // nothing is written.
        if (current.Length == 0) return false;
        return WidgetSetup.Write("place", current);
    }

    static bool AskFolder()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = Tongue.T("Ordner für den Fotorahmen");
            // Cancelling the picker or ending with no path returns false and leaves the stored
            // folder unchanged.
            if (dialog.ShowDialog() != DialogResult.OK) return false;
            if (string.IsNullOrEmpty(dialog.SelectedPath)) return false;
            return WidgetSetup.Write("folder", dialog.SelectedPath);
        }
    }

    static bool AskDiscord()
    {
        string id = WidgetSetup.Read("discordId");
        string secret = WidgetSetup.Read("discordSecret");
        if (!Ask(Tongue.T("Discord Anmeldung"),
            Tongue.T("Die Discord-App muss auf diesem Rechner laufen. Nach dem Speichern erscheint dort die Freigabe."),
            Tongue.T("Client-ID"), ref id, true,
            Tongue.T("Client-Geheimnis"), ref secret)) return false;
        // Both fields are required; if either is blank, neither value is saved.
        if (id.Length == 0 || secret.Length == 0) return false;
        WidgetSetup.Write("discordId", id);
        // Each write saves every value, so the last one tells whether both are on disk.
        return WidgetSetup.Write("discordSecret", secret);
    }

    static bool AskSteam()
    {
        string key = WidgetSetup.Read("steamKey");
        string steam = WidgetSetup.Read("steamId");
        if (!Ask(Tongue.T("Steam Anmeldung"), "",
            Tongue.T("Steam-Schlüssel"), ref key, true,
            Tongue.T("Steam-Profil oder SteamID"), ref steam)) return false;
        if (key.Length == 0 || steam.Length == 0) return false;
        WidgetSetup.Write("steamKey", key);
        return WidgetSetup.Write("steamId", steam);
    }

    static bool Ask(string title, string note, string first,
        ref string firstValue, bool second, string secondLabel,
        ref string secondValue)
    {
        using (Form dialog = new Form())
        {
            dialog.Text = title;
            dialog.StartPosition = FormStartPosition.CenterScreen;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            // Two-field forms are 230 tall and one-field forms 160; the buttons are placed from
            // this height.
            dialog.ClientSize = new Size(440, second ? 230 : 160);

            int top = 12;
            if (!string.IsNullOrEmpty(note))
            {
                Label info = new Label();
                info.Text = note;
                info.SetBounds(16, top, 408, 48);
                dialog.Controls.Add(info);
                // The note takes 48 px plus a 4 px gap. With a note, the first label sits at 64
                // and its box at 84, and a second label and box follow at 116 and 136. Without a
                // note, these positions are 12, 32, 64 and 84.
                top += 52;
            }

            Label firstLabel = new Label();
            firstLabel.Text = first;
            firstLabel.SetBounds(16, top, 400, 18);
            TextBox firstBox = new TextBox();
            firstBox.Text = firstValue;
            firstBox.SetBounds(16, top + 20, 408, 24);
            dialog.Controls.Add(firstLabel);
            dialog.Controls.Add(firstBox);

            TextBox secondBox = null;
            if (second)
            {
                Label secondLabelControl = new Label();
                secondLabelControl.Text = secondLabel;
                secondLabelControl.SetBounds(16, top + 52, 400, 18);
                secondBox = new TextBox();
                secondBox.Text = secondValue;
                secondBox.SetBounds(16, top + 72, 408, 24);
                dialog.Controls.Add(secondLabelControl);
                dialog.Controls.Add(secondBox);
            }

            Button save = new Button();
            save.Text = Tongue.T("Speichern");
            save.DialogResult = DialogResult.OK;
            // Buttons sit 40 px above the bottom edge: at 190 in a two-field form and at 120 in a
            // one-field form.
            save.SetBounds(230, dialog.ClientSize.Height - 40, 90, 28);
            Button cancel = new Button();
            cancel.Text = Tongue.T("Abbrechen");
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(328, dialog.ClientSize.Height - 40, 96, 28);
            dialog.Controls.Add(save);
            dialog.Controls.Add(cancel);
            // Enter acts as Save and Escape as Cancel.
            dialog.AcceptButton = save;
            dialog.CancelButton = cancel;

            // The ref values change only after Save, so on cancel callers keep the values they
            // read.
            if (dialog.ShowDialog() != DialogResult.OK) return false;
            firstValue = (firstBox.Text ?? "").Trim();
            if (secondBox != null) secondValue = (secondBox.Text ?? "").Trim();
            return true;
        }
    }

    static bool Ask(string title, string note, string first,
        ref string firstValue, bool unused)
    {
        string ignore = "";
        // Shows a one-field form; the second value is never shown and is discarded.
        return Ask(title, note, first, ref firstValue, false, "", ref ignore);
    }
}
