using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClassMasterWPF.Models;

namespace ClassMasterWPF.Services;

/// <summary>
/// Every operation reads the whole file, edits the list and rewrites it. No copy is kept in memory
/// between calls.
/// </summary>
public static class CustomScoreStore
{
    private static readonly string FilePath = Path.Combine(Environment.CurrentDirectory, "custom_scores.json");
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };
    // Set when the last LoadAll met a file it could not read; SaveAll then leaves that file alone.
    private static bool _unreadable;

    public static List<CustomScorePreset> LoadAll()
    {
        _unreadable = false;
        try
        {
            if (!File.Exists(FilePath)) return new();
            var text = File.ReadAllText(FilePath);
            if (string.IsNullOrWhiteSpace(text)) return new();
            // A corrupt or locked file reads as an empty list, and an edit made on that list is not
            // written over it.
            return JsonSerializer.Deserialize<List<CustomScorePreset>>(text) ?? new();
        }
        catch { _unreadable = true; return new(); }
    }

    public static void SaveAll(List<CustomScorePreset> list)
    {
        if (_unreadable) return;
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(list, Opt)); }
        catch { }
    }

    public static void Upsert(CustomScorePreset preset)
    {
        var all = LoadAll();
        // Name matching is exact and case-sensitive. An existing preset is replaced in place and
        // keeps its position in the list.
        var idx = all.FindIndex(p => p.Name == preset.Name);
        if (idx >= 0) all[idx] = preset; else all.Add(preset);
        SaveAll(all);
    }

    public static void Rename(string oldName, CustomScorePreset preset)
    {
        var all = LoadAll();
        // Every entry with the old name is removed and the preset is appended, so a renamed preset
        // moves to the end of the list.
        all.RemoveAll(p => p.Name == oldName);
        all.Add(preset);
        SaveAll(all);
    }

    public static void Delete(string name)
    {
        var all = LoadAll();
        all.RemoveAll(p => p.Name == name);
        SaveAll(all);
    }
}
