/*
 * Runs a tray application that speaks jokes on a schedule and handles the feedback, settings,
 * update and diagnostic actions around them. A one-second timer compares the clock with nextDue
 * and calls PlayNext, which takes a joke from the buffer or fetches one on the thread pool.
 * PlayPrepared then speaks it, and ShowFeedbackAfterSpeech opens a popup once the speech ends.
 * Voting, update checks, downloads and the API test run on pool threads and come back to the UI
 * thread through SafeUi. Every new playback, pause or suspend increments playbackGeneration, and
 * each background wait compares the value it captured so it can drop results that are out of date.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RenvaTo {
    /// <summary>
    /// The message loop this context drives keeps running after windows close, until ExitApp calls
    /// ExitThread.
    /// </summary>
    internal sealed class TrayAppContext : ApplicationContext
    {
        private readonly ApiClient api;
        private readonly AppUpdateService updateService;
        private readonly RecentTracker recent;
        private readonly JokeStateStore jokeState;
        private readonly HumorPreferenceProfile preferenceProfile;
        /// <summary>
        /// ApplySettings and ApplyQuickSettings replace this with a clone, so objects given the
        /// earlier instance are pointed at the new one through buffer.Configure. Pool threads read
        /// whichever instance is current when they run.
        /// </summary>
        private AppSettings settings;
        /// <summary>
        /// Built from the API client, the tracker, the state store, the profile and the first
        /// settings instance. Its Changed event is routed through SafeUi in the constructor so that
        /// UI updates run on the UI thread.
        /// </summary>
        private readonly JokeBuffer buffer;
        private readonly SpeechController speech = new SpeechController();
        private readonly NotifyIcon tray;
        private readonly System.Windows.Forms.Timer timer;
        private MainForm main;
        private JokePopupForm popup;
        private SilentConfirmationForm confirmation;
        /// <summary>
        /// Local time at which the next automatic joke is due. ResetSchedule and SetPause set it,
        /// and TimerTick compares it with DateTime.Now.
        /// </summary>
        private DateTime nextDue;
        /// <summary>
        /// True while a fetch started by PlayNext is in progress. It is cleared on the UI thread
        /// inside the marshalled callback, which blocks both manual and timer re-entry until then.
        /// </summary>
        private volatile bool fetching;
        /// <summary>
        /// This flag and the two update flags are set on the UI thread and cleared on pool threads.
        /// Each one stops a second run of its operation while one is still active.
        /// </summary>
        private volatile bool apiTestRunning;
        private volatile bool updateCheckRunning;
        private volatile bool updateDownloadRunning;
        private AppUpdateInfo availableUpdate;
        /// <summary>
        /// Set when a Suspend power event arrives and cleared in HandleResume. While it is set,
        /// TimerTick returns before any scheduling work.
        /// </summary>
        private volatile bool suspended;
        /// <summary>
        /// Set by ExitApp and Dispose, so a resume that was queued through SafeUi after exit does
        /// nothing.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Incremented only through Interlocked. Fetch callbacks and feedback waits capture it and
        /// give up when it has changed.
        /// </summary>
        private int playbackGeneration;
        private string backendVersion = "nie sprawdzono";
        private string manualApiStatus = "nie sprawdzono";
        /// <summary>
        /// UpdateSummaryText compares this value with the exact literals written in
        /// CheckForUpdates, so both places must change together.
        /// </summary>
        private string updateStatus = "nie sprawdzono";
        /// <summary>
        /// When more than two minutes pass between one-second ticks, TimerTick treats the gap as a
        /// resume even if no power event arrived.
        /// </summary>
        private DateTime lastTimerTickUtc = DateTime.UtcNow;
        /// <summary>
        /// Settings are saved right after loading, which writes the loaded values back.
        /// availableUpdate is read before BuildTrayMenu so the menu can include the update item.
        /// The timer starts and ResetSchedule runs before RunFirstStart, and the modal first-run
        /// dialog pumps messages, so ticks during that dialog already work against a valid nextDue.
        /// CheckForUpdates(false) runs last and may only reuse cached information.
        /// </summary>
        public TrayAppContext(){settings=AppSettings.Load();settings.Save();StartupHelper.Apply(settings.Autostart);api=new ApiClient(settings.DeviceId);updateService=new AppUpdateService();availableUpdate=updateService.Available;if(availableUpdate!=null){updateStatus="dostępna wersja " + availableUpdate.version;}recent=new RecentTracker();jokeState=new JokeStateStore();preferenceProfile=new HumorPreferenceProfile();buffer=new JokeBuffer(api,recent,jokeState,preferenceProfile,settings);buffer.Changed+=(a,b)=>SafeUi(new MethodInvoker(UpdateUi));tray=new NotifyIcon();tray.Icon=BrandAssets.AppIcon();tray.Text="WO Dowcipy";tray.Visible=true;tray.DoubleClick+=(a,b)=>ShowMain();BuildTrayMenu();timer=new System.Windows.Forms.Timer();timer.Interval=1000;timer.Tick+=TimerTick;timer.Start();Microsoft.Win32.SystemEvents.PowerModeChanged+=SystemPowerModeChanged;ResetSchedule();RunFirstStart();ShowMain();CheckForUpdates(false);}
        /// <summary>
        /// When the dialog has no Result, a clone of the current settings is used instead.
        /// FirstRunCompleted is set in both cases, so the dialog appears only once. ApplySettings
        /// then saves and reconfigures everything.
        /// </summary>
        private void RunFirstStart(){if(settings.FirstRunCompleted)return;using(FirstRunForm form=new FirstRunForm(settings)){form.ShowDialog();AppSettings result=form.Result??settings.Clone();result.FirstRunCompleted=true;ApplySettings(result);}}
        /// <summary>
        /// The menu is rebuilt from scratch, so check states and the update entry reflect settings
        /// at build time. Callers therefore rebuild it after pause expiry, update checks and
        /// ApplySettings. Switching jokes on through the checkbox also clears any pause. The
        /// previous menu is disposed only after the new one is attached.
        /// </summary>
        private void BuildTrayMenu(){var menu=new ContextMenuStrip();menu.Items.Add("😂 Opowiedz teraz",null,(a,b)=>PlayNext(false));menu.Items.Add("⏭ Następny",null,(a,b)=>PlayNext(true));menu.Items.Add(new ToolStripSeparator());var enabled=new ToolStripMenuItem("▶ Dowcipy włączone");enabled.Checked=settings.Enabled;enabled.CheckOnClick=true;enabled.CheckedChanged+=(a,b)=>{settings.Enabled=enabled.Checked;if(settings.Enabled)settings.PauseUntil=DateTime.MinValue;settings.Save();buffer.Configure(settings);ResetSchedule();if(main!=null&&!main.IsDisposed)main.SyncFromSettings(settings);UpdateUi();};menu.Items.Add(enabled);menu.Items.Add("⏸ Pauza 1 godzinę",null,(a,b)=>PauseOneHour());menu.Items.Add("🌙 Pauza do jutra",null,(a,b)=>PauseUntilTomorrow());var notifications=new ToolStripMenuItem("🔕 Powiadomienie po dowcipie");notifications.Checked=settings.NotificationsEnabled;notifications.CheckOnClick=true;notifications.CheckedChanged+=(a,b)=>{settings.NotificationsEnabled=notifications.Checked;settings.Save();if(!settings.NotificationsEnabled&&popup!=null&&!popup.IsDisposed)popup.Close();if(main!=null&&!main.IsDisposed)main.SyncFromSettings(settings);};menu.Items.Add(notifications);menu.Items.Add(new ToolStripSeparator());menu.Items.Add("⚙ Otwórz WO Dowcipy",null,(a,b)=>ShowMain(0));menu.Items.Add("Historia",null,(a,b)=>ShowMain(3));menu.Items.Add("Dodaj dowcip",null,(a,b)=>ShowAdd());menu.Items.Add("O programie",null,(a,b)=>ShowAbout());if(availableUpdate!=null){menu.Items.Add("⬇ Aktualizacja " + availableUpdate.version,null,(a,b)=>DownloadAvailableUpdate());}menu.Items.Add(new ToolStripSeparator());menu.Items.Add("Zakończ",null,(a,b)=>ExitApp());var old=tray.ContextMenuStrip;tray.ContextMenuStrip=menu;if(old!=null)old.Dispose();}
        /// <summary>
        /// Steps run in this order: activation request, resume detection, the suspended guard,
        /// pause expiry with a menu rebuild, a per-second status refresh, then the gates for
        /// disabled, fetching, paused and quiet hours. Quiet hours leave nextDue unchanged. For
        /// example, if a joke was due at 23:10 during quiet hours ending at 7, it plays on the
        /// first tick at 07:00.
        /// </summary>
        private void TimerTick(object sender,EventArgs e){DateTime now=DateTime.UtcNow;bool resumedSinceLastTick=(now-lastTimerTickUtc>TimeSpan.FromMinutes(2));lastTimerTickUtc=now;if(Program.ActivationRequested())ShowMain(0);if(resumedSinceLastTick)HandleResume();if(suspended)return;if(settings.PauseUntil!=DateTime.MinValue&&settings.PauseUntil<=DateTime.Now){settings.PauseUntil=DateTime.MinValue;settings.Save();BuildTrayMenu();}UpdateUi();if(!settings.Enabled||fetching)return;if(IsPausedNow())return;if(IsQuietNow())return;if(DateTime.Now>=nextDue)PlayNext(false);}
        /// <summary>
        /// The generation bump invalidates pending feedback popups and fetch results. Speech is
        /// stopped directly, while timer and form calls are marshalled through SafeUi because they
        /// touch UI objects. Resume work is likewise posted to the UI thread.
        /// </summary>
        private void SystemPowerModeChanged(object sender,PowerModeChangedEventArgs e){if(e.Mode==PowerModes.Suspend){suspended=true;Interlocked.Increment(ref playbackGeneration);try{speech.Stop();}catch{}SafeUi(new MethodInvoker(delegate(){try{timer.Stop();}catch{}if(popup!=null&&!popup.IsDisposed)popup.Close();if(confirmation!=null&&!confirmation.IsDisposed)confirmation.Close();}));AppLog.Write("Komputer został uśpiony.");}else if(e.Mode==PowerModes.Resume){SafeUi(new MethodInvoker(HandleResume));}}
        /// <summary>
        /// Resetting lastTimerTickUtc keeps the next tick from treating the same gap as a second
        /// resume. Rescheduling from the current time means time spent asleep does not trigger an
        /// immediate joke. The timer stopped on suspend is restarted here.
        /// </summary>
        private void HandleResume(){if(disposed)return;suspended=false;lastTimerTickUtc=DateTime.UtcNow;if(settings.PauseUntil!=DateTime.MinValue&&settings.PauseUntil<=DateTime.Now){settings.PauseUntil=DateTime.MinValue;settings.Save();}buffer.NotifyResume();ResetSchedule();timer.Start();BuildTrayMenu();UpdateUi();AppLog.Write("Wznowiono działanie po uśpieniu lub dłuższej przerwie.");}
        /// <summary>
        /// Quiet hours are whole hours in the range [from, to). Equal bounds mean quiet all day.
        /// With from 9 and to 17, hours 9 through 16 are quiet. With from 22 and to 7, the window
        /// wraps: hour 23 and hour 6 are quiet, hour 7 is not.
        /// </summary>
        private bool IsQuietNow(){if(!settings.QuietEnabled)return false;int hour=DateTime.Now.Hour;if(settings.QuietFromHour==settings.QuietToHour)return true;if(settings.QuietFromHour<settings.QuietToHour)return hour>=settings.QuietFromHour&&hour<settings.QuietToHour;return hour>=settings.QuietFromHour||hour<settings.QuietToHour;}
        /// <summary>
        /// DateTime.MinValue, meaning no pause, is never later than now, so it reads as not paused.
        /// </summary>
        private bool IsPausedNow(){return settings.PauseUntil>DateTime.Now;}
        /// <summary>
        /// nextDue is set to the pause end, so the first joke after the pause is due as soon as it
        /// ends. The generation bump also discards any fetch result or popup still in flight.
        /// </summary>
        private void SetPause(DateTime until){settings.PauseUntil=until;settings.Save();nextDue=until;Interlocked.Increment(ref playbackGeneration);speech.Stop();if(popup!=null&&!popup.IsDisposed)popup.Close();UpdateUi();}
        /// <summary>
        /// The playbackGeneration bump and speech.Stop come before anything else, so the old joke's
        /// popup never shows for the new one. A buffered joke plays at once. Otherwise one fetch
        /// runs on the pool, and the fetching flag both blocks re-entry and stops the timer from
        /// starting a second fetch. A joke that arrives after a newer playback, a pause, a suspend
        /// or disabling is not played, and a failed fetch restarts the interval.
        /// </summary>
        public void PlayNext(bool skipped){if(fetching)return;Interlocked.Increment(ref playbackGeneration);speech.Stop();if(popup!=null&&!popup.IsDisposed)popup.Close();PreparedJoke p;if(buffer.TryTake(out p)){PlayPrepared(p);return;}fetching=true;UpdateUi();int generation=playbackGeneration;bool enabled=settings.Enabled;ThreadPool.QueueUserWorkItem(delegate(object state){PreparedJoke prepared=null;Exception error=null;try{prepared=buffer.FetchOneNow();}catch(Exception ex){error=ex;}SafeUi(new MethodInvoker(()=>{fetching=false;if(prepared!=null){if(generation==playbackGeneration&&(settings.Enabled||!enabled))PlayPrepared(prepared);}else{ResetSchedule();if(error!=null)AppLog.Exception("Pobranie dowcipu",error);MessageBox.Show(buffer.AuthorizationProblem?"API nie rozpoznało tej wersji aplikacji. Sprawdź, czy używasz najnowszej wersji WO Dowcipy.":buffer.RateLimited?("Osiągnięto chwilowy limit API. Spróbuj ponownie za około "+Math.Max(1,buffer.RetryAfterSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture)+" s."):"Nie udało się pobrać dowcipu. Sprawdź połączenie z internetem i spróbuj ponownie.","WO Dowcipy",MessageBoxButtons.OK,MessageBoxIcon.Warning);}UpdateUi();}));});}
        /// <summary>
        /// A blocked joke returns before ResetSchedule, so when nextDue is already past, the next
        /// tick tries another joke. The joke is recorded as played, recent and in history before it
        /// is spoken. The listen report is fire-and-forget, and its failures are only logged. When
        /// the buffer reports a connection problem and there is no MP3 file, a settings clone with
        /// SpeechEngine "sapi" is used, so the stored settings stay unchanged.
        /// </summary>
        private void PlayPrepared(PreparedJoke p){if(p==null||p.Joke==null)return;if(jokeState.IsBlocked(p.Joke.id))return;buffer.MarkPlayed(p.Joke.id);recent.Add(p.Joke.id);HistoryStore.Add(p.Joke);ResetSchedule();ThreadPool.QueueUserWorkItem(delegate(object state){try{ApiGenericResponse r=api.Listen(p.Joke.id);if(r!=null&&!r.ok)AppLog.Write("Odsłuch: "+(r.error??"nieznany błąd"));}catch(Exception ex){AppLog.Exception("Odsłuch",ex);}});int generation=playbackGeneration;AppSettings playbackSettings=settings;if(buffer.ConnectionProblem&&String.IsNullOrEmpty(p.Mp3File)){playbackSettings=settings.Clone();playbackSettings.SpeechEngine="sapi";}speech.Speak(p,playbackSettings);ShowFeedbackAfterSpeech(p.Joke,generation);UpdateUi();}
        /// <summary>
        /// Only +1 and -1 are accepted. The local profile records the vote before the network call,
        /// so it keeps the vote whatever the server answers. Success and failure messages appear
        /// only when notifications are enabled, and they are marshalled from the pool thread
        /// through SafeUi.
        /// </summary>
        public void Vote(JokeItem joke,int vote){if(joke==null||(vote!=1 && vote!=-1))return;preferenceProfile.Record(joke,vote,false);if(main!=null&&!main.IsDisposed)main.RefreshPersonalizationSummary();ThreadPool.QueueUserWorkItem(delegate(object state){try{ApiGenericResponse result=api.Vote(joke.id,vote,settings.DeviceId);if(result!=null&&result.ok){if(settings.NotificationsEnabled)SafeUi(new MethodInvoker(()=>ShowSilentConfirmation(vote>0?"👍 Zapisano ocenę":"👎 Zapisano ocenę")));}else{AppLog.Write("Głos: "+(result!=null?(result.error??"nieznany błąd"):"brak odpowiedzi"));if(settings.NotificationsEnabled)SafeUi(new MethodInvoker(()=>ShowSilentWarning(ApiProblemText(result,"Profil zapamiętał ocenę, ale ranking jej nie przyjął"))));}}catch(Exception ex){AppLog.Exception("Głos",ex);if(settings.NotificationsEnabled)SafeUi(new MethodInvoker(()=>ShowSilentWarning("Profil zapamiętał ocenę, ale nie wysłano jej do rankingu")));}});}
        /// <summary>
        /// The profile is updated only when the joke is newly added, so favoriting it twice does
        /// not count twice. Both view refreshes run even when it was already a favorite.
        /// </summary>
        public void AddFavorite(JokeItem joke){if(joke==null)return;bool added=jokeState.AddFavorite(joke);if(added)preferenceProfile.Record(joke,1,true);if(main!=null&&!main.IsDisposed)main.RefreshHistoryView();if(main!=null&&!main.IsDisposed)main.RefreshPersonalizationSummary();if(settings.NotificationsEnabled)ShowSilentConfirmation(added?"❤️ Dodano do ulubionych":"❤️ Ten dowcip jest już w ulubionych");}
        public void CopyJoke(string jokeText){if(JokeSharing.CopyToClipboard(jokeText)){ShowSilentConfirmation("📋 Dowcip skopiowano");}else{MessageBox.Show("Nie udało się skopiować dowcipu do schowka.","WO Dowcipy",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
        /// <summary>
        /// MainForm is created when needed so the share panel has a window handle to attach to.
        /// Reading Handle creates it even if the form is never shown. The fallback order is share
        /// panel, then clipboard, then an error box.
        /// </summary>
        public void ShareJoke(string jokeText){if(main==null||main.IsDisposed)main=new MainForm(this);if(JokeSharing.TryShowWindowsShare(main.Handle,jokeText))return;if(JokeSharing.CopyToClipboard(jokeText)){ShowSilentWarning("Panel Windows niedostępny. Dowcip skopiowano");}else{MessageBox.Show("Nie udało się otworzyć panelu udostępniania ani skopiować dowcipu.","WO Dowcipy",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
        private void ShowSilentConfirmation(string text){ShowSilentMessage(text,true);}
        private void ShowSilentWarning(string text){ShowSilentMessage(text,false);}
        /// <summary>
        /// Only one confirmation is visible at a time. The FormClosed handler clears the field only
        /// while it still refers to this form, so an older form that closes later cannot null out a
        /// newer one.
        /// </summary>
        private void ShowSilentMessage(string text,bool success){if(confirmation!=null&&!confirmation.IsDisposed)confirmation.Close();SilentConfirmationForm current=new SilentConfirmationForm(text,success);confirmation=current;current.FormClosed+=(a,b)=>{if(ReferenceEquals(confirmation,current))confirmation=null;};current.Show();}
        /// <summary>
        /// Maps API error codes to short messages. For example, rate_limit with retry_after 30
        /// gives the "za 30 s" text, and a retry_after of 0 or less gives the generic later-retry
        /// text. The three authorization codes share one message. A null response or any other code
        /// returns the fallback.
        /// </summary>
        public static string ApiProblemText(ApiGenericResponse response,string fallback){if(response==null)return fallback;if(response.error=="rate_limit"){if(response.retry_after<=0)return "Limit API, spróbuj później";return "Limit API, spróbuj za "+response.retry_after.ToString(System.Globalization.CultureInfo.InvariantCulture)+" s";}if(response.error=="unauthorized"||response.error=="invalid_device"||response.error=="unsupported_version")return "Brak autoryzacji API";return fallback;}
        /// <summary>
        /// The joke is blocked before it is removed from history and the buffer. Vote(-1) then
        /// updates the profile and sends the vote.
        /// </summary>
        public void Dislike(JokeItem joke){if(joke==null)return;jokeState.Block(joke);HistoryStore.Remove(joke.id);buffer.RemoveJoke(joke.id);if(main!=null&&!main.IsDisposed)main.RefreshHistoryView();Vote(joke,-1);}
        public List<HistoryEntry> Favorites(){return jokeState.Favorites();} public List<HistoryEntry> Blocked(){return jokeState.Blocked();}
        public string PreferenceSummary{get{return preferenceProfile.Summary;}}
        public void ResetPreferenceProfile(){preferenceProfile.Reset();buffer.Configure(settings);if(main!=null&&!main.IsDisposed)main.RefreshPersonalizationSummary();ShowSilentConfirmation("Profil humoru został wyzerowany");}
        public bool RemoveFavorite(long jokeId){bool removed=jokeState.RemoveFavorite(jokeId);if(removed&&main!=null&&!main.IsDisposed)main.RefreshHistoryView();return removed;}
        /// <summary>
        /// Returns false with no side effects when the joke was not blocked.
        /// </summary>
        public bool RestoreBlocked(long jokeId){if(!jokeState.Unblock(jokeId))return false;buffer.NotifyJokeRestored();if(main!=null&&!main.IsDisposed)main.RefreshHistoryView();ShowSilentConfirmation("↩ Dowcip może znów się pojawić");return true;}
        /// <summary>
        /// Runs synchronously on the caller's thread. A null joke returns a failure response
        /// without calling the API.
        /// </summary>
        public ApiGenericResponse Report(JokeItem joke,string reason,string comment){if(joke==null)return new ApiGenericResponse{ok=false};return api.Report(joke.id,settings.DeviceId,reason,comment);}
        /// <summary>
        /// The popup is closed before the modal dialog opens. The report is sent on the UI thread
        /// after the dialog returns OK. A null or failed response is shown through ApiProblemText.
        /// </summary>
        public void ShowReport(JokeItem joke){if(joke==null)return;if(popup!=null&&!popup.IsDisposed)popup.Close();popup=null;using(ReportForm form=new ReportForm()){if(form.ShowDialog()!=DialogResult.OK)return;try{ApiGenericResponse response=Report(joke,form.ReasonCode,form.CommentText);if(response!=null&&response.ok)ShowSilentConfirmation(response.already_reported?"To zgłoszenie było już zapisane":"Dziękujemy za zgłoszenie");else MessageBox.Show(ApiProblemText(response,"Nie udało się wysłać zgłoszenia."),"WO Dowcipy",MessageBoxButtons.OK,MessageBoxIcon.Warning);}catch(Exception ex){AppLog.Exception("Zgłoszenie",ex);MessageBox.Show("Nie udało się wysłać zgłoszenia.","WO Dowcipy",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}}
        /// <summary>
        /// Synchronous call on the caller's thread.
        /// </summary>
        public ApiGenericResponse AddJoke(string text,string nick,bool rightsConfirmed){return api.Add(text,nick,settings.DeviceId,rightsConfirmed,"2026-08-23");}
        /// <summary>
        /// Rebuilds a joke from the history entry with empty tags, language "pl" and no MP3 file.
        /// It skips the buffer, the schedule and the history write, but it does bump the
        /// generation, as a new playback does.
        /// </summary>
        public void ReplayHistory(HistoryEntry h){if(h==null)return;JokeItem j=new JokeItem{id=h.JokeId,text=h.Text,pool=h.Pool,language="pl",tags=new List<string>()};PreparedJoke p=new PreparedJoke{Joke=j,Mp3File=null};Interlocked.Increment(ref playbackGeneration);int generation=playbackGeneration;speech.Stop();if(popup!=null&&!popup.IsDisposed)popup.Close();speech.Speak(p,settings);ShowFeedbackAfterSpeech(j,generation);}
        /// <summary>
        /// Polls every 100 ms for up to 180 s. Once speech has been seen, the wait ends when it
        /// stops. If speech is never seen within 6 s, the wait ends anyway. For example, speech
        /// starting at 0.3 s and ending at 12 s gives a popup at about 12.1 s. After 180 s the
        /// popup appears even if speech continues. The generation and notification checks are
        /// repeated on the UI thread because either can change before the marshalled call runs.
        /// </summary>
        private void ShowFeedbackAfterSpeech(JokeItem joke,int generation){if(joke==null)return;ThreadPool.QueueUserWorkItem(delegate(object state){bool seenSpeech=false;DateTime start=DateTime.UtcNow;while((DateTime.UtcNow-start).TotalSeconds<180){if(generation!=playbackGeneration)return;bool current=speech.IsSpeaking();if(current)seenSpeech=true;if((seenSpeech&&!current)||(!seenSpeech&&(DateTime.UtcNow-start).TotalSeconds>6))break;Thread.Sleep(100);}if(generation!=playbackGeneration||!settings.NotificationsEnabled)return;SafeUi(new MethodInvoker(()=>{if(generation!=playbackGeneration||!settings.NotificationsEnabled)return;if(popup!=null&&!popup.IsDisposed)popup.Close();popup=new JokePopupForm(joke,this);popup.Show();}));});}
        /// <summary>
        /// For example, at 14:00 with a 30-minute interval the next joke is due at 14:30. If a
        /// pause ends at 15:00, 15:00 is used instead.
        /// </summary>
        private void ResetSchedule(){nextDue=IsPausedNow()?settings.PauseUntil:DateTime.Now.AddMinutes(settings.IntervalMinutes);}
        /// <summary>
        /// The first matching state wins. The rate-limit text appears only when the offline stock
        /// is empty. The countdown is clamped at zero. A remainder of 1 h 5 min 3 s prints as "1 h
        /// 05:03", and 4 min 7 s prints as "04:07".
        /// </summary>
        public string StatusText(){if(!settings.Enabled)return "Dowcipy wyłączone";if(IsPausedNow())return settings.PauseUntil.Date>DateTime.Today?("Pauza do jutra, "+settings.PauseUntil.ToString("HH:mm")):("Pauza do "+settings.PauseUntil.ToString("HH:mm"));if(IsQuietNow())return "Godziny ciszy";if(buffer.AuthorizationProblem)return "Brak autoryzacji API  •  sprawdź wersję aplikacji";if(buffer.RateLimited&&buffer.OfflineCount==0)return "Chwilowy limit API  •  ponowienie za "+Math.Max(1,buffer.RetryAfterSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture)+" s";if(fetching)return "Pobieram dowcip...";TimeSpan left=nextDue-DateTime.Now;if(left.TotalSeconds<0)left=TimeSpan.Zero;string offline=buffer.ConnectionProblem?"  •  tryb offline":"";return "Następny za "+(left.TotalHours>=1?((int)left.TotalHours).ToString()+" h ":"")+left.Minutes.ToString("00")+":"+left.Seconds.ToString("00")+"  •  bufor "+buffer.ReadyCount+"/"+settings.SpeechBufferSize+"  •  zapas "+buffer.OfflineCount+offline;}
        /// <summary>
        /// A closed form is recreated, synced with the current settings, moved to the requested
        /// page and brought to the front. Callers use page 0 for the main view, 2 for settings and
        /// 3 for history.
        /// </summary>
        private void ShowMain(){ShowMain(0);} private void ShowMain(int page){if(main==null||main.IsDisposed)main=new MainForm(this);main.SyncFromSettings(settings);main.Navigate(page);TrayWindow.PositionNearTray(main);main.Show();main.WindowState=FormWindowState.Normal;main.Activate();}
        public void ShowSettings(){ShowMain(2);} public void ShowAdd(){using(AddJokeForm f=new AddJokeForm(this))f.ShowDialog();} public void ShowHistory(){ShowMain(3);} public void ShowAbout(){using(AboutForm f=new AboutForm())f.ShowDialog();}
        public AppSettings Settings{get{return settings;}}
        /// <summary>
        /// Builds a multi-line text from cached status strings and buffer counters. It makes no
        /// network calls.
        /// </summary>
        public string DiagnosticsSummary(){return "Aplikacja: "+AppInfo.Version+"  •  backend: "+backendVersion+Environment.NewLine+"Połączenie API: "+manualApiStatus+"  •  bufor głosu: "+buffer.ReadyCount.ToString(System.Globalization.CultureInfo.InvariantCulture)+"/"+settings.SpeechBufferSize.ToString(System.Globalization.CultureInfo.InvariantCulture)+"  •  zapas offline: "+buffer.OfflineCount.ToString(System.Globalization.CultureInfo.InvariantCulture)+"/"+OfflineJokeCache.TargetCount.ToString(System.Globalization.CultureInfo.InvariantCulture)+Environment.NewLine+"Aktualizacje: "+updateStatus+"  •  udostępnianie: "+JokeSharing.CapabilityText+Environment.NewLine+"Ostatni błąd automatycznego pobierania: "+buffer.LastErrorText;}
        public bool UpdateBusy{get{return updateCheckRunning||updateDownloadRunning;}}
        /// <summary>
        /// Running operations take priority over an available version. The remaining cases are
        /// matched against status literals set in CheckForUpdates.
        /// </summary>
        public string UpdateSummaryText{get{if(updateDownloadRunning)return "Pobieram aktualizację…";if(updateCheckRunning)return "Sprawdzam aktualizacje…";if(availableUpdate!=null)return "Dostępna jest wersja "+availableUpdate.version+".";if(updateStatus=="wersja aktualna")return "Masz najnowszą wersję programu.";if(updateStatus=="nie udało się sprawdzić")return "Nie udało się sprawdzić aktualizacji.";return "Aktualizacje: "+updateStatus+".";}}
        public string UpdateActionText{get{if(updateDownloadRunning)return "Pobieranie...";if(updateCheckRunning)return "Sprawdzanie...";if(availableUpdate!=null)return "Zainstaluj "+availableUpdate.version;return "Aktualizacje";}}
        public void CheckOrDownloadUpdate(){if(availableUpdate!=null){DownloadAvailableUpdate();return;}CheckForUpdates(true);}
        /// <summary>
        /// An automatic check that is not due only rereads the cached availability without a
        /// network call. The pool thread writes availableUpdate and updateStatus directly, then
        /// marshals the menu and UI work. On error, cached update information is still shown, with
        /// a note. Automatic checks show a message only when an update exists.
        /// </summary>
        public void CheckForUpdates(bool manual){if(updateCheckRunning||updateDownloadRunning)return;if(!manual&&!updateService.CheckDue){availableUpdate=updateService.Available;updateStatus=availableUpdate==null?"wersja aktualna":"dostępna wersja "+availableUpdate.version;BuildTrayMenu();UpdateUi();return;}updateCheckRunning=true;updateStatus="sprawdzanie...";UpdateUi();ThreadPool.QueueUserWorkItem(delegate(object state){AppUpdateInfo info=null;Exception error=null;try{info=updateService.CheckNow();}catch(Exception ex){error=ex;AppLog.Exception("Sprawdzanie aktualizacji",ex);}availableUpdate=info??updateService.Available;updateCheckRunning=false;if(error==null)updateStatus=availableUpdate==null?"wersja aktualna":"dostępna wersja "+availableUpdate.version;else if(availableUpdate!=null)updateStatus="dostępna wersja "+availableUpdate.version+" (zapisana informacja)";else updateStatus="nie udało się sprawdzić";SafeUi(new MethodInvoker(()=>{BuildTrayMenu();UpdateUi();if(availableUpdate!=null)ShowSilentConfirmation("⬇ Dostępna aktualizacja "+availableUpdate.version);else if(manual&&error==null)ShowSilentConfirmation("✓ Masz najnowszą wersję");else if(manual&&error!=null)ShowSilentWarning("Nie udało się sprawdzić aktualizacji");}));});}
        /// <summary>
        /// info is captured first, so later changes to availableUpdate do not affect this download.
        /// An exception from either Download or PrepareInstaller is reported as one error. If the
        /// user declines, Explorer opens with the installer selected. If the user accepts, settings
        /// are saved, the installer starts with /S and the app exits. If the installer fails to
        /// start, the app keeps running.
        /// </summary>
        public void DownloadAvailableUpdate(){AppUpdateInfo info=availableUpdate;if(info==null||updateCheckRunning||updateDownloadRunning)return;updateDownloadRunning=true;updateStatus="pobieranie wersji "+info.version+"...";UpdateUi();ThreadPool.QueueUserWorkItem(delegate(object state){string packagePath=null;string installerPath=null;Exception error=null;try{packagePath=updateService.Download(info);installerPath=updateService.PrepareInstaller(packagePath,info);}catch(Exception ex){error=ex;AppLog.Exception("Pobieranie aktualizacji",ex);}updateDownloadRunning=false;updateStatus=error==null?"gotowa wersja "+info.version:"błąd pobierania";SafeUi(new MethodInvoker(()=>{UpdateUi();if(error!=null){MessageBox.Show("Nie udało się pobrać albo zweryfikować aktualizacji.\r\n\r\n"+error.Message,"WO Dowcipy",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}if(MessageBox.Show("Aktualizacja "+info.version+" została pobrana i sprawdzona.\r\n\r\nZainstalować ją teraz? Program uruchomi się ponownie, a Twoje ustawienia i historia zostaną zachowane.","WO Dowcipy",MessageBoxButtons.YesNo,MessageBoxIcon.Asterisk,MessageBoxDefaultButton.Button1)!=DialogResult.Yes){try{Process.Start("explorer.exe","/select,\""+installerPath+"\"");}catch{}return;}try{settings.Save();var startInfo=new ProcessStartInfo();startInfo.FileName=installerPath;startInfo.Arguments="/S";startInfo.UseShellExecute=true;Process.Start(startInfo);AppLog.Write("Uruchomiono instalator aktualizacji "+info.version+".");ExitApp();}catch(Exception ex){AppLog.Exception("Uruchamianie instalatora aktualizacji",ex);MessageBox.Show("Nie udało się uruchomić instalatora aktualizacji.\r\n\r\n"+ex.Message,"WO Dowcipy",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}));});}
        /// <summary>
        /// Success requires health.ok and a db value of "ok", compared without regard to case. On
        /// an exception, backendVersion keeps its previous value and the status becomes "brak
        /// połączenia".
        /// </summary>
        public void TestApiConnection(){if(apiTestRunning)return;apiTestRunning=true;manualApiStatus="sprawdzanie...";UpdateUi();ThreadPool.QueueUserWorkItem(delegate(object state){bool ok=false;string result;try{ApiHealthResponse health=api.Health();ok=health!=null&&health.ok&&String.Equals(health.db,"ok",StringComparison.OrdinalIgnoreCase);backendVersion=health==null||String.IsNullOrWhiteSpace(health.version)?"nieznana":health.version;result=ok?"działa prawidłowo":"serwer odpowiedział błędem";}catch(Exception ex){result="brak połączenia";AppLog.Exception("Ręczny test API",ex);}manualApiStatus=result;apiTestRunning=false;SafeUi(new MethodInvoker(()=>{UpdateUi();if(ok)ShowSilentConfirmation("✓ API działa prawidłowo");else ShowSilentWarning("Nie udało się połączyć z API");}));});}
        /// <summary>
        /// Uses a clone of the preview or current settings, so the preview object is not changed.
        /// The test joke with id -1 does not touch the generation, the history or the schedule.
        /// </summary>
        public void TestVoice(AppSettings preview){AppSettings voiceSettings=preview==null?settings.Clone():preview.Clone();JokeItem testJoke=new JokeItem{id=-1,text="To jest test wybranego głosu WO Dowcipy.",pool="test",language="pl",tags=new List<string>()};speech.Speak(new PreparedJoke{Joke=testJoke,Mp3File=null},voiceSettings);}
        /// <summary>
        /// The directory is created first so that opening it also works before any data has been
        /// written.
        /// </summary>
        public void OpenDataDirectory(){try{Directory.CreateDirectory(AppInfo.DataDirectory);Process.Start(AppInfo.DataDirectory);}catch(Exception ex){AppLog.Exception("Otwarcie folderu danych",ex);MessageBox.Show("Nie udało się otworzyć folderu danych.","WO Dowcipy",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
        public void OpenLogFile(){try{AppLog.Write("Otwarto dziennik diagnostyczny.");Process.Start(AppInfo.LogFile);}catch(Exception ex){AppLog.Exception("Otwarcie dziennika",ex);MessageBox.Show("Nie udało się otworzyć dziennika.","WO Dowcipy",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
        /// <summary>
        /// Adult consent is asked only once, and declining drops the adult pool from this change.
        /// If no pool remains, the universal pool is switched on. Everything is then saved,
        /// reconfigured and rescheduled.
        /// </summary>
        public void ApplyJokePreferences(bool universal,bool youth,bool adult,bool exOffice,bool exSchool,bool exInternet,bool exRel,bool exFamily,bool exAlcohol,bool exReligion,bool exPolitics){if(adult&&!settings.AdultConsent){if(MessageBox.Show("Pula „Dla dorosłych” może zawierać dwuznaczności, tematykę relacji i alkohol.\r\n\r\nWłączyć tę pulę?","WO Dowcipy",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){adult=false;}else{settings.AdultConsent=true;}}if(!universal && !youth && !adult) universal=true;settings.PoolUniversal=universal;settings.PoolYouth=youth;settings.PoolAdult=adult;settings.ExcludeOffice=exOffice;settings.ExcludeSchool=exSchool;settings.ExcludeInternetGames=exInternet;settings.ExcludeRelationships=exRel;settings.ExcludeFamily=exFamily;settings.ExcludeAlcohol=exAlcohol;settings.ExcludeReligion=exReligion;settings.ExcludePolitics=exPolitics;settings.Save();buffer.Configure(settings);ResetSchedule();UpdateUi();if(main!=null&&!main.IsDisposed)main.SyncFromSettings(settings);}
        /// <summary>
        /// wasDisabled is read from the old settings before replacement. Re-enabling clears any
        /// pause. A clone is stored, so the caller's object does not alias the live settings.
        /// </summary>
        public void ApplySettings(AppSettings updated){if(updated==null)return;if(!updated.PoolUniversal&&!updated.PoolYouth&&!updated.PoolAdult)updated.PoolUniversal=true;bool wasDisabled=!settings.Enabled;if(updated.Enabled&&wasDisabled)updated.PauseUntil=DateTime.MinValue;settings=updated.Clone();settings.Save();StartupHelper.Apply(settings.Autostart);buffer.Configure(settings);ResetSchedule();BuildTrayMenu();if(main!=null&&!main.IsDisposed)main.SyncFromSettings(settings);UpdateUi();}
        /// <summary>
        /// The interval is clamped to 2–240, so 1 becomes 2 and 500 becomes 240. The current
        /// exclusions are passed back unchanged, and ApplyJokePreferences does the saving and
        /// rescheduling.
        /// </summary>
        public void ApplyQuickSettings(int interval,bool universal,bool youth,bool adult){AppSettings next=settings.Clone();next.IntervalMinutes=Math.Max(2,Math.Min(240,interval));settings=next;ApplyJokePreferences(universal,youth,adult,settings.ExcludeOffice,settings.ExcludeSchool,settings.ExcludeInternetGames,settings.ExcludeRelationships,settings.ExcludeFamily,settings.ExcludeAlcohol,settings.ExcludeReligion,settings.ExcludePolitics);}
        public void PauseOneHour(){SetPause(DateTime.Now.AddHours(1));}
        /// <summary>
        /// Pauses until 08:00 the next calendar day. At 23:30 that is 8.5 h; at 00:30 it is 31.5 h.
        /// </summary>
        public void PauseUntilTomorrow(){SetPause(DateTime.Today.AddDays(1).AddHours(8));}
        /// <summary>
        /// The menu is rebuilt so its notification checkbox matches the new value.
        /// </summary>
        public void ToggleNotifications(){settings.NotificationsEnabled=!settings.NotificationsEnabled;settings.Save();if(!settings.NotificationsEnabled&&popup!=null&&!popup.IsDisposed)popup.Close();BuildTrayMenu();if(main!=null&&!main.IsDisposed)main.SyncFromSettings(settings);UpdateUi();}
        /// <summary>
        /// Does nothing while the main form is closed. The tray has no status text of its own to
        /// update.
        /// </summary>
        private void UpdateUi(){if(main!=null&&!main.IsDisposed)main.UpdateStatus(StatusText(),settings.Enabled,buffer.ReadyCount);}
        /// <summary>
        /// Posts the action with BeginInvoke, so it runs later on the UI thread. It uses the main
        /// form when that has a handle, otherwise the first open form. With no form open the action
        /// does not run, and exceptions from posting are swallowed.
        /// </summary>
        private void SafeUi(MethodInvoker action){try{if(main!=null&&!main.IsDisposed&&main.IsHandleCreated)main.BeginInvoke(action);else if(Application.OpenForms.Count>0)Application.OpenForms[0].BeginInvoke(action);}catch{}}
        /// <summary>
        /// ExitApp unsubscribes from power events first so that no resume runs after teardown. It
        /// then stops playback and the buffer, hides the tray icon and ends the message loop.
        /// Dispose repeats the cleanup and guards each step separately.
        /// </summary>
        private void ExitApp(){disposed=true;try{Microsoft.Win32.SystemEvents.PowerModeChanged-=SystemPowerModeChanged;}catch{}timer.Stop();speech.Dispose();buffer.Dispose();tray.Visible=false;tray.Dispose();ExitThread();}  protected override void Dispose(bool disposing){if(disposing){disposed=true;try{Microsoft.Win32.SystemEvents.PowerModeChanged-=SystemPowerModeChanged;}catch{}try{timer.Stop();timer.Dispose();}catch{}try{speech.Dispose();}catch{}try{buffer.Dispose();}catch{}try{tray.Dispose();}catch{}}base.Dispose(disposing);}
    }
}
