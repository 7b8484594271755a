/*
 * Carries the details of an available update, and defines the error type for the update process.
 */
namespace ClassMasterWPF.Services;

/// <summary>检查更新得到的新版本信息与选中的更新包。</summary>
public class UpdateInfo
{
    public string Version { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Force { get; set; }
    public string DownloadUrl { get; set; } = "";
    public long Size { get; set; }
    public bool PickedFull { get; set; }
    public bool PickedLite { get; set; }

    /// <summary>
    /// Lite wins when both flags are set, and neither flag gives "slim".
    /// </summary>
    public string PackageName => PickedLite ? "lite" : PickedFull ? "full" : "slim";
    /// <summary>
    /// Size is in bytes and is shown in MiB with one decimal; e.g. 3,670,016 gives "3.5 MB".
    /// </summary>
    public string SizeText => $"{Size / 1024.0 / 1024.0:F1} MB";
}

/// <summary>更新过程中的错误，Message 直接展示给用户。</summary>
public class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
}
