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

    public static List<CustomScorePreset> LoadAll()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();
            var text = File.ReadAllText(FilePath);
            if (string.IsNullOrWhiteSpace(text)) return new();
            // A corrupt or empty file reads as an empty list, so the next save overwrites whatever
            // was in it.
            return JsonSerializer.Deserialize<List<CustomScorePreset>>(text) ?? new();
        }
        catch { return new(); }
    }

    public static void SaveAll(List<CustomScorePreset> list)
    {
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
