/*
 * Keeps one CardSettings instance, loaded lazily from card_settings.json in the current working
 * directory on first access to Current; a missing or unreadable file yields defaults, and Save,
 * like Reset after resetting Current in place, writes it back while ignoring any write error.
 */
using System.IO;
using ClassMasterWPF.Models;

namespace ClassMasterWPF.Services
{
    public static class CardSettingsService
    {
        private static string SettingsPath =>
            Path.Combine(Environment.CurrentDirectory, "card_settings.json");

        private static CardSettings? _current;
        public static CardSettings Current => _current ??= Load();

        /// <summary>
        /// Returns a new object on each call without replacing the cached Current.
        /// </summary>
        public static CardSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return CardSettings.FromJson(File.ReadAllText(SettingsPath));
            }
            catch { }
            return new CardSettings();
        }

        public static void Save()
        {
            try { File.WriteAllText(SettingsPath, Current.ToJson()); }
            catch { }
        }

        public static void Reset()
        {
            Current.ResetToDefaults();
            Save();
        }
    }
}
