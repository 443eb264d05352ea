/*
 * Runs the voice selection panel. Opening it copies the current voice, rate and volume into the
 * panel controls. The pick is held in choice and windowsChoice and written to the voice only on
 * save. The audition counter is bumped whenever a sample should stop, so a sample that finishes
 * late is ignored. The voice pack installs on a background thread and can be cancelled; while it
 * runs the panel cannot be closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TruckAssistant {
internal sealed partial class Dashboard {
 private Slider Tempo { get { return Find<Slider>("Tempo"); } }
 private bool voicesVisible;
 /// <summary>
 /// choice is the neural voice (0 or 1) or -1 for a Windows voice. windowsChoice indexes
 /// voice.Available. audition changes each time a playing sample should be abandoned.
 /// </summary>
 private int choice, windowsChoice, audition;
 /// <summary>
 /// Non-null while the voice pack installs; EndVoices refuses to close the panel during that time.
 /// </summary>
 private CancellationTokenSource voiceInstall;
 private Slider VoiceVolume { get { return Find<Slider>("VoiceVolume"); } }
 private void SetupVoices() {
  Button("Change").Click += delegate { OpenVoices(); };
  Button("VoiceCancel").Click += delegate { if (voiceInstall != null) StopVoiceInstall(); else EndVoices(false); };
  Button("VoiceSave").Click += delegate { EndVoices(true); };
  Button("VoiceInstall").Click += delegate { InstallVoices(); };
  Button("HearVoice").Click += delegate { HearVoice(); };
  Button("Jessica").Click += delegate { ChooseVoice(0,windowsChoice); };
  Button("Pierre").Click += delegate { ChooseVoice(1,windowsChoice); };
  Tempo.ValueChanged += delegate { Text("TempoLabel").Text = (int)Tempo.Value + " %"; };
  // The panel volume applies to the voice at once, but only while the panel is open, since the
  // slider is also set programmatically on open. Reaching zero stops playback.
  VoiceVolume.ValueChanged += delegate { if (!voicesVisible) return;voice.Volume = (int)VoiceVolume.Value;Text("VoiceVolumeLabel").Text = voice.Volume + " %";
   if (voice.Muted) { audition++;voice.Stop();listenAfter=clock.Elapsed.TotalSeconds+.35; }
   if (!voice.Busy) UpdateVoices(); };
  View.PreviewKeyDown += delegate(object s, KeyEventArgs e) { if (voicesVisible && e.Key == Key.Escape) { if (voiceInstall != null) StopVoiceInstall(); else EndVoices(false); e.Handled = true; } };
  var names = Find<WrapPanel>("WindowsList");
  // index is copied per iteration so each button selects its own Windows voice.
  for (int c=0;c<voice.Available.Length;c++) { int index=c;
   var option = new Button { Content = voice.Available[c].DisplayName.Replace("Microsoft ", ""), Height=36, Margin=new Thickness(0,0,9,6), MinWidth=106 };
   option.Click += delegate { ChooseVoice(-1,index); }; names.Children.Add(option);
  }
  if (voice.Available.Length == 0) names.Children.Add(new TextBlock { Text="Aucune voix française Windows trouvée.", Foreground=muted });
 }
 private void OpenVoices() {
  if (saveTimer.IsEnabled) SaveSettings();
  voicesVisible=true;Find<Grid>("MainPanel").IsEnabled=false;Find<Grid>("VoicesPanel").Visibility=Visibility.Visible;
  Tempo.Value=voice.Rate;VoiceVolume.Value=Level.Value;Text("VoiceVolumeLabel").Text=voice.Volume+" %";Text("TempoLabel").Text=voice.Rate+" %";ChooseVoice(voice.Neural,voice.Index);Button("VoiceCancel").Focus();
 }
 /// <summary>
 /// Refused during an install. Cancel restores the volume from the main slider. Save writes the
 /// pick, then sets the main slider; that slider's handler applies the new volume and updates
 /// prefs.Previous before SaveSettings.
 /// </summary>
 private void EndVoices(bool save) {
  if (voiceInstall != null) return;
  audition++;voice.Stop();listenAfter=clock.Elapsed.TotalSeconds+.35;voice.Volume=(int)Level.Value;
  if (save) { voice.Index=windowsChoice;voice.Neural=choice;voice.Rate=(int)Tempo.Value;Level.Value=VoiceVolume.Value;SaveSettings(); }
  voicesVisible=false;Find<Grid>("VoicesPanel").Visibility=Visibility.Collapsed;Find<Grid>("MainPanel").IsEnabled=true;SoundState();Button("Change").Focus();
 }
 /// <summary>
 /// Any new pick stops the sample in progress and bumps audition so its completion is ignored.
 /// </summary>
 private void ChooseVoice(int id, int index) { audition++;voice.Stop();listenAfter=clock.Elapsed.TotalSeconds+.35;choice=id;windowsChoice=index;UpdateVoices(); }
 private void Highlight(Button b,bool selected) { b.Foreground=selected?lime:pale;b.BorderBrush=selected?lime:Paint("#394D62");b.Background=Paint(selected?"#213537":"#202C3D"); }
 private void UpdateVoices() {
  // A neural choice is usable only once the pack is installed. A Windows choice needs at least one
  // French Windows voice.
  bool ready=voice.Pack.Ready,installing=voiceInstall!=null,usable=choice>=0?ready:voice.Available.Length>0;
  Highlight(Button("Jessica"),choice==0);Highlight(Button("Pierre"),choice==1);
  int i=0;foreach (object child in Find<WrapPanel>("WindowsList").Children) if (child is Button) Highlight((Button)child,choice<0&&windowsChoice==i++);
  Text("VoicePackState").Text=ready?"Deux voix prêtes à utiliser hors ligne":"Un seul pack pour les deux voix  ·  99 Mo";
  Button("VoiceInstall").Content=installing?"Installation…":ready?"Réparer le pack":"Installer les voix";Button("VoiceInstall").IsEnabled=!installing;
  Find<StackPanel>("VoiceChoices").IsEnabled=!installing;Button("VoiceCancel").Content=installing?"Interrompre":"Annuler";
  Button("VoiceSave").IsEnabled=usable&&!installing;Button("HearVoice").IsEnabled=usable&&!installing&&!voice.Muted;Button("HearVoice").Content="Écouter";
  VoiceNote(voice.Muted?"Volume à zéro. Monte le curseur « Volume du copilote » pour écouter.":!usable?"Clique sur « Installer les voix » pour écouter Jessica et Pierre.":
            "Tu peux écouter chaque voix avant de choisir. Le nom d’appel reste « "+prefs.Call+" ».",voice.Muted);
 }
 private void VoiceNote(string message,bool warning=false){Text("VoiceNote").Text=message;Text("VoiceNote").Foreground=warning?amber:muted;}
 /// <summary>
 /// A click while speaking stops playback instead. verify snapshots audition, so if another pick, a
 /// close or a new sample happened during playback, the result is not reported.
 /// </summary>
 private async void HearVoice() {
  audition++;int verify=audition;
  if (voice.Busy) { voice.Stop();listenAfter=clock.Elapsed.TotalSeconds+.35;UpdateVoices();return; }
  Button("HearVoice").Content="Arrêter";VoiceNote("Lecture de l’exemple…");
  bool ok=await voice.Speak("Bonjour ! Tout est prêt pour le départ. On arrive dans une dizaine de minutes. Bonne route !",choice,windowsChoice,(int)Tempo.Value);
  if (verify!=audition||closed) return;listenAfter=clock.Elapsed.TotalSeconds+.35;UpdateVoices();
  if (!ok) VoiceNote("Lecture impossible. Vérifie la sortie audio ou répare le pack.",true);
  else if (voice.Fallback) VoiceNote("La voix Windows a pris le relais. Essaie « Réparer le pack ».",true);
 }
 private void StopVoiceInstall() { if(voiceInstall!=null)voiceInstall.Cancel(); }
 /// <summary>
 /// Progress text is shown only while this job is still the current install. On success, a Windows
 /// selection switches to the first neural voice. A cancelled install reports an interruption, an
 /// ApiFailure shows its own message, and any other error gets the generic hint.
 /// </summary>
 private async void InstallVoices() {
  if(voiceInstall!=null)return;audition++;voice.Stop();var job=voiceInstall=new CancellationTokenSource();UpdateVoices();
  var progress=new Progress<string>(delegate(string message){if(voiceInstall==job&&!closed)VoiceNote(message);});
  string problem=null;
  try { await Task.Run(delegate{return voice.Pack.Install(progress,job.Token);});if(choice<0)choice=0; }
  catch(Exception error){problem=job.IsCancellationRequested?"Téléchargement interrompu. Tu peux reprendre l’installation.":error is ApiFailure?error.Message:"Installation impossible. Vérifie ta connexion, l’espace libre et Visual C++ x64.";}
  finally { voiceInstall=null;job.Dispose();if(!closed){UpdateVoices();if(problem!=null)VoiceNote(problem,true);else if(!voice.Muted)VoiceNote("Les deux voix sont prêtes. Écoute un exemple, puis enregistre ton choix.");} }
 }
}}
