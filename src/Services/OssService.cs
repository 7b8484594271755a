/*
 * Reads, writes and deletes objects over plain HTTP under BaseUrl/oss/key, through one shared
 * HttpClient with a 30-second timeout. Reads and writes report failure as null or false. Delete
 * throws ApiException for any status other than success or 404.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ClassMasterWPF.Services;

/// <summary>对象存储（头像、荣誉图片）：普通 HTTP 读写 &lt;BaseUrl&gt;/oss/&lt;key&gt;。</summary>
public static class OssService
{
    /// <summary>
    /// ObjectUrl reads this on every call, so a change applies to all later requests.
    /// </summary>
    public static string BaseUrl = "http://oss.example";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Each path segment is escaped on its own so the slashes in a key stay separators; e.g.
    /// "honors/S 1/a.jpg" becomes ".../oss/honors/S%201/a.jpg". A trailing slash on BaseUrl is
    /// trimmed to avoid a double slash.
    /// </summary>
    public static string ObjectUrl(string key) =>
        BaseUrl.TrimEnd('/') + "/oss/" + string.Join("/", key.Split('/').Select(Uri.EscapeDataString));

    /// <summary>对象不存在或请求失败时返回 null。</summary>
    public static async Task<byte[]?> GetObjectAsync(string key)
    {
        try
        {
            using var resp = await Http.GetAsync(ObjectUrl(key));
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    public static async Task<bool> PutObjectAsync(string key, byte[] data, string contentType)
    {
        try
        {
            var content = new ByteArrayContent(data);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using var resp = await Http.PutAsync(ObjectUrl(key), content);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>删除对象；对象不存在不算错误。</summary>
    public static async Task DeleteObjectAsync(string key)
    {
        using var resp = await Http.DeleteAsync(ObjectUrl(key));
        if (!resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.NotFound)
            throw new ApiException($"删除文件失败（{(int)resp.StatusCode}）");
    }
}
