/*
 * Defines the data models for scoring rules, teachers, students, score records and honors, plus
 * small stores that keep per-user selections in JSON files under the user profile, and WPF value
 * converters. LastPickStore, PhoneBagStore and FocusStore each persist a set of string ids as an
 * "ids" JSON array and turn any read or write failure into an empty set or a silent no-op.
 * RecordFilter selects records by score or rule presence, HonorMeta looks up honor scores by level
 * and grade, and the converters map bools, nulls, strings and scores to visibility or brushes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ClassMasterWPF.Models;

namespace ClassMasterWPF.Models
{
    public class Rule
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public int Score { get; set; }
        /// <summary>
        /// The sign of Score decides the kind: positive is a bonus, negative a penalty, zero a
        /// plain record, and exactly one of the three holds.
        /// </summary>
        public bool IsBonus => Score > 0;
        public bool IsPenalty => Score < 0;
        public bool IsRecord => Score == 0;
        /// <summary>
        /// The format always shows a sign for non-zero scores: Score 3 gives "Name(+3)", -2 gives
        /// "Name(-2)", 0 gives "Name(0)".
        /// </summary>
        public string Display => $"{Name}({Score:+0;-0;0})";
        public override string ToString() => Display;
    }

    public class Teacher
    {
        public int Id { get; set; }
        public string Username { get; set; } = "";
        public string Name { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string Role { get; set; } = "";
        public string LastLogin { get; set; } = "";
        public string LastActive { get; set; } = "";
    }

    public class RecordItem
    {
        public string Id { get; set; } = "";
        public string StudentId { get; set; } = "";
        public string StudentName { get; set; } = "";
        public string ClassName { get; set; } = "";
        public int TeacherId { get; set; }
        public string TeacherName { get; set; } = "";
        public string RuleId { get; set; } = "";
        public int Score { get; set; }
        public string Reason { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// An unset CreatedAt (DateTime.MinValue) shows as empty text instead of a year-0001
        /// timestamp.
        /// </summary>
        public string CreatedAtText => CreatedAt == DateTime.MinValue ? "" : CreatedAt.ToString("yyyy-MM-dd HH:mm");
        /// <summary>
        /// Positive scores get a leading "+"; zero shows as "0" and negatives keep their own minus
        /// sign.
        /// </summary>
        public string ScoreText => Score > 0 ? $"+{Score}" : Score.ToString();
        public bool HasRuleIdField { get; set; }
        /// <summary>
        /// A record with no rule id counts as a custom score; RecordFilter's Custom kind relies on
        /// this.
        /// </summary>
        public bool IsCustomScore => string.IsNullOrEmpty(RuleId);
    }

    public class Student
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string Gender { get; set; } = "";
        public string IdNumber { get; set; } = "";
        public string Phone { get; set; } = "";
        public string StudentNumber { get; set; } = "";
        public string NativePlace { get; set; } = "";
        public string PoliticalStatus { get; set; } = "";
        public string Ethnicity { get; set; } = "";
        public string SourcePlace { get; set; } = "";
        public string Religion { get; set; } = "";
        public string RuralHousehold { get; set; } = "";
        public string OnlyChild { get; set; } = "";
        public string ClassRoles { get; set; } = "";
        public string Dormitory { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string Nickname { get; set; } = "";
        /// <summary>
        /// New students start with status "normal"; the matching end time is kept as free text in
        /// StatusUntil.
        /// </summary>
        public string Status { get; set; } = "normal";
        public string StatusUntil { get; set; } = "";
        /// <summary>
        /// Parses StatusUntil with the current culture on every read; empty or unparseable text
        /// gives null.
        /// </summary>
        public DateTime? StatusUntilTime => DateTime.TryParse(StatusUntil, out var dt) ? dt : (DateTime?)null;
        public List<RecordItem> Records { get; set; } = new List<RecordItem>();
        public int HonorScore { get; set; }
        public int HonorSun { get; set; }
        public int HonorMoon { get; set; }
        public int HonorStar { get; set; }
    }

    public class TeacherActivity
    {
        public string RecordId { get; set; } = "";
        public string Time { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string StudentName { get; set; } = "";
        public string StudentNumber { get; set; } = "";
        public int Score { get; set; }
        public string Reason { get; set; } = "";
        public string Source { get; set; } = "";
        public bool StudentDeleted { get; set; }
        public string ScoreText => Score > 0 ? $"+{Score}" : Score.ToString();
        public string StudentText => StudentDeleted ? StudentName + "（已删除）" : StudentName;
    }

    public static class HonorBadges
    {
        public static string ToText(int sun, int moon, int star)
        {
            // All three counts at zero or below yield an empty string; otherwise only positive
            // counts appear, e.g. sun 2, moon 0, star 1 gives "☀2 ★1".
            if (sun <= 0 && moon <= 0 && star <= 0) return "";
            var parts = new List<string>();
            if (sun > 0) parts.Add("☀" + sun);
            if (moon > 0) parts.Add("☾" + moon);
            if (star > 0) parts.Add("★" + star);
            return string.Join(" ", parts);
        }

        public static bool HasAny(int sun, int moon, int star) => sun > 0 || moon > 0 || star > 0;
    }

    /// <summary>
    /// Remembers the ids last picked under a key, one file per key in the seats folder it shares
    /// with PhoneBagStore; RandomPickKey is the key used for random picks.
    /// </summary>
    public static class LastPickStore
    {
        public const string RandomPickKey = "randompick";

        private static string SeatsDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".classmaster_seats");

        private static string FileFor(string key)
        {
            // Characters not allowed in file names become '_', so key "a/b" maps to
            // "a_b__lastpick.json".
            var safe = new string(key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(SeatsDir, $"{safe}__lastpick.json");
        }

        public static HashSet<string> Load(string key)
        {
            try
            {
                var f = FileFor(key);
                if (!File.Exists(f)) return new HashSet<string>();
                // Bad JSON, an "ids" value that is not an array, or a non-string element all land
                // in the catch and return an empty set; a missing file or missing "ids" also gives
                // an empty set, and empty or null entries are dropped.
                using var doc = JsonDocument.Parse(File.ReadAllText(f));
                var result = new HashSet<string>();
                if (doc.RootElement.TryGetProperty("ids", out var arr))
                    foreach (var v in arr.EnumerateArray())
                        if (!string.IsNullOrEmpty(v.GetString())) result.Add(v.GetString()!);
                return result;
            }
            catch { return new HashSet<string>(); }
        }

        public static void Save(string key, IEnumerable<string> ids)
        {
            try
            {
                Directory.CreateDirectory(SeatsDir);
                // Duplicates are removed before writing, the whole file is replaced, and failures
                // such as an unwritable folder are swallowed.
                var payload = new { ids = ids.Distinct().ToList() };
                File.WriteAllText(FileFor(key), JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }

    /// <summary>
    /// Keeps one id set per class label and per calendar day, in the same seats folder as
    /// LastPickStore.
    /// </summary>
    public static class PhoneBagStore
    {
        private static string SeatsDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".classmaster_seats");

        private static string FileFor(string classLabel)
        {
            // Today's date is part of the file name, so on a new day Load finds no file and
            // returns an empty set, and Clear removes only today's file.
            var key = $"phonebag_{classLabel}_{DateTime.Today:yyyyMMdd}";
            var safe = new string(key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return Path.Combine(SeatsDir, safe + ".json");
        }

        public static HashSet<string> Load(string classLabel)
        {
            try
            {
                var f = FileFor(classLabel);
                if (!File.Exists(f)) return new HashSet<string>();
                var json = File.ReadAllText(f);
                using var doc = JsonDocument.Parse(json);
                var result = new HashSet<string>();
                if (doc.RootElement.TryGetProperty("ids", out var arr))
                    foreach (var v in arr.EnumerateArray())
                        if (!string.IsNullOrEmpty(v.GetString())) result.Add(v.GetString()!);
                return result;
            }
            catch { return new HashSet<string>(); }
        }

        public static void Save(string classLabel, IEnumerable<string> ids)
        {
            try
            {
                Directory.CreateDirectory(SeatsDir);
                var f = FileFor(classLabel);
                // The date field is written for reference only; Load reads just "ids".
                var payload = new { date = DateTime.Today.ToString("yyyy-MM-dd"), ids = ids.Distinct().ToList() };
                var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(f, json);
            }
            catch { }
        }

        public static void Clear(string classLabel)
        {
            try { var f = FileFor(classLabel); if (File.Exists(f)) File.Delete(f); }
            catch { }
        }
    }

    public static class RecordFilter
    {
        public const int Threshold2 = 2;
        public const int Threshold3 = 3;

        /// <summary>
        /// Any kind without its own case, including All, gets the label "全部".
        /// </summary>
        public static string Label(RecordFilterKind kind)
        {
            switch (kind)
            {
                case RecordFilterKind.Deduction: return "只看扣分";
                case RecordFilterKind.AtLeast2: return "只看 2 分以上";
                case RecordFilterKind.AtLeast3: return "只看 3 分以上";
                case RecordFilterKind.Custom: return "只看自定义赋分";
                default: return "全部";
            }
        }

        public static bool Matches(RecordItem r, RecordFilterKind kind)
        {
            // A null record never matches; kinds without a case match every record.
            if (r == null) return false;
            switch (kind)
            {
                case RecordFilterKind.Deduction: return r.Score < 0;
                // Thresholds are inclusive: a record of exactly +2 passes AtLeast2, while
                // deductions never pass either threshold.
                case RecordFilterKind.AtLeast2: return r.Score >= Threshold2;
                case RecordFilterKind.AtLeast3: return r.Score >= Threshold3;
                case RecordFilterKind.Custom: return r.IsCustomScore;
                default: return true;
            }
        }

        public static IEnumerable<RecordItem> Apply(IEnumerable<RecordItem> source, RecordFilterKind kind)
        {
            // All returns the source unchanged; other kinds filter lazily, so the source is
            // enumerated again each time the result is.
            if (kind == RecordFilterKind.All) return source;
            return source.Where(r => Matches(r, kind));
        }

        public static int CountAfter(IEnumerable<RecordItem> source, RecordFilterKind kind)
        {
            return Apply(source, kind).Count();
        }
    }

    public class HonorOption
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        public int Weight { get; set; }
        public override string ToString() => Label;
    }

    public class HonorMeta
    {
        public List<HonorOption> Levels { get; set; } = new List<HonorOption>();
        public List<HonorOption> Grades { get; set; } = new List<HonorOption>();
        public Dictionary<string, Dictionary<string, int>> Matrix { get; set; } = new Dictionary<string, Dictionary<string, int>>();

        /// <summary>
        /// Looks up Matrix[level][grade]; a missing level or grade, or a null matrix or row, gives
        /// 0, and null keys are looked up as empty strings.
        /// </summary>
        public int Score(string levelKey, string gradeKey)
        {
            if (Matrix != null && Matrix.TryGetValue(levelKey ?? "", out var row))
                if (row != null && row.TryGetValue(gradeKey ?? "", out var v)) return v;
            return 0;
        }

        /// <summary>
        /// Falls back to the key itself when no option has that key, and to an empty string when
        /// the key is null.
        /// </summary>
        public string LabelOfLevel(string key) => Levels.FirstOrDefault(x => x.Key == key)?.Label ?? key ?? "";
        public string LabelOfGrade(string key) => Grades.FirstOrDefault(x => x.Key == key)?.Label ?? key ?? "";
    }

    public class Honor
    {
        public string Id { get; set; } = "";
        public string StudentId { get; set; } = "";
        public string Title { get; set; } = "";
        public string Level { get; set; } = "";
        public string Grade { get; set; } = "";
        public string LevelLabel { get; set; } = "";
        public string GradeLabel { get; set; } = "";
        public int Score { get; set; }
        public string AwardedDate { get; set; } = "";
        public string Issuer { get; set; } = "";
        public string CertNo { get; set; } = "";
        public string Note { get; set; } = "";
        public string ImageEntry { get; set; } = "";
        public string ImageCert { get; set; } = "";
        public string ImageHold { get; set; } = "";

        /// <summary>
        /// Empty only when both labels are empty; with one label set the separator still appears,
        /// e.g. LevelLabel "A" alone gives "A · ".
        /// </summary>
        public string LevelGradeText =>
            string.IsNullOrEmpty(LevelLabel) && string.IsNullOrEmpty(GradeLabel)
                ? ""
                : LevelLabel + " · " + GradeLabel;

        public string Summary => $"{LevelGradeText}　{Score} 分";
    }

    public class HonorExportRow
    {
        public Honor Honor { get; set; } = new Honor();
        public string StudentName { get; set; } = "";
        public string StudentNumber { get; set; } = "";
        public string ClassName { get; set; } = "";
    }

    public static class FocusStore
    {
        /// <summary>
        /// One JSON file directly in the user profile holds every focused id for all callers in the
        /// process.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".classmaster_focus.json");

        /// <summary>
        /// Static initializers run in textual order, so the set is read from disk once, when the
        /// class is initialized and before _lock exists; Load does not use the lock.
        /// </summary>
        private static readonly HashSet<string> _focused = Load();
        private static readonly object _lock = new object();

        /// <summary>
        /// Handlers receive a null sender plus the id and its new state, and run synchronously on
        /// the thread that called SetFocused.
        /// </summary>
        public static event EventHandler<FocusChangedArgs>? FocusChanged;

        public static bool IsFocused(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            lock (_lock) return _focused.Contains(id);
        }

        public static void SetFocused(string id, bool value)
        {
            if (string.IsNullOrEmpty(id)) return;
            bool changed;
            lock (_lock)
            {
                // HashSet Add and Remove report whether the set changed, so adding an id already
                // present or removing an absent one neither saves nor raises the event.
                changed = value ? _focused.Add(id) : _focused.Remove(id);
                // Saving while still holding the lock keeps the file in step with the set when
                // several threads change it.
                if (changed) Save();
            }
            // The event fires after the lock is released, so handlers run without holding up other
            // threads waiting on the store.
            if (changed) FocusChanged?.Invoke(null, new FocusChangedArgs(id, value));
        }

        public static void Toggle(string id)
        {
            SetFocused(id, !IsFocused(id));
        }

        private static HashSet<string> Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new HashSet<string>();
                var json = File.ReadAllText(FilePath);
                using var doc = JsonDocument.Parse(json);
                var result = new HashSet<string>();
                if (doc.RootElement.TryGetProperty("ids", out var arr))
                    foreach (var v in arr.EnumerateArray())
                        if (!string.IsNullOrEmpty(v.GetString())) result.Add(v.GetString()!);
                return result;
            }
            catch { return new HashSet<string>(); }
        }

        private static void Save()
        {
            try
            {
                // Save is called only while the lock is held, so the copied list reflects one
                // consistent state; a failed write is ignored and the in-memory set stays changed.
                var payload = new { ids = new List<string>(_focused) };
                var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json);
            }
            catch { }
        }
    }

    public class FocusChangedArgs : EventArgs
    {
        public string Id { get; }
        public bool IsFocused { get; }
        public FocusChangedArgs(string id, bool isFocused)
        {
            Id = id;
            IsFocused = isFocused;
        }
    }
}

namespace ClassMasterWPF.Converters
{
    public class BoolToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        {
            // The "invert" parameter flips the result; anything that is not a true bool counts as
            // false, so null gives Collapsed, or Visible when inverted.
            bool v = value is bool b && b;
            if (p is string s && s == "invert") v = !v;
            return v ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        {
            // Only Visible converts back to true; Hidden and Collapsed both give false.
            return value is Visibility vis && vis == Visibility.Visible;
        }
    }

    public class NullToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        {
            // Any non-null value, including an empty string, counts as present.
            bool v = value != null;
            if (p is string s && s == "invert") v = !v;
            return v ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
            => throw new System.NotSupportedException();
    }

    public class StringToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        {
            // Non-string values such as numbers give Collapsed, as do null and empty strings.
            return !string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;
        }
        public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
            => throw new System.NotSupportedException();
    }

    public class ScoreToBrushConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        {
            // Ints are used as they are and doubles are truncated toward zero, so 0.7 counts as 0;
            // any other type counts as 0.
            int score = value is int i ? i : (value is double d ? (int)d : 0);
            // Positive, negative and zero scores each get one fixed colour, with a new brush built
            // on every call.
            if (score > 0) return new SolidColorBrush(Color.FromRgb(46, 125, 50));
            if (score < 0) return new SolidColorBrush(Color.FromRgb(198, 40, 40));
            return new SolidColorBrush(Color.FromRgb(117, 117, 117));
        }
        public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
            => throw new System.NotSupportedException();
    }
}
