/*
 * Holds the built-in room names with their default fill and font colours, and normalizes a saved
 * room-to-value dictionary against them. NormalizeRoomDict first moves values from old room names
 * to the new names in Renames, then adds each default room the dictionary lacks, then drops every
 * key not among the defaults.
 */
using System.Collections.Generic;

namespace ClassMasterWPF.Models
{
    public static class RoomCatalog
    {
        public static readonly Dictionary<string, string> Renames = new Dictionary<string, string>
        {
            { "明礼楼教室", "明礼楼教室（2+4+2）" },
            { "实训室",     "实训室706（3+3+3）" },
            { "大礼堂",     "精业楼阶梯教室（3+8+3）" },
            { "知行楼教室", "知行楼（4+4）" },
        };

        public static readonly Dictionary<string, string> DefaultColors = new Dictionary<string, string>
        {
            { "明礼楼教室（2+4+2）",    "#D4A574" },
            { "实训室706（3+3+3）",     "#81C784" },
            { "精业楼阶梯教室（3+8+3）", "#90CAF9" },
            { "知行楼（4+4）",          "#CE93D8" },
            { "精业楼教室（2+2+2+2）",  "#FFB74D" },
            { "图书馆501（10+10）",     "#80CBC4" },
        };

        public static readonly Dictionary<string, string> DefaultFontColors = new Dictionary<string, string>
        {
            { "明礼楼教室（2+4+2）",    "#212121" },
            { "实训室706（3+3+3）",     "#212121" },
            { "精业楼阶梯教室（3+8+3）", "#212121" },
            { "知行楼（4+4）",          "#212121" },
            { "精业楼教室（2+2+2+2）",  "#212121" },
            { "图书馆501（10+10）",     "#212121" },
        };

        /// <summary>
        /// Returns a new dictionary with the same entries, so a caller can edit it without changing
        /// the shared static defaults.
        /// </summary>
        public static Dictionary<string, string>? CloneDefaults(Dictionary<string, string> src)
        {
            var dst = new Dictionary<string, string>();
            foreach (var kv in src) dst[kv.Key] = kv.Value;
            return dst;
        }

        public static void NormalizeRoomDict(Dictionary<string, string>? dict, Dictionary<string, string> defaults)
        {
            if (dict == null) return;

            foreach (var kv in Renames)
            {
                if (dict.TryGetValue(kv.Key, out var val))
                {
                    // If both the old and the new name are present, the value under the new name
                    // wins and the old entry is just removed.
                    if (!dict.ContainsKey(kv.Value))
                        dict[kv.Value] = val;
                    dict.Remove(kv.Key);
                }
            }

            foreach (var kv in defaults)
                if (!dict.ContainsKey(kv.Key))
                    dict[kv.Key] = kv.Value;

            var validRooms = new HashSet<string>(defaults.Keys);
            // Keys are gathered first because removing from a Dictionary while enumerating its
            // Keys throws.
            var toRemove = new List<string>();
            foreach (var key in dict.Keys)
                if (!validRooms.Contains(key))
                    toRemove.Add(key);
            foreach (var key in toRemove)
                dict.Remove(key);
        }
    }
}
