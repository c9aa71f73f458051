/*
 * Keeps the user's settings as one flat JSON object, read and written with JavaScriptSerializer.
 * Load falls back to defaults when the file is missing or damaged, turns a finished pause into
 * none and makes sure a DeviceId exists. Save writes a temporary file first and then puts it in
 * place of the old one. Clone gives a copy that can be edited before it is kept, and EnabledPools
 * and ExcludedTags turn the checkbox properties into the pool and tag names used when filtering
 * jokes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace RenvaTo
{
    /// <summary>
    /// The property initialisers are the defaults. The serializer creates the object through the
    /// parameterless constructor and sets only the properties present in the JSON, so keys missing
    /// from an older file keep these values.
    /// </summary>
    internal sealed class AppSettings
    {
        public bool Enabled { get; set; } = true;
        public bool Autostart { get; set; }
        public bool NotificationsEnabled { get; set; } = true;
        public bool FirstRunCompleted { get; set; }
        public DateTime PauseUntil { get; set; } = DateTime.MinValue;
        public bool QuietEnabled { get; set; }
        public int QuietFromHour { get; set; } = 22;
        public int QuietToHour { get; set; } = 8;
        public int IntervalMinutes { get; set; } = 15;
        public string SpeechEngine { get; set; } = "edge";
        public string SpeechVoice { get; set; } = "pl-PL-ZofiaNeural";
        /// <summary>
        /// PrepareMp3 clamps SpeechRate to -10..10 and multiplies it by 10 to get a percentage; it
        /// clamps volume to 0..100.
        /// </summary>
        public int SpeechRate { get; set; }
        public int SpeechVolume { get; set; } = 80;
        public int SpeechBufferSize { get; set; } = 3;
        public bool PersonalizationEnabled { get; set; } = true;
        public bool AdultConsent { get; set; }
        public bool PoolUniversal { get; set; } = true;
        public bool PoolYouth { get; set; }
        public bool PoolAdult { get; set; }
        public bool ExcludeOffice { get; set; }
        public bool ExcludeSchool { get; set; }
        public bool ExcludeInternetGames { get; set; }
        public bool ExcludeRelationships { get; set; }
        public bool ExcludeFamily { get; set; }
        public bool ExcludeAlcohol { get; set; }
        public bool ExcludeReligion { get; set; }
        public bool ExcludePolitics { get; set; }
        public string DeviceId { get; set; }

        /// <summary>
        /// A missing or damaged file gives the defaults; a missing DeviceId gets a new GUID, which
        /// the caller's Save keeps from then on.
        /// </summary>
        public static AppSettings Load()
        {
            AppSettings settings = null;
            try
            {
                if (File.Exists(AppInfo.SettingsFile))
                    settings = new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(AppInfo.SettingsFile, Encoding.UTF8));
            }
            catch (Exception ex) { AppLog.Exception("Odczyt ustawień", ex); }
            if (settings == null) settings = new AppSettings();
            // The serializer stores times in UTC, so a saved pause is turned back into local time;
            // a pause already over, like the serializer's form of DateTime.MinValue, means none.
            DateTime pause = settings.PauseUntil.ToLocalTime();
            // For example, a pause saved to end ten minutes from now is kept as local time, while
            // one that ended yesterday becomes DateTime.MinValue.
            settings.PauseUntil = pause <= DateTime.Now ? DateTime.MinValue : pause;
            if (string.IsNullOrWhiteSpace(settings.DeviceId)) settings.DeviceId = Guid.NewGuid().ToString();
            return settings;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppInfo.DataDirectory);
                // The new JSON is written to a side file first, so a write that fails leaves the
                // existing settings file untouched.
                string tmp = AppInfo.SettingsFile + ".tmp";
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
                // File.Move fails when the target exists, so the old file is deleted just before
                // the move.
                if (File.Exists(AppInfo.SettingsFile)) File.Delete(AppInfo.SettingsFile);
                File.Move(tmp, AppInfo.SettingsFile);
            }
            catch (Exception ex) { AppLog.Exception("Zapis ustawień", ex); }
        }

        /// <summary>
        /// The copy is shallow, but every property is a value type or an immutable string, so the
        /// two copies share nothing that can be changed.
        /// </summary>
        public AppSettings Clone() { return (AppSettings)MemberwiseClone(); }

        /// <summary>
        /// Names always come in the order universal, youth, adult. The list is empty when no pool
        /// is ticked; AdultConsent is not consulted here.
        /// </summary>
        public List<string> EnabledPools()
        {
            List<string> pools = new List<string>();
            if (PoolUniversal) pools.Add("universal");
            if (PoolYouth) pools.Add("youth");
            if (PoolAdult) pools.Add("adult");
            return pools;
        }

        /// <summary>
        /// Gives one tag name per ticked exclusion, in a fixed order, and an empty list when none
        /// is ticked.
        /// </summary>
        public List<string> ExcludedTags()
        {
            List<string> tags = new List<string>();
            if (ExcludeOffice) tags.Add("office");
            if (ExcludeSchool) tags.Add("school");
            if (ExcludeInternetGames) tags.Add("internet_games");
            if (ExcludeRelationships) tags.Add("relationships");
            if (ExcludeFamily) tags.Add("family");
            if (ExcludeAlcohol) tags.Add("alcohol");
            if (ExcludeReligion) tags.Add("religion");
            if (ExcludePolitics) tags.Add("politics");
            return tags;
        }
    }
}
