using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>
/// One key of a shortcut page.
/// </summary>
sealed class ShortcutKey {
    public string Id;
    public string Title;
    public string Chord;
    public string Symbol;
}

/// <summary>
/// One shortcut page with its keys.
/// </summary>
sealed class ShortcutDeck {
    public string Id;
    public string Name;
    public string App;
    public readonly List<ShortcutKey> Keys = new List<ShortcutKey>();
}
