/*
 * Gives classes seat colours from a fixed palette, cycling by list position.
 */
namespace ClassMasterWPF.Models;

public static class ClassSeatPalette
{
    public static readonly string[] Colors = {
        "#B3E5FC",
        "#FFE0B2",
        "#C8E6C9",
        "#F8BBD0",
        "#D1C4E9",
        "#FFF9C4",
        "#B2DFDB",
        "#FFCCBC",
    };

    public static string ColorAt(int index)
    {
        if (Colors.Length == 0) return "#FFFFFF";
        // The C# remainder keeps the sign of the index, so negatives wrap upward: -1 gives 7, the
        // last entry, and 9 gives 1.
        int i = index % Colors.Length;
        if (i < 0) i += Colors.Length;
        return Colors[i];
    }

    /// <summary>
    /// Colours follow list position, so skipped null, empty or repeated names still use up a slot,
    /// and the first occurrence of a name keeps its colour.
    /// </summary>
    public static Dictionary<string, string> MapFor(IReadOnlyList<string> orderedClassNames)
    {
        var map = new Dictionary<string, string>();
        if (orderedClassNames == null) return map;
        for (int i = 0; i < orderedClassNames.Count; i++)
        {
            var name = orderedClassNames[i];
            if (!string.IsNullOrEmpty(name) && !map.ContainsKey(name))
                map[name] = ColorAt(i);
        }
        return map;
    }
}
