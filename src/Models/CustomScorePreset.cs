/*
 * Named integer score adjustment.
 */
using System.Text.Json.Serialization;

namespace ClassMasterWPF.Models;

public class CustomScorePreset
{
    public string Name { get; set; } = "";
    public int Value { get; set; }

    /// <summary>
    /// Excluded from JSON. The format signs the value, so 2 shows as (+2), -3 as (-3) and 0 as (0).
    /// </summary>
    [JsonIgnore]
    public string Display => $"{Name} ({Value:+0;-0;0})";
}
