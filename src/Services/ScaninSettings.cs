/*
 * Holds the sign-in settings as a JSON file in the current working directory, so the file's
 * location depends on where the process starts. Load returns the parsed file. When the file is
 * missing, unreadable or deserializes to null, Load returns a fresh default object and also writes
 * it out.
 */
using System.IO;
using System.Text.Json;

namespace ClassMasterWPF.Services;

/// <summary>扫码签到设置：考试后端地址、账号、设备密钥与加分档位，存于工作目录的 scanin_settings.json。</summary>
public class ScaninSettings
{
    public string ExamBaseUrl { get; set; } = "http://127.0.0.1:5080";
    public string ExamUser { get; set; } = "exam";
    public string ExamPass { get; set; } = "exam123";
    public string DeviceSecret { get; set; } = "dev-key";
    public int ScoreHigh { get; set; } = 3;
    public int ScoreMid { get; set; } = 2;
    public int ScoreLow { get; set; } = 1;

    private static string FilePath => Path.Combine(Environment.CurrentDirectory, "scanin_settings.json");

    /// <summary>文件缺失或损坏时用默认值，并写出文件以便编辑。</summary>
    public static ScaninSettings Load()
    {
        try
        {
            // A file containing JSON null fails the pattern and falls through to the defaults.
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<ScaninSettings>(File.ReadAllText(FilePath)) is { } s)
                return s;
        }
        catch { }
        var d = new ScaninSettings();
        d.Save();
        return d;
    }

    public void Save()
    {
        // Write errors are swallowed, so Load still returns defaults when the folder cannot be
        // written.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }
}
