/*
 * Checks a server manifest for a newer build, downloads the zip it names and extracts the
 * installer from it, rejecting anything that fails validation. CheckNow fetches and validates the
 * manifest, keeps it in latest with the check time, and saves both to UpdateStateFile so that the
 * constructor's LoadCache can restore them; Available and CheckDue read that state. Download and
 * then PrepareInstaller are used in that order: the first writes the zip through a .part file
 * checked for size and SHA-256, and the second extracts exactly one installer entry through a .tmp
 * file checked against the installer size and hash. Validate runs again at each step, and it also
 * lower-cases the hashes and trims notes, so it changes the manifest it checks.
 */
using System;
using System.Globalization;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace RenvaTo
{
    sealed class AppUpdateService
    {
        private AppUpdateInfo latest;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// MinValue marks a state with no successful check, which CheckDue treats as due.
        /// </summary>
        private DateTime lastCheckUtc = DateTime.MinValue;
        public AppUpdateService() { LoadCache(); }
        public AppUpdateInfo Available
        {
            get
            {
                // Only a manifest strictly newer than the running version is offered; a
                // cached or fetched older or equal version yields null.
                if (latest == null || !IsNewer(latest.version, AppInfo.Version)) return null;
                return latest;
            }
        }
        public bool CheckDue
        {
            // Due when nothing has been checked yet or at least 24 hours have passed. A failed
            // CheckNow throws before updating lastCheckUtc, so the check stays due.
            get { return lastCheckUtc == DateTime.MinValue || DateTime.UtcNow - lastCheckUtc >= TimeSpan.FromHours(24); }
        }
        /// <summary>
        /// Network, parse and validation failures propagate and leave latest, lastCheckUtc and the
        /// cache file unchanged. On success it returns null when the manifest is not newer than the
        /// running version.
        /// </summary>
        public AppUpdateInfo CheckNow()
        {
            using (TimeoutWebClient client = NewClient(15000))
            {
                string response = client.DownloadString(AppInfo.ApiBaseUrl + "app-update.php");
                AppUpdateInfo parsed = json.Deserialize<AppUpdateInfo>(response);
                Validate(parsed);
                latest = parsed;
                lastCheckUtc = DateTime.UtcNow;
                SaveCache();
                return Available;
            }
        }
        public string Download(AppUpdateInfo info)
        {
            Validate(info);
            // IsNewer is also false when either version string fails to parse, so such a manifest
            // is refused here too.
            if (!IsNewer(info.version, AppInfo.Version)) throw new InvalidOperationException("Ta wersja nie jest nowsza od zainstalowanej.");
            Directory.CreateDirectory(AppInfo.UpdatesDirectory);
            Uri uri = new Uri(info.download_url);
            // Validate already required this name to equal "RenvaTo_v{version}.zip", so the file
            // lands directly in the updates directory.
            string file = Path.GetFileName(uri.AbsolutePath);
            string target = Path.Combine(AppInfo.UpdatesDirectory, file);
            // Downloading to a side file keeps an unfinished or rejected download away from the
            // target name; the finally block deletes the .part file whenever it was not moved into
            // place.
            string partial = target + ".part";
            try {
                if (File.Exists(partial)) File.Delete(partial);
                using (TimeoutWebClient client = NewClient(60000)) client.DownloadFile(uri, partial);
                long actualSize = new FileInfo(partial).Length;
                // A size of 0 would skip the exact match, but Validate already demands at least
                // 1024, so the check applies. The 1024..26214400 byte range (1 KiB to 25 MiB) is
                // then checked against the actual file.
                if (info.size > 0 && actualSize != info.size) throw new InvalidDataException("Rozmiar pobranej paczki jest nieprawidłowy.");
                if (actualSize < 1024 || actualSize > 26214400) throw new InvalidDataException("Pobrana paczka ma nieprawidłowy rozmiar.");
                string actualHash = Sha256(partial);
                // Validate has already lower-cased info.sha256 and Sha256 returns lower-case hex;
                // the comparison ignores case regardless.
                if (!string.Equals(actualHash, info.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Suma kontrolna pobranej paczki nie zgadza się.");
                // File.Move fails when the destination exists, so an older copy is deleted first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(partial, target);
                return target;
            } finally { try { if (File.Exists(partial)) File.Delete(partial); } catch { } }
        }
        public string PrepareInstaller(string packagePath, AppUpdateInfo info)
        {
            Validate(info);
            if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath)) throw new FileNotFoundException("Nie znaleziono pobranej paczki aktualizacji.", packagePath);
            // Through Validate, this name equals info.installer_name.
            string installerName = "RenvaTo_Setup_" + info.version + ".exe";
            string target = Path.Combine(AppInfo.UpdatesDirectory, installerName);
            string partial = target + ".tmp";
            int files = 0;
            try {
                if (File.Exists(partial)) File.Delete(partial);
                using (FileStream archiveFile = File.OpenRead(packagePath))
                using (ZipArchive archive = new ZipArchive(archiveFile, ZipArchiveMode.Read, false)) {
                    foreach (ZipArchiveEntry entry in archive.Entries) {
                        // Entries with an empty Name are directory entries; they are skipped and
                        // not counted.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        files++;
                        // The archive must hold exactly one file, named exactly installerName at
                        // its root. A second file, any other name or any path separator throws
                        // before that entry is written.
                        if (files > 1 || !string.Equals(entry.FullName, installerName, StringComparison.Ordinal) || entry.FullName.IndexOf('/') >= 0 || entry.FullName.IndexOf('\\') >= 0) throw new InvalidDataException("Paczka aktualizacji ma nieprawidłową zawartość.");
                        // entry.Length is the uncompressed size recorded in the archive; it must
                        // equal the manifest's installer_size before extraction begins.
                        if (entry.Length != info.installer_size) throw new InvalidDataException("Rozmiar instalatora w paczce jest nieprawidłowy.");
                        using (Stream input = entry.Open())
                        using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                    }
                }
                // Also catches an archive with no file entries, where the loop never ran.
                if (files != 1 || !File.Exists(partial)) throw new InvalidDataException("Paczka nie zawiera instalatora WO Dowcipy.");
                if (!string.Equals(Sha256(partial), info.installer_sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Suma kontrolna instalatora nie zgadza się.");
                if (File.Exists(target)) File.Delete(target);
                File.Move(partial, target);
                return target;
            } finally { try { if (File.Exists(partial)) File.Delete(partial); } catch { } }
        }
        /// <summary>
        /// Restores what SaveCache wrote. A missing file, an unknown format, a missing manifest or
        /// an unparsable timestamp leave the unchecked defaults. A manifest that fails Validate, or
        /// any read error, is logged and resets to those defaults as well.
        /// </summary>
        private void LoadCache()
        {
            try {
                if (!File.Exists(AppInfo.UpdateStateFile)) return;
                AppUpdateCacheData cache = json.Deserialize<AppUpdateCacheData>(File.ReadAllText(AppInfo.UpdateStateFile, Encoding.UTF8));
                DateTime parsed;
                // RoundtripKind keeps the UTC kind of a timestamp written with the "o" format, so
                // ToUniversalTime does not shift it.
                if (cache == null || cache.format != 1 || cache.latest == null || !DateTime.TryParse(cache.checked_at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) return;
                Validate(cache.latest);
                latest = cache.latest;
                lastCheckUtc = parsed.ToUniversalTime();
            } catch (Exception ex) { latest = null; lastCheckUtc = DateTime.MinValue; AppLog.Exception("Odczyt informacji o aktualizacji", ex); }
        }
        private void SaveCache()
        {
            try {
                Directory.CreateDirectory(AppInfo.DataDirectory);
                AppUpdateCacheData cache = new AppUpdateCacheData { format = 1, checked_at = lastCheckUtc.ToString("o", CultureInfo.InvariantCulture), latest = latest };
                // The full JSON is written to a .tmp file before the old file is deleted and
                // replaced. Failures are only logged, so CheckNow still succeeds when saving
                // fails.
                string updateTemporary = AppInfo.UpdateStateFile + ".tmp";
                File.WriteAllText(updateTemporary, json.Serialize(cache), new UTF8Encoding(false));
                if (File.Exists(AppInfo.UpdateStateFile)) File.Delete(AppInfo.UpdateStateFile);
                File.Move(updateTemporary, AppInfo.UpdateStateFile);
            } catch (Exception ex) { AppLog.Exception("Zapis informacji o aktualizacji", ex); }
        }
        /// <summary>
        /// Unlike ApiClient, this client sends no device or app headers.
        /// </summary>
        private static TimeoutWebClient NewClient(int timeout) { return new TimeoutWebClient(timeout) { Encoding = Encoding.UTF8, Headers = { [HttpRequestHeader.UserAgent] = "WO-Dowcipy/" + AppInfo.Version + " (https://vendor.example/)", [HttpRequestHeader.Accept] = "application/json" } }; }
        private static void Validate(AppUpdateInfo info)
        {
            // Rejects a null manifest, ok=false, or any product string other than an exact ordinal
            // match.
            if (info == null || !info.ok || !string.Equals(info.product, "wo-dowcipy-windows", StringComparison.Ordinal)) throw new InvalidDataException("Serwer zwrócił nieprawidłową informację o aktualizacji.");
            Version version;
            // Version.TryParse needs at least major.minor, so "1.4" and "1.4.2" pass while a bare
            // "2" fails.
            if (!Version.TryParse(info.version, out version) || version.Major < 0 || version.Minor < 0) throw new InvalidDataException("Nieprawidłowy numer wersji aktualizacji.");
            string hash = (info.sha256 ?? "").Trim();
            if (hash.Length != 64) throw new InvalidDataException("Brak prawidłowej sumy kontrolnej aktualizacji.");
            // Each hash must be exactly 64 hex characters after trimming, the hex length of a
            // SHA-256 digest.
            foreach (char c in hash) if (!Uri.IsHexDigit(c)) throw new InvalidDataException("Nieprawidłowa suma kontrolna aktualizacji.");
            Uri uri;
            // Only links with the API's scheme and host are accepted (HTTPS on service.example by
            // default).
            Uri api = new Uri(AppInfo.ApiBaseUrl);
            if (!Uri.TryCreate(info.download_url, UriKind.Absolute, out uri) || uri.Scheme != api.Scheme || !string.Equals(uri.Host, api.Host, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Nieprawidłowy adres aktualizacji.");
            // For version "1.4.2", the last segment of the URL path must be exactly
            // "RenvaTo_v1.4.2.zip", compared case-sensitively.
            string expectedFile = "RenvaTo_v" + info.version + ".zip";
            if (!string.Equals(Path.GetFileName(uri.AbsolutePath), expectedFile, StringComparison.Ordinal)) throw new InvalidDataException("Adres wskazuje nieprawidłową paczkę aktualizacji.");
            if (info.size < 1024 || info.size > 26214400) throw new InvalidDataException("Nieprawidłowy rozmiar aktualizacji.");
            string expectedInstaller = "RenvaTo_Setup_" + info.version + ".exe";
            if (!string.Equals(info.installer_name, expectedInstaller, StringComparison.Ordinal)) throw new InvalidDataException("Manifest wskazuje nieprawidłowy instalator.");
            string installerHash = (info.installer_sha256 ?? "").Trim();
            if (installerHash.Length != 64) throw new InvalidDataException("Brak prawidłowej sumy kontrolnej instalatora.");
            foreach (char c in installerHash) if (!Uri.IsHexDigit(c)) throw new InvalidDataException("Nieprawidłowa suma kontrolna instalatora.");
            if (info.installer_size < 1024 || info.installer_size > 26214400) throw new InvalidDataException("Nieprawidłowy rozmiar instalatora.");
            // Stored in lower case, so later comparisons and the saved cache all use one form.
            info.sha256 = hash.ToLowerInvariant();
            info.installer_sha256 = installerHash.ToLowerInvariant();
            // Notes longer than 1000 characters are cut to 1000.
            if ((info.notes ?? "").Length > 1000) info.notes = info.notes.Substring(0, 1000);
        }
        /// <summary>
        /// Compares System.Version values, so "1.10" is newer than "1.9" and "1.4.0" is newer than
        /// "1.4", because a missing component ranks lower. It returns false when either string
        /// fails to parse.
        /// </summary>
        private static bool IsNewer(string candidate, string current) { Version a, b; return Version.TryParse(candidate, out a) && Version.TryParse(current, out b) && a.CompareTo(b) > 0; }
        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lower-case hex characters.
        /// </summary>
        private static string Sha256(string path) { using(FileStream f=File.OpenRead(path))using(SHA256 sha=SHA256.Create()){byte[] hash=sha.ComputeHash(f);StringBuilder sb=new StringBuilder(hash.Length*2);foreach(byte b in hash)sb.Append(b.ToString("x2",CultureInfo.InvariantCulture));return sb.ToString();}}
    }

    /// <summary>
    /// Server manifest: size and sha256 describe the zip, and the installer_ fields describe the
    /// .exe inside it.
    /// </summary>
    sealed class AppUpdateInfo
    {
        public bool ok { get; set; }
        public string product { get; set; }
        public string version { get; set; }
        public string download_url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string installer_name { get; set; }
        public long installer_size { get; set; }
        public string installer_sha256 { get; set; }
        public string notes { get; set; }
    }

    /// <summary>
    /// On-disk update state; LoadCache accepts it only with format 1.
    /// </summary>
    sealed class AppUpdateCacheData
    {
        public int format { get; set; }
        public string checked_at { get; set; }
        public AppUpdateInfo latest { get; set; }
    }
}
