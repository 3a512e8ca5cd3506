using System.Collections.Generic;

static partial class WidgetWords
{
    /// <summary>
    /// Built once by the static initializer; later reads never rebuild it.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string[]>> Table = Build();

    /// <summary>
    /// Every catalog widget with its group and name in German and English and no detail line, then
    /// the written words for the ids they cover. Written is a property, so nothing here waits on
    /// the other file's initializers.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string[]>> Build()
    {
        var table = new Dictionary<string, Dictionary<string, string[]>>();
        foreach (WidgetKind kind in WidgetCatalog.All)
            table[kind.Id] = new Dictionary<string, string[]> {
                { "de", new[] { kind.GroupDe, kind.De, "" } },
                { "en", new[] { kind.GroupEn, kind.En, "" } } };
        foreach (KeyValuePair<string, Dictionary<string, string[]>> entry in Written)
            if (table.ContainsKey(entry.Key))
                foreach (KeyValuePair<string, string[]> words in entry.Value) table[entry.Key][words.Key] = words.Value;
        return table;
    }
}
