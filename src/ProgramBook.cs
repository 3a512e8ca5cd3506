/*
 * Keeps the desktop side's book of which programs, macros and shortcut decks each phone shows,
 * stores it as JSON under the user's roaming application data, and builds the JSON messages sent
 * to a phone. The constructor loads programs.json; changes to the stored state are made under gate
 * and then written by Save. Seen registers a phone and makes it active, and from then on IsOn,
 * Set, Order and Move act on that phone's list, or on the fallback list while the active id names
 * no known phone. OrderMessage builds the list with no icon, and each NextIconMessage call
 * attaches one icon not yet sent to that phone, tracked in sentIcons. The static helpers render
 * shell and shortcut icons into cached list images and base64 JPEG strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Encoder = System.Drawing.Imaging.Encoder;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Storage.Streams;

internal sealed partial class ProgramBook {
  // Fallback book for one phone.
  //   { "paths": {[button id]: exe path},
  //     "enabled": [exe path, ...],
  //     "active": last phone,
  //     "phones": { [phone id]: { "name": last known name, "enabled": [exe path, ...] } } }
  static readonly object iconGate = new object();
  /// <summary>
  /// Base64 JPEG per icon source path, shared by all instances and guarded by iconGate. Entries are
  /// never removed, and failed renders are not stored, so they are tried again next time.
  /// </summary>
  static readonly Dictionary<string, string> iconJpegCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Master copy of each list icon by path, also under iconGate. ListIcon hands out copies, so this
  /// image is never given to a caller to dispose.
  /// </summary>
  static readonly Dictionary<string, Image> listIconCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Raised by Seen, Take and SetGrid, each time after gate is released.
  /// </summary>
  public event Action Changed;
  /// <summary>
  /// Random per-computer id read from or written to computer.id, sent as "host" in every message.
  /// </summary>
  public string Host = "";
  public string ActiveName = "";
  readonly string file;
  /// <summary>
  /// Guards every instance collection and the active and last-icon fields; the static icon caches
  /// use iconGate instead.
  /// </summary>
  readonly object gate = new object();
  /// <summary>
  /// Maps a phone button id to the file it opens; Launch uses it when the id is not itself a chosen
  /// path.
  /// </summary>
  readonly Dictionary<string, string> paths = new Dictionary<string, string>();
  /// <summary>
  /// Fallback ordered list, used only while active has no entry in phones. Seen moves its contents
  /// to the first phone ever registered.
  /// </summary>
  readonly OrderedSet enabled = new OrderedSet();
  public int Columns = 2, Rows = 3;   // phone grid size
  readonly Dictionary<string, PhoneSet> phones = new Dictionary<string, PhoneSet>();
  readonly List<ProgramButton> buttons = new List<ProgramButton>();
  readonly List<ShortcutDeck> decks = new List<ShortcutDeck>();
  /// <summary>
  /// Per phone key, the cache keys of icons already handed out by NextIconMessage, so each call
  /// moves on to the next unsent one.
  /// </summary>
  readonly Dictionary<string, HashSet<string>> sentIcons = new Dictionary<string, HashSet<string>>();
  /// <summary>
  /// Id of the last phone passed to Seen, saved as "active"; empty until one is seen or loaded.
  /// </summary>
  string active = "";
  /// <summary>
  /// Phone key and cache key of the last icon NextIconMessage marked as sent, kept so
  /// RevokeLastIcon can undo just that one.
  /// </summary>
  string lastIconPhone = "";
  string lastIconPath = "";

  /// <summary>
  /// Reads or creates the host id, copies programs.json from the folder named by folderName when
  /// the new location has none, then loads the book. With no file at all, every field keeps its
  /// default.
  /// </summary>
  public ProgramBook(string folderName) {
    string app = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    string dir = Path.Combine(app, "Tippdeck");
    Directory.CreateDirectory(dir);
    file = Path.Combine(dir, "programs.json");
    string idFile = Path.Combine(dir, "computer.id");
    if (File.Exists(idFile)) Host = File.ReadAllText(idFile).Trim();
    // A missing or blank id file gets a new Guid; a failed write only means another new id on the
    // next start.
    if (Host.Length == 0) {
      Host = Guid.NewGuid().ToString();
      try { File.WriteAllText(idFile, Host); } catch { }
    }
    if (!File.Exists(file)) {
      string oldFile = Path.Combine(app, folderName, "programs.json");
      if (File.Exists(oldFile)) try { File.Copy(oldFile, file); } catch { }
    }
    if (!File.Exists(file)) return;
    // Any parse failure is swallowed; values read before the exception stay, and the rest keep
    // their defaults.
    try {
      var serializer = new JavaScriptSerializer();
      var root = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
      if (root == null) return;
      if (root.ContainsKey("paths")) {
        var map = root["paths"] as Dictionary<string, object>;
        if (map != null) foreach (var kv in map) paths[kv.Key] = Convert.ToString(kv.Value) ?? "";
      }
      if (root.ContainsKey("enabled")) {
        var list = root["enabled"] as ArrayList;
        if (list != null) foreach (var o in list) { string p = Convert.ToString(o); if (!string.IsNullOrEmpty(p)) enabled.Add(p); }
      }
      if (root.ContainsKey("active")) active = Convert.ToString(root["active"]) ?? "";
      if (root.ContainsKey("phones")) {
        var map = root["phones"] as Dictionary<string, object>;
        if (map != null) foreach (var kv in map) {
          var body = kv.Value as Dictionary<string, object>;
          if (body == null) continue;
          // Phone entries that are not JSON objects are skipped; a missing name becomes empty.
          var ps = new PhoneSet { Name = body.ContainsKey("name") ? (Convert.ToString(body["name"]) ?? "") : "" };
          if (body.ContainsKey("enabled")) {
            var list = body["enabled"] as ArrayList;
            if (list != null) foreach (var o in list) { string p = Convert.ToString(o); if (!string.IsNullOrEmpty(p)) ps.Enabled.Add(p); }
          }
          phones[kv.Key] = ps;
        }
      }
      try {
        if (root.ContainsKey("columns")) Columns = Convert.ToInt32(root["columns"]);
        if (root.ContainsKey("rows")) Rows = Convert.ToInt32(root["rows"]);
      } catch { }
      // Both sizes are reset together, so columns 5 with rows 3 gives 2 by 3, not 4 by 3. This is
      // the same range SetGrid accepts, and an unreadable number leaves the default in place.
      if (Columns < 2 || Columns > 4 || Rows < 2 || Rows > 5) { Columns = 2; Rows = 3; }
      if (root.ContainsKey("decks")) {
        var deckList = root["decks"] as ArrayList;
        if (deckList != null) foreach (var deckObject in deckList) {
          var deckBody = deckObject as Dictionary<string, object>;
          if (deckBody == null) continue;
          string deckId = deckBody.ContainsKey("id") ? Convert.ToString(deckBody["id"]) ?? "" : "";
          string deckName = deckBody.ContainsKey("name") ? (Convert.ToString(deckBody["name"]) ?? "").Trim() : "";
          string deckApp = deckBody.ContainsKey("app") ? Convert.ToString(deckBody["app"]) ?? "" : "";
          // A deck with no id, a blank name or no app is dropped together with its keys.
          if (deckId.Length == 0 || deckName.Length == 0 || deckApp.Length == 0) continue;
          var deck = new ShortcutDeck { Id = deckId, Name = deckName, App = deckApp };
          if (deckBody.ContainsKey("keys")) {
            var keys = deckBody["keys"] as ArrayList;
            if (keys != null) foreach (var keyObject in keys) {
              var keyBody = keyObject as Dictionary<string, object>; if (keyBody == null) continue;
              string keyId = keyBody.ContainsKey("id") ? Convert.ToString(keyBody["id"]) ?? "" : "";
              string title = keyBody.ContainsKey("title") ? (Convert.ToString(keyBody["title"]) ?? "").Trim() : "";
              string chord = keyBody.ContainsKey("chord") ? Convert.ToString(keyBody["chord"]) ?? "" : "";
              string symbolSaved = keyBody.ContainsKey("symbol") ? Convert.ToString(keyBody["symbol"]) ?? "" : "";
              // A key needs an id, a non-blank title and a chord that KeyChord.Parse accepts; an
              // unknown symbol keeps the key but clears its symbol.
              if (keyId.Length == 0 || title.Length == 0 || KeyChord.Parse(chord) == null) continue;
              if (!SymbolBook.Known(symbolSaved)) symbolSaved = "";
              deck.Keys.Add(new ShortcutKey { Id = keyId, Title = title, Chord = chord, Symbol = symbolSaved });
}
}
decks.Add(deck);
}
      }
      PhoneSet seen;
      // ActiveName is filled only when the saved active id still has a phone entry.
      if (phones.TryGetValue(active, out seen)) ActiveName = seen.Name;
    } catch { }
  }

  /// <summary>
  /// Registers or updates a phone and makes it active. Only the very first phone inherits the
  /// fallback list, which is then emptied, so choices made before any phone connected carry over;
  /// later new phones start empty. A blank name keeps the previous name.
  /// </summary>
  public void Seen(string id, string name) {
    if (string.IsNullOrWhiteSpace(id)) return;
    lock (gate) {
      PhoneSet p;
      if (!phones.TryGetValue(id, out p)) {
        p = new PhoneSet();
        if (phones.Count == 0) {
          foreach (string es in enabled) p.Enabled.Add(es);
          enabled.Clear();
        }
        phones[id] = p;
      }
      if (!string.IsNullOrWhiteSpace(name)) p.Name = name;
      active = id;
      ActiveName = p.Name;
    }
    Save();
    if (Changed != null) Changed();
  }

  /// <summary>
  /// Replaces the in-memory button list with the message's "items". Entries without a non-empty id
  /// are dropped, and a blank title becomes "Button". The buttons are not saved, and Changed fires
  /// even when the new list is empty.
  /// </summary>
  public void Take(Dictionary<string, object> message) {
    if (!message.ContainsKey("items")) return;
    var items = message["items"] as ArrayList; if (items == null) return;
    var list = new List<ProgramButton>();
    foreach (var o in items) {
      var body = o as Dictionary<string, object>; if (body == null) continue;
      if (!body.ContainsKey("id")) continue;
      string id = Convert.ToString(body["id"]) ?? "";
      if (id.Length == 0) continue;
      string title = body.ContainsKey("title") ? Convert.ToString(body["title"]) : "";
      if (string.IsNullOrWhiteSpace(title)) title = "Button";
      list.Add(new ProgramButton { Id = id, Title = title });
    }
    lock (gate) { buttons.Clear(); buttons.AddRange(list); }
    if (Changed != null) Changed();
  }

  public void SetGrid(int columns, int rows) {
    // Out-of-range sizes are ignored silently, and an unchanged size returns before Save and
    // Changed.
    if (columns < 2 || columns > 4 || rows < 2 || rows > 5) return;
    lock (gate) {
      if (Columns == columns && Rows == rows) return;
      Columns = columns; Rows = rows;
    }
    Save();
    if (Changed != null) Changed();
  }

  /// <summary>
  /// Returns a copy, so callers can iterate while other threads replace the list.
  /// </summary>
  public List<ProgramButton> Buttons() { lock (gate) return new List<ProgramButton>(buttons); }

  /// <summary>
  /// Unknown ids give an empty string, not null.
  /// </summary>
  public string PathOf(string id) {
    lock (gate) return paths.ContainsKey(id) ? paths[id] : "";
  }

  /// <summary>
  /// A null or empty path removes the assignment instead of storing it.
  /// </summary>
  public void Assign(string id, string path) {
    lock (gate) {
      if (string.IsNullOrEmpty(path)) paths.Remove(id); else paths[id] = path;
    }
    Save();
  }

  /// <summary>
  /// Reads the active phone's list, or the fallback list when active names no known phone.
  /// </summary>
  public bool IsOn(string path) {
    lock (gate) {
      PhoneSet p;
      if (phones.TryGetValue(active, out p)) return p.Enabled.Contains(path);
      return enabled.Contains(path);
    }
  }

  /// <summary>
  /// Writes to the same list IsOn reads, then saves.
  /// </summary>
  public void Set(string path, bool on) {
    if (string.IsNullOrEmpty(path)) return;
    lock (gate) {
      PhoneSet p;
      if (phones.TryGetValue(active, out p)) { if (on) p.Enabled.Add(path); else p.Enabled.Remove(path); }
      else { if (on) enabled.Add(path); else enabled.Remove(path); }
    }
    Save();
  }

  public string[] Order() { lock (gate) { PhoneSet p; if (phones.TryGetValue(active, out p)) return p.Enabled.ToArray(); return enabled.ToArray(); } }

  /// <summary>
  /// Reorders the same list IsOn reads, then saves.
  /// </summary>
  public void Move(string path, string before) {
    if (string.IsNullOrEmpty(path)) return;
    lock (gate) { PhoneSet p; if (phones.TryGetValue(active, out p)) p.Enabled.MoveBefore(path, before); else enabled.MoveBefore(path, before); }
    Save();
  }

  /// <summary>
  /// Tries the id in this order: a DeskMacro id, then "key:" plus a deck key id played as a chord
  /// in its deck's app, then a chosen file path, then a button id mapped through paths. For
  /// example, "key:7f" looks up key id "7f", and returns false if no deck holds it.
  /// </summary>
  public bool Launch(string id) {
    var macro = DeskMacro.Find(id);
    if (macro != null) return macro.Run();
    if (!string.IsNullOrEmpty(id) && id.StartsWith("key:")) {
      string keyId = id.Substring(4), deckApp = "", deckChord = "";
      // With duplicate key ids, the last matching deck and key win, because the loop does not stop
      // early.
      lock (gate) { foreach (var deck in decks) foreach (var key in deck.Keys) if (key.Id == keyId) { deckApp = deck.App; deckChord = key.Chord; } }
      if (deckApp.Length == 0 || deckChord.Length == 0) return false;
      return KeyChord.Play(deckApp, deckChord);
    }
    // An id is started directly as a path only if some list holds it and the file exists; any
    // other id goes through PathOf.
    string path = (!string.IsNullOrEmpty(id) && IsChosen(id) && File.Exists(id)) ? id : PathOf(id);
    if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
    // Shell execute opens .lnk shortcuts and documents as well as executables; any start failure
    // returns false.
    try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); return true; }
    catch { return false; }
  }

  /// <summary>
  /// True when the path is on the fallback list or on any phone's list, not only the active one.
  /// </summary>
  bool IsChosen(string path) {
    lock (gate) {
      if (enabled.Contains(path)) return true;
      foreach (var p in phones.Values) if (p.Enabled.Contains(path)) return true;
      return false;
    }
  }

  /// <summary>
  /// Forgets which icons were sent to that phone, or to the active one when phone is empty, so
  /// later NextIconMessage calls send every icon again.
  /// </summary>
  public void ForgetIcons(string phone) {
    lock (gate) {
      string key = string.IsNullOrEmpty(phone) ? active : phone;
      sentIcons.Remove(key);
    }
  }

  /// <summary>
  /// Undoes only the most recent mark, and only when it was made for this phone. The path is then
  /// cleared, so a second call does nothing.
  /// </summary>
  public void RevokeLastIcon(string phone) {
    lock (gate) {
      string key = string.IsNullOrEmpty(phone) ? active : phone;
      if (lastIconPhone != key || lastIconPath.Length == 0) return;
      HashSet<string> sent;
      if (sentIcons.TryGetValue(key, out sent)) sent.Remove(lastIconPath);
      lastIconPath = "";
    }
  }

  /// <summary>
  /// The list for that phone, or for the active phone when phone is empty, with no icon attached.
  /// </summary>
  public string OrderMessage(string phone) {
    return Build(Chosen(phone), null, null);
  }

  /// <summary>
  /// Builds one job per chosen path and then one per deck key, skips those already sent, and
  /// returns the full list message carrying the first new icon that renders. Each job is marked as
  /// sent before its data is checked, so a source that gives no image is not retried. A null result
  /// means nothing is left to send.
  /// </summary>
  public string NextIconMessage(string phone) {
    string[] chosen = Chosen(phone);
    string key = PhoneKey(phone);
    var sent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    lock (gate) { HashSet<string> have; if (sentIcons.TryGetValue(key, out have)) foreach (var cacheKey in have) sent.Add(cacheKey); }
    var jobs = new List<IconJob>();
    // For a path, the cache key, the message id and the icon source are all the path itself.
    foreach (string path in chosen) jobs.Add(new IconJob { Cache = path, Payload = path, File = path, Symbol = "" });
    foreach (var deck in DeckSnapshot()) foreach (var k in deck.Keys) {
      // A symbol replaces the tile, so it does not depend on the program that
      // opens the key: two different keys on the same program must both get
      // their own picture, not share one slot in the image cache.
      string id = "key:" + k.Id;
      jobs.Add(new IconJob { Cache = id + "#" + k.Symbol, Payload = id, File = deck.App, Symbol = k.Symbol ?? "" });
}
// Only entries still in the book may keep a sent icon; ids are random uuids so
// deleted ones must drop out or the set grows for as long as the phone stays connected.
var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
// keep holds every current cache key, so a deck key whose symbol changed also loses its old
// "#symbol" entry.
foreach (IconJob j in jobs) keep.Add(j.Cache);
foreach (IconJob job in jobs) {
    if (sent.Contains(job.Cache)) continue;
    string data = "";
DeskMacro macro = DeskMacro.Find(job.Payload);
// Macros supply their own image, and symbols come from SymbolBook, before the file's icon is
// tried; a missing file gives empty data.
if (macro != null) data = macro.Jpeg();
else if (job.Symbol.Length > 0) data = SymbolBook.Jpeg(job.Symbol);
    else if (File.Exists(job.File)) data = IconJpeg(job.File);
    lock (gate) {
      HashSet<string> have;
      if (!sentIcons.TryGetValue(key, out have)) { have = new HashSet<string>(StringComparer.OrdinalIgnoreCase); sentIcons[key] = have; }
      // The pruning also drops paths that this phone no longer has enabled.
      have.Add(job.Cache); have.RemoveWhere(id => !keep.Contains(id));
      lastIconPhone = key; lastIconPath = job.Cache;
    }
    // Empty data ends only this job; the loop goes on to the next one within the same call.
    if (data.Length != 0) return Build(chosen, job.Payload, data);
}
return null;
  }

  /// <summary>
  /// Uses the given phone's list, or the fallback list when that id has no entry.
  /// </summary>
  string[] Chosen(string phone) {
    lock (gate) {
      string key = PhoneKey(phone);
      PhoneSet p;
      if (phones.TryGetValue(key, out p)) return p.Enabled.ToArray();
      return enabled.ToArray();
    }
  }

  /// <summary>
  /// An empty phone means the active phone.
  /// </summary>
  string PhoneKey(string phone) { lock (gate) return string.IsNullOrEmpty(phone) ? active : phone; }

  /// <summary>
  /// Writes the "programs" message by hand: the host id, then an items array with the chosen
  /// entries followed by the deck keys, then the grid size. Only the item whose id matches iconPath
  /// gets an "icon" field; with iconPath null, none does.
  /// </summary>
  string Build(string[] chosen, string iconPath, string iconData) {
    var sb = new StringBuilder();
    sb.Append("{\"t\":\"programs\",\"host\":").Append(Quote(Host)).Append(",\"items\":[");
    bool first = true;
    foreach (string path in chosen) {
      string id, name;
      var macro = DeskMacro.Find(path);
      if (macro != null) { id = macro.Id; name = macro.Title(); }
      else {
        // Files that no longer exist are left out of the message but stay on the list.
        if (!File.Exists(path)) continue;
        name = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrEmpty(name)) continue;
        id = path;
      }
      if (!first) sb.Append(',');
      first = false;
      sb.Append("{\"id\":").Append(Quote(id)).Append(",\"name\":").Append(Quote(name));
      // Paths are compared without case and deck keys exactly, matching the Payload values
      // NextIconMessage passes.
      if (iconPath != null && string.Equals(path, iconPath, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(iconData))
        sb.Append(",\"icon\":").Append(Quote(iconData));
      sb.Append('}');
    }
    foreach (var deck in DeckSnapshot()) {
      // A deck's keys are sent only while the deck has a name and its app file exists.
      string page = (deck.Name ?? "").Trim(); if (page.Length == 0 || !File.Exists(deck.App)) continue;
      foreach (var key in deck.Keys) {
        string keyId = "key:" + key.Id; if (!first) sb.Append(',');
        first = false;
        sb.Append("{\"id\":").Append(Quote(keyId)).Append(",\"name\":").Append(Quote(key.Title));
        sb.Append(",\"page\":").Append(Quote(page)).Append(",\"chord\":").Append(Quote(key.Chord));
        sb.Append(",\"app\":").Append(Quote(deck.App));
        if (iconPath != null && keyId == iconPath && !string.IsNullOrEmpty(iconData)) sb.Append(",\"icon\":").Append(Quote(iconData));
        sb.Append('}');
}
}
// Every message ends with the grid size, so both the plain list and each icon message carry it.
sb.Append("],\"cols\":").Append(Columns).Append(",\"rows\":").Append(Rows).Append('}');
    return sb.ToString();
  }

  /// <summary>
  /// Shared by all instances; Installed rebuilds it once it is five seconds old.
  /// </summary>
  static List<AppChoice> installedCache;
  static DateTime installedWhen;

  /// <summary>
  /// Lists Start menu shortcuts from the all-users folder and then the current user's, sorted by
  /// name in the current culture ignoring case. For five seconds after a scan, the same list object
  /// is returned.
  /// </summary>
  public static List<AppChoice> Installed() {
    if (installedCache != null && (DateTime.UtcNow - installedWhen).TotalSeconds < 5) return installedCache;
    var list = new List<AppChoice>();
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    string[] roots = {
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs")
    };
    // Because the all-users menu is scanned first, a same-named shortcut in the user's menu is
    // skipped.
    foreach (string root in roots) Scan(root, list, seen);
    list.Sort(delegate(AppChoice a, AppChoice b) { return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); });
    installedCache = list;
    installedWhen = DateTime.UtcNow;
    return list;
  }

  /// <summary>
  /// Walks folder and its subfolders depth first. Names containing "uninstall" or "deinstall" in
  /// any case are left out, and only the first shortcut of each name, ignoring case, is kept. A
  /// folder that cannot be read is skipped without an error.
  /// </summary>
  static void Scan(string folder, List<AppChoice> list, HashSet<string> seen) {
    if (!Directory.Exists(folder)) return;
    string[] files;
    try { files = Directory.GetFiles(folder, "*.lnk"); } catch { return; }
    foreach (string link in files) {
      string name = Path.GetFileNameWithoutExtension(link);
      string lower = name.ToLowerInvariant();
      if (lower.Contains("uninstall") || lower.Contains("deinstall")) continue;
      if (seen.Add(name)) list.Add(new AppChoice(name, link));
    }
    string[] dirs;
    // If subfolders cannot be listed, the shortcuts already added from this folder stay.
    try { dirs = Directory.GetDirectories(folder); } catch { return; }
    foreach (string sub in dirs) Scan(sub, list, seen);
  }



  /// <summary>
  /// Deep copies of the decks and keys, made under gate, so callers can read them without the lock
  /// and without seeing later edits.
  /// </summary>
  List<ShortcutDeck> DeckSnapshot() {
  lock (gate) {
    var copies = new List<ShortcutDeck>();
    foreach (var d in decks) {
      var c = new ShortcutDeck { Id = d.Id, Name = d.Name, App = d.App };
      foreach (var k in d.Keys) c.Keys.Add(new ShortcutKey { Id = k.Id, Title = k.Title, Chord = k.Chord, Symbol = k.Symbol });
      copies.Add(c);
    }
    return copies;
  }
}

  /// <summary>
  /// Turns the snapshot into dictionaries that JavaScriptSerializer writes as the "decks" array the
  /// constructor reads back; null fields become empty strings.
  /// </summary>
  List<Dictionary<string, object>> DeckPayload() {
  var values = new List<Dictionary<string, object>>();
  foreach (var deck in DeckSnapshot()) {
    var keys = new List<Dictionary<string, string>>();
    foreach (var key in deck.Keys) keys.Add(new Dictionary<string, string> { { "id", key.Id ?? "" }, { "title", key.Title ?? "" }, { "chord", key.Chord ?? "" }, { "symbol", key.Symbol ?? "" } });
    values.Add(new Dictionary<string, object> { { "id", deck.Id ?? "" }, { "name", deck.Name ?? "" }, { "app", deck.App ?? "" }, { "keys", keys } });
  }
  return values;
}

  /// <summary>
  /// Appends " 2", " 3" and so on until the name is free, ignoring case. Example: with "Photos" and
  /// "photos 2" taken, "Photos" becomes "Photos 3". AddDeck calls it inside gate.
  /// </summary>
  string UniqueDeckName(string name) {
    var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var deck in decks) used.Add(deck.Name ?? "");
    if (!used.Contains(name)) return name;
    int number = 2; while (used.Contains(name + " " + number)) number++;
    return name + " " + number;
  }

  public List<ShortcutDeck> Decks() { return DeckSnapshot(); }

  /// <summary>
  /// A blank name falls back to the app's file name without extension and is then made unique; a
  /// null app is stored as empty. Returns the new deck's id.
  /// </summary>
  public string AddDeck(string name, string app) {
    string id = Guid.NewGuid().ToString(), cleanName = (name ?? "").Trim();
    lock (gate) decks.Add(new ShortcutDeck { Id = id, Name = UniqueDeckName(cleanName.Length == 0 ? Path.GetFileNameWithoutExtension(app) : cleanName), App = app ?? "" });
    Save(); return id;
  }

  /// <summary>
  /// An unknown id removes nothing but still saves.
  /// </summary>
  public void RemoveDeck(string id) { lock (gate) decks.RemoveAll(deck => deck.Id == id); Save(); }

  /// <summary>
  /// An unparsable chord, a blank title or an unknown deck id returns before Save; an unknown
  /// symbol is stored as empty.
  /// </summary>
  public void AddShortcut(string deckId, string title, string chord, string symbol) {
    if (KeyChord.Parse(chord) == null) return;
    string cleanTitle = (title ?? "").Trim(); if (cleanTitle.Length == 0) return;
    string savedSymbol = SymbolBook.Known(symbol) ? symbol : "";
    lock (gate) { ShortcutDeck deck = null; foreach (var item in decks) if (item.Id == deckId) deck = item; if (deck == null) return; deck.Keys.Add(new ShortcutKey { Id = Guid.NewGuid().ToString(), Title = cleanTitle, Chord = chord, Symbol = savedSymbol }); }
    Save();
  }

  /// <summary>
  /// An unknown symbol clears the key's symbol. The changed symbol gives the key a new cache key,
  /// so NextIconMessage treats it as a new icon.
  /// </summary>
  public void SetSymbol(string deckId, string keyId, string symbol) {
    string savedSymbol = SymbolBook.Known(symbol) ? symbol : "";
    lock (gate) foreach (var deck in decks) if (deck.Id == deckId) foreach (var key in deck.Keys) if (key.Id == keyId) key.Symbol = savedSymbol;
    Save();
  }

  /// <summary>
  /// Removes matching keys from the matching deck; when nothing matches, it still saves.
  /// </summary>
  public void RemoveShortcut(string deckId, string keyId) {
    lock (gate) foreach (var deck in decks) if (deck.Id == deckId) deck.Keys.RemoveAll(key => key.Id == keyId);
    Save();
  }

  /// <summary>
  /// Writes the whole book in the format the constructor reads, copying phone and fallback lists to
  /// arrays; write errors are swallowed.
  /// </summary>
  void Save() {
    var phoneMap = new Dictionary<string, object>();
    lock (gate) {
      // Everything is read and written under the lock, so an older state never lands after a
      // newer one. DeckPayload takes the lock on its own.
      foreach (var kv in phones) phoneMap[kv.Key] = new Dictionary<string, object>
        { { "name", kv.Value.Name ?? "" }, { "enabled", kv.Value.Enabled.ToArray() } };
var root = new Dictionary<string, object> {
  { "paths", paths }, { "enabled", enabled.ToArray() }, { "active", active }, { "phones", phoneMap },
  { "columns", Columns }, { "rows", Rows }, { "decks", DeckPayload() }
};
      try { File.WriteAllText(file, new JavaScriptSerializer().Serialize(root)); } catch { }
    }
  }

  /// <summary>
  /// Returns a new bitmap that the caller owns, while the cached master stays here. If two threads
  /// render the same path, the one that finishes second disposes its own image and copies the
  /// cached one.
  /// </summary>
  public static Image ListIcon(string path) {
    if (string.IsNullOrEmpty(path)) return null;
    lock (iconGate) {
      Image cached;
      if (listIconCache.TryGetValue(path, out cached)) return new Bitmap(cached);
    }
    Image fresh = ListIconFresh(path);
    if (fresh == null) return null;
    lock (iconGate) {
      Image cached;
      if (listIconCache.TryGetValue(path, out cached)) { fresh.Dispose(); return new Bitmap(cached); }
      listIconCache[path] = fresh;
    }
    return new Bitmap(fresh);
  }

  /// <summary>
  /// Asks the shell for a 32 by 32 image of the file. Any failure returns null, which ListIcon does
  /// not cache.
  /// </summary>
  static Image ListIconFresh(string path) {
    try {
      Guid iid = typeof(IShellItemImageFactory).GUID;
      IShellItemImageFactory factory;
      int result = SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out factory);
      if (result != 0 || factory == null) return null;
      IntPtr hbitmap;
      result = factory.GetImage(new IconSize { cx = 32, cy = 32 }, 4, out hbitmap);
      if (result != 0 || hbitmap == IntPtr.Zero) return null;
      try {
        // Shell bitmaps keep their alpha; copying them avoids leaving the GDI bitmap alive.
        return CopyIcon(hbitmap);
      } finally { DeleteObject(hbitmap); }
    } catch { return null; }
  }

  // Extract a high-resolution picture of the program's own icon file.
  // Using the shortcut or target executable avoids resampling the 48 px taskbar image into
  // 256 px, which previously produced soft and distorted gear icons.
  static string IconJpeg(string path) {
    // Checks the cache first, renders outside iconGate, and stores only non-empty results.
    if (string.IsNullOrEmpty(path)) return "";
    lock (iconGate) { string known; if (iconJpegCache.TryGetValue(path, out known)) return known; }
    string fresh = IconJpegFresh(path);
    if (string.IsNullOrEmpty(fresh)) return "";
    lock (iconGate) iconJpegCache[path] = fresh;
    return fresh;
  }

  /// <summary>
  /// Renders LargeIcon, finds the box of pixels with alpha above 24, and draws the smallest square
  /// around that box onto a white 160 px tile, saved as JPEG and returned as base64. Any failure
  /// gives an empty string.
  /// </summary>
  static string IconJpegFresh(string path) {
    try {
      using (var sheet = LargeIcon(path)) {
        // Store the square already trimmed and white-backed so the menu never
        // stretches the mark.
        const int SIZE = 160;
        if (sheet == null) return "";
        using (var bmp = new Bitmap(SIZE, SIZE)) {
        using (var graphics = Graphics.FromImage(bmp)) {
        using (var memory = new MemoryStream()) {
          Rectangle box = OpaqueBox(sheet);
          int side = Math.Max(box.Width, box.Height);
          // OpaqueBox never returns an empty box for a non-empty image, so this only covers a
          // zero-sized sheet.
          if (side < 1) side = Math.Min(sheet.Width, sheet.Height);
          // Example: a 256 px sheet with a box at x 40, y 60 that is 100 wide and 140 high gives
          // side 140, centreX 40 - 20 = 20 and centreY 60, so the mark is centred across its
          // width.
          int centreX = box.X - (side - box.Width) / 2;
          int centreY = box.Y - (side - box.Height) / 2;
          if (side > sheet.Width) side = sheet.Width;
          if (side > sheet.Height) side = sheet.Height;
          // Clamping keeps the square inside the sheet, so a box near an edge shifts the square
          // inward instead of being cut off.
          centreX = Math.Max(0, Math.Min(centreX, sheet.Width - side));
          centreY = Math.Max(0, Math.Min(centreY, sheet.Height - side));
          graphics.Clear(Color.White);
          graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
          graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
          graphics.DrawImage(sheet, new Rectangle(0, 0, SIZE, SIZE), new Rectangle(centreX, centreY, side, side), GraphicsUnit.Pixel);
          SaveSmallJpeg(bmp, memory);
          return Convert.ToBase64String(memory.ToArray());
        }
        }
        }
      }
    } catch { return ""; }
  }

  /// <summary>
  /// Picks the icon source through ShortcutIcon, draws it at 256 px into a transparent ARGB bitmap,
  /// and falls back to the shell's 256 px image when extraction fails. The caller owns and disposes
  /// the result.
  /// </summary>
  static Bitmap LargeIcon(string path) {
    string file; int index;
    ShortcutIcon(path, out file, out index);

    // Match the desktop icon first; fall back to the shell image.
    IntPtr extractedLarge, extractedSmall;
    // The low word asks for a 256 px large icon and the high word for a 48 px small one; the large
    // one is used when present.
    const uint SIZES = (48u << 16) | 256u;
    int result = SHDefExtractIcon(file, index, 0, out extractedLarge, out extractedSmall, SIZES);
    IntPtr extracted = extractedLarge != IntPtr.Zero ? extractedLarge : extractedSmall;
    try {
      if (result >= 0 && extracted != IntPtr.Zero) {
        var native = new Bitmap(256, 256, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(native)) { g.Clear(Color.Transparent); IntPtr hdc=g.GetHdc(); try { DrawIconEx(hdc,0,0,extracted,256,256,0,IntPtr.Zero,3); } finally { g.ReleaseHdc(hdc); } }
        // Do not downscale the high resolution image here; IconJpegFresh
        // shrinks it once, preserving the alpha edges.
        return native;
      }
    } finally {
      // Both handles are destroyed whether or not drawing succeeded; the comparison avoids
      // destroying one handle twice.
      if (extractedLarge != IntPtr.Zero) DestroyIcon(extractedLarge);
      if (extractedSmall != IntPtr.Zero && extractedSmall != extractedLarge) DestroyIcon(extractedSmall);
    }
    return ShellBitmap(file, 256);
  }

  /// <summary>
  /// For a .lnk file, prefers the icon file the shortcut names, then its target, and otherwise
  /// leaves the .lnk itself with index 0. Any other path is used as it is.
  /// </summary>
  static void ShortcutIcon(string path, out string file, out int index) {
    file = path; index = 0;
    if (string.IsNullOrEmpty(path) ||
        !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return;
    object link = null; IntPtr icon = IntPtr.Zero, target = IntPtr.Zero;
    try {
      link = new ShellLink();
      ((IPersistFile)link).Load(path, 0);
      // 2048 bytes hold the 1024 UTF-16 characters passed as capacity.
      icon = Marshal.AllocCoTaskMem(2048);
      int iconIndex; ((IShellLinkW)link).GetIconLocation(icon, 1024, out iconIndex);
      string iconPath = Environment.ExpandEnvironmentVariables(Marshal.PtrToStringUni(icon) ?? "");
      // The icon index is taken only along with the shortcut's own icon file; a target executable
      // uses index 0.
      if (iconPath.Length > 0 && File.Exists(iconPath)) { file = iconPath; index = iconIndex; return; }
      target = Marshal.AllocCoTaskMem(2048); ((IShellLinkW)link).GetPath(target, 1024, IntPtr.Zero, 0);
      string targetPath = Environment.ExpandEnvironmentVariables(Marshal.PtrToStringUni(target) ?? "");
      if (targetPath.Length > 0 && File.Exists(targetPath)) file = targetPath;
    } catch { } finally {
      if (icon != IntPtr.Zero) Marshal.FreeCoTaskMem(icon);
      if (target != IntPtr.Zero) Marshal.FreeCoTaskMem(target);
      if (link != null) { try { Marshal.ReleaseComObject(link); } catch { } }
    }
  }

  /// <summary>
  /// Same shell route as ListIconFresh, but at the given size and with its own flags; the caller
  /// owns the result.
  /// </summary>
  static Bitmap ShellBitmap(string path, int size) {
    try {
      Guid iid = typeof(IShellItemImageFactory).GUID;
      IShellItemImageFactory factory;
      int result = SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out factory);
      if (result != 0 || factory == null) return null;
      IntPtr hbitmap;
      result = factory.GetImage(new IconSize { cx = size, cy = size }, 5, out hbitmap);
      if (result != 0 || hbitmap == IntPtr.Zero) return null;
      try { return CopyIcon(hbitmap); }
      finally { DeleteObject(hbitmap); }
    } catch { return null; }
  }

  // Keep photographic tiles small enough for dense grids.
  static void SaveSmallJpeg(Bitmap sheet, MemoryStream memory) {
    // Uses the JPEG encoder at quality 68; if none is registered, the default JPEG save is used.
    ImageCodecInfo jpeg = null;
    foreach (var codec in ImageCodecInfo.GetImageEncoders()) {
      if (codec.FormatID == ImageFormat.Jpeg.Guid) { jpeg = codec; break; }
    }
    if (jpeg == null) { sheet.Save(memory, ImageFormat.Jpeg); return; }
    var parameters = new EncoderParameters(1);
    parameters.Param[0] = new EncoderParameter(Encoder.Quality, 68L);
    sheet.Save(memory, jpeg, parameters);
  }

  /// <summary>
  /// Like IconJpegFresh, but crops a 512 px shell image onto a 256 px white tile at default JPEG
  /// quality.
  /// </summary>
  static string IconJpegShell(string path) {
    try {
      Guid iid = typeof(IShellItemImageFactory).GUID;
      IShellItemImageFactory factory;
      int result = SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out factory);
      if (result != 0 || factory == null) return "";
      IntPtr hbitmap;
      result = factory.GetImage(new IconSize { cx = 512, cy = 512 }, 4, out hbitmap);
      if (result != 0 || hbitmap == IntPtr.Zero) return "";
      try {
        using (var sheet = CopyIcon(hbitmap)) {
          using (var bmp = new Bitmap(256, 256)) {
            using (var graphics = Graphics.FromImage(bmp)) {
              using (var memory = new MemoryStream()) {
                Rectangle box = OpaqueBox(sheet);
                int side = Math.Max(box.Width, box.Height); if (side < 1) side = Math.Min(sheet.Width, sheet.Height);
                int centreX = box.X - (side - box.Width) / 2, centreY = box.Y - (side - box.Height) / 2;
                if (side > sheet.Width) side = sheet.Width; if (side > sheet.Height) side = sheet.Height;
                centreX = Math.Max(0, Math.Min(centreX, sheet.Width - side));
                centreY = Math.Max(0, Math.Min(centreY, sheet.Height - side));
                graphics.Clear(Color.White);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(sheet, new Rectangle(0, 0, 256, 256), new Rectangle(centreX, centreY, side, side), GraphicsUnit.Pixel);
                bmp.Save(memory, ImageFormat.Jpeg);
                return Convert.ToBase64String(memory.ToArray());
              }
            }
          }
        }
      } finally { DeleteObject(hbitmap); }
    } catch { return ""; }
  }

  // Copy an HBITMAP without imposing classic icon square limits, preserving its alpha.
  static Bitmap CopyIcon(IntPtr hbitmap) {
    // Reads the bitmap header. Anything that is not a 32-bit bitmap with a bits pointer and
    // positive size is copied through Image.FromHbitmap instead.
    BitmapInfo info; GetObject(hbitmap, Marshal.SizeOf(typeof(BitmapInfo)), out info);
    if (info.Bits == IntPtr.Zero || info.BitsPixel != 32 || info.Width <= 0 || info.Height <= 0)
      using (Image shellImage = Image.FromHbitmap(hbitmap)) return new Bitmap(shellImage);
    var output = new Bitmap(info.Width, info.Height, PixelFormat.Format32bppArgb);
    var rect = new Rectangle(0, 0, output.Width, output.Height);
    var data = output.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
    try {
      // width is the byte count of one pixel row, and the buffer is large enough for either a
      // source row or a destination stride.
      int width = info.Width * 4; var row = new byte[Math.Max(width, Math.Abs(data.Stride))]; bool hasAlpha = false;
      for (int y = 0; y < info.Height; y++) {
        // Source rows are bottom-up; start at the last visible row and walk upwards.
        Marshal.Copy(IntPtr.Add(info.Bits, (info.Height - 1 - y) * info.WidthBytes), row, 0, width);
        // Any alpha above 24 marks the image as carrying real alpha; if no pixel has that, the
        // alpha bytes are treated as absent.
        if (!hasAlpha) for (int x = 3; x < width; x += 4) if (row[x] > 24) { hasAlpha = true; break; }
        Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), width);
      }
      if (!hasAlpha) {
        // Classic alpha-less icons need an explicit opaque alpha plane.
        for (int y = 0; y < info.Height; y++) {
          Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, width);
          for (int x = 3; x < width; x += 4) row[x] = 255;
          Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), width);
        }
      }
    } finally { output.UnlockBits(data); }
    // The caller owns the returned bitmap; the HBITMAP stays with the caller, who deletes it.
    return output;
  }

  // Ignore soft transparent margins around many Qt/PNG icons.
  static Rectangle OpaqueBox(Bitmap bmp) {
    // Starts with an inverted box, so the first opaque pixel sets all four edges.
    int x0 = bmp.Width, y0 = bmp.Height, x1 = -1, y1 = -1;
    var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
    try {
      int stride = Math.Abs(data.Stride);
      var row = new byte[stride];
      for (int y = 0; y < bmp.Height; y++) {
        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
        for (int x = 0; x < bmp.Width; x++) {
          // Alpha of 24 or less counts as transparent, the same threshold CopyIcon uses.
          if (row[x * 4 + 3] <= 24) continue;
          if (x < x0) x0 = x; if (y < y0) y0 = y;
          if (x > x1) x1 = x; if (y > y1) y1 = y;
        }
      }
    } finally { bmp.UnlockBits(data); }
    // A fully transparent image yields the whole bitmap instead of an empty box.
    if (x1 < x0) return new Rectangle(0, 0, bmp.Width, bmp.Height);
    return new Rectangle(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
  }

  /// <summary>
  /// Escapes only backslash, quote, CR and LF; other characters are written as they are, and null
  /// becomes "".
  /// </summary>
  static string Quote(string value) {
    if (value == null) value = "";
    return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
  }

  /// <summary>
  /// Resolves a .lnk file to its target when that target exists. Otherwise, and for any other path,
  /// the input comes back, with null returned as an empty string.
  /// </summary>
  public static string Executable(string path) {
    if (string.IsNullOrEmpty(path) || !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return path ?? "";
    object link = null; IntPtr buffer = IntPtr.Zero;
    try {
      link = new ShellLink(); ((IPersistFile)link).Load(path, 0);
      buffer = Marshal.AllocCoTaskMem(2048); ((IShellLinkW)link).GetPath(buffer, 1024, IntPtr.Zero, 0);
      string target = Environment.ExpandEnvironmentVariables(Marshal.PtrToStringUni(buffer) ?? "");
      if (target.Length > 0 && File.Exists(target)) return target;
    } catch { } finally {
      if (buffer != IntPtr.Zero) Marshal.FreeCoTaskMem(buffer);
      if (link != null) { try { Marshal.ReleaseComObject(link); } catch { } }
    }
    return path;
  }

  /// <summary>
  /// Matches the GDI BITMAP layout that GetObject fills; Bits is non-zero only for DIB sections.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct BitmapInfo { public int Type, Width, Height, WidthBytes; public ushort Planes, BitsPixel; public IntPtr Bits; }

  /// <summary>
  /// COM interop calls methods by slot order, so the declarations must follow the native vtable
  /// order even where a method is unused.
  /// </summary>
  [ComImport, Guid("0000010B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IPersistFile {
    void GetClassID(out Guid classId);
[PreserveSig]
    int IsDirty();
    void Load([MarshalAs(UnmanagedType.LPWStr)] string file, uint mode);
    void Save([MarshalAs(UnmanagedType.LPWStr)] string file, bool remember);
    void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string file);
    void GetCurFile(out IntPtr file);
  }

  /// <summary>
  /// Declares the full layout, so the getters used by ShortcutIcon and Executable land on the right
  /// slots.
  /// </summary>
  [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IShellLinkW {
    void GetPath(IntPtr file, int capacity, IntPtr findData, int flags);
    void GetIDList(out IntPtr pidl);
    void SetIDList(IntPtr pidl);
    void GetDescription(IntPtr name, int capacity);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    void GetWorkingDirectory(IntPtr dir, int capacity);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
    void GetArguments(IntPtr args, int capacity);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
    void GetHotkey(out short hotkey);
    void SetHotkey(short hotkey);
    void GetShowCmd(out int show);
    void SetShowCmd(int show);
    void GetIconLocation(IntPtr file, int capacity, out int index);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string file, int index);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
    void Resolve(IntPtr window, int flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
  }

  /// <summary>
  /// PreserveSig makes GetImage return its HRESULT instead of throwing, and every caller checks
  /// that value against zero.
  /// </summary>
  [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IShellItemImageFactory {
    [PreserveSig]
    int GetImage(IconSize size, int flags, out IntPtr bitmap);
  }

  [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
  private static extern int SHCreateItemFromParsingName(
    string path, IntPtr context, ref Guid iid,
    [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);
  [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
  [DllImport("gdi32.dll")] private static extern int GetObject(IntPtr obj, int size, out BitmapInfo info);
  [DllImport("shell32.dll", EntryPoint="SHDefExtractIconW", CharSet=CharSet.Unicode)] private static extern int SHDefExtractIcon(string file,int index,uint flags,out IntPtr large,out IntPtr small,uint size);
  [DllImport("user32.dll",SetLastError=true)] private static extern bool DestroyIcon(IntPtr handle);
  [DllImport("user32.dll")] private static extern bool DrawIconEx(IntPtr hdc,int x,int y,IntPtr icon,int width,int height,uint step,IntPtr brush,uint flags);

  [StructLayout(LayoutKind.Sequential)]
  private struct IconSize { public int cx, cy; }

  /// <summary>
  /// Cache is the key recorded in sentIcons, Payload the id matched in Build, File the source for
  /// an icon render, and Symbol a SymbolBook name or empty.
  /// </summary>
  private sealed class IconJob { public string Cache, Payload, File, Symbol; }
}
