/*
 * Drives the dashboard view, which is loaded from an embedded XAML resource, from a 250 ms
 * dispatcher timer. Each tick applies a finished microphone-name lookup, minimizes the window when
 * the game comes to the front, lets the local AI trim itself when idle, and then calls Update.
 * Update takes a Trip from the telemetry feed in live mode or from Trip.Demo in demo mode,
 * repaints the status and metrics, refreshes the overlay, and speaks at most one alert per call
 * from the alert set for that mode. Release checks run on a five-minute poll and save their notice
 * as a deferred action, which is shown only when the dashboard window is visible and active. The
 * overlay editor works on a copy of prefs.Hud and writes it back only when the user saves.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TruckAssistant {
internal sealed partial class Dashboard {
 /// <summary>
 /// Started only by CheckRelease. Each tick runs a background release check unless an install is in
 /// progress.
 /// </summary>
 private readonly DispatcherTimer poll = new DispatcherTimer{Interval = TimeSpan.FromMinutes(5)};
 /// <summary>
 /// installing blocks a second ApplyRelease and skips poll checks while set. releaseClosed is set
 /// by CloseRelease and makes later release results leave the UI and the notice alone.
 /// </summary>
 private bool installing, releaseClosed;
 /// <summary>
 /// The FindOffer task in flight, shared through Inspect so that a button click and a poll tick
 /// started close together share one manifest fetch.
 /// </summary>
 private Task<string> checking;
 /// <summary>
 /// offer is the manifest text of the newest version found and source is the channel URL it came
 /// from; ApplyRelease passes both to Releases.Install. Comparing offer with a new text stops the
 /// same release from being announced twice.
 /// </summary>
 private string offer, source;
 /// <summary>
 /// Deferred action that builds the update window. ShowPending runs it and clears it once the
 /// dashboard is visible, restored and active.
 /// </summary>
 private Action pendingNotice;
 private Window activeNotice;
 /// <summary>
 /// The manifest fetch goes through this delegate so it can be replaced.
 /// </summary>
 internal Func<string, Task<string>> LoadNotice = Releases.Manifest;
 /// <summary>
 /// Called by UpdateHud the first time an overlay window is needed, and again after CloseHud has
 /// disposed it.
 /// </summary>
 internal Func<HudWindow> HudFactory = delegate { return new HudWindow(false); };
 private HudWindow hud;
 private HudCard sample;
 /// <summary>
 /// Draft overlay options while the overlay settings panel is open. Null means the editor is
 /// closed, and the editor handlers check for null to ignore input.
 /// </summary>
 private HudOptions editingHud;
 /// <summary>
 /// Clock time in seconds when the five-second overlay test ends; 0 means no test is running.
 /// </summary>
 private double previewUntil;
 /// <summary>
 /// Set after any overlay failure. UpdateHud does nothing until EditHud clears it.
 /// </summary>
 private bool hudError, placing, dragging;
 /// <summary>
 /// grip is the offset inside the placement box where the pointer took hold of it. dragStart is
 /// where a tile button was pressed, used for the 6-pixel drag threshold.
 /// </summary>
 private Point grip, dragStart;
 private HudCard mapPreview;
 /// <summary>
 /// dragField is the tile pressed but not yet dragged. moving is the tile being dragged, valid only
 /// while DoDragDrop runs. -1 means none.
 /// </summary>
 private int dragField = -1, moving = -1;
 /// <summary>
 /// Copy of the order last laid out, so ArrangeTiles can skip rebuilding the grid when the order
 /// has not changed.
 /// </summary>
 private int[] tileOrder;
 public readonly UserControl View;
 private readonly Telemetry feed;
 private Trip trip;
 /// <summary>
 /// reading records whether the previous live read returned a trip, so the greeting banner appears
 /// only on the transition. gameWasInFront makes the minimize happen once per time the game comes
 /// to the front.
 /// </summary>
 private bool demo, audioError, reading, gameWasInFront, minimized;
 /// <summary>
 /// The status last painted. Update compares against it so that a status change always repaints,
 /// even when the paint throttle would skip the frame.
 /// </summary>
 private string status, paintedStatus;
 private Window dashboardWindow;
 private int demoStage;
 private string lastLine;
 /// <summary>
 /// Clock time before which spoken commands other than Quieter and Mute are refused. Each finished
 /// announcement sets it 0.35 s ahead so the assistant's own voice is not taken as a command.
 /// </summary>
 private double listenAfter;
 private readonly RouteProgress journey = new RouteProgress();
 /// <summary>
 /// Demo scenarios use their own alert set so trying an alert does not use up or reset the live
 /// alert state.
 /// </summary>
 private readonly Alerts alerts = new Alerts(), demoAlerts = new Alerts();
 private readonly Voice voice = new Voice(null, null);
 private readonly Stopwatch clock = Stopwatch.StartNew();
 private readonly DispatcherTimer timer = new DispatcherTimer();
 private readonly Brush lime = Paint("#63E6BC"), pale = Paint("#F4F7FA"), amber = Paint("#FFC278"), muted = Paint("#B1C3D7"), active = Paint("#1C4846");
 /// <summary>
 /// Starting at -100 makes the first time comparisons in Update pass at once (30 s inactivity, 0.9
 /// s read throttle, 1 s paint throttle).
 /// </summary>
 private double lastActive = -100, lastRead = -100, lastPaint = -100;
 internal Func<bool> GameInFront = HudWindow.GameInFront;
 /// <summary>
 /// The order of setup matters. SetupPreferences assigns prefs and creates mic, and later setup
 /// reads both: SetupHud calls HudLabel, which reads prefs.Hud. The speech argument is passed to
 /// the microphone as given, possibly null, while the chat gets a new SpeechBackend when it is
 /// null.
 /// </summary>
 public Dashboard(Telemetry source, Preferences preferences = null, SpeechBackend speech = null, LocalEngine client = null) {
  feed = source;
  // Every named control used afterwards is looked up in this loaded tree through FindName.
  using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dashboard.xaml")) View = (UserControl)XamlReader.Load(stream);
  Button("Demo").Click += delegate { SetMode(true); };
  Button("Live").Click += delegate { SetMode(false); };
  // Leaves demo mode first so that live telemetry and alerts are running while the game plays with
  // the window minimized.
  Button("BackgroundPlay").Click += delegate { if (demo) SetMode(false); var window = Window.GetWindow(View); if (window != null) window.WindowState = WindowState.Minimized; };
  Button("Fast").Click += delegate { Simulate(1); };
  Button("Low").Click += delegate { Simulate(2); };
  // Simulate maps any sample of 4 or more back to a stage, so each click moves the milestone stage
  // forward. From demoStage 0 it passes 4, and Simulate sets demoStage to (4 - 3) % Stops.Length.
  Button("Milestone").Click += delegate { Simulate(4 + demoStage); };
  Button("End").Click += delegate { Simulate(3); };
  Button("Reset").Click += delegate { Simulate(0); };
  SetupPreferences(preferences ?? new Preferences(null), speech);
  SetupChat(client ?? new LocalEngine(null), speech ?? new SpeechBackend());
  SetupHud();
  SetupRelease();
  Button("Report").Click += delegate { if (trip != null) Command(Intent.Report); };
  Button("TestVoice").Click += delegate { Test(); };
  SetupVoices();
  // Muting goes through the slider, whose ValueChanged handler updates the voice, prefs.Previous
  // and the debounced save. Unmuting restores prefs.Previous.
  Button("Mute").Click += delegate { Level.Value = voice.Muted ? prefs.Previous : 0; };
  Button("SpeedRule").Click += delegate { alerts.SpeedEnabled = !alerts.SpeedEnabled; RuleLabels(); Changed(); };
  Button("FuelRule").Click += delegate { alerts.RangeEnabled = !alerts.RangeEnabled; RuleLabels(); Changed(); };
  Button("RouteRule").Click += delegate { alerts.ArrivalEnabled = !alerts.ArrivalEnabled; RuleLabels(); Changed(); };
  timer.Interval = TimeSpan.FromMilliseconds(250);
  // If FollowGame has just left demo mode, SetMode(false) has already run Update, so the tick
  // returns to avoid running it twice. TrimIdle runs only in live mode with no question or pack
  // install in progress.
  timer.Tick += delegate { ApplyDeviceName(); if (FollowGame()) return; if (!demo && activeQuestion == null && installer == null) ai.TrimIdle(); Update(clock.Elapsed.TotalSeconds); };
  // The dashboard always starts in demo mode. SoundState paints the audio controls for the
  // restored volume and voice.
  SetMode(true); SoundState();
 }
 /// <summary>
 /// Each call parses and freezes a new brush. A frozen brush cannot be changed and can be shared
 /// across elements.
 /// </summary>
 private static Brush Paint(string hex) { var brush = (Brush)new BrushConverter().ConvertFromString(hex); brush.Freeze(); return brush; }
 private T Find<T>(string name) where T : class { return (T)View.FindName(name); }
 private TextBlock Text(string name) { return Find<TextBlock>(name); }
 private Button Button(string name) { return Find<Button>(name); }
 /// <summary>
 /// Returns true only on the tick that switched out of demo mode. The minimize happens on the
 /// transition to the game being in front, and WindowStateChanged clears the flag when the user
 /// comes back to the dashboard.
 /// </summary>
 private bool FollowGame() {
  if (dashboardWindow == null || !dashboardWindow.IsVisible) return false;
  if (!GameInFront()) { gameWasInFront = false; return false; }
  if (gameWasInFront) return false;
  gameWasInFront = true; bool wasDemo = demo; PlayInBackground(); return wasDemo;
 }
 private void PlayInBackground() {
  var window = dashboardWindow ?? Window.GetWindow(View);
  if (window != null && window.WindowState != WindowState.Minimized) window.WindowState = WindowState.Minimized;
  if (demo) SetMode(false);
 }
 /// <summary>
 /// Must run after View has been placed in a window. Calling WindowStateChanged directly sets
 /// minimized from the current window state before the first tick.
 /// </summary>
 public void Start() {
  dashboardWindow = Window.GetWindow(View);
  if (dashboardWindow != null) { dashboardWindow.StateChanged += WindowStateChanged; dashboardWindow.Activated += WindowStateChanged; WindowStateChanged(null, EventArgs.Empty); }
  timer.Start(); RefreshInputName(); FollowGame();
 }
 /// <summary>
 /// Handles both StateChanged and Activated. Activating the dashboard clears gameWasInFront, so the
 /// next switch back to the game minimizes it again. The level meter runs only while the window is
 /// not minimized.
 /// </summary>
 private void WindowStateChanged(object sender, EventArgs e) {
  minimized = dashboardWindow.WindowState == WindowState.Minimized;
  if (!minimized && dashboardWindow.IsActive) { gameWasInFront = false; ShowPending(); }
  if (minimized) { meterTimer.Stop(); return; }
  if (mic.Active) { lastInput = clock.Elapsed.TotalSeconds; meterTimer.Start(); }
  PaintDashboard();
 }
 /// <summary>
 /// Records the painted status so Update can tell when a repaint is owed. The light and status text
 /// are amber without trip data and lime with it.
 /// </summary>
 private void PaintDashboard() {
  paintedStatus = status; Text("State").Text = status; Text("State").Foreground = Find<Ellipse>("Light").Fill = trip == null ? amber : lime;
  Metrics(); if (ChatVisible) ChatMetrics();
 }
 /// <summary>
 /// The timer stops first so no Update runs against a released feed or a disposed overlay. A save
 /// still waiting on the debounce timer is written now so the last change is kept.
 /// </summary>
 public void Close() {
  if (dashboardWindow != null) { dashboardWindow.StateChanged -= WindowStateChanged; dashboardWindow.Activated -= WindowStateChanged; }
  timer.Stop(); CloseRelease(); feed.Release(); StopVoiceInstall(); CloseHud(); CloseChatSession(); mic.Stop("Micro désactivé"); voice.Stop();
  if (saveTimer.IsEnabled) SaveSettings();
 }
 /// <summary>
 /// The chat history is cleared only when the mode actually changes. Both modes start from an empty
 /// trip and reset alerts. Demo ends in Simulate(0), which runs Update itself.
 /// </summary>
 private void SetMode(bool isDemo) {
  if (isDemo != demo) ClearDialogue();
  voice.Stop(); lastLine = null; demo = isDemo; ai.Driving = !demo;
  if (demo) feed.Release();
  trip = null; status = ""; reading = false; lastActive = lastRead = -100; alerts.Reset(); journey.Reset();
  Button("Demo").Background = demo ? active : Brushes.Transparent; Button("Live").Background = demo ? Brushes.Transparent : active;
  Button("Demo").Foreground = demo ? lime : muted; Button("Live").Foreground = demo ? muted : lime;
  Text("Controls").Text = demo ? "Essayer une alerte" : "Alertes automatiques";
  Find<StackPanel>("Scenarios").Visibility = demo ? Visibility.Visible : Visibility.Collapsed;
  Find<StackPanel>("Rules").Visibility = demo ? Visibility.Collapsed : Visibility.Visible;
  RuleLabels();
  if (demo) { Simulate(0); return; }
  Update(clock.Elapsed.TotalSeconds);
 }
 private void RuleLabels() { Rule("SpeedRule", "Course", alerts.SpeedEnabled); Rule("FuelRule", "Carburant", alerts.RangeEnabled); Rule("RouteRule", "Arrivée", alerts.ArrivalEnabled); }
 private void Rule(string key, string text, bool enabled) { Button(key).Content = (enabled ? "✓  " : "○  ") + text; Button(key).Foreground = enabled ? lime : muted; }
 /// <summary>
 /// Titles longer than 30 characters switch to the smaller font and line height so they fit.
 /// </summary>
 private void Banner(string title, string note) {
  Text("Line").Text = title; Text("Line").ToolTip = null; Text("Line").FontSize = title.Length > 30 ? 20 : 27; Text("Line").LineHeight = title.Length > 30 ? 24 : 33;
  Text("Subline").Text = note; Text("Subline").Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
 }
 /// <summary>
 /// sample 0 resets the demo trip, 1 to 3 pick the fast, low-fuel and end scenarios, and 4 or more
 /// is a milestone. demoAlerts is reset so the chosen scenario's alert can fire again at once.
 /// </summary>
 private void Simulate(int sample) {
  voice.Stop(); trip = Trip.Demo(sample); demoAlerts.Reset();
  // Worked example: if Stops had 3 entries, a milestone click at stage 2 passes 6, and (6 - 3) % 3
  // gives stage 0.
  demoStage = sample < 4 ? 0 : (sample - 3) % Alerts.Stops.Length;
  Button("Milestone").Content = "Étape à " + Alerts.Stops[demoStage] + " km";
  Banner(Greeting(), "Teste les alertes ou passe en direct avec ETS2.");
  foreach (string key in new[] { "Fast", "Low", "End", "Milestone" }) Button(key).Foreground = pale;
  // The array is indexed by sample, so 1 lights "Fast", 2 "Low" and 3 "End". Its "Reset" entry is
  // never used, because sample 0 skips the highlight.
  if (sample > 0) Button(sample >= 4 ? "Milestone" : new[] { "Reset", "Fast", "Low", "End" }[sample]).Foreground = lime;
  Update(clock.Elapsed.TotalSeconds);
 }
 /// <summary>
 /// In live mode, while no trip is available, the feed is read at most once per 0.9 s and only the
 /// overlay is refreshed in between. Once a trip exists, every tick reads the feed.
 /// </summary>
 public void Update(double now) {
  if (!demo) {
   if (trip == null && now - lastRead < .9) { UpdateHud(); return; }
   lastRead = now; trip = feed.Read(now);
   if (trip == null) {
    // When the trip disappears, an announcement in progress is cut off and cleared so Repeat
    // cannot replay it.
    if (reading) { voice.Stop(); lastLine = null; }
    reading = false;
    // Trip progress and alert state are dropped only after 30 s without data, and never while the
    // feed reports a pause or synchronisation, so a short break keeps the journey.
    if (now - lastActive > 30 && feed.Status != "Jeu en pause" && feed.Status != "Synchronisation") { alerts.Reset(); journey.Reset(); }
    if (status != feed.Status) {
     status = feed.Status;
     Banner(status == "Jeu en pause" ? "À tout de suite !" : status == "En attente d’ETS2" ? "Prêt à partir ?" : "Connexion au camion",
      status == "En attente d’ETS2" ? "Lance ETS2. Je me connecterai dès que tu seras au volant." : status == "Jeu en pause" ? "Reprends la route pour réactiver les annonces." : status == "Synchronisation" ? "Je vérifie le signal du camion." : status == "Signal interrompu" ? "Je reprendrai les annonces dès le retour du signal." : "Vérifie que le jeu est en conduite et que le plugin RenCloud, révision 12, est actif.");
    }
   } else {
    if (!reading) Banner(Greeting(), "Je surveille ton trajet. Bonne route !");
    journey.Update(trip, now); lastActive = now; reading = true; status = feed.Status;
   }
  } else status = "Démo  ·  Données simulées";
  // A status change always repaints. Otherwise a repaint needs the window not minimized and fresh
  // data, or demo mode. A live window that is inactive repaints at most once a second, and demo or
  // an active window repaints on every call.
  if (status != paintedStatus || !minimized && (demo || feed.Fresh) && (demo || dashboardWindow == null || dashboardWindow.IsActive || now - lastPaint >= 1)) { PaintDashboard(); lastPaint = now; }
  UpdateHud();
  if (trip != null && (demo || feed.Fresh)) {
   // The last argument lets the check produce speech only when the voice is idle, the voice panel
   // is closed and no chat question is recording. lastSpokenAlert tells Ask not to read an answer
   // over this alert.
   string alert = (demo ? demoAlerts : alerts).Check(trip, now, !voice.Busy && !voicesVisible && recording == null);
   if (alert != null) { lastSpokenAlert = clock.Elapsed.TotalSeconds; Speak(alert); }
  }
 }
 private void Metrics() {
  // racing, known and low are computed once and drive both text and colours. Percent below 0 means
  // the tank level is unknown.
  Trip t = trip; bool racing = t != null && t.Racing, known = t != null && t.Percent >= 0, low = t != null && (t.Reserve || t.FuelShortfall);
  Text("Range").ToolTip = t != null && t.FuelShortfall ? "Autonomie insuffisante pour rejoindre la destination" : null;
  bool route = t != null && t.Distance > 0;
  Text("Speed").Text = t == null ? "—" : Math.Round(t.Speed).ToString(); Text("Speed").Foreground = racing ? lime : pale;
  Text("SpeedHint").Text = t == null ? "" : racing ? "Mode course" : "Mode réel"; Text("SpeedHint").Foreground = racing ? lime : muted;
  Text("Range").Text = t != null && t.Range > 0 ? Math.Ceiling(t.Range).ToString() : "—"; Text("Range").Foreground = low ? amber : pale;
  Text("Tank").Text = known ? Math.Round(t.Fuel) + " L   ·   " + Math.Round(t.Percent) + " %" : "Réservoir inconnu";
  // The fuel bar is 66 units wide when full, so 50 % gives a width of 33. The gauge is hidden when
  // the level is unknown.
  Find<Border>("Gauge").Opacity = known ? 1 : 0; Find<Border>("Level").Width = known ? 66 * t.Percent / 100 : 0; Find<Border>("Level").Background = low ? amber : lime;
  Text("Distance").Text = route ? t.Remaining : "—";
  // The metre or kilometre unit switches at 1000, matching the unit words spoken by Command and
  // shown by ChatMetrics.
  Text("DistanceUnit").Text = !route ? "" : t.Distance < 1000 ? "m" : "km";
  Text("RangeUnit").Text = t != null && t.Range > 0 ? "km" : "";
  Text("SpeedUnit").Text = t != null ? "km/h" : "";
  Text("RouteHint").Text = !route ? "Aucun itinéraire" : t.ArrivalClock != "" ? "Arrivée à " + t.ArrivalClock : t.Distance <= 1000 ? "Arrivée proche" : "Trajet en cours";
  Text("RealTimeDisplay").Text = t == null ? "—" : t.RealDuration;
  Text("TimeHint").Text = route && t.HasEta ? t.Duration + " en jeu" : "En attente du GPS";
  Button("Report").IsEnabled = t != null;
 }
 /// <summary>
 /// AudioStatus shows the first matching state in this order: save error, no French voice, muted,
 /// audio error, speaking, Windows fallback for a neural choice, neural voice, Windows voice.
 /// </summary>
 private void SoundState() {
  bool canSpeak = voice.CanSpeak;
  Text("ReportTitle").Text = voice.Muted || !canSpeak ? "Bilan du trajet" : "Bilan vocal";
  Button("Change").Content = voice.Name + "   ›";
  // The content is geometry path data. The two strings share the speaker outline and differ only
  // in their final segments.
  Button("Mute").Content = voice.Muted ? "M1,7 H5 L10,3 V17 L5,13 H1Z M14,7 L20,13 M14,13 L20,7" : "M1,7 H5 L10,3 V17 L5,13 H1Z M14,7 Q17,10 14,13 M17,4 Q23,10 17,16";
  Button("Mute").ToolTip = voice.Muted ? "Activer le son" : "Couper le son";
  AutomationProperties.SetName(Button("Mute"), Button("Mute").ToolTip.ToString());
  Button("Mute").IsEnabled = canSpeak; Button("TestVoice").IsEnabled = canSpeak && !voice.Muted;
  Text("Amount").Text = voice.Volume + " %";
  Text("AudioStatus").Text = saveError ? "Réglages non enregistrés" : !canSpeak ? "Voix française absente" : voice.Muted ? "Mode silencieux" : audioError ? "Audio indisponible" : voice.Busy ? "Lecture en cours…" : voice.Fallback && voice.Neural >= 0 ? "Secours Windows" : voice.Neural >= 0 ? "Voix naturelle" : "Voix Windows";
  Text("AudioStatus").Foreground = saveError || audioError || !canSpeak ? amber : muted;
 }
 private void Test() {
  Speak("Bonjour" + (prefs.Driver == "" ? "" : " " + prefs.Driver) + " ! " + (prefs.Call == "Copilote" ? "Je suis ton copilote." : "Moi, c’est " + prefs.Call + ".") + " Je t’accompagne sur la route.");
 }
 /// <summary>
 /// Shows the message before speaking it. Text over 184 characters is cut to 181 characters plus an
 /// ellipsis, with the full text in the tooltip. A 120-character message gets line height 20 and
 /// font size 16.
 /// </summary>
 private async void Speak(string message) {
  lastLine = message; Text("Subline").Visibility = Visibility.Collapsed;
  Text("Line").Text = message.Length > 184 ? message.Substring(0, 181) + "…" : message; Text("Line").ToolTip = message;
  Text("Line").LineHeight = message.Length > 116 ? 20 : 26;
  Text("Line").FontSize = message.Length > 145 ? 14.5 : message.Length > 116 ? 16 : message.Length > 85 ? 18 : 20;
  audioError = false; var speaking = voice.Speak(message); SoundState();
  if (!await speaking) audioError = true;
  // Voice commands stay blocked until 0.35 s after speech ends, or not at all when muted.
  // SoundState runs again to drop the "speaking" status.
  listenAfter = clock.Elapsed.TotalSeconds + (voice.Muted ? 0 : .35); SoundState();
 }
 private void SetupRelease() {
  Button("Updates").Content = "Mettre à jour"; Button("Updates").ToolTip = "Vérifier et installer la dernière version"; Button("Updates").Click += delegate { ApplyRelease(); };
 }
 /// <summary>
 /// The deferred notice runs only while no install is in progress, release handling is still open,
 /// and the window is restored and active. It is cleared before running, so it shows at most once.
 /// </summary>
 private void ShowPending() {
  if (pendingNotice == null || installing || releaseClosed || minimized || dashboardWindow == null || !dashboardWindow.IsActive) return;
  var notice = pendingNotice; pendingNotice = null; notice();
 }
 private void CloseRelease() { releaseClosed = true; poll.Stop(); }
 /// <summary>
 /// Checks at once and then on every poll tick.
 /// </summary>
 public void CheckRelease() { poll.Tick += delegate { if (!installing) BackgroundCheck(); }; poll.Start(); BackgroundCheck(); }
 /// <summary>
 /// An empty channel means no release source, so nothing is checked. Any failure only changes the
 /// tooltip, and the next poll tick tries again.
 /// </summary>
 private async void BackgroundCheck() {
  try {
   string url = Releases.Channel(); if (url == "") return;
   await Inspect(url);
  } catch { Button("Updates").ToolTip = "Source indisponible. Nouvelle tentative automatique."; }
 }
 /// <summary>
 /// Starts a new lookup only when none is pending, so overlapping callers share the same task and
 /// result.
 /// </summary>
 private Task<string> Inspect(string url) {
  if (checking == null || checking.IsCompleted) checking = FindOffer(url);
  return checking;
 }
 /// <summary>
 /// Cloud.Read returns the manifest text and splits off the release notes. Releases.Verify parses
 /// the offered version into next. The returned string is a status for the caller; empty means
 /// nothing new to report.
 /// </summary>
 private async Task<string> FindOffer(string url) {
  var button = Button("Updates"); button.ToolTip="Recherche de la dernière version…";
  var found = await LoadNotice(url);
  string notes = "";
  string text = Cloud.Read(found, out notes);
  Version next; Releases.Verify(text, out next);
  if (releaseClosed) return "";
  // An offered version equal to or older than the running one counts as up to date.
  if (next <= Releases.Current) { button.ToolTip="Ta version est à jour."; return "Ta version est à jour."; }
  if (offer == text) return "";
  source = url; offer = text; button.Background=lime; button.Foreground=Paint("#0A2721");
  button.ToolTip="Installer la version " + next.ToString(3) + " et redémarrer TruckAssistant";
  if (!installing && !releaseClosed) {
   button.ToolTip += "\n" + notes;
   // The notice is built only when it runs, so the window state is checked again because the run
   // may come much later.
   pendingNotice = delegate {
    var owner = Window.GetWindow(View);
    if (owner == null || !owner.IsVisible || minimized || !owner.IsActive) return;
    var body = new StackPanel{Margin = new Thickness(22)};
    var notice = new Window{Owner=owner, Title="TruckAssistant · Mise à jour", Width=430, Content=body, SizeToContent=SizeToContent.Height, WindowStartupLocation=WindowStartupLocation.CenterOwner, Background=Paint("#141E2A"), ShowInTaskbar=false, ResizeMode=ResizeMode.NoResize};
    body.Children.Add(new TextBlock{Text="Version " + next.ToString(3) + " disponible", FontSize=21, Foreground=lime});
    body.Children.Add(new ScrollViewer{MaxHeight=260, VerticalScrollBarVisibility=ScrollBarVisibility.Auto, Content=new TextBlock{Text="Version installée · " + Releases.Current.ToString(3) + "\n\n" + notes, TextWrapping=TextWrapping.Wrap, FontSize=14, Foreground=pale, Margin=new Thickness(0,12,0,18)}});
    var actions = new StackPanel{Orientation=Orientation.Horizontal};
    var apply = new Button{Content="Mettre à jour", Width=155, Height=36, Background=lime, Foreground=Paint("#092523")};
    var later = new Button{Content="Plus tard", Width=115, Height=36, Margin=new Thickness(10,0,0,0)};
    actions.Children.Add(apply); actions.Children.Add(later); body.Children.Add(actions);
    apply.Click += delegate { notice.Close(); ApplyRelease(); };
    later.Click += delegate { notice.Close(); };
    activeNotice = notice; notice.Closed += delegate { activeNotice = null; };
    // ShowActivated is false so the notice does not take focus from the game or the dashboard.
    notice.ShowActivated = false; notice.Show();
   };
   ShowPending();
  }
  return "Version " + next.ToString(3) + " disponible";
 }
 /// <summary>
 /// Without a known offer, the channel is checked first. Settings are saved before installing so an
 /// install that restarts the program keeps them. The owning window is closed only after Install
 /// completes.
 /// </summary>
 private async void ApplyRelease() {
  if (installing) return;
  installing = true; pendingNotice = null; if (activeNotice != null) activeNotice.Close();
  var owner = Window.GetWindow(View); var button = Button("Updates"); button.IsEnabled = false; button.Content = "Recherche…";
  try {
   if (offer == null) {
    string url = Releases.Channel(); if (url == "") throw new ApiFailure("Utilise le ZIP Joueurs complet fourni par l’Admin. Garde canal.txt à côté du programme.");
    await Inspect(url);
   }
   if (releaseClosed) return;
   // Nothing newer was found, so the button shows "À jour" for two seconds before finally resets
   // it.
   if (offer == null) { button.Content="À jour"; await Task.Delay(2000); return; }
   button.Content="Installation…"; SaveSettings(); if (saveError) throw new ApiFailure("Impossible de sauvegarder les réglages.");
   await Releases.Install(source, offer);
   owner.Close();
  } catch (Exception error) {
   // Clearing offer makes the next click look up the release again instead of retrying the same
   // text.
   offer = null; button.Background=Paint("#18332F"); button.Foreground=lime; button.ToolTip="Cliquer pour réessayer";
   if (!releaseClosed) MessageBox.Show("Mise à jour indisponible.\n" + error.GetBaseException().Message, "TruckAssistant");
  } finally { installing=false; button.Content="Mettre à jour"; button.IsEnabled=true; }
 }
 internal bool HudVisible { get { return hud != null && hud.Window.IsVisible; } }
 /// <summary>
 /// true shows the placement map and false the appearance page. The map preview card is created on
 /// first use.
 /// </summary>
 private void SetPage(bool position) {
  placing = position; Find<StackPanel>("LookPage").Visibility = position ? Visibility.Collapsed : Visibility.Visible;
  Find<Grid>("PlacePage").Visibility = position ? Visibility.Visible : Visibility.Collapsed;
  Highlight(Button("EditLook"), !position); Highlight(Button("EditPlace"), position);
  if (position && mapPreview == null) { mapPreview = new HudCard(); Find<ContentControl>("MapSample").Content = mapPreview.View; }
  if (editingHud != null) DisplayHudSettings();
 }
 /// <summary>
 /// The game screen is modelled as a 1600-unit-wide area scaled to the canvas. The box is kept at
 /// least 22 × 16 and inside the map. X and Y are shown divided by 100, so X = 5000 reads "X 50 %".
 /// </summary>
 private void PlaceSample(Trip t) {
  var h = editingHud; var box = Find<Border>("Placement"); var map = Find<Canvas>("PlaceMap");
  var b = HudWindow.Place(new HudWindow.Bounds(0,0,(int)map.Width,(int)map.Height), h, map.Width / 1600d);
  box.Width = Math.Max(22,b.Width); box.Height = Math.Max(16,b.Height); Canvas.SetLeft(box,Math.Min(map.Width-box.Width,b.X)); Canvas.SetTop(box,Math.Min(map.Height-box.Height,b.Y));
  mapPreview.Refresh(t,h); Text("PositionLabel").Text = h.Free ? "Position libre    ·    X " + (h.X/100d).ToString("0.#") + " %     Y " + (h.Y/100d).ToString("0.#") + " %" : "Position fixe    ·    " + Button("Anchor"+h.Anchor).Content;
 }
 /// <summary>
 /// Converts the pointer, minus the grip offset, into a fraction of the distance the box can
 /// travel. Map 320 wide, box 80, pointer 200, grip 40 gives 160 / 240 ≈ 0.67. Math.Max(1, …)
 /// avoids dividing by zero when the box fills the map.
 /// </summary>
 private void PlaceAt(Point point) {
  var map = Find<Canvas>("PlaceMap"); var box = Find<Border>("Placement");
  editingHud.Position((point.X-grip.X)/Math.Max(1,map.Width-box.Width),(point.Y-grip.Y)/Math.Max(1,map.Height-box.Height)); UpdateHud();
 }
 /// <summary>
 /// One menu item per colour name. Index 0 is the default colour, which DotColor takes from the
 /// theme.
 /// </summary>
 private void PickColor(int i) {
  var menu = new ContextMenu { PlacementTarget = Button("Tint"+i), Placement = PlacementMode.Bottom };
  for (int c=0;c<HudCard.ColorNames.Length;c++) { int index=c; var item=new MenuItem{Header=HudCard.ColorNames[c],IsChecked=editingHud.Colors[i]==c,Icon=new Ellipse{Width=13,Height=13,Fill=DotColor(i,c),Stroke=Brushes.SlateGray}};
   item.Click+=delegate{ if(editingHud!=null){editingHud.Colors[i]=index;DisplayHudSettings();} }; menu.Items.Add(item); }
  menu.IsOpen=true;
 }
 /// <summary>
 /// Colour 0 follows the current theme's swatch, except tile 6, which defaults to swatch 0. Any
 /// other colour c uses Swatches[c - 1].
 /// </summary>
 private Brush DotColor(int i,int color) { return color>0 ? HudCard.Swatches[color-1] : HudCard.Swatches[i==6 ? 0 : editingHud.Theme]; }
 /// <summary>
 /// A drag starts only after the pointer has moved at least 6 pixels with the button held and
 /// captured. Capture is released before DoDragDrop, which blocks until the drop ends, so moving is
 /// set only for that span. Drops are accepted only from such a drag.
 /// </summary>
 private void SetupTile(int i) {
  var field=Button("Field"+i); field.Content=HudOptions.Names[i]; var tint=Button("Tint"+i); AutomationProperties.SetName(tint,"Couleur · "+HudOptions.Names[i]); tint.Click+=delegate{PickColor(i);};
  field.PreviewMouseLeftButtonDown+=delegate(object sender,MouseButtonEventArgs e){dragStart=e.GetPosition(View);dragField=i;};
  field.PreviewMouseLeftButtonUp+=delegate{dragField=-1;};
  field.PreviewMouseMove+=delegate(object sender,MouseEventArgs e){ if(dragField!=i||e.LeftButton!=MouseButtonState.Pressed||!field.IsMouseCaptured||(e.GetPosition(View)-dragStart).Length<6) return; dragField=-1;field.ReleaseMouseCapture();moving=i;
   try{DragDrop.DoDragDrop(field,new DataObject("TruckAssistant.Metric",i.ToString()),DragDropEffects.Move);}finally{moving=-1;} };
  var tile=Find<Grid>("Tile"+i);tile.AllowDrop=true;
  tile.DragOver+=delegate(object sender,DragEventArgs e){bool ok=moving>=0&&e.Data.GetDataPresent("TruckAssistant.Metric",false);e.Effects=ok?DragDropEffects.Move:DragDropEffects.None;if(ok)tile.Opacity=.6;e.Handled=true;};
  tile.DragLeave+=delegate{tile.Opacity=1;};
  tile.Drop+=delegate(object sender,DragEventArgs e){tile.Opacity=1;if(moving>=0&&editingHud!=null&&e.Data.GetDataPresent("TruckAssistant.Metric",false)){editingHud.Move(moving,i);DisplayHudSettings();}e.Handled=true;};
 }
 /// <summary>
 /// Rebuilds the grid children in option order, with the road preset button always last. The order
 /// is cloned so later changes to p.Order are noticed.
 /// </summary>
 private void ArrangeTiles(HudOptions p) {
  if (tileOrder!=null && tileOrder.SequenceEqual(p.Order)) return;
  tileOrder=(int[])p.Order.Clone(); var layout=Find<UniformGrid>("TileGrid"); layout.Children.Clear();
  foreach (int i in p.Order) layout.Children.Add(Find<Grid>("Tile"+i)); layout.Children.Add(Button("RoadPreset"));
 }
 private void SetupEditor() {
  Button("EditLook").Click += delegate{SetPage(false);};Button("EditPlace").Click += delegate{SetPage(true);};
  // ORs a fixed preset mask into the visible fields, keeping those already shown.
  Button("RoadPreset").Click += delegate{editingHud.Fields |= 392;DisplayHudSettings();};
  var map=Find<Canvas>("PlaceMap"); var target=Find<Border>("Placement");
  map.MouseLeftButtonDown += delegate(object sender,MouseButtonEventArgs e){
   // Clicking on the box keeps the grab point inside it. Clicking elsewhere centres the box on the
   // pointer.
   if(!placing||editingHud==null)return; grip=target.IsMouseOver ? e.GetPosition(target) : new Point(target.Width/2,target.Height/2);
   dragging=map.CaptureMouse();PlaceAt(e.GetPosition(map));e.Handled=true;};
  map.MouseMove += delegate(object sender,MouseEventArgs e){if(dragging&&editingHud!=null&&e.LeftButton==MouseButtonState.Pressed)PlaceAt(e.GetPosition(map));};
  // Releasing capture raises LostMouseCapture, which clears dragging.
  map.MouseLeftButtonUp += delegate{if(dragging){map.ReleaseMouseCapture();DisplayHudSettings();}};
  map.LostMouseCapture+=delegate{dragging=false;};
 }
 /// <summary>
 /// There are 11 tiles. Only the first 6 have anchor buttons and only the first 3 have light, theme
 /// and layout buttons; anchor captures the loop index for each handler.
 /// </summary>
 private void SetupHud() {
  SetupEditor();
  HudLabel();
  Button("HudSettings").Click += delegate { EditHud(); };
  Button("HudSave").Click += delegate { EndEditHud(true); };
  Button("HudCancel").Click += delegate { EndEditHud(false); };
  Button("HudToggle").Click += delegate { editingHud.Enabled=!editingHud.Enabled;DisplayHudSettings(); };
  Button("HudReset").Click += delegate { SetHudDraft(new HudOptions()); };
  // Toggles the five-second test. A second click ends it early.
  Button("HudPreview").Click += delegate { previewUntil = previewUntil > 0 ? 0 : clock.Elapsed.TotalSeconds+5; UpdateHud(); };
  for (int i=0;i<HudOptions.FieldCount;i++) { SetupTile(i);
   int anchor=i;
   if (i<6) Button("Anchor"+i).Click += delegate { editingHud.Free=false;editingHud.Anchor=anchor;DisplayHudSettings(); };
   // XOR toggles the tile's field bit. A result of 0 is refused, so at least one field stays
   // visible. With only field 2 shown, clicking Field2 would give 0 and changes nothing.
   Button("Field"+i).Click += delegate { int trial=editingHud.Fields^(1<<anchor); if(trial!=0)editingHud.Fields=trial;DisplayHudSettings(); };
   if (i<3) { Button("Light"+i).Click += delegate { editingHud.Light=anchor;DisplayHudSettings(); };Button("Theme"+i).Click += delegate { editingHud.Theme=anchor;DisplayHudSettings(); };Button("Layout"+i).Click += delegate { editingHud.Layout=anchor;DisplayHudSettings(); }; }
  }
  Find<Slider>("HudSize").ValueChanged+=delegate{ReadHudControls();};
  Find<Slider>("HudAlpha").ValueChanged+=delegate{ReadHudControls();};
  Find<CheckBox>("HudDesk").Click+=delegate{ReadHudControls();};
  // Escape while editing discards the draft.
  View.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (editingHud != null && e.Key == Key.Escape) { EndEditHud(false); e.Handled = true; } };
 }
 private void HudLabel() {
  string t = hudError ? "Erreur" : prefs.Hud.Enabled ? "Activé" : "Désactivé"; Text("HudState").Text=t; Text("HudState").Foreground=hudError?amber:prefs.Hud.Enabled?Paint("#A1FFDF"):Paint("#E7EDF5"); Find<Border>("HudBadge").Background=Paint(hudError?"#532F16":prefs.Hud.Enabled?"#103938":"#314359");
  AutomationProperties.SetName(Button("HudSettings"),"Overlay · "+t+" · Ouvrir les réglages");Button("HudSettings").ToolTip=hudError?"Affichage indisponible. Ouvre les réglages pour réessayer.":prefs.Hud.Enabled?"Overlay activé en direct. Cliquer pour régler.":"Overlay désactivé. Cliquer pour régler.";
 }
 /// <summary>
 /// Works on a copy of prefs.Hud so Cancel leaves the live overlay unchanged. Opening the editor
 /// clears hudError, giving the overlay another try.
 /// </summary>
 private void EditHud() {
  if (sample == null) { sample = new HudCard(); Find<ContentControl>("HudSample").Content = sample.View; }
  Find<Grid>("MainPanel").IsEnabled = false; Find<Grid>("HudPanel").Visibility = Visibility.Visible; hudError = false; SetPage(false); SetHudDraft(prefs.Hud.Copy()); Button("HudToggle").Focus();
 }
 /// <summary>
 /// editingHud is null while the sliders and checkbox are set, so their change handlers call
 /// ReadHudControls, which returns at once. The draft is not overwritten with half-updated control
 /// values.
 /// </summary>
 private void SetHudDraft(HudOptions draft) {
  editingHud=null;Find<Slider>("HudSize").Value=draft.Size;Find<Slider>("HudAlpha").Value=draft.Opacity;Find<CheckBox>("HudDesk").IsChecked=draft.Desktop;editingHud=draft;DisplayHudSettings();
 }
 /// <summary>
 /// Saving adopts the draft object itself as prefs.Hud. Both paths end the test preview and refresh
 /// the live overlay.
 /// </summary>
 private void EndEditHud(bool save) {
  if (save) { prefs.Hud = editingHud; SaveSettings(); }
  editingHud = null; previewUntil = 0; Find<Grid>("HudPanel").Visibility = Visibility.Collapsed; Find<Grid>("MainPanel").IsEnabled = true; Button("HudSettings").Focus(); HudLabel(); UpdateHud();
 }
 private void ReadHudControls() {
  if (editingHud == null) return;
  editingHud.Size = (int)Find<Slider>("HudSize").Value; editingHud.Opacity = (int)Find<Slider>("HudAlpha").Value; editingHud.Desktop = Find<CheckBox>("HudDesk").IsChecked == true;
  DisplayHudSettings();
 }
 /// <summary>
 /// A field button is disabled only when it is the last included field, matching the non-zero rule
 /// in the Field click handler.
 /// </summary>
 private void DisplayHudSettings() {
  var p = editingHud; ArrangeTiles(p);
  Button("HudToggle").Content = p.Enabled ? "✓   Activé" : "Désactivé"; Button("HudToggle").Foreground = p.Enabled ? Paint("#092B2B") : pale; Button("HudToggle").Background = p.Enabled ? lime : Paint("#30445A");
  for (int i=0;i<HudOptions.FieldCount;i++) {
   if (i<6) Highlight(Button("Anchor"+i), !p.Free && i==p.Anchor);
   Find<Ellipse>("Dot"+i).Fill = DotColor(i,p.Colors[i]);
   Button("Tint"+i).ToolTip = HudOptions.Names[i] + " · " + HudCard.ColorNames[p.Colors[i]] + " · Changer la couleur";
   var field = Button("Field"+i);bool included=p.Includes(i);Highlight(field,included);field.IsEnabled=!included||p.Count>1;field.ToolTip=!field.IsEnabled?"Garde au moins une information visible.":i==8?"Part parcourue depuis la première distance GPS reçue.":i==6?"Vitesse de consigne en km/h ou état inactif.":i==7?"Réel sous 101 km/h, Course à partir de 101 km/h.":null;
   if (i<3) { Highlight(Button("Light"+i),p.Light==i);Highlight(Button("Layout"+i),p.Layout==i);Highlight(Button("Theme"+i),p.Theme==i); }
  }
  var preview = Find<ContentControl>("HudSample");preview.Width=Math.Min(766,p.Width);preview.Height=Math.Min(114,p.Height);
  Text("HudSizeLabel").Text = p.Size + " %"; Text("HudAlphaLabel").Text = p.Opacity + " %";
  UpdateHud();
 }
 /// <summary>
 /// The overlay needs it enabled, live mode and trip data, and either the game area visible or the
 /// desktop option on.
 /// </summary>
 internal static bool CanShowHud(bool enabled, bool demoMode, Trip data, bool inGame, bool desktop) {
  return enabled && !demoMode && data != null && (inGame || desktop);
 }
 /// <summary>
 /// While editing without a test, the editor sample is refreshed and the overlay hidden. A test
 /// bypasses the live conditions and draws on the dashboard's monitor. Otherwise the overlay needs
 /// live data and a running timer, and draws over the game area or, with the desktop option, the
 /// monitor. Any exception disposes the overlay and sets hudError.
 /// </summary>
 private void UpdateHud() {
  if (hudError) return;
  try {
   if (editingHud != null) { if (placing) PlaceSample(trip ?? Trip.Demo(0)); else sample.Refresh(trip ?? Trip.Demo(0), editingHud);
    Text("HudCaption").Text = demo || trip == null ? "Aperçu  ·  Données simulées" : "Aperçu ajusté  ·  ETS2 en direct";
    if (clock.Elapsed.TotalSeconds >= previewUntil) previewUntil=0;
    Button("HudPreview").Content = previewUntil > 0 ? "Arrêter le test" : "Tester 5 secondes";
    Text("HudNote").Text=previewUntil>0?"Aperçu sur ton écran pendant cinq secondes. Les réglages restent modifiables.":placing?"Clique dans l’image ou déplace le bandeau. La position s’adapte à la taille de la fenêtre du jeu.":"Glisse les boutons pour changer l’ordre. Clique sur une pastille pour choisir la couleur de l’indicateur.";
    if (previewUntil <= 0) { if (hud != null) hud.Hide(); return; }
   }
   bool test=editingHud!=null&&previewUntil>0;
   var options = test ? editingHud : prefs.Hud;
   if (!test && (demo || trip == null || !timer.IsEnabled || !options.Enabled)) { if (hud != null) hud.Hide(); return; }
   if (hud == null) hud = HudFactory();
   HudWindow.Bounds area=default(HudWindow.Bounds); bool visible = !test && hud.GameArea(out area);
   if (!test && !CanShowHud(options.Enabled, demo, trip, visible, options.Desktop)) { hud.Hide(); return; }
   // With no host window the handle is IntPtr.Zero.
   if (!visible) { var host=Window.GetWindow(View); area=HudWindow.MonitorArea(host == null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(host).Handle); }
   hud.Draw(trip ?? Trip.Demo(0), options, area);
  } catch {
   CloseHud();
   hudError=true;previewUntil=0;HudLabel();Text("HudNote").Text="Overlay indisponible. Ferme les réglages et réessaie en mode fenêtré.";
  }
 }
 /// <summary>
 /// Disposes the window so the next UpdateHud makes a fresh one through HudFactory.
 /// </summary>
 private void CloseHud() { if (hud != null) { hud.Dispose(); hud = null; } }
}
}
