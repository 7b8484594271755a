/*
 * Orders class names by the first run of ASCII digits in each name, falling back to an ordinal
 * comparison of the whole names when those numbers tie.
 */
using System;
using System.Text.Json;

namespace ClassMasterWPF.Helpers
{
    public static class ClassOrder
    {
        /// <summary>
        /// 取班级名里“第一个数字串”作为排序键；若无数字返回 int.MaxValue
        /// （使“计科812”排在“计科9011”之前）
        /// </summary>
        public static int NumberKey(string? name)
        {
            if (string.IsNullOrEmpty(name)) return int.MaxValue;
            int start = -1;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c >= '0' && c <= '9') { start = i; break; }
            }
            if (start < 0) return int.MaxValue;
            int end = start;
            while (end < name.Length)
            {
                char c = name[end];
                if (c < '0' || c > '9') break;
                end++;
            }
            // A digit run too long for int fails to parse and gets int.MaxValue, so that name
            // sorts like one with no digits at all.
            return int.TryParse(name.Substring(start, end - start), out int n) ? n : int.MaxValue;
        }

        public static int Compare(string? a, string? b)
        {
            int ka = NumberKey(a), kb = NumberKey(b);
            if (ka != kb) return ka.CompareTo(kb);
            // Equal keys, e.g. "812班" and "0812班" (both 812), fall back to ordinal text order so
            // the comparison stays total.
            return string.Compare(a, b, StringComparison.Ordinal);
        }
    }

}
