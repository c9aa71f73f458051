/*
 * Builds and drives the main window of a tray application: four pages (start, jokes, settings,
 * history) stacked in one spot and switched by the nav buttons or Ctrl+1…4. Controls are filled
 * from app.Settings by the Sync methods. These raise the syncing flag so that the CheckedChanged
 * handlers ignore changes made by code. Pool, exclusion and personalization boxes take effect
 * through the app context as soon as they are clicked, while the settings page applies only when
 * Save is pressed. The app pushes state back in through UpdateStatus, RefreshHistoryView and
 * RefreshPersonalizationSummary, and closing by the user only hides the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RenvaTo {
/// <summary>
/// One window holds all four pages; it is hidden rather than closed, so the same instance and its
/// control fields stay alive for the app context to update.
/// </summary>
internal sealed class MainForm:TrayForm{
 private readonly TrayAppContext app; private readonly Panel[] pages=new Panel[4]; private readonly Button[] nav=new Button[4];
 private Label status, statusTitle, startPoolsValue, startIntervalValue, startNotificationValue, savedHint, diagnosticsSummary, updateSummary;
 private Panel statusAccent, quickControls, updateCard, diagnosticsPanel;
 private CheckBox universal,youth,adult,personalization,exOffice,exSchool,exInternet,exRel,exFamily,exAlcohol,exReligion,exPolitics,enabled,autostart,notifications,quiet;
 private Label personalizationSummary;
 private NumericUpDown quietFrom,quietTo,volume,speechBuffer;
 private RadioButton neural,sapi,female,male;
 private ComboBox interval;
 private ListBox historyList; private Button updateButton,notificationQuick;
 private Button diagnosticsToggle, historyRecentTab, historyFavoriteTab, historyBlockedTab, historyCopy, historyShare, historyRemove, historyRestore, historyReplay;
 /// <summary>
 /// historyMode is 0 for recent, 1 for favorites and 2 for blocked entries. historyItems lines up
 /// with the list rows by index only while it is non-empty, because an empty list shows one
 /// placeholder row. syncing tells handlers that control changes come from code, not the user.
 /// </summary>
 private int historyMode; private List<HistoryEntry> historyItems=new List<HistoryEntry>(); private bool syncing; private int currentPage;
 /// <summary>
 /// All pages must be built before SyncFromSettings runs, since it writes into their controls;
 /// Navigate(0) comes last so the start page is shown on top.
 /// </summary>
 public MainForm(TrayAppContext app){this.app=app;Text="WO Dowcipy "+AppInfo.Version;Icon=BrandAssets.AppIcon();ClientSize=new Size(680,680);KeyPreview=true;
  PictureBox logo=new PictureBox{Image=BrandAssets.AppBitmap(42),Location=new Point(20,16),Size=new Size(42,42),SizeMode=PictureBoxSizeMode.Zoom};Controls.Add(logo);Controls.Add(ModernUi.Title("WO Dowcipy",74,15,19));Controls.Add(ModernUi.Hint("Lekki humor w tle, bez przeszkadzania w pracy",76,50));
  Button add=ModernUi.Primary("＋  Dodaj dowcip",526,18,134,34);add.Click+=(s,e)=>app.ShowAdd();Controls.Add(add);
  nav[0]=NavButton("Start",20,78,112,36,0);nav[1]=NavButton("Dowcipy",140,78,112,36,1);nav[2]=NavButton("Ustawienia",260,78,125,36,2);nav[3]=NavButton("Historia",393,78,112,36,3);Controls.AddRange(nav);
  pages[0]=BuildStartPage();pages[1]=BuildJokesPage();pages[2]=BuildSettingsPage();pages[3]=BuildHistoryPage();foreach(Panel p in pages)Controls.Add(p);
  // Only a user close is cancelled and turned into Hide, so other close reasons still end the
  // form. KeyPreview lets the form see keys before the focused control. Ctrl+3 gives D3−D1 = 2,
  // the settings page.
  FormClosing+=(sender,e)=>{if(e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Escape){Hide();e.Handled=true;}else if(e.Control && e.KeyCode>=Keys.D1 && e.KeyCode<=Keys.D4){Navigate((int)e.KeyCode-(int)Keys.D1);e.Handled=true;}};SyncFromSettings(app.Settings);Navigate(0);}
 /// <summary>
 /// Each button's lambda captures its own page number; Navigate later recolours it to mark the
 /// active page.
 /// </summary>
 private Button NavButton(string text,int x,int y,int w,int h,int page){Button b=ModernUi.Secondary(text,x,y,w,h);b.Font=new Font("Segoe UI Semibold",9);b.BackColor=ModernUi.Page;b.FlatAppearance.BorderSize=0;b.Click+=(s,e)=>Navigate(page);return b;}
 /// <summary>
 /// Every page has the same bounds, so the pages overlap and Navigate decides which one is visible.
 /// </summary>
 private Panel Page(){return new Panel{Location=new Point(20,126),Size=new Size(640,530),BackColor=ModernUi.Page};}
 private Panel BuildStartPage(){Panel p=Page();
  Panel statusCard=ModernUi.Card(0,0,640,84);
  statusAccent=new Panel{Location=new Point(0,0),Size=new Size(5,84),BackColor=ModernUi.Accent};
  statusTitle=new Label{Text="Uruchamianie…",AutoSize=true,ForeColor=ModernUi.Text,Location=new Point(20,12),Font=new Font("Segoe UI Semibold",11)};
  status=new Label{Text="Przygotowuję program",AutoEllipsis=true,ForeColor=ModernUi.Muted,Location=new Point(20,39),Size=new Size(600,20),Font=new Font("Segoe UI",9.5f)};
  // The accent strip at x=0 is the bar that UpdateStatus recolours by state.
  statusCard.Controls.AddRange(new Control[]{statusAccent,statusTitle,status});statusCard.Controls.Add(ModernUi.Hint("Możesz zamknąć okno — WO Dowcipy pozostanie w trayu.",20,62));p.Controls.Add(statusCard);
  // PlayNext is called with false here and true on the Next button; the flag's meaning lives in
  // the app context.
  Button now=ModernUi.Primary("😂  Opowiedz teraz",0,100,392,50);now.Font=new Font("Segoe UI Semibold",11);now.Click+=(s,e)=>app.PlayNext(false);
  Button next=ModernUi.Secondary("⏭  Następny",404,100,236,50);next.Click+=(s,e)=>app.PlayNext(true);p.Controls.AddRange(new Control[]{now,next});
  Panel info=ModernUi.Card(0,166,640,132);info.Controls.Add(ModernUi.Title("Aktualne ustawienia",16,12,10.5f));
  // InfoTile hands back each value label through out, filling the three start fields that
  // UpdateSummary writes to.
  info.Controls.Add(InfoTile("DOWCIPY",out startPoolsValue,16,46,190,66));info.Controls.Add(InfoTile("CZĘSTOTLIWOŚĆ",out startIntervalValue,224,46,190,66));info.Controls.Add(InfoTile("POWIADOMIENIE",out startNotificationValue,432,46,190,66));p.Controls.Add(info);
  // quickControls and updateCard keep references to these cards, though the start page itself only
  // adds them to the panel.
  Panel quick=quickControls=ModernUi.Card(0,314,640,78);quick.Controls.Add(ModernUi.Title("Szybkie sterowanie",16,10,10));
  Button pause=ModernUi.Secondary("⏸ Pauza 1 godzinę",16,36,166,32);pause.Click+=(s,e)=>app.PauseOneHour();Button pauseUntilTomorrow=ModernUi.Secondary("🌙 Pauza do jutra",190,36,166,32);pauseUntilTomorrow.Click+=(s,e)=>app.PauseUntilTomorrow();
  notificationQuick=ModernUi.Secondary("🔔 Powiadomienie: włączone",364,36,260,32);notificationQuick.Click+=(s,e)=>app.ToggleNotifications();
  quick.Controls.AddRange(new Control[]{pause,pauseUntilTomorrow,notificationQuick});p.Controls.Add(quick);
  Panel updatePanel=updateCard=ModernUi.Card(0,408,640,48);
  updateSummary=new Label{Text="Aktualizacje: nie sprawdzono.",AutoEllipsis=true,Location=new Point(16,15),Size=new Size(435,20),ForeColor=ModernUi.Muted};
  updateButton=ModernUi.Secondary("Sprawdź",468,8,156,32);updateButton.Click+=(s,e)=>app.CheckOrDownloadUpdate();
  updatePanel.Controls.AddRange(new Control[]{updateSummary,updateButton});p.Controls.Add(updatePanel);
  // The collapsed toggle sits below the update card; clicking it only opens the diagnostics card,
  // which has its own close button.
  diagnosticsToggle=ModernUi.Secondary("▸  Diagnostyka techniczna",0,472,640,38);diagnosticsToggle.TextAlign=ContentAlignment.MiddleLeft;diagnosticsToggle.Padding=new Padding(12,0,0,0);diagnosticsToggle.Click+=(s,e)=>SetDiagnosticsExpanded(true);p.Controls.Add(diagnosticsToggle);
  // The diagnostics card starts at y=314 and is 208 high, so when visible it covers the quick
  // controls, the update card and the toggle (314+208 = 522). It starts hidden and is brought to
  // front when opened.
  Panel diagnosticsCard=diagnosticsPanel=ModernUi.Card(0,314,640,208);
  diagnosticsCard.Controls.Add(ModernUi.Title("Diagnostyka techniczna",16,12,10.5f));
  Button closeDiagnostics=ModernUi.Secondary("×  Zamknij",500,9,124,30);closeDiagnostics.Click+=(s,e)=>SetDiagnosticsExpanded(false);
  diagnosticsSummary=new Label{Location=new Point(16,47),Size=new Size(608,92),ForeColor=ModernUi.Muted,Font=new Font("Segoe UI",8.7f)};
  Button testApi=ModernUi.Secondary("Sprawdź API",16,158,186,34);testApi.Click+=(s,e)=>app.TestApiConnection();
  Button folder=ModernUi.Secondary("Folder danych",218,158,186,34);folder.Click+=(s,e)=>app.OpenDataDirectory();
  Button openLog=ModernUi.Secondary("Otwórz dziennik",420,158,204,34);openLog.Click+=(s,e)=>app.OpenLogFile();
  diagnosticsCard.Controls.AddRange(new Control[]{closeDiagnostics,diagnosticsSummary,testApi,folder,openLog});diagnosticsCard.Visible=false;p.Controls.Add(diagnosticsCard);
  return p;}
 private Panel BuildJokesPage(){Panel p=Page();
  Panel pools=ModernUi.Card(0,0,640,116);pools.Controls.Add(ModernUi.Title("Jakie dowcipy?",16,12,10.5f));pools.Controls.Add(ModernUi.Hint("Wybierz jedną lub kilka pul. Zmiany zapisują się automatycznie.",16,36));
  universal=ModernUi.Chip("Uniwersalne",16,66,180,false);youth=ModernUi.Chip("Młodzieżowe",210,66,180,false);adult=ModernUi.Chip("Dla dorosłych",404,66,180,false);
  // All three pool chips share one handler, which sends the full set of checkbox states every
  // time.
  universal.CheckedChanged+=JokePreferencesChanged;youth.CheckedChanged+=JokePreferencesChanged;adult.CheckedChanged+=JokePreferencesChanged;pools.Controls.AddRange(new Control[]{universal,youth,adult});p.Controls.Add(pools);
  Panel exclusions=ModernUi.Card(0,132,640,174);exclusions.Controls.Add(ModernUi.Title("Nie pokazuj tematów",16,12,10.5f));exclusions.Controls.Add(ModernUi.Hint("Opcjonalnie wyklucz tematy, których nie chcesz słyszeć.",16,36));
  exOffice=ModernUi.Chip("Biuro",16,66,104,false);exSchool=ModernUi.Chip("Szkoła",128,66,104,false);exInternet=ModernUi.Chip("Internet / gry",240,66,132,false);exRel=ModernUi.Chip("Relacje",380,66,104,false);exFamily=ModernUi.Chip("Rodzina",492,66,104,false);
  exAlcohol=ModernUi.Chip("Alkohol",16,108,104,false);exReligion=ModernUi.Chip("Religia",128,108,104,false);exPolitics=ModernUi.Chip("Polityka",240,108,104,false);
  // The eight exclusion chips use the same handler as the pools, so any topic change resends all
  // eleven flags.
  foreach(CheckBox cb in new[]{exOffice,exSchool,exInternet,exRel,exFamily,exAlcohol,exReligion,exPolitics})cb.CheckedChanged+=JokePreferencesChanged;
  exclusions.Controls.AddRange(new Control[]{exOffice,exSchool,exInternet,exRel,exFamily,exAlcohol,exReligion,exPolitics});p.Controls.Add(exclusions);
  Panel personal=ModernUi.Card(0,322,640,128);personal.Controls.Add(ModernUi.Title("Dopasowanie humoru",16,12,10.5f));personal.Controls.Add(ModernUi.Hint("WO uczy się lokalnie z ❤️, 👍 i 👎. Profil nie jest wysyłany do serwera.",16,36));
  // This box is not saved through the pool handler; it goes through PersonalizationChanged, which
  // changes only that one setting.
  personalization=C("Dopasowuj kolejne dowcipy do moich ocen",16,67,true);personalization.CheckedChanged+=PersonalizationChanged;
  personalizationSummary=new Label{Text="Profil jest pusty — oceń pierwsze dowcipy.",Location=new Point(16,94),Size=new Size(430,20),ForeColor=ModernUi.Muted};
  // The reset asks for confirmation first; the summary text is not refreshed here but through
  // RefreshPersonalizationSummary.
  Button reset=ModernUi.Secondary("Wyzeruj profil",470,72,154,34);reset.Click+=ResetPreferenceProfile;
  personal.Controls.AddRange(new Control[]{personalization,personalizationSummary,reset});p.Controls.Add(personal);
  return p;}
 private Panel BuildSettingsPage(){Panel p=Page();
  Panel generalCard=ModernUi.Card(0,0,640,190);generalCard.Controls.Add(ModernUi.Title("Program",16,12,10.5f));
  enabled=C("Dowcipy włączone",16,48,true);autostart=C("Uruchamiaj z Windowsem",205,48,false);notifications=C("Powiadomienie po dowcipie",420,48,true);
  // Hour pickers start at 22 and 8 within 0–23 until SyncSettingsControls replaces them with the
  // stored values.
  quiet=C("Godziny ciszy",16,94,false);quietFrom=N(145,90,22,0,23);quietTo=N(258,90,8,0,23);generalCard.Controls.Add(new Label{Text="od",AutoSize=true,Location=new Point(122,95),ForeColor=ModernUi.Muted});generalCard.Controls.Add(new Label{Text="do",AutoSize=true,Location=new Point(235,95),ForeColor=ModernUi.Muted});
  generalCard.Controls.Add(new Label{Text="Częstotliwość",AutoSize=true,Location=new Point(16,142),ForeColor=ModernUi.Text});
  // The drop-down is a fixed list of boxed ints. SyncSettingsControls appends any stored interval
  // missing from it, so the selection can always match.
  interval=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(118,138),Width=110,FlatStyle=FlatStyle.Flat};foreach(int i in new[]{5,10,15,30,60})interval.Items.Add(i);generalCard.Controls.Add(new Label{Text="min",AutoSize=true,Location=new Point(236,143),ForeColor=ModernUi.Muted});
  generalCard.Controls.AddRange(new Control[]{enabled,autostart,notifications,quiet,quietFrom,quietTo,interval});p.Controls.Add(generalCard);
  Panel voiceCard=ModernUi.Card(0,206,640,190);voiceCard.Controls.Add(ModernUi.Title("Głos",16,12,10.5f));
  Panel engine=new Panel{Location=new Point(10,36),Size=new Size(600,38),BackColor=ModernUi.Surface};neural=new RadioButton{Text="Naturalny głos online",AutoSize=true,Location=new Point(6,9),ForeColor=ModernUi.Text};sapi=new RadioButton{Text="Głos systemowy offline",AutoSize=true,Location=new Point(290,9),ForeColor=ModernUi.Text};engine.Controls.AddRange(new Control[]{neural,sapi});voiceCard.Controls.Add(engine);
  Panel gender=new Panel{Location=new Point(10,74),Size=new Size(320,38),BackColor=ModernUi.Surface};female=new RadioButton{Text="Głos kobiecy",AutoSize=true,Location=new Point(6,9),ForeColor=ModernUi.Text};male=new RadioButton{Text="Głos męski",AutoSize=true,Location=new Point(160,9),ForeColor=ModernUi.Text};gender.Controls.AddRange(new Control[]{female,male});voiceCard.Controls.Add(gender);
  voiceCard.Controls.Add(new Label{Text="Głośność",AutoSize=true,Location=new Point(16,137),ForeColor=ModernUi.Muted});volume=N(94,133,80,0,100);voiceCard.Controls.Add(volume);
  // Speech buffer allows 2 to 5, starting at 3; stored values outside that are clamped during
  // sync.
  voiceCard.Controls.Add(new Label{Text="Bufor głosu",AutoSize=true,Location=new Point(300,137),ForeColor=ModernUi.Muted});speechBuffer=N(377,133,3,2,5);voiceCard.Controls.Add(speechBuffer);
  Button test=ModernUi.Secondary("Test wybranego głosu",470,128,154,34);test.Click+=TestVoice;voiceCard.Controls.Add(test);
  p.Controls.Add(voiceCard);
  // savedHint is blank until SaveSettings sets a confirmation. The Save button applies everything
  // on this page at once, unlike the jokes page.
  savedHint=new Label{Text="",AutoSize=true,Location=new Point(375,420),ForeColor=ModernUi.Muted};Button about=ModernUi.Secondary("O programie",0,410,130,38);about.Click+=(s,e)=>app.ShowAbout();Button save=ModernUi.Primary("Zapisz ustawienia",490,410,150,38);save.Click+=SaveSettings;
  p.Controls.Add(about);p.Controls.Add(savedHint);p.Controls.Add(save);return p;}
 /// <summary>
 /// The list is created before its card so the card can add it after the tabs; double-click replays
 /// the same way as the Replay button.
 /// </summary>
 private Panel BuildHistoryPage(){Panel p=Page();historyList=new ListBox{Location=new Point(16,108),Size=new Size(608,290),HorizontalScrollbar=true,BorderStyle=BorderStyle.None,BackColor=ModernUi.Surface,ForeColor=ModernUi.Text};historyList.DoubleClick+=(s,e)=>ReplayHistorySelected();
  Panel history=ModernUi.Card(0,0,640,420);
  history.Controls.Add(ModernUi.Title("Historia",16,12,10.5f));
  history.Controls.Add(ModernUi.Hint("Ostatnie, ulubione i niechciane dowcipy są przechowywane lokalnie.",16,36));
  historyRecentTab=ModernUi.Secondary("Ostatnie",16,64,120,32);historyRecentTab.Click+=(s,e)=>SetHistoryMode(0);
  historyFavoriteTab=ModernUi.Secondary("❤️ Ulubione",144,64,132,32);historyFavoriteTab.Click+=(s,e)=>SetHistoryMode(1);
  historyBlockedTab=ModernUi.Secondary("🚫 Niechciane",284,64,144,32);historyBlockedTab.Click+=(s,e)=>SetHistoryMode(2);
  history.Controls.AddRange(new Control[]{historyRecentTab,historyFavoriteTab,historyBlockedTab});
  history.Controls.Add(historyList);
  p.Controls.Add(history);
  Button refresh=ModernUi.Secondary("Odśwież",0,436,88,36);refresh.Click+=(s,e)=>RefreshHistory();
  historyCopy=ModernUi.Secondary("Kopiuj",96,436,96,36);historyCopy.Click+=(s,e)=>CopyHistorySelected();
  historyShare=ModernUi.Secondary("Udostępnij",200,436,120,36);historyShare.Click+=(s,e)=>ShareHistorySelected();
  historyRemove=ModernUi.Secondary("Usuń z ulubionych",328,436,144,36);historyRemove.Click+=(s,e)=>RemoveFavoriteSelected();
  historyRestore=ModernUi.Primary("↩ Przywróć dowcip",480,436,160,36);historyRestore.Click+=(s,e)=>RestoreBlockedSelected();
  // Restore and Replay share the same bounds; SetHistoryMode makes exactly one of them visible for
  // the current mode.
  historyReplay=ModernUi.Primary("Opowiedz ponownie",480,436,160,36);historyReplay.Click+=(s,e)=>ReplayHistorySelected();p.Controls.AddRange(new Control[]{refresh,historyCopy,historyShare,historyRemove,historyRestore,historyReplay});
  // Runs during construction, after every history button exists, so the first RefreshHistory
  // already loads recent entries.
  SetHistoryMode(0);
  return p;}
 /// <summary>
 /// Any page outside 0–3 falls back to the start page rather than the nearest page, e.g.
 /// Navigate(7) shows page 0.
 /// </summary>
 public void Navigate(int page){ if(page<0||page>3)page=0;currentPage=page;
  // Only the chosen page is visible and raised; the nav buttons get accent colours for the active
  // page and neutral ones for the rest.
  for(int i=0;i<pages.Length;i++){pages[i].Visible=(i==page);if(i==page)pages[i].BringToFront();nav[i].BackColor=i==page?ModernUi.AccentSoft:ModernUi.Surface;nav[i].ForeColor=i==page?ModernUi.Accent:ModernUi.Text;nav[i].FlatAppearance.BorderColor=i==page?ModernUi.Accent:ModernUi.Line;}
  // Entering a page reloads its controls from app.Settings, so unsaved edits on the settings page
  // are dropped when you leave and come back.
  if(page==3)RefreshHistory();if(page==2)SyncSettingsControls(app.Settings);if(page==1)SyncJokeControls(app.Settings);}
 /// <summary>
 /// Full refresh used by the constructor and the app: every checkbox is written under syncing so no
 /// handler saves back. Then the start-page summary and personalization text are updated.
 /// </summary>
 public void SyncFromSettings(AppSettings s){if(s==null)return;syncing=true;universal.Checked=s.PoolUniversal;youth.Checked=s.PoolYouth;adult.Checked=s.PoolAdult;exOffice.Checked=s.ExcludeOffice;exSchool.Checked=s.ExcludeSchool;exInternet.Checked=s.ExcludeInternetGames;exRel.Checked=s.ExcludeRelationships;exFamily.Checked=s.ExcludeFamily;exAlcohol.Checked=s.ExcludeAlcohol;exReligion.Checked=s.ExcludeReligion;exPolitics.Checked=s.ExcludePolitics;personalization.Checked=s.PersonalizationEnabled;SyncSettingsControls(s);syncing=false;UpdateSummary(s);RefreshPersonalizationSummary();}
 /// <summary>
 /// The previous syncing value is saved and restored so this can run inside another sync without
 /// clearing the flag early.
 /// </summary>
 private void SyncJokeControls(AppSettings s){if(s==null)return;bool was=syncing;syncing=true;universal.Checked=s.PoolUniversal;youth.Checked=s.PoolYouth;adult.Checked=s.PoolAdult;exOffice.Checked=s.ExcludeOffice;exSchool.Checked=s.ExcludeSchool;exInternet.Checked=s.ExcludeInternetGames;exRel.Checked=s.ExcludeRelationships;exFamily.Checked=s.ExcludeFamily;exAlcohol.Checked=s.ExcludeAlcohol;exReligion.Checked=s.ExcludeReligion;exPolitics.Checked=s.ExcludePolitics;personalization.Checked=s.PersonalizationEnabled;syncing=was;}
 /// <summary>
 /// Hours, volume and buffer are clamped into each picker's range, because NumericUpDown rejects
 /// out-of-range values, e.g. QuietFromHour 25 becomes 23. A stored interval such as 45 is added to
 /// the list before selection. Any engine other than "sapi" selects the neural option, and a voice
 /// name containing "Marek" selects male.
 /// </summary>
 private void SyncSettingsControls(AppSettings s){if(s==null)return;bool was=syncing;syncing=true;enabled.Checked=s.Enabled;autostart.Checked=s.Autostart;notifications.Checked=s.NotificationsEnabled;quiet.Checked=s.QuietEnabled;quietFrom.Value=Math.Max(quietFrom.Minimum,Math.Min(quietFrom.Maximum,s.QuietFromHour));quietTo.Value=Math.Max(quietTo.Minimum,Math.Min(quietTo.Maximum,s.QuietToHour));if(!interval.Items.Contains(s.IntervalMinutes))interval.Items.Add(s.IntervalMinutes);interval.SelectedItem=s.IntervalMinutes;neural.Checked=s.SpeechEngine!="sapi";sapi.Checked=s.SpeechEngine=="sapi";female.Checked=!s.SpeechVoice.Contains("Marek");male.Checked=s.SpeechVoice.Contains("Marek");volume.Value=Math.Max(volume.Minimum,Math.Min(volume.Maximum,s.SpeechVolume));speechBuffer.Value=Math.Max(speechBuffer.Minimum,Math.Min(speechBuffer.Maximum,s.SpeechBufferSize));syncing=was;}
 /// <summary>
 /// Ignores changes made during sync; otherwise the current state of all pool and exclusion boxes
 /// goes to the app in one call.
 /// </summary>
 private void JokePreferencesChanged(object sender,EventArgs e){if(syncing)return;app.ApplyJokePreferences(universal.Checked,youth.Checked,adult.Checked,exOffice.Checked,exSchool.Checked,exInternet.Checked,exRel.Checked,exFamily.Checked,exAlcohol.Checked,exReligion.Checked,exPolitics.Checked);}
 /// <summary>
 /// Clones the current settings and flips only the personalization flag, so other values, including
 /// unsaved settings-page edits, are not applied here.
 /// </summary>
 private void PersonalizationChanged(object sender,EventArgs e){if(syncing)return;var settings=app.Settings.Clone();settings.PersonalizationEnabled=personalization.Checked;app.ApplySettings(settings);RefreshPersonalizationSummary();}
 private void ResetPreferenceProfile(object sender,EventArgs e){if(MessageBox.Show("Wyzerować lokalny profil humoru?\r\n\r\nUlubione, historia i lista niechcianych dowcipów pozostaną bez zmian.","WO Dowcipy",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)app.ResetPreferenceProfile();}
 /// <summary>
 /// Null check covers calls before the jokes page exists.
 /// </summary>
 public void RefreshPersonalizationSummary(){if(personalizationSummary!=null)personalizationSummary.Text=app.PreferenceSummary;}
 /// <summary>
 /// The new settings are built from the controls on top of a clone, so fields without a control on
 /// this page keep their stored values.
 /// </summary>
 private void SaveSettings(object sender,EventArgs e){AppSettings s=SettingsFromControls();app.ApplySettings(s);savedHint.Text="Zapisano ✓";}
 /// <summary>
 /// Tests the voice with the unsaved control values; nothing is applied or stored.
 /// </summary>
 private void TestVoice(object sender,EventArgs e){app.TestVoice(SettingsFromControls());}
 private AppSettings SettingsFromControls(){AppSettings s=app.Settings.Clone();s.Enabled=enabled.Checked;s.Autostart=autostart.Checked;s.NotificationsEnabled=notifications.Checked;s.QuietEnabled=quiet.Checked;s.QuietFromHour=(int)quietFrom.Value;s.QuietToHour=(int)quietTo.Value;
  // With no selection the stored interval is kept. The result is clamped to 2–240, so a stored 1
  // shown in the list is saved as 2. The engine and voice strings are fixed by which radio buttons
  // are checked.
  int minutes=s.IntervalMinutes;if(interval.SelectedItem!=null)minutes=Convert.ToInt32(interval.SelectedItem);s.IntervalMinutes=Math.Max(2,Math.Min(240,minutes));s.SpeechEngine=sapi.Checked?"sapi":"edge";s.SpeechVoice=male.Checked?"pl-PL-MarekNeural":"pl-PL-ZofiaNeural";s.SpeechVolume=(int)volume.Value;s.SpeechBufferSize=(int)speechBuffer.Value;return s;}
 /// <summary>
 /// The source depends on mode: favorites, blocked, or recent entries from HistoryStore.Load(30).
 /// Recent rows show only HH:mm and text cut to 105 characters; the other modes add an icon and
 /// dd.MM date and cut text at 96.
 /// </summary>
 private void RefreshHistory(){if(historyList==null)return;historyItems=historyMode==1?app.Favorites():historyMode==2?app.Blocked():HistoryStore.Load(30);historyList.Items.Clear();foreach(var h in historyItems)historyList.Items.Add((historyMode==1?"❤️  "+h.Time.ToString("dd.MM HH:mm"):historyMode==2?"🚫  "+h.Time.ToString("dd.MM HH:mm"):h.Time.ToString("HH:mm"))+"  •  "+Short(h.Text,historyMode==0?105:96));
  // An empty source gets a mode-specific placeholder row and every action button disabled.
  // Otherwise the first row is selected, so the buttons act on a real entry without a click.
  if(historyItems.Count==0)historyList.Items.Add(historyMode==1?"Nie masz jeszcze ulubionych dowcipów.":historyMode==2?"Lista niechcianych dowcipów jest pusta.":"Historia jest jeszcze pusta.");bool any=historyItems.Count>0;historyReplay.Enabled=any && historyMode!=2;historyCopy.Enabled=any && historyMode!=2;historyShare.Enabled=any && historyMode!=2;historyRemove.Enabled=any && historyMode==1;historyRestore.Enabled=any && historyMode==2;if(any)historyList.SelectedIndex=0;}
 /// <summary>
 /// Mode is clamped to 0–2. Recent and favorites show Replay, Copy and Share; favorites also show
 /// Remove; blocked shows only Restore. The list is then reloaded for the new mode.
 /// </summary>
 private void SetHistoryMode(int mode){historyMode=Math.Max(0,Math.Min(2,mode));if(historyRecentTab!=null){historyRecentTab.BackColor=historyMode==0?ModernUi.Accent:ModernUi.Surface;historyRecentTab.ForeColor=historyMode==0?Color.White:ModernUi.Text;}if(historyFavoriteTab!=null){historyFavoriteTab.BackColor=historyMode==1?ModernUi.Accent:ModernUi.Surface;historyFavoriteTab.ForeColor=historyMode==1?Color.White:ModernUi.Text;}if(historyBlockedTab!=null){historyBlockedTab.BackColor=historyMode==2?ModernUi.Accent:ModernUi.Surface;historyBlockedTab.ForeColor=historyMode==2?Color.White:ModernUi.Text;}if(historyRemove!=null)historyRemove.Visible=(historyMode==1);if(historyRestore!=null)historyRestore.Visible=(historyMode==2);if(historyReplay!=null)historyReplay.Visible=(historyMode!=2);if(historyCopy!=null)historyCopy.Visible=(historyMode!=2);if(historyShare!=null)historyShare.Visible=(historyMode!=2);RefreshHistory();}
 /// <summary>
 /// Checking the index against historyItems.Count excludes the placeholder row of an empty list,
 /// which has index 0 but no entry.
 /// </summary>
 private void ReplayHistorySelected(){if(historyMode!=2 && historyList.SelectedIndex>=0 && historyList.SelectedIndex<historyItems.Count)app.ReplayHistory(historyItems[historyList.SelectedIndex]);}
 /// <summary>
 /// Blocked entries cannot be copied; the same index guard keeps the placeholder row out.
 /// </summary>
 private void CopyHistorySelected(){if(historyMode==2||historyList.SelectedIndex<0||historyList.SelectedIndex>=historyItems.Count)return;app.CopyJoke(historyItems[historyList.SelectedIndex].Text);}
 private void ShareHistorySelected(){if(historyMode==2||historyList.SelectedIndex<0||historyList.SelectedIndex>=historyItems.Count)return;app.ShareJoke(historyItems[historyList.SelectedIndex].Text);}
 /// <summary>
 /// Removes by JokeId, not by row, then reloads so the list and historyItems stay aligned.
 /// </summary>
 private void RemoveFavoriteSelected(){if(historyMode!=1||historyList.SelectedIndex<0||historyList.SelectedIndex>=historyItems.Count)return;app.RemoveFavorite(historyItems[historyList.SelectedIndex].JokeId);RefreshHistory();}
 /// <summary>
 /// The entry is taken before the dialog opens, and restoring happens only on Yes, followed by a
 /// reload.
 /// </summary>
 private void RestoreBlockedSelected(){if(historyMode!=2||historyList.SelectedIndex<0||historyList.SelectedIndex>=historyItems.Count)return;var item=historyItems[historyList.SelectedIndex];if(MessageBox.Show("Przywrócić ten dowcip?\r\n\r\nPo przywróceniu może ponownie pojawić się w losowaniu.","WO Dowcipy",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;app.RestoreBlocked(item.JokeId);RefreshHistory();}
 /// <summary>
 /// Reloads only while the history page is shown; otherwise Navigate reloads when the page is next
 /// entered.
 /// </summary>
 public void RefreshHistoryView(){if(currentPage==3)RefreshHistory();}
 /// <summary>
 /// Skipped until the start page exists. With no pool selected the tile still reads "Uniwersalne".
 /// The quick notification button text and colour follow the same setting as the tile.
 /// </summary>
 private void UpdateSummary(AppSettings s){if(startPoolsValue==null || s==null)return;var pools=new List<string>();if(s.PoolUniversal)pools.Add("Uniwersalne");if(s.PoolYouth)pools.Add("Młodzieżowe");if(s.PoolAdult)pools.Add("Dla dorosłych");startPoolsValue.Text=pools.Count==0?"Uniwersalne":string.Join(", ",pools.ToArray());startIntervalValue.Text="Co "+s.IntervalMinutes+" min";startNotificationValue.Text=s.NotificationsEnabled?"Włączone":"Wyłączone";if(notificationQuick!=null){notificationQuick.Text=s.NotificationsEnabled?"🔔 Powiadomienie: włączone":"🔕 Powiadomienie: wyłączone";notificationQuick.ForeColor=s.NotificationsEnabled?ModernUi.Text:ModernUi.Muted;}}
 /// <summary>
 /// A null text is replaced by an empty string for the checks below, so the status label may be
 /// cleared while the title falls to the default.
 /// </summary>
 public void UpdateStatus(string text,bool isEnabled,int ready){if(status!=null)status.Text=text;
  // The first matching case wins, and a disabled state beats every text check. For example, "Pauza
  // do jutra" with isEnabled true gets the pause title and amber strip, while any text matching no
  // prefix reads as running, in green.
  if(statusTitle!=null){string value=text??"";if(!isEnabled){statusTitle.Text="Dowcipy są wyłączone";statusAccent.BackColor=ModernUi.Muted;}else if(value.StartsWith("Pauza")){statusTitle.Text="Pauza jest aktywna";statusAccent.BackColor=Color.FromArgb(245,166,35);}else if(value=="Godziny ciszy"){statusTitle.Text="Godziny ciszy";statusAccent.BackColor=Color.FromArgb(111,78,171);}else if(value.StartsWith("Brak autoryzacji")||value.StartsWith("Chwilowy limit")){statusTitle.Text="Program wymaga uwagi";statusAccent.BackColor=Color.FromArgb(210,72,72);}else if(value.StartsWith("Pobieram")){statusTitle.Text="Przygotowuję dowcip";statusAccent.BackColor=ModernUi.Accent;}else{statusTitle.Text="Dowcipy działają";statusAccent.BackColor=Color.FromArgb(16,137,62);}}
  // Diagnostics, update text and button state are read from the app on every status update; the
  // update button is disabled while an update is busy.
  if(diagnosticsSummary!=null)diagnosticsSummary.Text=app.DiagnosticsSummary();
  if(updateSummary!=null)updateSummary.Text=app.UpdateSummaryText;
  if(updateButton!=null){updateButton.Text=app.UpdateActionText;updateButton.Enabled=!app.UpdateBusy;}
  UpdateSummary(app.Settings);}
 /// <summary>
 /// Creates a captioned tile and returns the value label through out; that label starts as "—" and
 /// is 20 pixels narrower than the tile.
 /// </summary>
 private Panel InfoTile(string caption,out Label value,int x,int y,int width,int height){Panel tile=new Panel{Location=new Point(x,y),Size=new Size(width,height),BackColor=Color.FromArgb(248,250,252),BorderStyle=BorderStyle.FixedSingle};tile.Controls.Add(new Label{Text=caption,AutoSize=true,Location=new Point(10,8),ForeColor=ModernUi.Muted,Font=new Font("Segoe UI Semibold",7.5f)});value=new Label{Text="—",AutoEllipsis=true,Location=new Point(10,29),Size=new Size(width-20,24),ForeColor=ModernUi.Text,Font=new Font("Segoe UI Semibold",9.5f)};tile.Controls.Add(value);return tile;}
 /// <summary>
 /// Opening raises the card above the start-page cards it covers; closing only hides it.
 /// </summary>
 private void SetDiagnosticsExpanded(bool expanded){if(diagnosticsPanel==null)return;diagnosticsPanel.Visible=expanded;if(expanded)diagnosticsPanel.BringToFront();}
 private CheckBox C(string text,int x,int y,bool value){return new CheckBox{Text=text,AutoSize=true,Location=new Point(x,y),Checked=value,ForeColor=ModernUi.Text};}
 /// <summary>
 /// The value is clamped to min–max before assignment; the initializer sets Minimum and Maximum
 /// first, so Value is set against the final range.
 /// </summary>
 private NumericUpDown N(int x,int y,int value,int min,int max){return new NumericUpDown{Location=new Point(x,y),Width=70,Minimum=min,Maximum=max,Value=Math.Max(min,Math.Min(max,value)),BorderStyle=BorderStyle.FixedSingle};}
 /// <summary>
 /// Null becomes empty. Text longer than n keeps n−1 characters plus an ellipsis, so the result is
 /// exactly n long, e.g. "abcdefg" with n=5 gives "abcd…".
 /// </summary>
 private static string Short(string s,int n){s=s??"";return s.Length>n?s.Substring(0,n-1)+"…":s;}
}}
