using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Strings in the order they were added; adding one that is there keeps its place.
/// </summary>
sealed class OrderedSet : IEnumerable<string> {
  readonly List<string> items = new List<string>();

  public void Add(string item) { if (!items.Contains(item)) items.Add(item); }
  public void Remove(string item) { items.Remove(item); }
  public bool Contains(string item) { return items.Contains(item); }
  public void Clear() { items.Clear(); }
  public string[] ToArray() { return items.ToArray(); }

  // Puts path just before before; last when before is empty or not in the set.
  public void MoveBefore(string path, string before) {
    if (!items.Remove(path)) return;
    int at = string.IsNullOrEmpty(before) ? -1 : items.IndexOf(before);
    if (at < 0) items.Add(path); else items.Insert(at, path);
  }

  public IEnumerator<string> GetEnumerator() { return items.GetEnumerator(); }
  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

/// <summary>
/// One phone's chosen programs and macros.
/// </summary>
sealed class PhoneSet {
  public string Name = "";
  public readonly OrderedSet Enabled = new OrderedSet();
}

/// <summary>
/// A button the phone reported.
/// </summary>
sealed class ProgramButton {
  public string Id;
  public string Title;
}

/// <summary>
/// One Start menu shortcut; the combo boxes show its name.
/// </summary>
sealed class AppChoice {
  public readonly string Name;
  public readonly string Path;
  public AppChoice(string name, string path) { Name = name; Path = path; }
  public override string ToString() { return Name; }
}
