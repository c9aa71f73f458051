/*
 * Holds the app-wide constants and small helpers the rest of the program shares. These are the
 * version and request header names, the file paths inside one per-user data folder, and endpoint
 * URLs that environment variables can override. It also has a lock-guarded append-only log that
 * never throws, a Polish/English text picker driven by the UI culture, an autostart toggle through
 * the current user's Run registry key, and a cached generated icon.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RenvaTo
{
    internal static class AppInfo
    {
        public const string Version = "0.1.19";
        public const string DeviceHeader = "X-Device-Id";
        public const string AppHeader = "X-App-Version";
        /// <summary>
        /// Every path below is computed once, when the type is first used. Nothing here creates the
        /// folder, so writers such as AppLog.Write and AppSettings.Save call
        /// Directory.CreateDirectory before touching a file.
        /// </summary>
        public static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaTo");
        public static readonly string SettingsFile = Path.Combine(DataDirectory, "settings.json");
        public static readonly string OfflineJokesFile = Path.Combine(DataDirectory, "offline_jokes.json");
        public static readonly string HistoryFile = Path.Combine(DataDirectory, "history.txt");
        public static readonly string FavoritesFile = Path.Combine(DataDirectory, "favorites.txt");
        public static readonly string BlockedFile = Path.Combine(DataDirectory, "blocked.txt");
        public static readonly string PreferenceProfileFile = Path.Combine(DataDirectory, "humor_profile.json");
        public static readonly string UpdateStateFile = Path.Combine(DataDirectory, "update_state.json");
        public static readonly string LogFile = Path.Combine(DataDirectory, "RenvaTo.log");
        public static readonly string CacheDirectory = Path.Combine(DataDirectory, "voice_cache");
        public static readonly string UpdatesDirectory = Path.Combine(DataDirectory, "updates");
        /// <summary>
        /// The jokes and update API; RENVATO_API_URL points it elsewhere, for example at a server
        /// on this machine.
        /// </summary>
        public static readonly string ApiBaseUrl = Setting("RENVATO_API_URL", "https://service.example/api/");
        /// <summary>
        /// RENVATO_SPEECH_URL overrides this in the same way as the API URL. PrepareMp3 adds its
        /// ConnectionId with '&amp;' or '?' depending on whether the value already has a query, so
        /// an override works either way.
        /// </summary>
        public static readonly string SpeechServiceUrl = Setting("RENVATO_SPEECH_URL", "wss://speech.platform.bing.com/consumer/speech/synthesize/readaloud/edge/v1?TrustedClientToken=6A5AA1D4EAFF4E9FB37E23D68491D6F4");

        /// <summary>
        /// An unset, empty or whitespace-only variable gives the fallback. A set value is trimmed,
        /// so "  abc " becomes "abc".
        /// </summary>
        private static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }

    internal static class AppLog
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// The lock makes appends from the voice worker threads and the UI thread go one at a time.
        /// Any failure, such as a locked file or a denied folder, is swallowed, so logging can
        /// never raise into a caller.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(AppInfo.DataDirectory);
                    // Each line is a local timestamp in invariant format, two spaces, then the
                    // message. The encoding writes UTF-8 without a byte order mark.
                    File.AppendAllText(AppInfo.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        public static void Exception(string context, Exception ex)
        {
            // Only the exception's type name and message are kept, with no stack trace. A null
            // exception still writes a line, with the fixed Polish text.
            Write(context + ": " + (ex == null ? "nieznany błąd" : ex.GetType().Name + ": " + ex.Message));
        }
    }

    internal static class AppLanguage
    {
        public static string Normalize(string language)
        {
            // Any value starting with "en" in any case gives "en"; everything else, including null
            // and empty, gives "pl". For example, "en-GB" gives "en" and "de-DE" gives "pl".
            return (language ?? "").Trim().StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "pl";
        }

        public static string T(string pl, string en)
        {
            // The UI culture is read on every call, so a culture change shows in the next lookup
            // without any cache to reset.
            return Normalize(CultureInfo.CurrentUICulture.Name) == "en" ? en : pl;
        }
    }

    internal static class StartupHelper
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void Apply(bool enabled)
        {
            try
            {
                // CreateSubKey opens the Run key or creates it when absent.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted so a folder name with spaces still starts the program.
                    // Turning autostart off passes false so that a value already absent is not an
                    // error.
                    if (enabled) key.SetValue("RenvaTo", "\"" + Application.ExecutablePath + "\"");
                    else key.DeleteValue("RenvaTo", false);
                }
            }
            catch (Exception ex) { AppLog.Exception("Autostart", ex); }
        }
    }

    /// <summary>
    /// The logo art is missing: a blank placeholder square in the accent colour stands in for it.
    /// </summary>
    internal static class BrandAssets
    {
        private static Icon icon;

        public static Bitmap AppBitmap(int size)
        {
            // Returns a new square bitmap on every call, filled with ModernUi.Accent; the caller
            // owns it.
            Bitmap bitmap = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(ModernUi.Accent);
            return bitmap;
        }

        public static Icon AppIcon()
        {
            // The icon is built from a 32-pixel bitmap on the first call only and is then reused.
            return icon ?? (icon = Icon.FromHandle(AppBitmap(32).GetHicon()));
        }
    }
}
