/*
 * Runs the self-update in three calls made in order. CheckAsync reads a remote JSON manifest and
 * returns package details only for a newer version. DownloadAsync then streams the package to
 * update.zip in WorkDir, and Apply extracts and checks it and launches a hidden batch script,
 * after which the caller must exit. The script replaces the running install, writes OK or FAIL to
 * result.txt and restarts the program; GetLastUpdateResult reads that file once on the next start.
 * Failures surface as UpdateException with user-facing text.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.IO.Compression;

namespace ClassMasterWPF.Services;

/// <summary>
/// 应用内自动更新。
///
/// 检查更新：GET 清单 → 比较版本 → 选取合适的安装包 (lite/full/slim)；
/// 更新：下载 zip → 解压到临时目录 → 启动一段很短的批处理（等待程序退出、覆盖安装目录、重启程序）→ 主程序退出。
/// </summary>
public static class UpdateService
{
    /// <summary>更新清单地址。</summary>
    public static string ManifestUrl = "https://updates.example/version.json";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Holds update.zip, the new extraction folder and apply.bat. The script writes result.txt and
    /// update.log and deletes update.zip in its own folder, which is this one.
    /// </summary>
    public static string WorkDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClassMasterWPF_Update");
    static string ZipPath => Path.Combine(WorkDir, "update.zip");
    static string NewDir => Path.Combine(WorkDir, "new");

    /// <summary>当前主程序版本（程序集版本），用于和清单比较。</summary>
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);

    /// <summary>对外展示用的当前版本号（去掉多余的 .0）。</summary>
    public static string CurrentVersionText
    {
        get { var v = CurrentVersion; return v.Build <= 0 ? $"{v.Major}.{v.Minor}" : $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    /// <summary>当前进程是否为自包含布局（存在 coreclr.dll）。</summary>
    public static bool IsSelfContained()
    {
        // Checked in order: both runtime DLLs present means self-contained; otherwise a separate
        // main DLL means not self-contained. Failing both, the executable counts as self-contained
        // when it is over 20 MiB (20,971,520 bytes), and any error reading it also answers true.
        string dir = AppContext.BaseDirectory;
        if (File.Exists(Path.Combine(dir, "coreclr.dll")) && File.Exists(Path.Combine(dir, "hostpolicy.dll"))) return true; // 4.x
        if (File.Exists(Path.Combine(dir, "ClassMasterWPF.dll"))) return false; // slim
        try { return new FileInfo(Path.Combine(dir, Path.GetFileName(Environment.ProcessPath) ?? "ClassMasterWPF.exe")).Length > 20 * 1024 * 1024; }
        catch { return true; }
    }

    /// <summary>当前程序目录中是否存在 ClassMasterWPF.dll（可使用 lite 更新包）。</summary>
    public static bool CanUseLite() => File.Exists(Path.Combine(AppContext.BaseDirectory, "ClassMasterWPF.dll"));

    /// <summary>开发输出目录（bin\Debug 或 bin\Release）下不允许自动覆盖，避免把源码仓库里的旧构建冲掉。</summary>
    public static bool IsDevDirectory()
    {
        string dir = AppContext.BaseDirectory;
        return dir.IndexOf("\\bin\\Debug\\", StringComparison.OrdinalIgnoreCase) >= 0
            || dir.IndexOf("\\bin\\Release\\", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static Version Norm(Version v) => new(v.Major, v.Minor, v.Build > 0 ? v.Build : 0);

    /// <summary>
    /// 检查是否有新版本；没有则返回 null。
    /// 发现新版本时返回 UpdateInfo（含要下载的安装包地址与大小）。
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        string json;
        // The tick count makes each URL unique, so caches cannot serve an old manifest.
        try { json = await Http.GetStringAsync($"{ManifestUrl}?t={DateTime.Now.Ticks}"); }
        catch (Exception ex) { throw new UpdateException("无法连接更新服务器，请检查网络后重试。\n\n" + ex.Message); }

        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch { throw new UpdateException("更新清单格式不正确，请稍后再试。"); }

        string? remote = root?["version"]?.ToString() ?? "";
        if (!Version.TryParse(remote, out var remoteVer))
            throw new UpdateException("更新清单中缺少有效的 version 字段。");
        if (Norm(remoteVer) <= Norm(CurrentVersion)) return null;

        var info = new UpdateInfo {
            Version = remote!,
            ReleaseDate = root?["releaseDate"]?.ToString() ?? "",
            Notes = root?["notes"]?.ToString() ?? "",
            Force = root?["force"]?.GetValue<bool>() ?? false,
        };

        // ---- 选安装包：满足条件时用 lite，否则按当前布局取 full/slim -------------------------------
        var pkgs = root?["packages"];
        // Lite needs a lite entry, a parseable minVersion, a running version at least that high
        // and the main DLL beside the executable. Otherwise the layout picks full or slim, and a
        // missing entry for the chosen name aborts.
        bool useLite = false;
        var lite = pkgs?["lite"];
        string minVer = lite?["minVersion"]?.ToString() ?? "";
        if (lite != null && Version.TryParse(minVer, out var minV)
            && Norm(CurrentVersion) >= Norm(minV)
            && CanUseLite()) useLite = true;

        bool self = IsSelfContained();
        string pick = useLite ? "lite" : (self ? "full" : "slim");
        var picked = pkgs?[pick] ?? throw new UpdateException($"更新清单中缺少 {pick} 更新包地址。");
        info.DownloadUrl = picked["url"]?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            throw new UpdateException("更新包地址为空，请联系管理员。");
        // An absent or non-numeric size becomes 0, which DownloadAsync treats as unknown if the
        // server sends no Content-Length either.
        info.Size = long.TryParse(picked["size"]?.ToString(), out var size) ? size : 0;
        info.PickedFull = self;
        info.PickedLite = useLite;
        return info;
    }

    /// <summary>下载更新包到本地工作目录。</summary>
    public static async Task DownloadAsync(UpdateInfo info, IProgress<int> progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(WorkDir);
        if (File.Exists(ZipPath)) { try { File.Delete(ZipPath); } catch { } }

        // Only a cancellation from ct becomes the cancelled message. Other errors, including other
        // cancellations, become a download failure, and a partly written zip stays in place.
        try
        {
            using var resp = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? info.Size;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(ZipPath);
            var buf = new byte[81920];
            long done = 0;
            int lastPct = -1;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                if (total > 0)
                {
                    // Reports only when the whole percent changes: of 1,000,000 bytes, the first
                    // 81,920-byte chunk reports 8. With no known size, each chunk reports -1.
                    int pct = (int)(done * 100 / total);
                    if (pct != lastPct) { lastPct = pct; progress?.Report(pct); }
                }
                else progress?.Report(-1); // 大小未知，由 UI 走不定进度
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw new UpdateException("更新已取消。"); }
        catch (Exception ex) { throw new UpdateException("下载更新包失败，请检查网络后重试。\n\n" + ex.Message); }
    }

    /// <summary>
    /// 安装下载好的更新包。解压到临时目录后由一段批处理：
    /// 等待当前程序退出，再覆盖安装目录并重启程序。
    /// 预期在调用后自行退出主程序。
    /// </summary>
    public static void Apply()
    {
        // The script deletes update.zip after copying, so after a run a new download is needed.
        if (!File.Exists(ZipPath)) throw new UpdateException("更新包不存在，请重新下载。");

        try { if (Directory.Exists(NewDir)) Directory.Delete(NewDir, true); } catch { }
        Directory.CreateDirectory(NewDir);
        try { ZipFile.ExtractToDirectory(ZipPath, NewDir); }
        catch (Exception ex) { throw new UpdateException("解压更新包失败。\n\n" + ex.Message); }

        // 安装器解压后通常只有一层顶层文件夹，找到真正的程序目录再覆盖，避免把
        // “ClassMasterWPF”文件夹本身当成可安装内容。
        string srcDir = NewDir;
        // The single subfolder is used only when the root has no files and exactly one subfolder.
        // Otherwise the root is used, and the main DLL check below decides.
        if (Directory.GetFiles(NewDir).Length == 0)
        {
            var children = Directory.GetDirectories(NewDir);
            if (children.Length == 1) srcDir = children[0];
        }

        // 安全校验：确认新包里确实含有程序入口，避免目录异常时误清空安装目录。
        if (!File.Exists(Path.Combine(srcDir, "ClassMasterWPF.dll")))
            throw new UpdateException("更新包内容不完整（缺少主程序文件），已中止更新。\n\n请稍后重试，或到下载站手动下载最新版。");

        // 包内 _sd 目录存放自包含运行时的加载器 DLL：当前为自包含布局时并入包根目录，
        // 否则不使用；随后删除该目录。
        string sdDir = Path.Combine(srcDir, "_sd");
        // Files in _sd overwrite same-named root files only for a self-contained install. A failed
        // copy stops the update, while a failed folder delete is ignored, in which case robocopy
        // copies _sd along.
        if (Directory.Exists(sdDir))
        {
            if (IsSelfContained())
                foreach (var f in Directory.GetFiles(sdDir))
                    try { File.Copy(f, Path.Combine(srcDir, Path.GetFileName(f)), true); }
                    catch (Exception ex) { throw new UpdateException("准备更新文件失败。\n\n" + ex.Message); }
            try { Directory.Delete(sdDir, true); } catch { }
        }

        // 始终升级当前正在运行的这份安装，不再在多个自动发现的副本里“猜测”。
        string target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Trimming the trailing separator keeps the quoted target from ending in a backslash
        // before its closing quote. The script waits for, and later restarts, this executable file
        // name.
        string exe = Path.GetFileName(Environment.ProcessPath) ?? "ClassMasterWPF.exe";

        // 当前安装目录如果不可写（例如放在 C:\Program Files），明确提示走手动升级，
        // 不再“看似开始更新、实际在悄悄失败”。
        try
        {
            // A throwaway file tests writability now, so an unwritable folder fails here with a
            // message instead of inside the hidden script.
            string probe = Path.Combine(target, "~wtest.tmp");
            File.WriteAllText(probe, "x");
            File.Delete(probe);
        }
        catch
        {
            throw new UpdateException("程序所在目录不可写，无法自动更新。\n\n请把程序文件夹复制到桌面或 D 盘等可写位置后再试，或到下载站手动下载最新版。");
        }

        // 生成覆盖脚本，并以隐藏的 cmd 窗口启动。
        string script = Path.Combine(WorkDir, "apply.bat");
        // ApplyScript takes the target, source and exe name. It polls tasklist for the exe name up
        // to 120 times with a ping pause between polls, then continues regardless. It treats
        // robocopy exit codes of 8 or more as FAIL, writes result.txt and update.log and deletes
        // update.zip in its own folder, then starts the exe from the target.
        File.WriteAllText(script, ApplyScript, Encoding.ASCII);

        // cmd strips the first and last quote of a /c line that starts with a quote, so the outer
        // pair keeps the quoted script path and its three arguments intact.
        string cmdLine = $"/c \"\"{script}\" \"{target}\" \"{srcDir}\" \"{exe}\"\"";
        var psi = new ProcessStartInfo("cmd.exe", cmdLine) {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        try { Process.Start(psi); } catch (Exception ex) { throw new UpdateException("无法启动更新程序。\n\n" + ex.Message); }
    }

    /// <summary>读取并清除上次安装脚本留下的结果文件（OK/FAIL），用于下次启动时提示更新结果。</summary>
    public static string? GetLastUpdateResult()
    {
        try
        {
            // Read-once: the file is deleted after reading, so only the first call after an update
            // sees it, and LastUpdateFailed consumes it the same way. Any IO error returns null.
            string f = Path.Combine(WorkDir, "result.txt");
            if (!File.Exists(f)) return null;
            string r = File.ReadAllText(f).Trim();
            File.Delete(f);
            return r;
        }
        catch { return null; }
    }

    /// <summary>上次更新是否失败（FAIL 开头）。</summary>
    public static bool LastUpdateFailed()
        => GetLastUpdateResult()?.StartsWith("FAIL", StringComparison.OrdinalIgnoreCase) ?? false;

    // ---- 覆盖脚本（等待程序退出、等待文件释放、覆盖安装目录、写入结果、重启程序）-------
    private static readonly string ApplyScript = string.Join("\r\n", new[] {
        "@echo off",
        "setlocal",
        "set \"TARGET=%~1\"",
        "set \"SRC=%~2\"",
        "set \"EXE=%~3\"",
        "set \"DIR=%~dp0\"",
        "",
        "rem ---- wait for the running instance to exit (max ~4 min) ----",
        "set /a N=0",
        ":wait",
        "tasklist /FI \"IMAGENAME eq %EXE%\" /FO CSV /NH 2>nul | find /I \"%EXE%\" >nul",
        "if errorlevel 1 goto ready",
        "set /a N+=1",
        "if %N% GEQ 120 goto ready",
        "ping -n 2 127.0.0.1 >nul",
        "goto wait",
        "",
        ":ready",
        "rem ---- brief pause so Windows fully releases file handles ----",
        "ping -n 3 127.0.0.1 >nul",
        "rem ---- copy new files over the install dir ----",
        "robocopy \"%SRC%\" \"%TARGET%\" /E /IS /IT /R:10 /W:2 /NFL /NDL /NJH /NJS /NP >\"%DIR%update.log\" 2>&1",
        "set RC=%ERRORLEVEL%",
        "if %RC% GEQ 8 (",
        "    >\"%DIR%result.txt\" echo FAIL %RC%",
        ") else (",
        "    >\"%DIR%result.txt\" echo OK %RC%",
        ")",
        "del \"%DIR%update.zip\" 2>nul",
        "start \"\" \"%TARGET%\\%EXE%\"",
        "exit /b",
        "",
    });
}
