using System.Collections.Generic;

static partial class WidgetWords
{
    /// <summary>
    /// Built once by the static initializer; later reads never rebuild it.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string[]>> Table = Build();
}
