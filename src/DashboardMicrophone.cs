/*
 * Restores and saves preferences, runs the wake-word microphone and its level meter, edits the
 * driver and assistant names, and dispatches voice commands. Settings changes are saved through a
 * 350 ms debounce timer or straight away by SaveSettings. The Windows name of the default
 * microphone is looked up on a background task, and the dashboard tick applies the result on the
 * UI thread. Recognised intents pass through OnSpeech, which refuses them while panels are open or
 * speech is playing, then through Command.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TruckAssistant {
internal sealed partial class Dashboard {
 private Preferences prefs;
 private bool saveError;
 private Microphone mic;
 /// <summary>
 /// lastInput is when the meter last heard a raw level above 10. lastFeedback is when ShowMic last
 /// posted a message, which TickMeter leaves in place for 5 s.
 /// </summary>
 private double lastInput, lastFeedback;
 /// <summary>
 /// Peak shown on the meter. It falls by at most 9 per 70 ms tick.
 /// </summary>
 private int displayedPeak;
 private Task<string> deviceLookup;
 private readonly DispatcherTimer saveTimer = new DispatcherTimer(), meterTimer = new DispatcherTimer();
 private string defaultName = "Micro Windows";
 internal bool DeviceScanComplete { get; private set; }
 /// <summary>
 /// Starts a lookup only when none is pending. DeviceScanComplete stays false until ApplyDeviceName
 /// picks up the result.
 /// </summary>
 private void RefreshInputName() { if (deviceLookup == null) { DeviceScanComplete = false; deviceLookup = Task.Run(() => InputDevice.WindowsName()); } }
 /// <summary>
 /// Called from the dashboard tick. A faulted lookup is marked handled and falls back to the
 /// generic name. An empty result keeps the previous name.
 /// </summary>
 private void ApplyDeviceName() {
  var lookup = deviceLookup; if (lookup == null || !lookup.IsCompleted) return;
  View.Dispatcher.VerifyAccess(); deviceLookup = null;
  if (lookup.IsFaulted) { lookup.Exception.Handle(delegate { return true; }); defaultName = "Micro Windows"; }
  else if (!lookup.IsCanceled && !string.IsNullOrWhiteSpace(lookup.Result)) defaultName = lookup.Result;
  ShowInput(); DeviceScanComplete = true;
 }
 private void ShowInput() { string label=prefs.Device==""?"Par défaut · "+defaultName:prefs.Device;Text("DeviceText").Text=label;Button("Device").ToolTip=label+" — Cliquer pour changer de micro"; }
 private void ChooseInput() {
  var menu = new ContextMenu { PlacementTarget = Button("Device"), Placement = PlacementMode.Bottom, MinWidth = 319 };
  foreach (var device in InputDevice.Enumerate(defaultName)) { var item=new MenuItem{Header=device.Name,IsChecked=device.Key==prefs.Device};
   item.Click += delegate{ if (mic.Active||mic.Starting) mic.Stop("Micro désactivé");prefs.Device=device.Key;ShowInput();SaveSettings();ShowMic("Entrée sélectionnée. Clique sur « Activer le micro ».");};
   menu.Items.Add(item); }
  menu.IsOpen=true;
 }
 /// <summary>
 /// A raw level of 20 after a peak of 50 shows max(20, 41) = 41, a meter width of 28.7. Status text
 /// changes only when the mic is ready and no message was posted in the last 5 s; more than 7 s of
 /// silence gives a warning.
 /// </summary>
 private void TickMeter() {
  if (!mic.Active) return; int raw=mic.Level,level=Math.Max(raw,displayedPeak-9);displayedPeak=level;Find<Border>("Meter").Width=.7*level;double now=clock.Elapsed.TotalSeconds;
  if(raw>10)lastInput=now;if(!mic.Ready||now-lastFeedback<5)return;
  if(now-lastInput>7){Text("MicStatus").ToolTip=Text("MicStatus").Text="Aucun son détecté. Vérifie l’entrée et le bouton muet du micro.";Text("MicStatus").Foreground=amber;}
  else {Text("MicStatus").ToolTip=Text("MicStatus").Text=(voice.Muted?SilentHint():"À l’écoute  ·  Dis « "+prefs.Call+", tu m’entends ? »");Text("MicStatus").Foreground=lime;}
 }
 private Slider Level { get { return Find<Slider>("LevelSlider"); } }
 private TextBox Driver { get { return Find<TextBox>("DriverName"); } }
 private TextBox Call { get { return Find<TextBox>("CallName"); } }
 private bool OverlayVisible { get { return Find<Grid>("Overlay").Visibility == Visibility.Visible; } }
 /// <summary>
 /// Restores alert rules and voice settings. The Windows voice is matched by display name; without
 /// a match the voice keeps its current index.
 /// </summary>
 private void SetupPreferences(Preferences settings, SpeechBackend speech) {
  prefs=settings;alerts.SpeedEnabled=prefs.Speed;alerts.RangeEnabled=prefs.Range;alerts.ArrivalEnabled=prefs.Arrival;
  for (int i=0;i<voice.Available.Length;i++) if (voice.Available[i].DisplayName == prefs.Speaker) voice.Index=i;
  voice.Volume=prefs.Level;voice.Neural=prefs.Neural;voice.Rate=prefs.Rate;Level.Value=voice.Volume;
  saveTimer.Interval=TimeSpan.FromMilliseconds(350);saveTimer.Tick+=delegate{SaveSettings();};
  // prefs.Previous keeps the last non-zero volume for Restore and the Mute button. A press on the
  // slider records the volume it starts from, and the steps of a drag leave it, so sliding from 60
  // to 0 leaves Previous at 60.
  Level.PreviewMouseLeftButtonDown += delegate { if (voice.Volume>0) prefs.Previous=voice.Volume; };
  Level.ValueChanged += delegate { int value=(int)Math.Round(Level.Value); if (voice.Volume==value) return; if (!Level.IsMouseCaptureWithin) { if (value>0) prefs.Previous=value; else if (voice.Volume>0) prefs.Previous=voice.Volume; }
   voice.Volume=value; if (value==0) voice.Stop(); SoundState(); Changed(); };
  mic = new Microphone(OnSpeech, ShowMic, speech);
  ShowInput();
  meterTimer.Interval = TimeSpan.FromMilliseconds(70); meterTimer.Tick += delegate { TickMeter(); };
  Button("Device").Click += delegate { ChooseInput(); };
  Button("Sound").Click += delegate { try { Process.Start(new ProcessStartInfo("ms-settings:sound"){UseShellExecute=true}); } catch { ShowMic("Ouvre Paramètres Windows > Système > Son > Entrée."); } };
  ShowMic("Micro désactivé");
  // The button stops the mic while it is starting or active. Otherwise it starts it on the device
  // whose key matches prefs.Device, with the assistant's name as wake word; with no match it
  // reports the mic unplugged.
  Button("Mic").Click += delegate {
   if (mic.Starting || mic.Active) { mic.Stop("Micro désactivé"); return; }
   RefreshInputName();
   InputDevice device=InputDevice.Enumerate(defaultName).FirstOrDefault(d => d.Key==prefs.Device);
   if(device==null){ShowMic("Micro débranché. Choisis une autre entrée.");return;}
   mic.Start(prefs.Call,device);
  };
  Button("Options").Click += delegate { Find<Grid>("MainPanel").IsEnabled = false; Find<Grid>("Overlay").Visibility = Visibility.Visible; Driver.Text=prefs.Driver;Call.Text=prefs.Call;Examples();Driver.Focus(); Driver.SelectAll(); };
  Button("CancelOptions").Click += delegate { HideOptions(); };
  Button("SaveOptions").Click += delegate { AcceptOptions(); };
  Call.TextChanged += delegate { Examples(); }; Driver.TextChanged += delegate { Examples(); };
  // Enter saves only while a text box has focus, so buttons keep their own Enter behaviour.
  View.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (!OverlayVisible) return;
   if (e.Key == Key.Escape) { HideOptions(); e.Handled = true; }
   else if (e.Key == Key.Return && Keyboard.FocusedElement is TextBox) { AcceptOptions(); e.Handled = true; }
  };
 }
 /// <summary>
 /// Restarting the timer delays the save until 350 ms after the last change.
 /// </summary>
 private void Changed() { saveTimer.Stop();saveTimer.Start(); }
 /// <summary>
 /// Copies the live voice and alert state into prefs before saving. Speaker is empty when no
 /// Windows voice exists. SoundState shows saveError.
 /// </summary>
 private void SaveSettings() {
  saveTimer.Stop();prefs.Level=voice.Volume;prefs.Rate=voice.Rate;prefs.Neural=voice.Neural;prefs.Speaker=voice.Available.Length==0?"":voice.Available[voice.Index].DisplayName;
  prefs.Speed=alerts.SpeedEnabled;prefs.Range=alerts.RangeEnabled;prefs.Arrival=alerts.ArrivalEnabled;
  saveError=!prefs.Save();
 }
 private string Greeting() { return "Bienvenue à bord" + (prefs.Driver == "" ? "" : ", " + prefs.Driver) + " !"; }
 private void Examples() {
  string c=Preferences.Clean(Call.Text);
  Text("Example").Text="« "+(c==""?"Copilote":c)+", tu m’entends ? »";
  Text("FormNote").Text=(mic.Active||mic.Starting)&&c!=prefs.Call?"Si tu changes le nom du copilote, il faudra réactiver le micro.":"Attends la fin d’une annonce avant de parler. Le micro démarre désactivé à chaque ouverture.";
  Text("FormNote").Foreground=muted;
 }
 /// <summary>
 /// An empty assistant name becomes "Copilote"; the driver name may stay empty. Renaming stops the
 /// mic, because it listens for the name it was started with.
 /// </summary>
 private void AcceptOptions() {
  string c=Preferences.Clean(Call.Text),d=Preferences.Clean(Driver.Text);
  if(c.Length==0)c="Copilote";if(!Preferences.Valid(c)||d!=""&&!Preferences.Valid(d)){Text("FormNote").Foreground=amber;Text("FormNote").Text="Utilise de 2 à 20 caractères par prénom. Lettres, espaces, traits d’union et apostrophes sont acceptés.";return;}
  if(c!=prefs.Call&&(mic.Starting||mic.Active))mic.Stop("Nom modifié. Réactive le micro pour l’utiliser.");
  prefs.Call=c;prefs.Driver=d;
  SaveSettings();HideOptions();if(demo){lastLine=null;Banner(Greeting(),"Active le micro et dis « "+prefs.Call+", bilan ».");}
  SoundState();
 }
 private void HideOptions() { Find<Grid>("Overlay").Visibility = Visibility.Collapsed; Find<Grid>("MainPanel").IsEnabled = true; Button("Options").Focus(); }
 /// <summary>
 /// Starts the meter when the mic is active and the window is not minimized, and clears it when the
 /// mic is off. Notes containing "Commandes indisponibles" are shortened for display, with the full
 /// note kept in the tooltip.
 /// </summary>
 private void ShowMic(string note) {
  lastFeedback=clock.Elapsed.TotalSeconds;if(!minimized&&mic.Active&&!meterTimer.IsEnabled){lastInput=lastFeedback;meterTimer.Start();}
  if (!mic.Active) { meterTimer.Stop(); displayedPeak = 0; Find<Border>("Meter").Width = 0; }
  Button("Mic").Content = mic.Starting ? "Annuler l’écoute" : mic.Active ? "Couper le micro" : "Activer le micro"; Button("Mic").Foreground = mic.Ready ? lime : (mic.Active ? amber : pale);
  Find<Ellipse>("MicLight").Fill = mic.Ready ? lime : (mic.Active||mic.Starting ? amber : muted);
  var status=Text("MicStatus");status.ToolTip=note;
  status.Text = note.Contains("Commandes indisponibles")
   ? (note.Contains("Son Windows") ? "Commandes indisponibles. Vérifie le micro par défaut dans « Son Windows »." : "Commandes indisponibles. Vérifie la reconnaissance vocale en français.") : note;
  Text("MicStatus").Foreground = mic.Ready ? lime : (mic.Active||mic.Starting ? amber : muted);
 }
 private string SilentHint() { return "Mode silencieux  ·  Dis « " + prefs.Call + ", remets le son »"; }
 /// <summary>
 /// Commands are refused while a settings panel is open. Quieter and Mute are always accepted so
 /// speech can be silenced. Other intents wait until speech ends and the 0.35 s listenAfter gap has
 /// passed, unless muted.
 /// </summary>
 private void OnSpeech(Intent intent) {
  if (OverlayVisible||editingHud!=null||voicesVisible) { ShowMic("Ferme les réglages pour donner une commande."); return; }
  bool canReact=intent==Intent.Quieter||intent==Intent.Mute;
  if (!canReact&&!voice.Muted&&(voice.Busy||clock.Elapsed.TotalSeconds<listenAfter)) { ShowMic("Attends la fin de l’annonce et répète ta demande."); return; }
  Command(intent);
  if (voice.Muted) ShowMic(SilentHint());
  else if (intent==Intent.Restore) ShowMic("Son activé  ·  Volume à "+voice.Volume+" %");
 }
 /// <summary>
 /// The first switch handles intents that need no trip data. Volume intents set the slider so its
 /// handler applies and saves them; Quieter from 35 gives 25 and from 5 gives 0. The second switch
 /// needs a trip.
 /// </summary>
 internal void Command(Intent action) {
  switch (action) {
   case Intent.None: return;
   case Intent.Hello: Speak("Oui, je t’entends ! Que veux-tu savoir ?");return;
   case Intent.Chat: VoiceQuestion();return;
   case Intent.ShowHud: case Intent.HideHud: prefs.Hud.Enabled=action==Intent.ShowHud;HudLabel();UpdateHud();Changed();return;
   case Intent.Quieter: Level.Value = Math.Max(0, voice.Volume - 10); return;
   case Intent.Louder: Level.Value = Math.Min(100, voice.Volume + 10); return;
   case Intent.Mute: Level.Value = 0; return;
   case Intent.Restore: if (voice.Muted) Level.Value = prefs.Previous; return;
   case Intent.Repeat: if (!string.IsNullOrEmpty(lastLine)) Speak(lastLine); return;
  }
  Trip t = trip;
  if (t == null) { Speak("Les données du camion sont indisponibles pour le moment."); return; }
  switch (action) {
   case Intent.Eta: Speak(t.Eta(true)); break;
   case Intent.Report: Speak((prefs.Driver == "" ? "" : prefs.Driver + ", voici ton bilan. ") + t.Summary()); break;
   // Speeds under 1 km/h are reported as stopped.
   case Intent.Speed: Speak(t.Speed < 1 ? "Le camion est à l’arrêt." : "Tu roules à " + Math.Round(t.Speed) + " kilomètres par heure."); break;
   case Intent.Range: Speak(t.Range > 0 ? "Il te reste environ " + Math.Ceiling(t.Range) + " kilomètres d’autonomie." : "L’autonomie est inconnue."); break;
   case Intent.Remaining: Speak(t.Distance > 0 ? "Il reste " + t.Remaining + (t.Distance < 1000 ? " mètres." : " kilomètres.") : "Aucun itinéraire reçu."); break;
  }
 }
}}
