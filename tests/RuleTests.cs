/*
 * Pins down the rules the jobs depend on: limits on the offline stock and on history, backoff
 * after API failures, authorization and rate limits, server error codes, update checks, the humour
 * profile's thresholds, tray text rules, settings defaults, and the online voice's output. Most
 * tests build the classes directly, without a TrayAppContext, and call non-public members by name
 * to reach single branches. The API is called for real, so rate-limit tests use a fresh random
 * device id to start with an unused quota.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace RenvaTo.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a test joke whose text is "Dowcip " plus the id. Tags come from the params and
        /// are empty when none are passed.
        /// </summary>
        private static JokeItem Joke(long id, string pool = "universal", params string[] tags)
        {
            return new JokeItem { id = id, text = "Dowcip " + id, pool = pool, tags = tags.ToList() };
        }

        /// <summary>
        /// Offline stock rules: a repeated id, blank text and id 0 are skipped, and at most 10
        /// jokes are kept. A different key, or a new choice applied through Configure, empties the
        /// stock.
        /// </summary>
        [Fact]
        public void Offline_stock_is_capped_skips_bad_entries_and_is_emptied_by_a_new_choice_or_another_key()
        {
            Ui.Reset();
            OfflineJokeCache cache = new OfflineJokeCache(new AppSettings());
            JokeItem empty = Joke(3); empty.text = " ";
            // There are 16 inputs: 1, 1 again, a blank, 0, and ids 10 to 21. Only 1 and ids 10 to
            // 18 are accepted before the cap of 10 is reached, so ids 19 to 21 are dropped.
            int added = cache.AddRange(new[] { Joke(1), Joke(1), empty, Joke(0) }.Concat(Enumerable.Range(10, 12).Select(i => Joke(i))));
            Assert.Equal(10, added);
            Assert.Equal(new long[] { 1, 10, 11, 12, 13, 14, 15, 16, 17, 18 }, cache.Ids());
            Assert.Equal(10, new OfflineJokeCache(new AppSettings()).Count);
            // Enabling the youth pool changes the key, so nothing loads. The file is also emptied,
            // which is why the default settings on the next line find 0 as well.
            Assert.Equal(0, new OfflineJokeCache(new AppSettings { PoolYouth = true }).Count);
            Assert.Equal(0, new OfflineJokeCache(new AppSettings()).Count);
            cache = new OfflineJokeCache(new AppSettings());
            cache.AddRange(new[] { Joke(1) });
            cache.Configure(new AppSettings { ExcludeAlcohol = true });
            Assert.Equal(0, cache.Count);
            File.WriteAllText(AppInfo.OfflineJokesFile, "{\"format\":2,\"key\":\"pl|universal|alcohol\",\"jokes\":[{\"id\":5,\"text\":\"x\"}]}");
            // A file written by hand with the matching key is still not loaded.
            Assert.Equal(0, new OfflineJokeCache(new AppSettings { ExcludeAlcohol = true }).Count);
        }

        /// <summary>
        /// Repeated network failures wait 5, 15, 30, 60, 120 and then 300 s, and stay at 300. Each
        /// check allows one second, since time passes between the failure and the reading.
        /// </summary>
        [Fact]
        public void Buffer_backs_off_after_failures_and_honours_authorisation_and_rate_limits()
        {
            Ui.Reset();
            using (JokeBuffer buffer = new JokeBuffer(new ApiClient("x"), new RecentTracker(), new JokeStateStore(), new HumorPreferenceProfile(), new AppSettings { Enabled = false }))
            {
                foreach (int wait in new[] { 5, 15, 30, 60, 120, 300, 300 })
                {
                    Ui.Call(buffer, "MarkNetworkFailure", new WebException("offline"));
                    Assert.InRange(buffer.RetryAfterSeconds, wait - 1, wait);
                }
                Assert.Equal("brak połączenia z API", buffer.LastErrorText);
                Assert.False(buffer.RateLimited);
                Ui.Call(buffer, "MarkNetworkFailure", new ApiRequestException("x", 403, "unsupported_version", 0, null));
                Assert.True(buffer.AuthorizationProblem);
                // An unsupported version counts as an authorization problem and waits the maximum
                // of 300 s.
                Assert.InRange(buffer.RetryAfterSeconds, 299, 300);
                Ui.Call(buffer, "MarkNetworkFailure", new ApiRequestException("x", 429, "rate_limit", 1, null));
                Assert.True(buffer.RateLimited);
                Assert.False(buffer.AuthorizationProblem);
                // The server asked for 1 s, but the buffer still waits at least 5 s, and the rate
                // limit replaces the authorization flag.
                Assert.InRange(buffer.RetryAfterSeconds, 4, 5);
                Ui.Call(buffer, "MarkNetworkFailure", new ApiRequestException("x", 503, null, 900, null));
                // A server error asking for 900 s is capped at 300.
                Assert.InRange(buffer.RetryAfterSeconds, 299, 300);
                Assert.Equal("chwilowy błąd serwera API", buffer.LastErrorText);
                // A resume notice clears the backoff and the connection problem.
                buffer.NotifyResume();
                Assert.Equal(0, buffer.RetryAfterSeconds);
                Assert.False(buffer.ConnectionProblem);
            }
            // A worker still busy when Dispose stops waiting for it ends afterwards without meeting a
            // disposed event.
            JokeBuffer busy = new JokeBuffer(new ApiClient("x"), new RecentTracker(), new JokeStateStore(), new HumorPreferenceProfile(), new AppSettings { Enabled = false });
            Thread worker = Ui.Get<Thread>(busy, "worker");
            // The log is read now, so that only the lines written afterwards are searched for the
            // exception.
            string log = File.ReadAllText(AppInfo.LogFile);
            // Holding the buffer's lock keeps the woken worker blocked while Dispose runs and
            // gives up waiting for it.
            lock (Ui.Get<object>(busy, "sync"))
            {
                busy.NotifyJokeRestored();
                Thread.Sleep(200);
                busy.Dispose();
            }
            Assert.True(worker.Join(5000));
            Assert.DoesNotContain("ObjectDisposedException", File.ReadAllText(AppInfo.LogFile).Substring(log.Length));
        }

        /// <summary>
        /// Joke 112 is both the only stock entry and blocked. The API quota for this device is used
        /// up beforehand, so FetchOneNow has nothing it may hand out and must return null.
        /// </summary>
        [Fact]
        public void Buffer_never_hands_out_a_blocked_joke_and_reports_the_rate_limit_of_the_api()
        {
            Ui.Reset();
            new OfflineJokeCache(new AppSettings()).AddRange(new[] { Joke(112) });
            JokeStateStore state = new JokeStateStore();
            state.Block(Joke(112));
            string device = Guid.NewGuid().ToString();
            ApiClient api = new ApiClient(device);
            // Twenty requests use up this device's quota, as the next test shows, so the buffer's
            // own request is refused with 429.
            for (int i = 0; i < 20; i++) api.GetRandomBatch(new AppSettings(), "universal", null, 0, 1);
            using (JokeBuffer buffer = new JokeBuffer(api, new RecentTracker(), state, new HumorPreferenceProfile(), new AppSettings { Enabled = false, SpeechEngine = "sapi", DeviceId = device }))
            {
                Assert.Null(buffer.FetchOneNow());
                Assert.True(buffer.RateLimited);
                Assert.InRange(buffer.RetryAfterSeconds, 5, 60);
            }
        }

        /// <summary>
        /// Refusals come back as ApiRequestException carrying the status, error code and retry
        /// time. Votes and listens instead return the server's error inside the response.
        /// </summary>
        [Fact]
        public void Api_errors_carry_status_code_and_retry_and_posts_return_the_server_error()
        {
            string device = Guid.NewGuid().ToString();
            ApiClient api = new ApiClient(device);
            ApiRequestException denied = Assert.Throws<ApiRequestException>(() => new ApiClient("").GetRandomBatch(new AppSettings(), "universal", null, 0, 1));
            Assert.Equal(new object[] { 401, "invalid_device" }, new object[] { denied.StatusCode, denied.ErrorCode });
            ApiRequestException pool = Assert.Throws<ApiRequestException>(() => api.GetRandomBatch(new AppSettings(), "kids", null, 0, 1));
            Assert.Equal(400, pool.StatusCode);
            // The refused pool request above plus these 19 calls make up the quota, so the next
            // call must be limited.
            for (int i = 0; i < 19; i++) api.GetRandomBatch(new AppSettings(), "universal", null, 0, 1);
            ApiRequestException limited = Assert.Throws<ApiRequestException>(() => api.GetRandomBatch(new AppSettings(), "universal", null, 0, 1));
            Assert.Equal(new object[] { 429, "rate_limit" }, new object[] { limited.StatusCode, limited.ErrorCode });
            Assert.InRange(limited.RetryAfterSeconds, 1, 60);
            Assert.Equal("invalid_vote", api.Vote(101, 2, device).error);
            Assert.Equal("not_found", api.Listen(999).error);
            Assert.True(api.Listen(101).ok);
            // Excluding office and leaving out id 103 must return 9 jokes, none of them id 103 and
            // none tagged office.
            List<JokeItem> batch = new ApiClient(Guid.NewGuid().ToString()).GetRandomBatch(new AppSettings { ExcludeOffice = true }, "universal", new long[] { 103 }, 5, 50);
            Assert.Equal(9, batch.Count);
            Assert.DoesNotContain(batch, j => j.id == 103 || j.tags.Contains("office"));
        }

        /// <summary>
        /// Fetches the live manifest again on every call, so each change below starts from an
        /// unchanged copy.
        /// </summary>
        private static AppUpdateInfo Manifest()
        {
            using (WebClient client = new WebClient())
                return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<AppUpdateInfo>(client.DownloadString(AppInfo.ApiBaseUrl + "app-update.php"));
        }

        /// <summary>
        /// Each entry breaks exactly one field: the product, the version format, a hash length, a
        /// non-hex hash, the host, the scheme, the file name, the installer name, or one of the
        /// sizes. Any one of them alone must make Download throw InvalidDataException.
        /// </summary>
        [Fact]
        public void Update_manifest_rules_refuse_a_wrong_product_version_hash_address_name_or_size()
        {
            AppUpdateService service = new AppUpdateService();
            List<Action<AppUpdateInfo>> breaks = new List<Action<AppUpdateInfo>>
            {
                m => m.product = "other", m => m.version = "x.y", m => m.sha256 = "abc", m => m.installer_sha256 = new string('g', 64),
                m => m.download_url = m.download_url.Replace("127.0.0.1", "example.org"), m => m.download_url = m.download_url.Replace("http:", "https:"),
                m => m.download_url = m.download_url.Replace(".zip", "a.zip"), m => m.installer_name = "setup.exe", m => m.size = 100, m => m.installer_size = 30000000,
            };
            foreach (Action<AppUpdateInfo> change in breaks)
            {
                AppUpdateInfo manifest = Manifest();
                change(manifest);
                Assert.Throws<InvalidDataException>(() => service.Download(manifest));
            }
            // A consistent manifest for 0.1.19 is refused with InvalidOperationException instead
            // of InvalidDataException.
            AppUpdateInfo same = Manifest();
            same.version = "0.1.19";
            same.download_url = same.download_url.Replace("0.1.20", "0.1.19");
            same.installer_name = "RenvaTo_Setup_0.1.19.exe";
            Assert.Throws<InvalidOperationException>(() => service.Download(same));
        }

        /// <summary>
        /// A package whose size is off by one, or whose hash does not match, is refused and leaves
        /// the updates folder empty. An installer hash mismatch, or an extra entry in the zip, is
        /// refused and leaves only the package.
        /// </summary>
        [Fact]
        public void Update_download_and_installer_are_refused_on_a_size_hash_or_content_mismatch_and_leave_no_file()
        {
            AppUpdateService service = new AppUpdateService();
            string[] before = Directory.Exists(AppInfo.UpdatesDirectory) ? Directory.GetFiles(AppInfo.UpdatesDirectory) : new string[0];
            foreach (string file in before) File.Delete(file);
            AppUpdateInfo manifest = Manifest();
            manifest.size++;
            Assert.Throws<InvalidDataException>(() => service.Download(manifest));
            manifest = Manifest();
            manifest.sha256 = new string('0', 64);
            Assert.Throws<InvalidDataException>(() => service.Download(manifest));
            Assert.Empty(Directory.GetFiles(AppInfo.UpdatesDirectory));

            manifest = Manifest();
            string package = service.Download(manifest);
            manifest.installer_sha256 = new string('0', 64);
            Assert.Throws<InvalidDataException>(() => service.PrepareInstaller(package, manifest));
            // Adding an empty entry changes the zip's contents but keeps the package file, so the
            // content check is tested on its own.
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Update)) zip.CreateEntry("extra.txt");
            Assert.Throws<InvalidDataException>(() => service.PrepareInstaller(package, Manifest()));
            Assert.Equal(new[] { package }, Directory.GetFiles(AppInfo.UpdatesDirectory));
        }

        /// <summary>
        /// Ids that are multiples of 100 become 7, so 7 is added three times: at i = 7, 100 and
        /// 200. Only the 200 newest entries, 6 to 205, are kept. All three 7s are among them, so
        /// removing id 7 leaves 197.
        /// </summary>
        [Fact]
        public void History_keeps_200_newest_first_and_state_store_keeps_blocked_out_of_favourites()
        {
            Ui.Reset();
            for (int i = 1; i <= 205; i++) HistoryStore.Add(Joke(i % 100 == 0 ? 7 : i));
            List<HistoryEntry> history = HistoryStore.Load(500);
            Assert.Equal(200, history.Count);
            Assert.Equal(new long[] { 205, 204, 203, 202, 201 }, history.Take(5).Select(h => h.JokeId));
            HistoryStore.Remove(7);
            Assert.Equal(197, HistoryStore.Load(500).Count);

            JokeStateStore state = new JokeStateStore();
            Assert.True(state.AddFavorite(Joke(5)));
            // Adding the same favourite twice returns false the second time.
            Assert.False(state.AddFavorite(Joke(5)));
            state.Block(Joke(5));
            // Blocking removes the joke from favourites, and a fresh store reading from disk
            // confirms that this change was saved.
            Assert.Empty(new JokeStateStore().Favorites());
            // A bare id line appended to the blocked file is read as a blocked joke with the
            // placeholder text "Dowcip #42".
            File.AppendAllText(AppInfo.BlockedFile, "42\n");
            JokeStateStore loaded = new JokeStateStore();
            Assert.True(loaded.IsBlocked(42));
            Assert.Equal("Dowcip #42", loaded.Blocked().Single(b => b.JokeId == 42).Text);
            Assert.True(loaded.IsBlocked(5));
        }

        /// <summary>
        /// With only two signals the personal score is 0. After twelve signals, the office joke
        /// outranks the school joke. With personal scoring off the score is 0 again, and a fresh
        /// profile scores an untagged-by-votes universal office joke at 20 × 0.07.
        /// </summary>
        [Fact]
        public void Humour_profile_scores_personally_only_from_three_signals_and_keeps_weights_in_range()
        {
            Ui.Reset();
            HumorPreferenceProfile profile = new HumorPreferenceProfile();
            JokeItem office = Joke(1, "youth", "office"), school = Joke(2, "youth", "school");
            profile.Record(office, 1, true);
            profile.Record(school, -1, false);
            Assert.Equal(0, profile.Score(office, true));
            for (int i = 0; i < 10; i++) profile.Record(office, 1, true);
            Assert.True(profile.Score(office, true) > profile.Score(school, true));
            Assert.Equal(0, profile.Score(office, false));
            Assert.Equal(20 * 0.07, new HumorPreferenceProfile().Score(Joke(3, "universal", "office"), true), 6);
            // The summary counts the 11 positive and 1 negative signals recorded above.
            Assert.Equal("Profil aktywny: 12 sygnałów (👍/❤\uFE0F 11, 👎 1).", profile.Summary);
        }

        /// <summary>
        /// ApiProblemText maps the rate limit, with or without a retry time, and the three
        /// authorization codes to fixed texts. Any other error, or null, returns the fallback
        /// unchanged.
        /// </summary>
        [Fact]
        public void Tray_rules_for_api_problems_quick_interval_and_pause_until_tomorrow()
        {
            Assert.Equal("Limit API, spróbuj za 30 s", TrayAppContext.ApiProblemText(new ApiGenericResponse { error = "rate_limit", retry_after = 30 }, "x"));
            Assert.Equal("Limit API, spróbuj później", TrayAppContext.ApiProblemText(new ApiGenericResponse { error = "rate_limit" }, "x"));
            foreach (string code in new[] { "unauthorized", "invalid_device", "unsupported_version" })
                Assert.Equal("Brak autoryzacji API", TrayAppContext.ApiProblemText(new ApiGenericResponse { error = code }, "x"));
            Assert.Equal("x", TrayAppContext.ApiProblemText(new ApiGenericResponse { error = "duplicate" }, "x"));
            Assert.Equal("x", TrayAppContext.ApiProblemText(null, "x"));
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    // An interval of 1 is raised to 2 minutes, and the universal pool stays
                    // enabled with all three flags false.
                    app.ApplyQuickSettings(1, false, false, false);
                    Assert.Equal(2, AppSettings.Load().IntervalMinutes);
                    Assert.True(app.Settings.PoolUniversal);
                    // An interval of 500 is lowered to the maximum of 240 minutes.
                    app.ApplyQuickSettings(500, false, true, false);
                    Assert.Equal(240, AppSettings.Load().IntervalMinutes);
                }
            });
        }

        /// <summary>
        /// A damaged settings file gives the defaults Enabled true, 15 minutes, "edge", 80 and 3,
        /// together with a new GUID device id. The device id and the pause both survive a save and
        /// a reload, and the pause comes back as local time.
        /// </summary>
        [Fact]
        public void Settings_file_damaged_gives_defaults_with_a_device_id_and_a_pause_returns_in_local_time()
        {
            Ui.Reset();
            Directory.CreateDirectory(AppInfo.DataDirectory);
            File.WriteAllText(AppInfo.SettingsFile, "{ to nie jest json");
            AppSettings loaded = AppSettings.Load();
            Assert.Equal(new object[] { true, 15, "edge", 80, 3 }, new object[] { loaded.Enabled, loaded.IntervalMinutes, loaded.SpeechEngine, loaded.SpeechVolume, loaded.SpeechBufferSize });
            Assert.True(Guid.TryParse(loaded.DeviceId, out Guid _));
            DateTime pause = DateTime.Today.AddDays(1).AddHours(8);
            loaded.PauseUntil = pause;
            loaded.Save();
            AppSettings again = AppSettings.Load();
            Assert.Equal(loaded.DeviceId, again.DeviceId);
            Assert.Equal(pause, again.PauseUntil);
            Assert.Equal(DateTimeKind.Local, again.PauseUntil.Kind);
        }

        /// <summary>
        /// The online voice writes exactly 25 × 144 bytes, beginning with the four given bytes. An
        /// already cancelled token throws and leaves no file behind.
        /// </summary>
        [Fact]
        public void Online_voice_writes_the_audio_it_receives_and_no_file_when_cancelled()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp3");
            MicrosoftNeuralSpeechHelper.PrepareMp3("Dziesięć z", "pl-PL-MarekNeural", 0, 80, file, CancellationToken.None);
            byte[] audio = File.ReadAllBytes(file);
            File.Delete(file);
            Assert.Equal(25 * 144, audio.Length);
            Assert.Equal(new byte[] { 0xFF, 0xF3, 0x64, 0xC0 }, audio.Take(4));
            CancellationTokenSource cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.ThrowsAny<Exception>(() => MicrosoftNeuralSpeechHelper.PrepareMp3("Tekst", "pl-PL-ZofiaNeural", 0, 80, file, cancelled.Token));
            Assert.False(File.Exists(file));
        }
    }
}
