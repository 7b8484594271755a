using System.IO;
using System.IO.Compression;
using ClassMasterWPF.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace ClassMasterWPF.Tests;

[Collection("UpdateService")]
public class UpdateServiceTests
{
    // Update: check the manifest (newer → lite package while ClassMasterWPF.dll is beside us), then download it.
    [Fact]
    public async Task Update_CheckThenDownload()
    {
        var zip = MakeZip();
        string manifest = "";
        var b = WebApplication.CreateBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:0");
        b.Logging.ClearProviders();
        await using var app = b.Build();
        app.MapGet("/version.json", () => Results.Text(manifest, "application/json"));
        app.MapGet("/lite.zip", () => Results.Bytes(zip, "application/zip"));
        await app.StartAsync();
        var baseUrl = app.Urls.First();
        UpdateService.ManifestUrl = baseUrl + "/version.json";

        manifest = System.Text.Json.JsonSerializer.Serialize(new
        {
            version = "9.9.9", releaseDate = "2024-01-02", notes = "n", force = false,
            packages = new
            {
                lite = new { url = baseUrl + "/lite.zip", size = zip.Length, minVersion = "1.0.0" },
                full = new { url = baseUrl + "/full.zip", size = 1 },
                slim = new { url = baseUrl + "/slim.zip", size = 1 },
            },
        });
        var info = await UpdateService.CheckAsync();
        Assert.NotNull(info);
        Assert.Equal("9.9.9", info!.Version);
        Assert.Equal("lite", info.PackageName);
        Assert.Equal(baseUrl + "/lite.zip", info.DownloadUrl);

        var seen = new List<int>();
        await UpdateService.DownloadAsync(info, new SyncProgress(seen.Add));
        var file = Path.Combine(UpdateService.WorkDir, "update.zip");
        Assert.Equal(zip, File.ReadAllBytes(file));
        Assert.Equal(100, seen.Last());
        File.Delete(file);

        // Same version as the app: no update.
        manifest = """{"version":"1.0.0","packages":{}}""";
        Assert.Null(await UpdateService.CheckAsync());
        // No version field / missing download: the window shows the message.
        manifest = """{"notes":"x"}""";
        await Assert.ThrowsAsync<UpdateException>(() => UpdateService.CheckAsync());
        info.DownloadUrl = baseUrl + "/missing.zip";
        await Assert.ThrowsAsync<UpdateException>(() => UpdateService.DownloadAsync(info, new SyncProgress(_ => { })));
    }

    private static byte[] MakeZip()
    {
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var s = z.CreateEntry("ClassMasterWPF.dll").Open())
                s.Write(new byte[4096]);
        return ms.ToArray();
    }

    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
