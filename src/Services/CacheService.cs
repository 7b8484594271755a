/*
 * Defines the local cache location under the user's profile folder and the 70-day lifetime that
 * both this class and AvatarService apply by last write time. It also holds helpers for an avatars
 * subfolder of .img files, plus a clear routine that also removes the .cache files AvatarService
 * writes directly in CacheDir.
 */
using System;
using System.IO;
using ClassMasterWPF.Models;

namespace ClassMasterWPF.Services
{
    public static class CacheService
    {
        public static readonly string CacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".classmaster_cache");
        public const int CacheDays = 70;

        private static readonly string AvatarDir = Path.Combine(CacheDir, "avatars");

        public static void EnsureDirs()
        {
            Directory.CreateDirectory(AvatarDir);
        }

        public static string? GetAvatarPath(string key)
        {
            var path = Path.Combine(AvatarDir, key + ".img");
            if (!File.Exists(path)) return null;
            if ((DateTime.Now - File.GetLastWriteTime(path)).TotalDays > CacheDays) return null;
            return path;
        }

        public static void SaveAvatar(string key, byte[] data)
        {
            EnsureDirs();
            File.WriteAllBytes(Path.Combine(AvatarDir, key + ".img"), data);
        }

        public static void ClearAvatars()
        {
            // When the avatars folder is absent the method returns here, so the .cache files in
            // CacheDir are left in place.
            if (!Directory.Exists(AvatarDir)) return;
            foreach (var f in Directory.GetFiles(AvatarDir))
                try { File.Delete(f); } catch { }
            if (Directory.Exists(CacheDir))
                foreach (var f in Directory.GetFiles(CacheDir, "*.cache"))
                    try { File.Delete(f); } catch { }
        }
    }
}
