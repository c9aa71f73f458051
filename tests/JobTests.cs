/*
 * Runs each job a user meets in the tray program end to end: starting, speaking, scheduling,
 * rating, voting, reporting, adding jokes, settings, history, sharing, updating, diagnostics,
 * offline use, sleep and exit. Most tests build a TrayAppContext inside a using block, so its
 * Dispose always runs at the end even when an assertion fails. Each test then drives the forms,
 * stores and API client the way the running program joins them. Results are read back from disk
 * through AppSettings.Load, HistoryStore and the offline jokes file, so the tests check what a
 * later start would see and not only what is held in memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RenvaTo.Tests
{
    /// <summary>
    /// One short test for each job of the program, through its own classes as it joins them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// A first start must save FirstRunCompleted and show both the main window and the tray
        /// icon. A second copy of the program, started while this one holds the instance lock, must
        /// exit with code 0 within 30 s and bring the hidden window back.
        /// </summary>
        [Fact]
        public void Start_saves_settings_shows_the_window_and_a_second_start_brings_it_forward()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    MainForm main = Ui.Get<MainForm>(app, "main");
                    Assert.True(main.Visible);
                    Assert.True(Ui.Get<NotifyIcon>(app, "tray").Visible);
                    Assert.True(AppSettings.Load().FirstRunCompleted);
                    main.Hide();
                    // This process takes the lock here, so the second process launched on the next
                    // line finds it already held.
                    Assert.True(Program.TryLockInstance());
                    // UseShellExecute is false so that Process.Start launches mono directly. The
                    // assembly path is wrapped in quotes so that a path containing spaces stays a
                    // single argument.
                    using (Process second = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\"") { UseShellExecute = false }))
                    {
                        Assert.True(second.WaitForExit(30000));
                        Assert.Equal(0, second.ExitCode);
                    }
                    // The hidden window becoming visible again is the only visible sign that the
                    // second start reached this instance. The wait allows up to 5000 ms.
                    Assert.True(Ui.Until(() => main.Visible, 5000));
                    // Once the window is shown, no activation request may still be pending, so the
                    // request is consumed and does not fire a second time.
                    Assert.False(Program.ActivationRequested());
                }
            });
        }

        /// <summary>
        /// One immediate play must write a history entry, open an mp3 named after that same joke,
        /// and show the rating popup within 30 s.
        /// </summary>
        [Fact]
        public void Tell_now_reads_a_joke_through_the_online_voice_adds_it_to_history_and_shows_the_popup()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    app.PlayNext(false);
                    Assert.True(Ui.Until(() => HistoryStore.Load(1).Count == 1));
                    // The newest history entry supplies the id that ties the three effects
                    // together.
                    HistoryEntry played = HistoryStore.Load(1)[0];
                    // The expected audio name is built from that id. For example, JokeId 105 must
                    // appear in the log as joke_105_z.mp3 opened with type mpegvideo.
                    Assert.True(Ui.Until(() => Ui.MciLog.Contains("joke_" + played.JokeId + "_z.mp3\" type mpegvideo")));
                    Assert.True(Ui.Until(() => Ui.Get<JokePopupForm>(app, "popup") != null, 30000));
                }
            });
        }

        /// <summary>
        /// TrayAppContext shows the first-run form while its constructor is still running. For that
        /// reason the choices are made by a timer started beforehand, which ticks every 100 ms
        /// until the form exists.
        /// </summary>
        [Fact]
        public void First_run_saves_the_four_choices()
        {
            Ui.Run(() =>
            {
                Ui.Reset();
                System.Windows.Forms.Timer choose = new System.Windows.Forms.Timer { Interval = 100 };
                choose.Tick += delegate
                {
                    FirstRunForm form = Application.OpenForms.OfType<FirstRunForm>().FirstOrDefault();
                    // Ticks that arrive before the form is open do nothing and leave the timer
                    // running.
                    if (form == null) return;
                    // The timer is stopped before the clicks so that a later tick cannot fill in
                    // and accept the form a second time.
                    choose.Stop();
                    Ui.Get<CheckBox>(form, "youth").Checked = true;
                    Ui.Get<ComboBox>(form, "interval").SelectedItem = 30;
                    Ui.Get<RadioButton>(form, "male").Checked = true;
                    Ui.Get<CheckBox>(form, "autostart").Checked = true;
                    form.AcceptButton.PerformClick();
                };
                choose.Start();
                // The empty using block is enough here: construction runs the first-run form, and
                // disposal ends the context.
                using (TrayAppContext app = new TrayAppContext()) { }
                AppSettings saved = AppSettings.Load();
                Assert.True(saved.FirstRunCompleted);
                // Checking "youth" adds that pool after "universal", which stays enabled. Choosing
                // 30 in the interval box is saved as IntervalMinutes, and the "male" radio button
                // is saved as the pl-PL-MarekNeural voice.
                Assert.Equal(new List<string> { "universal", "youth" }, saved.EnabledPools());
                Assert.Equal(30, saved.IntervalMinutes);
                Assert.Equal("pl-PL-MarekNeural", saved.SpeechVoice);
                Assert.True(saved.Autostart);
            });
        }

        /// <summary>
        /// This test runs without a TrayAppContext. SpeechController must report speaking as soon
        /// as Speak returns and must stop reporting it on its own when the audio ends, within 15 s.
        /// </summary>
        [Fact]
        public void Reading_aloud_plays_the_online_voice_until_it_ends_and_stops_on_request()
        {
            SpeechController speech = new SpeechController();
            // The joke is built locally with id -1 and only a text, so no server data is involved.
            PreparedJoke joke = new PreparedJoke { Joke = new JokeItem { id = -1, text = "To jest test wybranego głosu." } };
            speech.Speak(joke, new AppSettings());
            Assert.True(speech.IsSpeaking());
            Assert.True(Ui.Until(() => !speech.IsSpeaking(), 15000));
            // The log must show a temp file named RenvaTo_ followed by 32 hex digits, opened under
            // an alias renvato plus digits, with result 0.
            Assert.Matches("open \"[^\"]*RenvaTo_[0-9a-f]{32}\\.mp3\" type mpegvideo alias renvato\\d+ -> 0", Ui.MciLog);
            // After playback ends, no RenvaTo_*.mp3 file is left in the temp folder, so the audio
            // file is deleted once it has been played.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "RenvaTo_*.mp3"));

            speech.Speak(joke, new AppSettings());
            // Stop must end speaking at once, without waiting for the audio to finish.
            speech.Stop();
            Assert.False(speech.IsSpeaking());
            // The Windows voice is not on this machine: nothing is read, and nothing is thrown.
            speech.Speak(joke, new AppSettings { SpeechEngine = "sapi" });
            Assert.False(speech.IsSpeaking());
        }

        /// <summary>
        /// Status text must follow a precedence of disabled, then paused, then quiet hours, then
        /// the countdown to the next joke. The checks are built around the current hour.
        /// </summary>
        [Fact]
        public void Schedule_pauses_keeps_quiet_hours_and_reports_its_state()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    int hour = DateTime.Now.Hour;
                    app.Settings.QuietEnabled = true;
                    // Quiet hours run from the current hour to the hour before it. For example, at
                    // 14:xx they run from 14 to 13, which covers the whole day, so the status
                    // shows quiet hours.
                    app.Settings.QuietFromHour = hour; app.Settings.QuietToHour = (hour + 23) % 24;
                    Assert.Equal("Godziny ciszy", app.StatusText());
                    // Now the hours run from the next hour to the current one, for example 15 to
                    // 14. The status must show the countdown, so the end hour is not itself quiet.
                    app.Settings.QuietFromHour = (hour + 1) % 24; app.Settings.QuietToHour = hour;
                    Assert.StartsWith("Następny za ", app.StatusText());
                    app.PauseOneHour();
                    // A one-hour pause shows its end time as HH:mm, one hour from now.
                    Assert.Equal("Pauza do " + DateTime.Now.AddHours(1).ToString("HH:mm"), app.StatusText());
                    app.PauseUntilTomorrow();
                    // A pause until tomorrow is saved to disk as 08:00 of the next day, so it
                    // survives a restart.
                    Assert.Equal(DateTime.Today.AddDays(1).AddHours(8), AppSettings.Load().PauseUntil);
                    Assert.Equal("Pauza do jutra, 08:00", app.StatusText());
                    // Turning jokes off must override the pause text that is still active.
                    app.Settings.Enabled = false;
                    Assert.Equal("Dowcipy wyłączone", app.StatusText());
                }
            });
        }

        /// <summary>
        /// The heart button on the popup adds the joke to favourites. The thumbs-down button
        /// removes it from favourites, blocks it, and also deletes it from history.
        /// </summary>
        [Fact]
        public void Rating_popup_adds_a_favourite_and_a_dislike_blocks_the_joke()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    JokeItem joke = new JokeItem { id = 105, text = "Babcia do wnuczka.", pool = "universal", tags = new List<string> { "family" } };
                    // Adding the joke to history first lets the final assertion prove that a
                    // dislike removes it from there.
                    HistoryStore.Add(joke);
                    Press(new JokePopupForm(joke, app), "♥");
                    Assert.Equal(105, app.Favorites().Single().JokeId);
                    Press(new JokePopupForm(joke, app), "👎");
                    Assert.Empty(app.Favorites());
                    Assert.Equal(105, app.Blocked().Single().JokeId);
                    Assert.Empty(HistoryStore.Load(10));
                }
            });
        }

        /// <summary>
        /// Shows the popup so that its buttons are live, then clicks the one button whose text
        /// matches. Single throws if no button or more than one has that text. The click must close
        /// and dispose the popup.
        /// </summary>
        private static void Press(Form popup, string button)
        {
            popup.Show();
            popup.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            Assert.True(popup.IsDisposed);
        }

        /// <summary>
        /// A vote must change the server's counts for the joke and feed the local humour profile.
        /// The counts are compared with values fetched before the vote.
        /// </summary>
        [Fact]
        public void Vote_reaches_the_server_and_the_humour_profile()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    ApiClient api = new ApiClient(app.Settings.DeviceId);
                    JokeItem joke = Find(api, 111);
                    app.Vote(joke, 1);
                    // One vote counts as one of the three signals the profile needs.
                    Assert.Equal("Profil: 1 z 3 potrzebnych sygnałów.", app.PreferenceSummary);
                    Assert.True(Ui.Until(() => Find(api, 111).up_votes == joke.up_votes + 1));
                    app.Vote(joke, -1);
                    // A second vote from the same device for the same joke replaces the first one.
                    // The down count rises by one and the up count returns to its value before
                    // voting.
                    Assert.True(Ui.Until(() => Find(api, 111).down_votes == joke.down_votes + 1 && Find(api, 111).up_votes == joke.up_votes));
                    app.ResetPreferenceProfile();
                    Assert.Equal("Profil jest pusty — oceń pierwsze dowcipy.", app.PreferenceSummary);
                }
            });
        }

        /// <summary>
        /// Asks the API for one joke of the universal pool, leaving out all the others.
        /// </summary>
        internal static JokeItem Find(ApiClient api, long id)
        {
            // Range(100, 20) gives ids 100 to 119. Leaving out all but the wanted id, for example
            // 19 ids for id 111, lets Single succeed only when the server returns exactly that
            // joke.
            List<long> others = Enumerable.Range(100, 20).Select(i => (long)i).Where(i => i != id).ToList();
            return api.GetRandomBatch(new AppSettings(), "universal", others, 200, 10).Single();
        }

        /// <summary>
        /// The send button must keep the form open until a reason is chosen, and must also keep it
        /// open when "other" is chosen with no comment. A second report of the same joke is
        /// answered as already reported.
        /// </summary>
        [Fact]
        public void Report_needs_a_reason_and_a_comment_for_other_and_is_answered_by_the_server()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                using (ReportForm form = new ReportForm())
                using (Ui.Answer(DialogResult.OK))
                {
                    form.Show();
                    Button send = form.Controls.OfType<Button>().Single(b => b.Text == "Wyślij");
                    send.PerformClick();
                    // With no reason chosen, DialogResult stays None, so the form stays open.
                    Assert.Equal(DialogResult.None, form.DialogResult);
                    Ui.Get<RadioButton>(form, "other").Checked = true;
                    send.PerformClick();
                    Assert.Equal(DialogResult.None, form.DialogResult);
                    // The comment has spaces around it, and it is still accepted.
                    Ui.Get<TextBox>(form, "comment").Text = " Nieśmieszne ";
                    send.PerformClick();
                    Assert.Equal(DialogResult.OK, form.DialogResult);
                    JokeItem joke = new JokeItem { id = 107 };
                    ApiGenericResponse first = app.Report(joke, form.ReasonCode, form.CommentText);
                    Assert.True(first.ok);
                    Assert.False(first.already_reported);
                    Assert.True(app.Report(joke, form.ReasonCode, form.CommentText).already_reported);
                }
            });
        }

        /// <summary>
        /// The add button must stay disabled for text that is too short, even when rights are
        /// confirmed. The server then rejects duplicates, short texts and missing rights
        /// confirmation, each with its own answer.
        /// </summary>
        [Fact]
        public void Add_joke_checks_length_and_rights_and_the_server_answers()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                using (AddJokeForm form = new AddJokeForm(app))
                {
                    Button add = Ui.Get<Button>(form, "add");
                    Ui.Get<TextBox>(form, "text").Text = "Za krótki";
                    Ui.Get<CheckBox>(form, "rights").Checked = true;
                    Assert.False(add.Enabled);
                    // A new Guid makes the text unique on every run, so the first AddJoke is never
                    // a duplicate left over from an earlier run.
                    string text = "Nowy dowcip " + Guid.NewGuid().ToString("N");
                    Ui.Get<TextBox>(form, "text").Text = text;
                    Assert.True(add.Enabled);
                    Assert.True(app.AddJoke(text, "Autor", true).ok);
                    // Upper case and spaces at either end still count as a duplicate, so the
                    // server compares the text after trimming it and ignoring case.
                    Assert.Equal("duplicate", app.AddJoke("  " + text.ToUpperInvariant() + " ", "", true).error);
                    ApiGenericResponse tooShort = app.AddJoke("Krótki", "", true);
                    Assert.False(tooShort.ok);
                    Assert.False(string.IsNullOrEmpty(tooShort.message));
                    // Adding "!" makes the text different, so the missing rights confirmation, and
                    // not a duplicate, is what the server rejects.
                    Assert.Equal("rights_confirmation_required", app.AddJoke(text + "!", "", false).error);
                }
            });
        }

        /// <summary>
        /// After new pool and tag choices, the offline stock on disk must be rebuilt under a new
        /// key. It must then hold at least 4 jokes, and only ones that match the choices.
        /// </summary>
        [Fact]
        public void Jokes_page_choice_refills_the_stock_for_the_new_pools()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                using (Ui.Answer(DialogResult.No))
                {
                    app.ApplyJokePreferences(false, true, true, false, false, true, false, false, false, false, false);
                    Assert.Equal(new List<string> { "youth" }, app.Settings.EnabledPools());
                    Assert.Equal(new List<string> { "internet_games" }, AppSettings.Load().ExcludedTags());
                    // The key in the file joins the language, the pools and the excluded tags, so
                    // any change of choice produces a different key.
                    Assert.True(Ui.Until(() => File.ReadAllText(AppInfo.OfflineJokesFile).Contains("\"key\":\"pl|youth|internet_games\"") && Stock().Count >= 4, 30000));
                    Assert.All(Stock(), j => Assert.Equal("youth", j.pool));
                    Assert.All(Stock(), j => Assert.DoesNotContain("internet_games", j.tags));
                }
            });
        }

        /// <summary>
        /// Reads the offline file directly with JavaScriptSerializer instead of going through
        /// OfflineJokeCache, so the assertions see exactly what is on disk.
        /// </summary>
        internal static List<JokeItem> Stock()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<OfflineCacheData>(File.ReadAllText(AppInfo.OfflineJokesFile)).jokes;
        }

        /// <summary>
        /// Saving the settings page must persist every field. Turning autostart on must write the
        /// quoted executable path under the current user's Run key, and turning it off must remove
        /// that value.
        /// </summary>
        [Fact]
        public void Settings_page_saves_all_settings_and_autostart_writes_the_run_key()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    MainForm main = Ui.Get<MainForm>(app, "main");
                    // Page index 2 is the settings page, where the named controls below live.
                    main.Navigate(2);
                    Ui.Get<CheckBox>(main, "autostart").Checked = true;
                    Ui.Get<ComboBox>(main, "interval").SelectedItem = 60;
                    Ui.Get<RadioButton>(main, "sapi").Checked = true;
                    Ui.Get<NumericUpDown>(main, "volume").Value = 40;
                    Ui.Call(main, "SaveSettings", null, EventArgs.Empty);
                    AppSettings saved = AppSettings.Load();
                    // The four saved values are compared together, so a mismatch shows all of them
                    // at once.
                    Assert.Equal(new object[] { true, 60, "sapi", 40 }, new object[] { saved.Autostart, saved.IntervalMinutes, saved.SpeechEngine, saved.SpeechVolume });
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", RunValue());
                    Ui.Get<CheckBox>(main, "autostart").Checked = false;
                    Ui.Call(main, "SaveSettings", null, EventArgs.Empty);
                    Assert.Null(RunValue());
                    using (SettingsForm form = new SettingsForm(saved))
                    {
                        Ui.Get<RadioButton>(form, "male").Checked = true;
                        Ui.Call(form, "Save", null, EventArgs.Empty);
                        // In SettingsForm, picking the male voice changes SpeechVoice but keeps
                        // the engine chosen earlier.
                        Assert.Equal(new[] { "sapi", "pl-PL-MarekNeural" }, new[] { form.Result.SpeechEngine, form.Result.SpeechVoice });
                    }
                }
            });
        }

        /// <summary>
        /// Returns null both when the Run key is missing and when it has no value for this program.
        /// </summary>
        private static object RunValue()
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return key == null ? null : key.GetValue("RenvaTo");
        }

        /// <summary>
        /// The history page must leave blocked jokes out of the recent list, replay a selection,
        /// remove a favourite and restore a blocked joke.
        /// </summary>
        [Fact]
        public void History_page_lists_recent_favourite_and_blocked_jokes_and_acts_on_them()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    // The disliked joke is added first, so the kept one is the newest entry. Only
                    // the kept one may remain listed after the dislike.
                    JokeItem kept = new JokeItem { id = 108, text = "Kalendarz.", pool = "universal" }, disliked = new JokeItem { id = 109, text = "Dwa zera.", pool = "universal" };
                    HistoryStore.Add(disliked);
                    HistoryStore.Add(kept);
                    app.AddFavorite(kept);
                    app.Dislike(disliked);
                    MainForm main = Ui.Get<MainForm>(app, "main");
                    main.Navigate(3);
                    ListBox list = Ui.Get<ListBox>(main, "historyList");
                    Assert.Single(list.Items);
                    Assert.EndsWith("Kalendarz.", (string)list.Items[0]);
                    // Replaying the selected entry must start the app's speech controller.
                    Ui.Call(main, "ReplayHistorySelected");
                    Assert.True(Ui.Get<SpeechController>(app, "speech").IsSpeaking());
                    Ui.Call(main, "SetHistoryMode", 1);
                    // Mode 1 is favourites. After the only favourite is removed, the list shows a
                    // single placeholder line.
                    Ui.Call(main, "RemoveFavoriteSelected");
                    Assert.Empty(app.Favorites());
                    Assert.Equal("Nie masz jeszcze ulubionych dowcipów.", list.Items[0]);
                    Ui.Call(main, "SetHistoryMode", 2);
                    // Mode 2 is blocked jokes. Restoring one is confirmed with Yes, and the
                    // confirmed joke is unblocked.
                    using (Ui.Answer(DialogResult.Yes)) Ui.Call(main, "RestoreBlockedSelected");
                    Assert.Empty(app.Blocked());
                }
            });
        }

        /// <summary>
        /// The clipboard is first filled with other text, so the assertion proves that ShareJoke
        /// replaced it.
        /// </summary>
        [Fact]
        public void Share_falls_back_to_copying_the_joke_with_its_signature()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    Clipboard.SetText("inne");
                    app.ShareJoke("Ślimak w sklepie.");
                    // Sharing falls back to copying the joke with a blank line (CRLF twice) and a
                    // signature after it.
                    Assert.Equal("Ślimak w sklepie.\r\n\r\nUdostępniono z WO Dowcipy", Clipboard.GetText());
                    app.CopyJoke("Kot na pustyni.");
                    // Only the start of the copied text is checked, so whatever CopyJoke appends
                    // after it is not pinned down.
                    Assert.StartsWith("Kot na pustyni.", Clipboard.GetText());
                }
            });
        }

        /// <summary>
        /// Clearing the updates folder first stops a package left by an earlier run from satisfying
        /// the test.
        /// </summary>
        [Fact]
        public void Update_is_found_downloaded_verified_and_its_installer_started_before_exit()
        {
            Ui.Run(() =>
            {
                foreach (string file in Directory.Exists(AppInfo.UpdatesDirectory) ? Directory.GetFiles(AppInfo.UpdatesDirectory) : new string[0]) File.Delete(file);
                using (TrayAppContext app = Ui.NewApp())
                using (Ui.Answer(DialogResult.Yes))
                {
                    // The update check runs on its own after start. The menu text must name
                    // version 0.1.20 before a download is asked for.
                    Assert.True(Ui.Until(() => app.UpdateActionText == "Zainstaluj 0.1.20"));
                    app.CheckOrDownloadUpdate();
                    // After the download, with the question answered Yes, the app must dispose
                    // itself to let the installer run.
                    Assert.True(Ui.Until(() => Ui.Get<bool>(app, "disposed")));
                    string log = Path.Combine(AppInfo.UpdatesDirectory, "installer.log");
                    // The installer's log must record the version and the /S argument it was
                    // started with.
                    Assert.True(Ui.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("version 0.1.20 args /S")));
                }
            });
        }

        /// <summary>
        /// The connection test finishes later, so the summary is awaited until it contains the
        /// backend line, and only then is the status line checked.
        /// </summary>
        [Fact]
        public void Diagnostics_api_test_reports_the_server_healthy()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    app.TestApiConnection();
                    Assert.True(Ui.Until(() => app.DiagnosticsSummary().Contains("backend: stub-1.0")));
                    Assert.Contains("Połączenie API: działa prawidłowo", app.DiagnosticsSummary());
                }
            });
        }

        [Fact]
        public void Offline_a_joke_comes_from_the_stock_on_disk_when_the_api_refuses()
        {
            Ui.Reset();
            // The disk stock is seeded with one joke, 112, under the default settings' key.
            new OfflineJokeCache(new AppSettings()).AddRange(new[] { new JokeItem { id = 112, text = "Pomidor u lekarza.", pool = "universal" } });
            AppSettings settings = new AppSettings { DeviceId = "" };
            // An empty device id is refused by the API, as the rule tests show with 401
            // invalid_device. FetchOneNow must then fall back to the stock and flag both a
            // connection problem and an authorization problem.
            using (JokeBuffer buffer = new JokeBuffer(new ApiClient(""), new RecentTracker(), new JokeStateStore(), new HumorPreferenceProfile(), settings))
            {
                Assert.Equal(112, buffer.FetchOneNow().Joke.id);
                Assert.True(buffer.ConnectionProblem);
                Assert.True(buffer.AuthorizationProblem);
                Assert.Equal("API odrzuciło autoryzację aplikacji", buffer.LastErrorText);
            }
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                using (Ui.Answer(DialogResult.OK))
                {
                    // With no stock either, a failed scheduled fetch waits a whole interval.
                    Ui.Call(Ui.Get<JokeBuffer>(app, "buffer"), "MarkNetworkFailure", new ApiRequestException("x", 403, "unsupported_version", 0, null));
                    // Marking the next joke as due now makes the next TimerTick try a fetch.
                    Ui.Set(app, "nextDue", DateTime.Now);
                    Ui.Call(app, "TimerTick", null, EventArgs.Empty);
                    Assert.True(Ui.Until(() => !Ui.Get<bool>(app, "fetching")));
                    // nextDue lying in the future after the failed fetch shows that the schedule
                    // moved on rather than retrying at once.
                    Assert.True(Ui.Get<DateTime>(app, "nextDue") > DateTime.Now);
                }
            });
        }

        /// <summary>
        /// Suspend must stop the timer. The first tick after a long gap must restart it, clear the
        /// suspended state, and drop a pause that expired meanwhile.
        /// </summary>
        [Fact]
        public void Sleep_stops_the_schedule_and_waking_after_a_long_gap_resumes_it()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    Timer timer = Ui.Get<Timer>(app, "timer");
                    Ui.Call(app, "SystemPowerModeChanged", null, new Microsoft.Win32.PowerModeChangedEventArgs(Microsoft.Win32.PowerModes.Suspend));
                    Assert.True(Ui.Until(() => !timer.Enabled));
                    // This pause ended a minute ago, so the wake-up tick must clear it.
                    app.Settings.PauseUntil = DateTime.Now.AddMinutes(-1);
                    // Setting the last tick five minutes back makes this tick look like the first
                    // one after a long sleep.
                    Ui.Set(app, "lastTimerTickUtc", DateTime.UtcNow.AddMinutes(-5));
                    Ui.Call(app, "TimerTick", null, EventArgs.Empty);
                    Assert.True(timer.Enabled);
                    Assert.False(Ui.Get<bool>(app, "suspended"));
                    // The expired pause is saved back to disk as DateTime.MinValue.
                    Assert.Equal(DateTime.MinValue, AppSettings.Load().PauseUntil);
                }
            });
        }

        /// <summary>
        /// The exit item is found by its menu text. Clicking it must hide the tray icon and dispose
        /// the app before the using block disposes it a second time, which the test therefore
        /// requires to be harmless.
        /// </summary>
        [Fact]
        public void Exit_from_the_tray_menu_removes_the_icon_and_ends()
        {
            Ui.Run(() =>
            {
                using (TrayAppContext app = Ui.NewApp())
                {
                    NotifyIcon tray = Ui.Get<NotifyIcon>(app, "tray");
                    ToolStripItem exit = tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Zakończ");
                    exit.PerformClick();
                    Assert.False(tray.Visible);
                    Assert.True(Ui.Get<bool>(app, "disposed"));
                }
            });
        }
    }
}
