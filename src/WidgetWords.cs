/*
 * Gives each widget id its display words in the language currently in force. Written lays out, per
 * id and language code, a three-word array of group, name and detail; as an expression-bodied
 * property it builds a fresh dictionary on every read. Group, Name and Detail each hand Field a
 * fixed array position. Field resolves the language through Tongue, looks the id up in Table,
 * falls back through English and then German, and returns the id itself when no word is found.
 */
using System.Collections.Generic;

// The words a widget carries: its name, its gallery group and its detail line.
// One widget exists once; only its words exist per language.
internal static partial class WidgetWords
{
    /// <summary>
    /// Outer key is the widget id, inner key a language code, and each array holds group, name and
    /// detail at positions 0, 1 and 2. Adding a language means adding an inner entry per widget; a
    /// widget missing it falls back to English. Ids are matched with the default string comparer,
    /// so "Media" would not find "media". Build takes these words over the catalog's.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string[]>> Written =>
        new Dictionary<string, Dictionary<string, string[]>> {
        { "media", new Dictionary<string, string[]> {
            { "en", new[] { "Media", "Media", "What this PC is playing" } },
            { "de", new[] { "Medien", "Medien", "Was dieser PC gerade spielt" } } } },
        { "system", new Dictionary<string, string[]> {
            { "en", new[] { "System", "System", "CPU and RAM; the top processes under \u201ePer App\u201c" } },
            { "de", new[] { "System", "System", "CPU und RAM; die Top-Prozesse unter ‚Per App‘" } } } },
        { "time", new Dictionary<string, string[]> {
            { "en", new[] { "Time", "Time", "Clock, calendar and the next appointment" } },
            { "de", new[] { "Zeit", "Zeit", "Uhr, Kalender und der nächste Termin" } } } },
        { "micmute", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "Microphone Mute", "System microphone mute" } },
            { "de", new[] { "Steuerung", "Mikrofon stumm", "System-Mikrofon stummschalten" } } } },
        { "sysmute", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "System Mute", "System audio mute" } },
            { "de", new[] { "Steuerung", "Gesamt stumm", "Gesamte Audioausgabe stummschalten" } } } },
        { "selfmute", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "TippDeck Mute", "Mute this app's own sound output" } },
            { "de", new[] { "Steuerung", "TippDeck stumm", "Nur den Ton dieser App stummschalten" } } } },
        { "globalphoneticsmode", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "Spell (NATO or Phonetics by Sentence)", "Spell the text in the output field instead of running it" } },
            { "de", new[] { "Steuerung", "Buchstabieren (NATO oder Phonetics)", "Das Ausgabefeld buchstabieren statt es zu starten" } } } },
        { "chordrecord", new Dictionary<string, string[]> {
            { "en", new[] { "System", "Chord Record", "Press fewer keys at once. Pick a chord and hold it to open its panel; release it to run. No chord button sends the key itself" } },
            { "de", new[] { "System", "Akkord aufnehmen", "Weniger Tasten gleichzeitig. Akkord wählen und halten, das Feld öffnet sich; loslassen startet. Ohne Akkord-Taste läuft die Taste selbst" } } } },
        { "globaljokeword", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "Surprise Word", "Add a random common English dictionary word to the output field and type it too" } },
            { "de", new[] { "Steuerung", "Überrasche mich!", "Ein zufälliges englisches Wörterbuch-Wort ins Ausgabefeld hängen und auch tippen" } } } },
        { "globalpanicstop", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "🚨 Stop Everything", "Stop a running output or loop immediately" } },
            { "de", new[] { "Steuerung", "🚨 Alles stoppen", "Einen laufenden Tippvorgang oder eine Schleife sofort stoppen" } } } },
        { "globalloopena", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "Run Side A on Hit", "Toggle Run Side A on Hit on or off" } },
            { "de", new[] { "Steuerung", "Seite A bei Treffer ausführen", "‚Seite A bei Treffer ausführen‘ umschalten" } } } },
        { "globalprintscreen", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "Print Screen", "Capture the entire screen" } },
            { "de", new[] { "Steuerung", "Print Screen", "Gesamten Bildschirm aufnehmen" } } } },
        { "quickvar", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "Quick Variable ( {RAND} {SANDWICH} ... )", "Shows a list of control codes and random letter pools to add" } },
            { "de", new[] { "Steuerung", "Platzhalter ( {RAND} {SANDWICH} ... )", "Zeigt eine Liste der Platzhalter und Sonderzeichen" } } } },
        { "rkeywatch", new Dictionary<string, string[]> {
            { "en", new[] { "System", "R-Key Watch", "Wait for a Remote Key press, then simulate a Layer 1 key" } },
            { "de", new[] { "System", "R-Key überwachen", "Auf eine Remote Key-Taste warten, dann eine Ebene-1-Taste simulieren" } } } },
        { "globalcorpsespeakmode", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "Corpse Speak Output", "Run a list of almost Corpse Bride speeches Word by word" } },
            { "de", new[] { "Steuerung", "Corpse-Speak-Ausgabe", "Eine Liste von fast Corpse-Bride-Sprüchen wort­weise ausgeben" } } } },
        { "presentation", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "PowerPoint", "PowerPoint presenter keys: next slide, previous slide, start, stop" } },
            { "de", new[] { "Steuerung", "PowerPoint", "PowerPoint-Presenter-Tasten: nächste Folie, vorherige Folie, starten, stoppen" } } } },
        { "mute", new Dictionary<string, string[]> {
            { "en", new[] { "System", "Mute", "The mute of each app currently holding the audio — even when TippDeck does not itself control it" } },
            { "de", new[] { "System", "Stummschaltung", "Die Stummschaltung der gerade tönenden App — auch wenn TippDeck sie nicht selbst steuert" } } } },
        { "browser", new Dictionary<string, string[]> {
            { "en", new[] { "Control", "Browser", "Browser media keys" } },
            { "de", new[] { "Steuerung", "Browser", "Browser-Medientasten" } } } }
    };

    /// <summary>
    /// Each accessor only picks the array position, and all lookup and fallback happen in Field. An
    /// id Table does not hold, such as "clock", therefore comes back as "clock" from all three
    /// accessors.
    /// </summary>
    public static string Group(string id) { return Field(id, 0); }
    /// <summary>
    /// Position 1 is the name. In Written, some entries use the same word for group and name, such
    /// as "Media", so both accessors can return the same text for one widget.
    /// </summary>
    public static string Name(string id) { return Field(id, 1); }
    public static string Detail(string id) { return Field(id, 2); }

    /// <summary>
    /// Works in three steps, and each can end early with the id as the result: find the widget,
    /// find a language entry for it, then find the requested position in that entry's array.
    /// </summary>
    private static string Field(string id, int index)
    {
        // The language is read on every call rather than kept, so a change of language shows up on
        // the very next lookup without anything here being rebuilt.
        string code = Tongue.Resolved();
        Dictionary<string, string[]> languages;
        // A widget missing from Table yields its own id, so callers still get a label to show
        // instead of an exception or an empty value.
        if (!Table.TryGetValue(id, out languages)) return id;
        string[] words;
        // The chain stops at the first hit: the resolved code, then "en", then "de". With code
        // "fr" and an entry holding only "de", the first two lookups fail and the German words are
        // used. With code "en", the second lookup repeats the first and changes nothing. An entry
        // with neither language returns the id.
        if (!languages.TryGetValue(code, out words)
            && !languages.TryGetValue("en", out words)
            && !languages.TryGetValue("de", out words)) return id;
        // The bound check keeps a short array from throwing. For example, an entry holding only
        // group and name, asked for Detail with index 2, returns the id instead. The three
        // accessors pass only 0, 1 or 2.
        return index < words.Length ? words[index] : id;
    }
}
