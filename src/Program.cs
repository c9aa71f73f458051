/*
 * Keeps the app's local state on disk: a small cache of jokes tied to the current settings, a
 * capped history file, favorites and blocked lists, and an in-memory list of recently shown ids,
 * plus the entry point that lets only one instance run. The joke cache is stored as JSON with a
 * format number and a settings key, and is thrown away when either no longer matches. History,
 * favorites and blocked jokes are kept as tab-separated lines, newest first, with tabs and line
 * breaks in the text turned into spaces so each entry stays on one line. RecentTracker fills
 * itself from the history file when it is built. Main holds a file lock, and a second start writes
 * an activation file that ActivationRequested consumes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RenvaTo
{
    /// <summary>
    /// Holds up to TargetCount jokes for offline use behind one lock, and every change to the list
    /// is written through SaveLocked while that lock is still held.
    /// </summary>
    internal sealed class OfflineJokeCache
    {
        /// <summary>
        /// Both AddRange and Load stop adding at this size, so any further jokes are dropped rather
        /// than queued.
        /// </summary>
        public const int TargetCount = 10;

        private readonly object sync = new object();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly List<JokeItem> jokes = new List<JokeItem>();
        private readonly Random random = new Random();
        /// <summary>
        /// Stored in the file next to the jokes, so Load can reject a cache that was filled under
        /// different settings.
        /// </summary>
        private string settingsKey;

        public OfflineJokeCache(AppSettings settings)
        {
            // Must be set before Load, because Load compares the key in the file with this value.
            settingsKey = BuildSettingsKey(settings);
            Load();
        }

        public int Count
        {
            get
            {
                lock (sync) return jokes.Count;
            }
        }

        public void Configure(AppSettings settings)
        {
            string nextKey = BuildSettingsKey(settings);
            lock (sync)
            {
                // Unchanged settings keep the jokes, while any change empties the cache and
                // rewrites the file under the new key.
                if (string.Equals(settingsKey, nextKey, StringComparison.Ordinal))
                    return;
                settingsKey = nextKey;
                jokes.Clear();
                SaveLocked();
            }
        }

        /// <summary>
        /// Returns a new list, so callers can use it without the lock; null entries and
        /// non-positive ids are left out.
        /// </summary>
        public List<long> Ids()
        {
            lock (sync)
            {
                List<long> result = new List<long>();
                foreach (var joke in jokes)
                {
                    if (joke != null && joke.id > 0)
                        result.Add(joke.id);
                }
                return result;
            }
        }

        /// <summary>
        /// Skips null entries, non-positive ids, blank text and excluded ids; with one candidate
        /// left or no profile, the first in list order is returned, so that case involves no
        /// randomness.
        /// </summary>
        public JokeItem FindCandidate(ICollection<long> excluded, HumorPreferenceProfile profile, bool personalizationEnabled)
        {
            lock (sync)
            {
                List<JokeItem> candidates = new List<JokeItem>();
                foreach (var joke in jokes)
                {
                    if (joke == null || joke.id <= 0 || string.IsNullOrWhiteSpace(joke.text)) continue;
                    if (excluded != null && excluded.Contains(joke.id)) continue;
                    candidates.Add(joke);
                }
                if (candidates.Count == 0) return null;
                if (candidates.Count == 1 || profile == null) return candidates[0];

                // About one pick in five (Next(100) below 20) ignores the profile and takes a
                // uniformly random candidate.
                if (random.Next(100) < 20)
                    return candidates[random.Next(candidates.Count)];

                double total = 0;
                double[] weights = new double[candidates.Count];
                for (int i = 0; i < candidates.Count; i++)
                {
                    // Each weight is e raised to the score, so a score one point higher makes a
                    // joke about 2.72 times as likely. Example: scores 0 and 1 give weights 1 and
                    // 2.718 and a total of 3.718; a pick of 1.5 drops to 0.5 after the first
                    // weight and below zero after the second, so the second joke is chosen.
                    weights[i] = Math.Exp(profile.Score(candidates[i], personalizationEnabled));
                    total += weights[i];
                }
                double pick = random.NextDouble() * total;
                for (int i = 0; i < candidates.Count; i++)
                {
                    pick -= weights[i];
                    if (pick <= 0) return candidates[i];
                }
                // Reached only if floating-point rounding leaves pick just above zero after the
                // last subtraction.
                return candidates[candidates.Count - 1];
            }
        }

        /// <summary>
        /// Skips ids already cached and ids repeated within incoming, stops once the cache reaches
        /// TargetCount, saves only if something was added, and returns how many were added.
        /// </summary>
        public int AddRange(IEnumerable<JokeItem> incoming)
        {
            if (incoming == null) return 0;
            lock (sync)
            {
                int added = 0;
                HashSet<long> known = new HashSet<long>();
                foreach (var item in jokes)
                {
                    if (item != null && item.id > 0) known.Add(item.id);
                }
                foreach (var joke in incoming)
                {
                    if (jokes.Count >= TargetCount) break;
                    if (joke == null || joke.id <= 0 || string.IsNullOrWhiteSpace(joke.text) || known.Contains(joke.id)) continue;
                    jokes.Add(joke);
                    known.Add(joke.id);
                    added++;
                }
                if (added > 0) SaveLocked();
                return added;
            }
        }

        public void Remove(long jokeId)
        {
            if (jokeId <= 0) return;
            lock (sync)
            {
                bool changed = false;
                // Walks backwards so RemoveAt does not shift entries not yet visited, which
                // removes every copy of the id.
                for (int i = jokes.Count - 1; i >= 0; i--)
                {
                    if (jokes[i] == null || jokes[i].id != jokeId) continue;
                    jokes.RemoveAt(i);
                    changed = true;
                }
                if (changed) SaveLocked();
            }
        }

        /// <summary>
        /// Called only from the constructor. A missing file leaves the cache empty, while a file
        /// with another format, another key or no list is overwritten with an empty cache under the
        /// current key.
        /// </summary>
        private void Load()
        {
            lock (sync)
            {
                jokes.Clear();
                try
                {
                    if (!File.Exists(AppInfo.OfflineJokesFile))
                        return;
                    string raw = File.ReadAllText(AppInfo.OfflineJokesFile, Encoding.UTF8);
                    OfflineCacheData data = json.Deserialize<OfflineCacheData>(raw);
                    if (data == null || data.format != 1 || !string.Equals(data.key, settingsKey, StringComparison.Ordinal) || data.jokes == null)
                    {
                        SaveLocked();
                        return;
                    }
                    HashSet<long> known = new HashSet<long>();
                    foreach (var joke in data.jokes)
                    {
                        if (jokes.Count >= TargetCount) break;
                        // known.Add returns false for an id seen earlier, so duplicates in the
                        // file keep only their first copy.
                        if (joke == null || joke.id <= 0 || string.IsNullOrWhiteSpace(joke.text) || !known.Add(joke.id)) continue;
                        jokes.Add(joke);
                    }
                }
                catch (Exception ex)
                {
                    // Any read or parse failure starts the cache empty and tries to rewrite the
                    // file; the empty catch keeps an exception from that attempt out of the
                    // constructor.
                    jokes.Clear();
                    AppLog.Exception("Odczyt zapasu offline", ex);
                    try { SaveLocked(); } catch { }
                }
            }
        }

        /// <summary>
        /// The caller must hold sync. The list is written to a temporary file first, then the old
        /// file is deleted and the temporary one moved into its place; errors are only logged, so
        /// after a failure the list in memory can differ from the file.
        /// </summary>
        private void SaveLocked()
        {
            try
            {
                Directory.CreateDirectory(AppInfo.DataDirectory);
                OfflineCacheData data = new OfflineCacheData();
                data.format = 1;
                data.key = settingsKey;
                // Copies the list so the serialized data is a snapshot of the jokes at this
                // moment.
                data.jokes = new List<JokeItem>(jokes);
                string tmp = AppInfo.OfflineJokesFile + ".tmp";
                File.WriteAllText(tmp, json.Serialize(data), new UTF8Encoding(false));
                if (File.Exists(AppInfo.OfflineJokesFile)) File.Delete(AppInfo.OfflineJokesFile);
                File.Move(tmp, AppInfo.OfflineJokesFile);
            }
            catch (Exception ex)
            {
                AppLog.Exception("Zapis zapasu offline", ex);
            }
        }

        private static string BuildSettingsKey(AppSettings settings)
        {
            if (settings == null) return "pl|universal|";
            // Pools and tags are comma-joined in the order they are returned, so pools a,b with no
            // tags give "pl|a,b|"; since the comparison is ordinal, the same pools in another
            // order count as new settings.
            return "pl|" +
                string.Join(",", settings.EnabledPools().ToArray()) + "|" +
                string.Join(",", settings.ExcludedTags().ToArray());
        }
    }

    /// <summary>
    /// One record type shared by the history, favorites and blocked lists.
    /// </summary>
    internal sealed class HistoryEntry
    {
        public DateTime Time;
        public long JokeId;
        public string Pool;
        public string Text;
    }

    /// <summary>
    /// History file with the newest line first, capped at 200 lines; every read and write happens
    /// under Sync.
    /// </summary>
    internal static class HistoryStore
    {
        private static readonly object Sync = new object();

        public static void Add(JokeItem joke)
        {
            if (joke == null) return;
            lock (Sync)
            {
                Directory.CreateDirectory(AppInfo.DataDirectory);
                // Text is the last field, and removing tabs and line breaks keeps it from adding
                // fields or splitting the entry across lines.
                string clean = (joke.text ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
                string line = DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + "\t" +
                    joke.id.ToString(CultureInfo.InvariantCulture) + "\t" + joke.pool + "\t" + clean;
                List<string> lines = new List<string>();
                if (File.Exists(AppInfo.HistoryFile)) lines.AddRange(File.ReadAllLines(AppInfo.HistoryFile, Encoding.UTF8));
                // The whole file is read and rewritten on each add; the new entry goes first, and
                // lines past 200 are cut from the end, so the oldest go.
                lines.Insert(0, line);
                if (lines.Count > 200) lines.RemoveRange(200, lines.Count - 200);
                File.WriteAllLines(AppInfo.HistoryFile, lines.ToArray(), new UTF8Encoding(true));
            }
        }

        /// <summary>
        /// Reads under Sync, so it never meets a half-written file from Add or Remove.
        /// </summary>
        public static List<HistoryEntry> Load(int max)
        {
            List<HistoryEntry> result = new List<HistoryEntry>();
            string[] lines;
            lock (Sync)
            {
                if (!File.Exists(AppInfo.HistoryFile)) return result;
                lines = File.ReadAllLines(AppInfo.HistoryFile, Encoding.UTF8);
            }
            foreach (string line in lines)
            {
                // A split limit of four keeps any tab in the text within the last field; lines
                // with fewer fields are skipped.
                string[] parts = line.Split(new char[] { '\t' }, 4);
                if (parts.Length != 4) continue;
                DateTime t;
                // An unreadable time falls back to now rather than dropping the entry, but an
                // unreadable id skips the line.
                if (!DateTime.TryParse(parts[0], null, DateTimeStyles.RoundtripKind, out t)) t = DateTime.Now;
                long id;
                if (!long.TryParse(parts[1], out id)) continue;
                result.Add(new HistoryEntry { Time = t, JokeId = id, Pool = parts[2], Text = parts[3] });
                // The file is newest first, so stopping at max keeps the most recent entries.
                if (result.Count >= max) break;
            }
            return result;
        }

        public static void Remove(long jokeId)
        {
            lock (Sync)
            {
                if (!File.Exists(AppInfo.HistoryFile)) return;
                List<string> output = new List<string>();
                string[] lines = File.ReadAllLines(AppInfo.HistoryFile, Encoding.UTF8);
                foreach (string line in lines)
                {
                    string[] parts = line.Split(new char[] { '\t' }, 3);
                    long id;
                    // Drops every line whose second field parses as the id and keeps lines without
                    // a readable id; the file is rewritten even when nothing matched.
                    if (parts.Length >= 2 && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id == jokeId) continue;
                    output.Add(line);
                }
                File.WriteAllLines(AppInfo.HistoryFile, output.ToArray(), new UTF8Encoding(true));
            }
        }
    }

    /// <summary>
    /// Favorites and blocked jokes are keyed by id, and each list is saved to its own file after
    /// every change. The two loads are guarded separately, so an unreadable file for one list does
    /// not stop the other from loading.
    /// </summary>
    internal sealed class JokeStateStore
    {
        private readonly object sync = new object();
        private readonly Dictionary<long, HistoryEntry> favorites = new Dictionary<long, HistoryEntry>();
        private readonly Dictionary<long, HistoryEntry> blocked = new Dictionary<long, HistoryEntry>();

        public JokeStateStore()
        {
            try { LoadFavorites(); }
            catch (Exception ex) { AppLog.Exception("Odczyt ulubionych", ex); }
            try { LoadBlocked(); }
            catch (Exception ex) { AppLog.Exception("Odczyt zablokowanych dowcipów", ex); }
        }

        public bool AddFavorite(JokeItem joke)
        {
            if (joke == null || joke.id <= 0) return false;
            lock (sync)
            {
                // Adding an existing favorite again refreshes its time, pool and text but returns
                // false.
                bool added = !favorites.ContainsKey(joke.id);
                favorites[joke.id] = new HistoryEntry
                {
                    Time = DateTime.Now,
                    JokeId = joke.id,
                    Pool = joke.pool ?? "",
                    Text = joke.text ?? ""
                };
                SaveFavorites();
                return added;
            }
        }

        public bool RemoveFavorite(long jokeId)
        {
            lock (sync)
            {
                if (!favorites.Remove(jokeId)) return false;
                SaveFavorites();
                return true;
            }
        }

        public List<HistoryEntry> Favorites()
        {
            lock (sync)
            {
                List<HistoryEntry> list = new List<HistoryEntry>(favorites.Values);
                // Newest entries come first; the same order is used when saving.
                list.Sort(delegate(HistoryEntry a, HistoryEntry b) { return b.Time.CompareTo(a.Time); });
                return list;
            }
        }

        public bool Block(JokeItem joke)
        {
            if (joke == null || joke.id <= 0) return false;
            lock (sync)
            {
                bool added = !blocked.ContainsKey(joke.id);
                blocked[joke.id] = new HistoryEntry
                {
                    Time = DateTime.Now,
                    JokeId = joke.id,
                    Pool = joke.pool ?? "",
                    Text = joke.text ?? ""
                };
                SaveBlocked();
                // Blocking also removes the joke from favorites, and the favorites file is
                // rewritten only if it was there.
                if (favorites.Remove(joke.id)) SaveFavorites();
                return added;
            }
        }

        public bool Unblock(long jokeId)
        {
            lock (sync)
            {
                if (!blocked.Remove(jokeId)) return false;
                SaveBlocked();
                return true;
            }
        }

        public bool IsBlocked(long jokeId)
        {
            lock (sync) return blocked.ContainsKey(jokeId);
        }

        public List<long> BlockedIds()
        {
            lock (sync) return new List<long>(blocked.Keys);
        }

        public List<HistoryEntry> Blocked()
        {
            lock (sync)
            {
                List<HistoryEntry> list = new List<HistoryEntry>(blocked.Values);
                list.Sort(delegate(HistoryEntry a, HistoryEntry b) { return b.Time.CompareTo(a.Time); });
                return list;
            }
        }

        private void LoadFavorites()
        {
            if (!File.Exists(AppInfo.FavoritesFile)) return;
            string[] lines = File.ReadAllLines(AppInfo.FavoritesFile, Encoding.UTF8);
            foreach (string line in lines)
            {
                string[] parts = line.Split(new char[] { '\t' }, 4);
                if (parts.Length != 4) continue;
                DateTime time;
                if (!DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)) time = DateTime.Now;
                long id;
                // Lines with an unreadable or non-positive id are skipped; a later line with the
                // same id replaces an earlier one.
                if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0) continue;
                favorites[id] = new HistoryEntry { Time = time, JokeId = id, Pool = parts[2], Text = parts[3] };
            }
        }

        private void LoadBlocked()
        {
            if (!File.Exists(AppInfo.BlockedFile)) return;
            string[] lines = File.ReadAllLines(AppInfo.BlockedFile, Encoding.UTF8);
            foreach (string line in lines)
            {
                string[] parts = line.Split(new char[] { '\t' }, 4);
                long id;
                // Shorter lines are accepted: a one-field line is read as a bare id, with the time
                // set to now, an empty pool and placeholder text built from the id, so the line
                // "42" blocks id 42.
                if (!long.TryParse(parts.Length >= 2 ? parts[1] : parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0) continue;
                DateTime time;
                if (parts.Length < 2 || !DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time)) time = DateTime.Now;
                blocked[id] = new HistoryEntry
                {
                    Time = time,
                    JokeId = id,
                    Pool = parts.Length >= 3 ? parts[2] : "",
                    Text = parts.Length >= 4 ? parts[3] : "Dowcip #" + id.ToString(CultureInfo.InvariantCulture)
                };
            }
        }

        /// <summary>
        /// Called with sync held; rewrites the whole file newest first in the history line format.
        /// Nothing is caught here, so a write error reaches the caller of Block or Unblock.
        /// </summary>
        private void SaveBlocked()
        {
            Directory.CreateDirectory(AppInfo.DataDirectory);
            List<HistoryEntry> entries = new List<HistoryEntry>(blocked.Values);
            entries.Sort(delegate(HistoryEntry a, HistoryEntry b) { return b.Time.CompareTo(a.Time); });
            List<string> lines = new List<string>();
            foreach (HistoryEntry item in entries)
            {
                string clean = (item.Text ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
                lines.Add(item.Time.ToString("o", CultureInfo.InvariantCulture) + "\t" +
                    item.JokeId.ToString(CultureInfo.InvariantCulture) + "\t" + item.Pool + "\t" + clean);
            }
            File.WriteAllLines(AppInfo.BlockedFile, lines.ToArray(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Same format and order as SaveBlocked, and errors likewise go to the caller.
        /// </summary>
        private void SaveFavorites()
        {
            Directory.CreateDirectory(AppInfo.DataDirectory);
            List<HistoryEntry> entries = new List<HistoryEntry>(favorites.Values);
            entries.Sort(delegate(HistoryEntry a, HistoryEntry b) { return b.Time.CompareTo(a.Time); });
            List<string> lines = new List<string>();
            foreach (HistoryEntry item in entries)
            {
                string clean = (item.Text ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
                lines.Add(item.Time.ToString("o", CultureInfo.InvariantCulture) + "\t" +
                    item.JokeId.ToString(CultureInfo.InvariantCulture) + "\t" + item.Pool + "\t" + clean);
            }
            File.WriteAllLines(AppInfo.FavoritesFile, lines.ToArray(), new UTF8Encoding(true));
        }
    }

    /// <summary>
    /// Keeps up to 120 distinct ids, oldest at the front and most recent at the end.
    /// </summary>
    internal sealed class RecentTracker
    {
        private const int MaxTracked = 120;
        private readonly object sync = new object();
        private readonly List<long> ids = new List<long>();

        public RecentTracker()
        {
            try
            {
                // Startowa historia wygładza losowanie także po ponownym uruchomieniu aplikacji.
                var loaded = HistoryStore.Load(MaxTracked);
                // History is newest first, so walking it backwards adds the oldest first and
                // leaves the most recent id at the end.
                for (int i = loaded.Count - 1; i >= 0; i--) Add(loaded[i].JokeId);
            }
            catch (Exception ex)
            {
                AppLog.Exception("Odczyt historii losowania", ex);
            }
        }

        public void Add(long id)
        {
            if (id <= 0) return;
            lock (sync)
            {
                // Removing before adding moves a repeated id to the end instead of storing it
                // twice; any overflow is then dropped from the front, the oldest end.
                ids.Remove(id);
                ids.Add(id);
                while (ids.Count > MaxTracked) ids.RemoveAt(0);
            }
        }

        public List<long> Snapshot()
        {
            // Returns a copy, so callers can iterate without the lock.
            lock (sync) return new List<long>(ids);
        }
    }

    /// <summary>
    /// Pairs a joke with the file path kept in Mp3File.
    /// </summary>
    internal sealed class PreparedJoke
    {
        public JokeItem Joke;
        public string Mp3File;
    }

    internal static class Program
    {
        private static readonly string LockFile = Path.Combine(AppInfo.DataDirectory, "instance.lock");
        private static readonly string ActivationFile = Path.Combine(AppInfo.DataDirectory, "activate.request");
        /// <summary>
        /// Kept in a static field so the stream stays open and the lock is held for the life of the
        /// process.
        /// </summary>
        private static FileStream instanceLock;

        [STAThread]
        private static void Main()
        {
            // A second start leaves a request for the running instance to show its window, and ends.
            if (!TryLockInstance())
            {
                try { File.WriteAllText(ActivationFile, DateTime.Now.ToString("o", CultureInfo.InvariantCulture)); }
                catch (Exception ex) { AppLog.Exception("Prośba o pokazanie okna", ex); }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the tray context ends.
            Application.Run(new TrayAppContext());
        }

        /// <summary>
        /// The lock on the lock file is held by this process until it ends.
        /// </summary>
        internal static bool TryLockInstance()
        {
            FileStream stream = null;
            try
            {
                Directory.CreateDirectory(AppInfo.DataDirectory);
                // FileShare.ReadWrite lets a second process open the file; only the first process
                // can lock its first byte, and a second process gets an IOException from Lock.
                stream = new FileStream(LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                stream.Lock(0, 1);
                instanceLock = stream;
                return true;
            }
            catch (IOException)
            {
                if (stream != null) stream.Dispose();
                return false;
            }
        }

        /// <summary>
        /// True once for each request left by a second start.
        /// </summary>
        public static bool ActivationRequested()
        {
            try
            {
                if (!File.Exists(ActivationFile)) return false;
                // Deleting the file consumes the request, so several second starts before the next
                // check count as one; any error here returns false.
                File.Delete(ActivationFile);
                return true;
            }
            catch { return false; }
        }
    }
}
