/*
 * Resolves a student's avatar image. A per-student file in the local cache directory is used while
 * it is no more than CacheService.CacheDays old. Otherwise the object store is tried under
 * photos/{class}_{name} with each extension in turn. If none exists, a shared default image chosen
 * by Gender is fetched and cached the same way, and if that also fails the result is null.
 * GetAvatarAsync decodes the bytes into a frozen BitmapImage. Uploading re-encodes the file as
 * JPEG, stores it under the .jpg key, removes the other extension variants and, after a successful
 * put, drops the local cache file so the next lookup refetches.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ClassMasterWPF.Models;

namespace ClassMasterWPF.Services
{
    public static class AvatarService
    {
        /// <summary>
        /// Tried in this order, so when several variants exist for one student the .jpg object is
        /// the one returned and cached.
        /// </summary>
        private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp" };

        public static async Task<byte[]?> GetAvatarBytesAsync(Student stu, bool forceReload = false)
        {
            // Safe replaces characters that are invalid in file names, so class or student names
            // containing them still give a usable path; InvalidateCache repeats the same formula
            // and the two must stay in step.
            var cachePath = Path.Combine(CacheService.CacheDir, Safe(stu.ClassName) + "_" + Safe(stu.Name) + ".cache");
            if (!forceReload && File.Exists(cachePath) && !Expired(cachePath))
                return await File.ReadAllBytesAsync(cachePath);
            // forceReload: remove stale cache so refetched bytes are not served
            if (forceReload)
            {
                try { File.Delete(cachePath); } catch { }
            }

            foreach (var ext in Extensions)
            {
                var key = $"photos/{stu.ClassName}_{stu.Name}{ext}";
                var data = await OssService.GetObjectAsync(key);
                if (data != null)
                {
                    // Creating the avatars subfolder also creates CacheDir itself, which the write
                    // below needs.
                    CacheService.EnsureDirs();
                    await File.WriteAllBytesAsync(cachePath, data);
                    return data;
                }
            }

            // The default image is shared by every student with the same Gender value and is
            // cached once under a default_ name, not per student.
            var defaultKey = stu.Gender == "女" ? "photos/刘亦菲.png" : "photos/彭于晏.jpg";
            var defaultCache = Path.Combine(CacheService.CacheDir, "default_" + Path.GetFileName(defaultKey));
            if (File.Exists(defaultCache) && !Expired(defaultCache))
                return await File.ReadAllBytesAsync(defaultCache);

            var bytes = await OssService.GetObjectAsync(defaultKey);
            if (bytes != null)
            {
                CacheService.EnsureDirs();
                await File.WriteAllBytesAsync(defaultCache, bytes);
                return bytes;
            }
            return null;
        }

        public static async Task<BitmapImage?> GetAvatarAsync(Student stu, bool forceReload = false)
        {
            try
            {
                // Any failure, network or decoding, ends in null rather than an exception.
                var bytes = await GetAvatarBytesAsync(stu, forceReload);
                return bytes == null ? null : LoadImage(bytes);
            }
            catch { return null; }
        }

        public static async Task<bool> UploadAvatarAsync(Student stu, string filePath)
        {
            byte[] data;
            try
            {
                // If decoding fails, the file's original bytes are uploaded unchanged, still under
                // the .jpg key and labelled image/jpeg.
                data = ConvertToJpeg(filePath);
            }
            catch
            {
                data = await File.ReadAllBytesAsync(filePath);
            }

            var baseKey = $"photos/{stu.ClassName}_{stu.Name}";
            var key = baseKey + ".jpg";
            var ok = await OssService.PutObjectAsync(key, data, "image/jpeg");
            if (ok)
            {
                // Removing the other variants leaves the new .jpg as the only object for this
                // student; this cleanup runs only after a successful put.
                foreach (var ext in new[] { ".jpeg", ".png", ".bmp" })
                    await OssService.DeleteObjectAsync(baseKey + ext);
                InvalidateCache(stu);
            }
            return ok;
        }

        private static byte[] ConvertToJpeg(string filePath)
        {
            BitmapImage bmp = new BitmapImage();
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit, which is what lets the file
                // stream be closed at the end of the using block.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = fs;
                bmp.EndInit();
            }
            bmp.Freeze();
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }

        public static void InvalidateCache(Student stu)
        {
            try
            {
                var cachePath = Path.Combine(CacheService.CacheDir, Safe(stu.ClassName) + "_" + Safe(stu.Name) + ".cache");
                if (File.Exists(cachePath)) File.Delete(cachePath);
            }
            catch { }
        }

        public static BitmapImage LoadImage(byte[] data)
        {
            var img = new BitmapImage();
            using var ms = new MemoryStream(data);
            img.BeginInit();
            // The same OnLoad rule applies here: the MemoryStream is disposed when the method
            // returns, and Freeze makes the image immutable so it can be used from other threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
            return img;
        }

        public static BitmapImage? LoadFile(string path)
        {
            try { return LoadImage(File.ReadAllBytes(path)); }
            catch { return null; }
        }

        private static bool Expired(string path)
        {
            // Age is measured from the file's last write time: a file written 71 days ago gives 71
            // > 70 and counts as expired, while one exactly 70 days old does not.
            return (DateTime.Now - File.GetLastWriteTime(path)).TotalDays > CacheService.CacheDays;
        }

        private static string Safe(string s)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }
    }
}
