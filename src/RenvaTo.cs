/*
 * Keeps a queue of jokes ready to be spoken, fills it on a background thread, speaks one joke at a
 * time, and places and styles the app's small windows next to the taskbar. JokeBuffer's worker
 * takes candidates from an offline cache and refills that cache from the API in batches when it
 * runs low. For the "edge" engine it can render an MP3 first, then appends the joke to a bounded
 * list that callers drain with TryTake. Network failures set a shared next-attempt time and status
 * flags; the worker's waits and the public status properties read them under one lock.
 * SpeechController picks SAPI, a pre-rendered MP3 or live neural speech for each joke, while
 * TrayWindow and ModernUi give forms a common look and position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RenvaTo
{
    // Kolekcja przygotowanych żartów: pobieranie wyprzedza odtwarzanie.
    sealed class JokeBuffer : IDisposable
    {
        /// <summary>
        /// An API refill is tried only when the offline cache holds this many jokes or fewer, and
        /// the backoff time has passed.
        /// </summary>
        const int RefillAtCount = 3;
        const int OfflineCacheTarget = OfflineJokeCache.TargetCount;

        readonly ApiClient api;
        readonly RecentTracker recent;
        readonly JokeStateStore jokeState;
        readonly HumorPreferenceProfile preferenceProfile;
        readonly OfflineJokeCache offlineCache;
        /// <summary>
        /// Guards items, settings, the failure counter, the status flags, nextNetworkAttemptUtc and
        /// lastErrorText, which the worker thread and callers share.
        /// </summary>
        readonly object sync = new object();
        readonly List<PreparedJoke> items = new List<PreparedJoke>();
        /// <summary>
        /// Auto-reset, so each Set ends one pending wait of the worker; used to cut idle and
        /// backoff waits short after state changes.
        /// </summary>
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        Thread worker;
        volatile bool stop;
        AppSettings settings;
        /// <summary>
        /// Incremented on every refill so the pool that is asked first rotates between refills.
        /// </summary>
        int poolCursor;
        int networkFailures;
        bool connectionProblem;
        bool authorizationProblem;
        bool rateLimited;
        /// <summary>
        /// MinValue means the network may be tried at once; the failure and success handlers move
        /// it forward.
        /// </summary>
        DateTime nextNetworkAttemptUtc = DateTime.MinValue;
        string lastErrorText = "brak";

        public event EventHandler Changed;

        public JokeBuffer(ApiClient api, RecentTracker recent, JokeStateStore jokeState, HumorPreferenceProfile preferenceProfile, AppSettings settings)
        {
            this.api = api;
            this.recent = recent;
            this.jokeState = jokeState;
            this.preferenceProfile = preferenceProfile;
            this.settings = settings.Clone();
            offlineCache = new OfflineJokeCache(this.settings);
            // The worker starts inside the constructor, so filling begins as soon as the buffer
            // exists. As a background thread it does not keep the process alive.
            worker = new Thread(WorkerLoop);
            worker.IsBackground = true;
            worker.Name = "RenvaTo_Buffer";
            worker.Start();
        }

        public int ReadyCount { get { lock (sync) return items.Count; } }
        public int OfflineCount { get { return offlineCache.Count; } }
        public bool ConnectionProblem { get { lock (sync) return connectionProblem; } }
        public bool AuthorizationProblem { get { lock (sync) return authorizationProblem; } }
        public bool RateLimited { get { lock (sync) return rateLimited; } }
        public string LastErrorText { get { lock (sync) return lastErrorText; } }
        public int RetryAfterSeconds
        {
            get
            {
                // Rounds up and never goes below zero: a next attempt 12.3 s away reports 13, and
                // a time already past reports 0.
                lock (sync) return (int)Math.Max(0, Math.Ceiling((nextNetworkAttemptUtc - DateTime.UtcNow).TotalSeconds));
            }
        }

        /// <summary>
        /// Drops every prepared joke and deletes its MP3 file, since those were rendered with the
        /// old settings. Clears the backoff and error state so the new settings are tried at once,
        /// then wakes the worker to refill.
        /// </summary>
        public void Configure(AppSettings newSettings)
        {
            lock (sync)
            {
                settings = newSettings.Clone();
                foreach (PreparedJoke p in items) DeleteFile(p.Mp3File);
                items.Clear();
                networkFailures = 0;
                nextNetworkAttemptUtc = DateTime.MinValue;
                connectionProblem = false;
                authorizationProblem = false;
                rateLimited = false;
                lastErrorText = "brak";
            }
            // Called outside the lock, after the buffer's own state has been reset.
            offlineCache.Configure(newSettings);
            RaiseChanged();
            wake.Set();
        }

        /// <summary>
        /// Takes jokes from the front of the list. Entries blocked since they were queued are
        /// dropped along with their MP3, and an entry with a null Joke is returned as is. Changed
        /// is raised and the worker woken only when a joke is returned, so the freed slot is
        /// refilled.
        /// </summary>
        public bool TryTake(out PreparedJoke p)
        {
            p = null;
            lock (sync)
            {
                while (items.Count > 0)
                {
                    p = items[0];
                    items.RemoveAt(0);
                    if (p.Joke == null || !jokeState.IsBlocked(p.Joke.id)) break;
                    DeleteFile(p.Mp3File);
                    p = null;
                }
                if (p == null) return false;
            }
            RaiseChanged();
            wake.Set();
            return true;
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not shift entries not yet checked. It removes
        /// every matching entry and also drops the id from the offline cache.
        /// </summary>
        public void RemoveJoke(long jokeId)
        {
            lock (sync)
            {
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    if (items[i].Joke != null && items[i].Joke.id == jokeId)
                    {
                        DeleteFile(items[i].Mp3File);
                        items.RemoveAt(i);
                    }
                }
            }
            offlineCache.Remove(jokeId);
            RaiseChanged();
            wake.Set();
        }

        public void NotifyJokeRestored() { RaiseChanged(); wake.Set(); }

        /// <summary>
        /// Resets the backoff and error state as Configure does, but keeps the prepared jokes.
        /// </summary>
        public void NotifyResume()
        {
            lock (sync)
            {
                networkFailures = 0;
                nextNetworkAttemptUtc = DateTime.MinValue;
                connectionProblem = false;
                authorizationProblem = false;
                rateLimited = false;
                lastErrorText = "brak";
            }
            RaiseChanged();
            wake.Set();
        }

        /// <summary>
        /// Removes the joke from the offline cache so it is not picked again. The wake lets the
        /// worker top the cache up.
        /// </summary>
        public void MarkPlayed(long jokeId)
        {
            offlineCache.Remove(jokeId);
            RaiseChanged();
            wake.Set();
        }

        /// <summary>
        /// Runs on the calling thread and skips the list, but uses the same fetch path, so it can
        /// call the API and change the backoff state. The result is not queued. It returns null
        /// when no candidate exists or the joke was blocked during preparation, and its Mp3File may
        /// be null.
        /// </summary>
        public PreparedJoke FetchOneNow()
        {
            AppSettings s;
            lock (sync) s = settings.Clone();
            JokeItem item = FetchJoke(s);
            if (item == null) return null;
            string mp3 = PrepareIfNeeded(item, s);
            if (jokeState.IsBlocked(item.id))
            {
                DeleteFile(mp3);
                return null;
            }
            return new PreparedJoke { Joke = item, Mp3File = mp3 };
        }

        void WorkerLoop()
        {
            AppSettings s;
            lock (sync) s = settings.Clone();
            // Małe rozłożenie startu między stacjami ogranicza synchroniczne pobrania z tego samego API.
            int startupStagger = Math.Abs((s.DeviceId ?? "").GetHashCode() % 60000);
            // Waits 0–59 s, taken from the device id's hash; for example, a remainder of -12345
            // gives 12345 ms. Any Set on wake ends the wait early.
            if (startupStagger > 0) wake.WaitOne(startupStagger);
            while (!stop)
            {
                try
                {
                    AppSettings cur;
                    int count;
                    lock (sync)
                    {
                        cur = settings.Clone();
                        count = items.Count;
                    }
                    // Idles while disabled or full, checking again every 3 s or as soon as wake is
                    // set.
                    if (!cur.Enabled || count >= cur.SpeechBufferSize)
                    {
                        wake.WaitOne(3000);
                        continue;
                    }

                    JokeItem item = FetchJoke(cur);
                    // No candidate means nothing was cached and the refill failed or was not
                    // allowed yet. The worker waits out the backoff, kept within 1–30 s.
                    if (item == null) { wake.WaitOne(NetworkWaitMilliseconds()); continue; }
                    string mp3 = PrepareIfNeeded(item, cur);
                    // Checked again after rendering because a block can arrive while the MP3 is
                    // prepared.
                    if (jokeState.IsBlocked(item.id))
                    {
                        DeleteFile(mp3);
                        continue;
                    }

                    // The list may have changed while fetching outside the lock. A duplicate id,
                    // or a list already at the buffer size, makes the worker discard the new joke
                    // and its file.
                    lock (sync)
                    {
                        bool exists = false;
                        foreach (PreparedJoke e in items) if (e.Joke != null && e.Joke.id == item.id) { exists = true; break; }
                        if (!exists && items.Count < cur.SpeechBufferSize) items.Add(new PreparedJoke { Joke = item, Mp3File = mp3 });
                        else DeleteFile(mp3);
                    }
                    // Keeps only the 20 most recently written MP3 files in the cache directory.
                    TrimCache(20);
                    RaiseChanged();
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop continues after a backoff wait, so one
                    // failure does not end the thread.
                    AppLog.Exception("Bufor", ex);
                    wake.WaitOne(NetworkWaitMilliseconds());
                }
            }
        }

        /// <summary>
        /// Tries the cache first. Only when the cache holds 3 or fewer and the backoff time has
        /// passed does it refill and pick again: at 3 it calls the API, at 4 it does not. A failed
        /// refill is recorded and the pick is still retried from what the cache holds.
        /// </summary>
        JokeItem FetchJoke(AppSettings s)
        {
            JokeItem item = FindCachedCandidate(s.PersonalizationEnabled);
            if (offlineCache.Count <= RefillAtCount && CanAttemptNetwork())
            {
                try
                {
                    RefillOfflineCache(s);
                    MarkNetworkSuccess();
                }
                catch (Exception ex)
                {
                    MarkNetworkFailure(ex);
                }
                item = FindCachedCandidate(s.PersonalizationEnabled);
            }
            return item;
        }

        /// <summary>
        /// Two passes. The first excludes blocked, already queued and recently played ids. If that
        /// finds nothing, the second drops the recent-ids rule, so a recent repeat is chosen rather
        /// than nothing.
        /// </summary>
        JokeItem FindCachedCandidate(bool personalizationEnabled)
        {
            HashSet<long> blocked = new HashSet<long>(jokeState.BlockedIds());
            lock (sync)
            {
                foreach (var item in items) if (item != null && item.Joke != null && item.Joke.id > 0) blocked.Add(item.Joke.id);
            }
            HashSet<long> shortBlocked = new HashSet<long>(blocked);
            foreach (long id in recent.Snapshot()) shortBlocked.Add(id);
            return offlineCache.FindCandidate(shortBlocked, preferenceProfile, personalizationEnabled) ??
                offlineCache.FindCandidate(blocked, preferenceProfile, personalizationEnabled);
        }

        /// <summary>
        /// Spreads the shortfall over the enabled pools: needing 10 with 3 pools asks each for
        /// ceil(10/3) = 4, capped by the room left. If a full round over the pools adds nothing, it
        /// retries with a smaller exclusion window of recent ids (100, 60, 30, 10, then 0), giving
        /// the server more ids to choose from. API exceptions reach FetchJoke.
        /// </summary>
        int RefillOfflineCache(AppSettings s)
        {
            int needed = OfflineCacheTarget - offlineCache.Count;
            if (needed <= 0) return 0;

            List<string> pools = s.EnabledPools();
            if (pools.Count == 0) return 0;
            int[] recentWindows = { 100, 60, 30, 10, 0 };
            // Masking with int.MaxValue clears the sign bit, so the modulo stays non-negative
            // after poolCursor overflows.
            int start = (poolCursor++ & int.MaxValue) % pools.Count;
            int perPool = Math.Max(1, (int)Math.Ceiling(needed / (double)pools.Count));
            foreach (int window in recentWindows)
            {
                List<long> remote = BuildRemoteExclusions(window);
                int added = 0;
                for (int offset = 0; offset < pools.Count; offset++)
                {
                    int remaining = OfflineCacheTarget - offlineCache.Count;
                    // Returns as soon as the cache is full, even partway through a round.
                    if (remaining <= 0) return added;
                    string pool = pools[(start + offset) % pools.Count];
                    List<JokeItem> jokes = api.GetRandomBatch(s, pool, remote, 200, Math.Min(perPool, remaining));
                    List<JokeItem> allowed = new List<JokeItem>();
                    foreach (JokeItem item in jokes)
                        if (item != null && item.id > 0 && !jokeState.IsBlocked(item.id)) allowed.Add(item);
                    added += offlineCache.AddRange(allowed);
                }
                if (added > 0) return added;
            }
            return 0;
        }

        /// <summary>
        /// Builds the id list the API should skip: the last recentWindow entries of the recent
        /// snapshot, then the cached, queued and blocked ids, in that order. Duplicates and ids of
        /// zero or below are dropped. A window of 0 makes start equal Count, so no recent ids are
        /// included.
        /// </summary>
        List<long> BuildRemoteExclusions(int recentWindow)
        {
            List<long> result = new List<long>();
            HashSet<long> unique = new HashSet<long>();
            List<long> recentIds = recent.Snapshot();
            int start = Math.Max(0, recentIds.Count - Math.Max(0, recentWindow));
            for (int i = start; i < recentIds.Count; i++) AddUnique(result, unique, recentIds[i]);
            foreach (long id in offlineCache.Ids()) AddUnique(result, unique, id);
            lock (sync)
            {
                foreach (var item in items) if (item != null && item.Joke != null) AddUnique(result, unique, item.Joke.id);
            }
            foreach (long id in jokeState.BlockedIds()) AddUnique(result, unique, id);
            return result;
        }

        static void AddUnique(List<long> target, HashSet<long> unique, long id)
        {
            if (id > 0 && unique.Add(id)) target.Add(id);
        }

        bool CanAttemptNetwork()
        {
            lock (sync) return DateTime.UtcNow >= nextNetworkAttemptUtc;
        }

        /// <summary>
        /// Even after a success the next refill is at least 20 s away, so the API is asked at most
        /// once per 20 s.
        /// </summary>
        void MarkNetworkSuccess()
        {
            lock (sync)
            {
                networkFailures = 0;
                nextNetworkAttemptUtc = DateTime.UtcNow.AddSeconds(20);
                connectionProblem = false;
                authorizationProblem = false;
                rateLimited = false;
                lastErrorText = "brak";
            }
        }

        /// <summary>
        /// Picks the backoff. 401 or 403 waits 300 s and flags authorization. A positive
        /// Retry-After is clamped to 5–300 s, so 2 becomes 5 and 900 becomes 300. Anything else
        /// follows the schedule by consecutive failure count. Every case flags a connection problem
        /// and stores readable error text.
        /// </summary>
        void MarkNetworkFailure(Exception ex)
        {
            int wait;
            ApiRequestException apiEx = ex as ApiRequestException;
            lock (sync)
            {
                networkFailures++;
                int[] schedule = { 5, 15, 30, 60, 120, 300 };
                if (apiEx != null && (apiEx.StatusCode == 401 || apiEx.StatusCode == 403))
                {
                    wait = 300;
                    authorizationProblem = true;
                    rateLimited = false;
                }
                else if (apiEx != null && apiEx.RetryAfterSeconds > 0)
                {
                    wait = Math.Max(5, Math.Min(300, apiEx.RetryAfterSeconds));
                    authorizationProblem = false;
                    rateLimited = apiEx.StatusCode == 429 || apiEx.ErrorCode == "rate_limit";
                }
                else
                {
                    // First failure waits 5 s, third 30 s, and the sixth and every later one 300
                    // s.
                    wait = schedule[Math.Min(networkFailures - 1, schedule.Length - 1)];
                    authorizationProblem = false;
                    rateLimited = apiEx != null && (apiEx.StatusCode == 429 || apiEx.ErrorCode == "rate_limit");
                }
                nextNetworkAttemptUtc = DateTime.UtcNow.AddSeconds(wait);
                connectionProblem = true;
                lastErrorText = FriendlyError(ex);
            }
            // Logged outside the lock.
            AppLog.Exception("API, ponowienie za " + wait.ToString(CultureInfo.InvariantCulture) + " s", ex);
        }

        /// <summary>
        /// Checks run in order: authorization status, rate limit, status 500 or above, then
        /// WebException. After that it returns the exception message, or a fixed fallback text when
        /// the message is blank or ex is null.
        /// </summary>
        static string FriendlyError(Exception ex)
        {
            ApiRequestException apiEx = ex as ApiRequestException;
            if (apiEx != null)
            {
                if (apiEx.StatusCode == 401 || apiEx.StatusCode == 403) return "API odrzuciło autoryzację aplikacji";
                if (apiEx.StatusCode == 429 || apiEx.ErrorCode == "rate_limit") return "chwilowy limit zapytań API";
                if (apiEx.StatusCode >= 500) return "chwilowy błąd serwera API";
            }
            if (ex is WebException) return "brak połączenia z API";
            return string.IsNullOrWhiteSpace(ex == null ? null : ex.Message) ? "nieznany błąd połączenia" : ex.Message;
        }

        /// <summary>
        /// Clamped to 1–30 s, so with a 300 s backoff the worker wakes every 30 s and rechecks. A
        /// time already past gives 1 s.
        /// </summary>
        int NetworkWaitMilliseconds()
        {
            lock (sync)
            {
                double ms = (nextNetworkAttemptUtc - DateTime.UtcNow).TotalMilliseconds;
                if (ms <= 0) return 1000;
                return (int)Math.Max(1000, Math.Min(30000, ms));
            }
        }

        /// <summary>
        /// Renders only for the "edge" engine and only while no connection problem is flagged;
        /// otherwise it returns null and the joke is later spoken live.
        /// </summary>
        string PrepareIfNeeded(JokeItem joke, AppSettings s)
        {
            if (!string.Equals(s.SpeechEngine, "edge", StringComparison.OrdinalIgnoreCase)) return null;
            if (ConnectionProblem) return null;
            try
            {
                Directory.CreateDirectory(AppInfo.CacheDirectory);
                string f = Path.Combine(AppInfo.CacheDirectory,
                    "joke_" + joke.id.ToString(CultureInfo.InvariantCulture) + "_" + (s.SpeechVoice.Contains("Marek") ? "m" : "z") + ".mp3");
                // A file over 1024 bytes is reused. Touching its write time keeps it among the
                // newest, so TrimCache does not delete it.
                if (File.Exists(f) && new FileInfo(f).Length > 1024) { File.SetLastWriteTimeUtc(f, DateTime.UtcNow); return f; }
                // Rendering goes to a .tmp file that is moved into place only when done, so an
                // incomplete render never appears under the final name.
                string tmp = f + ".tmp";
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                MicrosoftNeuralSpeechHelper.PrepareMp3(joke.text, s.SpeechVoice, s.SpeechRate, s.SpeechVolume, tmp, CancellationToken.None);
                if (File.Exists(f)) File.Delete(f);
                File.Move(tmp, f);
                return f;
            }
            catch (Exception ex)
            {
                // Flagging a connection problem makes later calls skip rendering until a network
                // success, Configure or NotifyResume clears the flag.
                lock (sync) { connectionProblem = true; lastErrorText = "nie udało się przygotować głosu online"; }
                AppLog.Exception("Przygotowanie MP3, przejście na Windows SAPI", ex);
                return null;
            }
        }

        /// <summary>
        /// Sorts newest write time first, deletes everything after the first keep files, and
        /// ignores every I/O error.
        /// </summary>
        static void TrimCache(int keep)
        {
            try
            {
                if (!Directory.Exists(AppInfo.CacheDirectory)) return;
                FileInfo[] files = new DirectoryInfo(AppInfo.CacheDirectory).GetFiles("*.mp3");
                Array.Sort(files, delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
                for (int i = keep; i < files.Length; i++) { try { files[i].Delete(); } catch { } }
            }
            catch { }
        }

        static void DeleteFile(string f)
        {
            if (string.IsNullOrEmpty(f)) return;
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        }

        /// <summary>
        /// Handlers run on whichever thread calls this, often the worker, so UI code in a handler
        /// must marshal to its own thread; exceptions from handlers are swallowed.
        /// </summary>
        void RaiseChanged()
        {
            try { if (Changed != null) Changed(this, EventArgs.Empty); } catch { }
        }

        public void Dispose()
        {
            // The worker checks stop at the top of each loop; the Set ends any wait it is in.
            stop = true;
            wake.Set();
            // Waits at most 1.5 s; the thread is a background thread, so one still busy in a
            // network call does not hold up process exit. Such a thread still waits on the wake
            // event afterwards, so the event is only disposed once the thread has ended.
            try { if (worker != null && worker.IsAlive) worker.Join(1500); } catch { }
            if (worker == null || !worker.IsAlive) wake.Dispose();
        }
    }

    // Jeden silnik mowy na żart: nowy odczyt zatrzymuje poprzedni.
    sealed class SpeechController : IDisposable
    {
        readonly object sync = new object();
        ISpeechReader current;

        /// <summary>
        /// Stops the previous reader first, so only one speaks. "sapi" uses the SAPI synthesizer;
        /// otherwise an existing MP3 is played, or the text is synthesized live. Errors are logged,
        /// not thrown.
        /// </summary>
        public void Speak(PreparedJoke prepared, AppSettings s)
        {
            if (prepared == null || prepared.Joke == null || string.IsNullOrWhiteSpace(prepared.Joke.text)) return;
            Stop();
            try
            {
                ISpeechReader synthesizer;
                if (string.Equals(s.SpeechEngine, "sapi", StringComparison.OrdinalIgnoreCase))
                {
                    synthesizer = SpeechHelper.CreatePreferredSynthesizer(s.SpeechVolume, s.SpeechRate, "pl");
                }
                else if (!string.IsNullOrEmpty(prepared.Mp3File) && File.Exists(prepared.Mp3File))
                {
                    synthesizer = MicrosoftNeuralSpeechHelper.CreatePrepared(s.SpeechVolume, s.SpeechRate,
                        s.SpeechVoice, prepared.Mp3File);
                }
                else
                {
                    synthesizer = MicrosoftNeuralSpeechHelper.Create(s.SpeechVolume, s.SpeechRate,
                        s.SpeechVoice);
                }
                // Stored before SpeakAsync so a Stop from another thread can cancel it while it
                // speaks.
                lock (sync) current = synthesizer;
                synthesizer.SpeakAsync(prepared.Joke.text);
            }
            catch (Exception ex) { AppLog.Exception("Mowa", ex); }
        }

        public bool IsSpeaking()
        {
            ISpeechReader synthesizer = null;
            lock (sync) synthesizer = current;
            if (synthesizer == null) return false;
            // Any error while polling counts as not speaking.
            try { return synthesizer.IsSpeaking(); }
            catch { return false; }
        }

        /// <summary>
        /// The reader is swapped out under the lock and cancelled and disposed outside it, so two
        /// concurrent Stop calls dispose it only once.
        /// </summary>
        public void Stop()
        {
            ISpeechReader synthesizer = null;
            lock (sync)
            {
                synthesizer = current;
                current = null;
            }
            if (synthesizer != null)
            {
                try { synthesizer.SpeakAsyncCancelAll(); } catch { }
                try { synthesizer.Dispose(); } catch { }
            }
        }

        public void Dispose() { Stop(); }
    }

    // Ustawia okno przy pasku zadań Windows: poziomy pasek na górze, pionowy pasek po lewej lub zwykły róg ekranu.
    static class TrayWindow
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Manual start position makes the Location set in Load take effect; placement waits for
        /// Load, when the form has its final size.
        /// </summary>
        public static void Prepare(Form f)
        {
            f.StartPosition = FormStartPosition.Manual;
            f.Load += delegate { PositionNearTray(f); TryRoundedCorners(f); };
        }

        /// <summary>
        /// Defaults to the bottom-right of the working area with a 14 px margin. A horizontal
        /// taskbar at the top moves the form to the top, and a vertical one at the left moves it to
        /// the left. A form larger than the working area minus 28 px (at least 320×280) is shrunk
        /// and made scrollable, then clamped inside the margins.
        /// </summary>
        public static void PositionNearTray(Form f)
        {
            Screen screen = Screen.PrimaryScreen;
            Rectangle tray = Rectangle.Empty;
            try
            {
                // If the taskbar lookup fails, tray stays empty and the primary screen is used.
                IntPtr h = FindWindow("Shell_TrayWnd", null);
                RECT r;
                if (h != IntPtr.Zero && GetWindowRect(h, out r))
                {
                    tray = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
                    screen = Screen.FromHandle(h);
                }
            }
            catch { }
            Rectangle work = screen.WorkingArea;
            Rectangle screenBounds = screen.Bounds;
            int maxWidth = Math.Max(320, work.Width - 28);
            int maxHeight = Math.Max(280, work.Height - 28);
            if (f.Width > maxWidth || f.Height > maxHeight)
            {
                f.AutoScroll = true;
                f.Size = new Size(Math.Min(f.Width, maxWidth), Math.Min(f.Height, maxHeight));
            }

            int left = work.Right - f.Width - 14;
            int top = work.Bottom - f.Height - 14;
            if (!tray.IsEmpty)
            {
                bool horizontal = tray.Width >= tray.Height;
                // A 4 px tolerance counts a taskbar touching the screen's top or left edge.
                if (horizontal && tray.Top <= screenBounds.Top + 4)
                    top = work.Top + 14;
                else if (!horizontal && tray.Left <= screenBounds.Left + 4)
                    left = work.Left + 14;
            }
            left = Math.Max(work.Left + 14, Math.Min(left, work.Right - f.Width - 14));
            top = Math.Max(work.Top + 14, Math.Min(top, work.Bottom - f.Height - 14));
            f.Location = new Point(left, top);
        }

        static void TryRoundedCorners(Form f)
        {
            // The returned result is ignored and any exception swallowed, so a failure leaves the
            // window unchanged.
            try { int round = 2; DwmSetWindowAttribute(f.Handle, 33, ref round, 4); }
            catch { }
        }
    }
    /// <summary>
    /// Shared colours and factories; each factory returns a new control at the given position and
    /// size, in the app's theme.
    /// </summary>
    static class ModernUi
    {
        // Delikatny motyw okienek aplikacji.
        public static readonly Color Page = Color.FromArgb(245, 247, 250);
        public static readonly Color Surface = Color.White;
        public static readonly Color Text = Color.FromArgb(32, 34, 38);
        public static readonly Color Muted = Color.FromArgb(102, 108, 118);
        public static readonly Color Line = Color.FromArgb(220, 224, 230);
        public static readonly Color Accent = Color.FromArgb(0, 120, 212);
        public static readonly Color AccentHover = Color.FromArgb(0, 102, 184);
        public static readonly Color AccentSoft = Color.FromArgb(226, 240, 253);

        /// <summary>
        /// Fixed border, no maximize or minimize buttons and no taskbar entry. Prepare then places
        /// the form next to the tray when it loads.
        /// </summary>
        public static void Window(Form f)
        {
            f.BackColor = Page; f.ForeColor = Text; f.Font = new Font("Segoe UI", 9F);
            f.Icon = BrandAssets.AppIcon();
            f.FormBorderStyle = FormBorderStyle.FixedSingle; f.MaximizeBox = false; f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.AutoScaleMode = AutoScaleMode.Dpi;
            TrayWindow.Prepare(f);
        }

        public static Panel Card(int x, int y, int w, int h)
        {
            return new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = Surface, Padding = new Padding(14) };
        }

        public static Label Title(string text, int x, int y, float size)
        {
            return new Label { Text = text, AutoSize = true, Location = new Point(x, y), ForeColor = Text, Font = new Font("Segoe UI Semibold", size) };
        }

        public static Label Hint(string text, int x, int y)
        {
            return new Label { Text = text, AutoSize = true, Location = new Point(x, y), ForeColor = Muted, Font = new Font("Segoe UI", 9F) };
        }

        public static Button Primary(string text, int x, int y, int w, int h)
        {
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
                Cursor = Cursors.Hand, Font = new Font("Segoe UI Semibold", 9F) };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = AccentHover;
            return b;
        }

        public static Button Secondary(string text, int x, int y, int w, int h)
        {
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat, BackColor = Surface, ForeColor = Text,
                Cursor = Cursors.Hand, Font = new Font("Segoe UI", 9F) };
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = Line;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(237, 240, 244);
            return b;
        }

        /// <summary>
        /// A check box drawn as a toggle button; when checked it is filled with AccentSoft.
        /// </summary>
        public static CheckBox Chip(string text, int x, int y, int w, bool value)
        {
            CheckBox c = new CheckBox { Text = text, Location = new Point(x, y), Size = new Size(w, 32),
                Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.MiddleCenter, Checked = value, Cursor = Cursors.Hand,
                BackColor = Surface, ForeColor = Text };
            c.FlatAppearance.BorderColor = Line;
            c.FlatAppearance.CheckedBackColor = AccentSoft;
            c.FlatAppearance.MouseOverBackColor = Color.FromArgb(237, 240, 244);
            return c;
        }

        public static void Input(TextBox t)
        {
            t.BackColor = Color.White; t.ForeColor = Text; t.BorderStyle = BorderStyle.FixedSingle;
        }
    }

    /// <summary>
    /// The base constructor runs before a subclass's constructor body, so every derived window
    /// starts with the theme and tray placement already applied.
    /// </summary>
    class TrayForm : Form
    {
        public TrayForm() { ModernUi.Window(this); }
    }
}
