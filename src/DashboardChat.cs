/*
 * Runs the chat panel, which answers typed or spoken questions one at a time. Route questions are
 * answered from trip data first; other questions go to the local AI when it is installed, or to an
 * offline reply when it is not. activeQuestion holds the token of the question in progress, and
 * each async step checks it and closed before touching the UI. Recording a spoken question pauses
 * the command microphone and resumes it afterwards. A global shortcut can start a spoken question
 * from any application, and the local AI pack can be installed, verified and cancelled from an
 * overlay.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TruckAssistant {
internal sealed partial class Dashboard {
 /// <summary>
 /// activeQuestion is non-null while a question is in progress. installer is non-null while the AI
 /// pack installs.
 /// </summary>
 private CancellationTokenSource activeQuestion,installer;
 private LocalEngine ai;
 private SpeechBackend chatSound;
 private QuestionAudio recording;
 private readonly DispatcherTimer recordTimer=new DispatcherTimer();
 private readonly GameShortcut shortcut=new GameShortcut();
 private readonly Dialogue dialogue=new Dialogue();
 private double lastSpokenAlert=-100;
 /// <summary>
 /// closed is set by CloseChatSession and stops late async work from touching the UI. resumeLocal
 /// records that the command mic was on before recording. usingGlobal marks a question started by
 /// the shortcut.
 /// </summary>
 private bool closed,resumeLocal,usingGlobal;
 private CheckBox Global { get { return Find<CheckBox>("GlobalTalk"); } }
 private bool Available { get { return ai.Ready; } }
 private bool ChatVisible { get { return Find<Grid>("Chat").Visibility == Visibility.Visible; } }
 private TextBox Prompt { get { return Find<TextBox>("Prompt"); } }
 private StackPanel Log { get { return Find<StackPanel>("ChatLog"); } }
 private void SetupChat(LocalEngine engine,SpeechBackend audio) {
  ai=engine;chatSound=audio;
  Button("OpenChat").Click += delegate { ShowChat(true); };
  Button("BackChat").Click += delegate { ShowChat(false); };
  Button("ResetChat").Click += delegate { ClearDialogue(); Prompt.Focus(); };
  Button("PackSettings").Click += delegate { PackWindow(true); };
  Button("SwitchChat").Click += delegate { PackWindow(true); };
  Button("ClosePack").Click += delegate { if(installer!=null)installer.Cancel();else PackWindow(false); };
  Button("InstallPack").Click += delegate { Install(); };
  Button("SubmitChat").Click += delegate { Ask(false); };
  Button("Talk").Click += delegate { Talk(); };
  // The global shortcut needs the AI and an audible voice, because it announces "Je t’écoute"
  // before recording. Any refusal or failed registration unchecks the box.
  Global.Checked += delegate { if(!Available||voice.Muted||!voice.CanSpeak){Global.IsChecked=false;Notice("Active le son du copilote sur le tableau de bord pour entendre le signal de départ.",true);return;}
   if(!shortcut.Start(View,GlobalTalk)){Global.IsChecked=false;Notice("Raccourci indisponible. F8 reste utilisable dans cette fenêtre.",true);return;}
   Notice("Ctrl + Maj + F8 dans toute application. Attends « Je t’écoute ». Réappuie pour annuler."); };
  // Unchecking cancels only a question started from the shortcut.
  Global.Unchecked += delegate { shortcut.Dispose(); if (usingGlobal) CancelQuestion(); if (!closed) Notice("Raccourci global désactivé."); };
  Button("CancelChat").Click += delegate { CancelQuestion(); };
  foreach (var key in new[] { "FuelAsk", "SpeedAsk", "MoreAsk" }) { var item = Button(key); item.Click += delegate { Prompt.Text = item.Content.ToString(); Prompt.Focus(); Prompt.CaretIndex = Prompt.Text.Length; }; }
  Prompt.TextChanged += delegate { ChatControls(); };
  // While the pack overlay is open, only Escape is handled, to cancel the install or close the
  // overlay. Repeated keys are ignored for Enter and F8 so one press starts one question.
  View.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
   if (!ChatVisible) return;
   if (Find<Grid>("PackOverlay").Visibility == Visibility.Visible) { if (e.Key==Key.Escape) { if(installer!=null)installer.Cancel();else PackWindow(false);e.Handled=true; } return; }
   if (e.Key == Key.Escape) { if (activeQuestion != null) CancelQuestion(); else ShowChat(false); e.Handled = true; return; }
   if (e.Key == Key.Return && Prompt.IsKeyboardFocused) { if (!e.IsRepeat) Ask(false); e.Handled = true; return; }
   if (e.Key == Key.F8 && Keyboard.Modifiers == ModifierKeys.None) { if (!e.IsRepeat) Talk(); e.Handled = true; }
  };
  recordTimer.Interval=TimeSpan.FromMilliseconds(100);
  // Frames are shown divided by 20 as seconds, so 100 frames read "5 / 20 s".
  recordTimer.Tick += delegate { if (recording != null) Notice(recording.Frames == 0 ? "Ouverture du micro…" : "Écoute  ·  " + (recording.Frames / 20) + " / 20 s    ·    Niveau " + recording.Level + " %    ·    Fin après une pause ou via « Terminer ».",true); };
 }
 /// <summary>
 /// Hiding the chat turns off the global shortcut and cancels any question in progress.
 /// </summary>
 private void ShowChat(bool visible) {
  if(!visible){Global.IsChecked=false;CancelQuestion();}
  Find<Grid>("MainPanel").Visibility=visible?Visibility.Collapsed:Visibility.Visible;Find<Grid>("Chat").Visibility=visible?Visibility.Visible:Visibility.Collapsed;
  if(visible){ChatMetrics();ChatStyle();Prompt.Focus();Find<ScrollViewer>("ChatScroll").ScrollToBottom();}
  else Button("OpenChat").Focus();
 }
 private void ChatMetrics() {
  Text("ChatTrip").Text=demo?"Démo  ·  Données simulées":status;Find<Ellipse>("ChatDot").Fill=trip==null?amber:lime;
  // Range is rounded down here, while the dashboard tile rounds it up.
  Text("ChatNumbers").Text=trip==null?"Données du trajet indisponibles":Math.Round(trip.Speed)+" km/h      ·      "+(trip.Range>0?Math.Floor(trip.Range)+" km d’autonomie":"Autonomie inconnue")+"      ·      "+(trip.Distance>0?trip.Remaining+(trip.Distance<1000?" m":" km"):"Sans itinéraire")+(trip.HasEta?"    ·    "+trip.Duration+" en jeu":"");
 }
 private void ChatStyle() {
  Text("ChatTitle").Text=prefs.Call;Text("ChatMode").Text=Available?"IA locale":"Trajet";Button("PackSettings").Content=Available?"Pack installé":"Installer l’IA";
  Global.Visibility=Available?Visibility.Visible:Visibility.Collapsed;
  Text("ChatIntro").Text=Available?"De quoi veux-tu parler ?":"On arrive dans combien de temps ?";
  Text("ChatDescription").Text=Available?"Pose une question ou discute librement. En jeu, utilise le raccourci ou dis « "+prefs.Call+", on discute » avec les commandes locales activées.":"Essaie une question sur le trajet. Pour parler de tout et de rien, installe le pack local une seule fois.";
  Text("ChatHint").Text=Available?"Écris ta question…":"Pose une question sur le trajet…";Text("ChatNotice").Text="Sur ton PC   ·   Sans compte ni abonnement   ·   Aucun son ni message envoyé en ligne";
  Button("Talk").ToolTip=Available?"F8 pour parler, Échap pour annuler. Une question à la fois.":"Installer la discussion vocale";Button("SwitchChat").ToolTip="Gérer les modèles locaux";
  Button("MoreAsk").Content=Available?"Raconte une anecdote":"Fais-moi le bilan";ChatControls();
  if(activeQuestion==null)Notice(Available?"Entrée pour envoyer  ·  F8 pour parler  ·  Échap pour annuler":"Choisis un exemple ou écris ta question, puis appuie sur Entrée.");
 }
 private void Notice(string message,bool warning=false) { Text("ChatState").Text=message;Text("ChatState").Foreground=warning?amber:muted; }
 /// <summary>
 /// Talk stays enabled during a recording so it can act as "Terminer". When idle, it is enabled
 /// only with an empty prompt.
 /// </summary>
 private void ChatControls() {
  bool ready=activeQuestion==null,empty=string.IsNullOrWhiteSpace(Prompt.Text);Prompt.IsReadOnly=!ready;
  Text("ChatHint").Visibility=Prompt.Text.Length==0?Visibility.Visible:Visibility.Collapsed;Button("SubmitChat").IsEnabled=ready&&!empty;Button("Talk").IsEnabled=ready&&empty||recording!=null;Text("TalkLabel").Text=recording==null?"Parler":"Terminer";Button("PackSettings").IsEnabled=ready;Button("SwitchChat").IsEnabled=ready;
  Button("CancelChat").Visibility=ready?Visibility.Collapsed:Visibility.Visible;
  Find<StackPanel>("QuickChat").IsEnabled=ready;Find<StackPanel>("ChatWelcome").Visibility=Log.Children.Count==0?Visibility.Visible:Visibility.Collapsed;
 }
 private void PackWindow(bool show) {
  Find<Grid>("Chat").IsEnabled=!show;Find<Grid>("PackOverlay").Visibility=show?Visibility.Visible:Visibility.Collapsed;
  if(!show){ChatStyle();Prompt.Focus();return;}
  Global.IsChecked=false;Button("InstallPack").Content=Available?"Vérifier et réparer":"Télécharger et installer";
  Text("PackNote").Text=Available?"Pack installé. Tu peux revenir à la conversation.":"La durée et les alertes GPS fonctionnent déjà sans ce téléchargement.";Button("ClosePack").Focus();
 }
 /// <summary>
 /// The engine is unloaded before its files are replaced. Progress text is frozen once verification
 /// starts. An error message names the verification stage, or the last progress step reached when
 /// the download fails.
 /// </summary>
 private async void Install() {
  if(installer!=null||closed)return;var work=installer=new CancellationTokenSource();var token=work.Token;
  Button("InstallPack").IsEnabled=false;Button("ClosePack").Content="Annuler";string last="Connexion";bool verifying=false;
  var progress=new Progress<string>(delegate(string message){if(installer==work&&!closed&&!verifying)Text("PackNote").Text=last=message;});
  try { ai.Unload();await Task.Run(delegate{return ai.Pack.Install(progress,token);},token);
   token.ThrowIfCancellationRequested();verifying=true;Text("PackNote").Text="Vérification des deux moteurs sur ton PC, sans ouvrir le micro…";
   await Task.Run(delegate{return ai.CheckInstallation(token);},token);if(!closed){Button("InstallPack").Content="Vérifier et réparer";Text("PackNote").Text="Installation terminée. Clique sur « Retour » puis « Parler ».";}
  } catch(Exception error){ if(!closed)Text("PackNote").Text=token.IsCancellationRequested?"Téléchargement annulé. Tu peux le relancer.":error is ApiFailure?error.Message:verifying?"Pack téléchargé. Test non concluant. Vérifie Visual C++ x64 et redémarre.":last+" — Échec. Vérifie la connexion et l’espace libre, puis réessaie."; }
  finally { installer=null;work.Dispose();if(!closed){Button("InstallPack").IsEnabled=true;Button("ClosePack").Content="Retour";} }
 }
 /// <summary>
 /// Only the 24 most recent bubbles are kept.
 /// </summary>
 private void Bubble(string author,string message,bool user) {
  var stack=new StackPanel();
  stack.Children.Add(new TextBlock{Text=author,Foreground=user?Paint("#A5C9FE"):lime,FontSize=12,FontWeight=FontWeights.SemiBold});
  stack.Children.Add(new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,5,0,0),Foreground=pale,FontSize=16,LineHeight=23});
  Log.Children.Add(new Border{Background=Paint(user?"#1D304B":"#182330"),CornerRadius=new CornerRadius(14),HorizontalAlignment=user?HorizontalAlignment.Right:HorizontalAlignment.Left,MaxWidth=648,Margin=new Thickness(0,0,0,11),Padding=new Thickness(17,11,17,14),Child=stack});
  while(Log.Children.Count>24)Log.Children.RemoveAt(0);
  Find<StackPanel>("ChatWelcome").Visibility=Visibility.Collapsed;Find<ScrollViewer>("ChatScroll").ScrollToEnd();
 }
 /// <summary>
 /// Cancels the question in progress before emptying history and log. Speech is stopped only when
 /// the chat is visible.
 /// </summary>
 private void ClearDialogue() { CancelQuestion();dialogue.Clear();Log.Children.Clear();Prompt.Clear();if(ChatVisible){voice.Stop();ChatStyle();} }
 /// <summary>
 /// While recording, a press ends the recording instead of starting a question. Typed text blocks
 /// spoken questions. Without the AI, the pack window opens instead.
 /// </summary>
 private void Talk() { if(recording!=null){recording.Finish=true;return;}if(activeQuestion!=null||!string.IsNullOrWhiteSpace(Prompt.Text))return;if(!Available){PackWindow(true);return;}Ask(true); }
 /// <summary>
 /// Started by the spoken chat command. It runs as a global question so the assistant announces it
 /// is listening before the mic opens.
 /// </summary>
 private void VoiceQuestion() {
  if(activeQuestion!=null||installer!=null||Find<Grid>("PackOverlay").Visibility==Visibility.Visible)return;
  if(!Available){Speak("Ouvre Conversation IA et installe le pack de discussion gratuit.");return;}
  if(!voice.Muted&&voice.CanSpeak&&string.IsNullOrWhiteSpace(Prompt.Text))Ask(true,true);
 }
 /// <summary>
 /// A second press cancels the question in progress.
 /// </summary>
 private void GlobalTalk() {
  if(closed||!Available||!ChatVisible||Global.IsChecked!=true)return;
  if(activeQuestion!=null){CancelQuestion();return;}
  if(voice.Muted||!voice.CanSpeak||!string.IsNullOrWhiteSpace(Prompt.Text))return;
  Ask(true,true);
 }
 /// <summary>
 /// Restarts the command mic if it was running before recording, using the current device
 /// selection.
 /// </summary>
 private void StopAudio() { recordTimer.Stop();recording=null;
  if(resumeLocal&&!closed) { var device=InputDevice.Enumerate(defaultName).FirstOrDefault(d => d.Key==prefs.Device);if(device!=null)mic.Start(prefs.Call,device); }
  resumeLocal=false;
 }
 /// <summary>
 /// activeQuestion is cleared before Cancel, so Ask's finally sees the question is no longer
 /// current and skips its cleanup. Its catch stays silent because the token is cancelled.
 /// </summary>
 private void CancelQuestion() {
  var old=activeQuestion;if(old==null)return;activeQuestion=null;usingGlobal=false;old.Cancel();StopAudio();ChatControls();Notice("Demande annulée.");
 }
 private void CloseChatSession() { closed=true;shortcut.Dispose();CancelQuestion();recordTimer.Stop();if(installer!=null)installer.Cancel();ai.Dispose();dialogue.Clear();Log.Children.Clear();Prompt.Clear(); }
 /// <summary>
 /// Stops the command mic and any speech so neither interferes with the recording. The audio buffer
 /// is cleared after transcription, even on failure.
 /// </summary>
 private async Task<string> RecordQuestion(CancellationToken token) {
  var device=InputDevice.Enumerate(defaultName).FirstOrDefault(d => d.Key==prefs.Device);
  if(device==null)throw new ApiFailure("Micro introuvable. Choisis une entrée sur le tableau de bord.");
  resumeLocal=mic.Active||mic.Starting;if(resumeLocal)mic.Stop("Micro désactivé");voice.Stop();var job=recording=new QuestionAudio();Notice("Ouverture du micro…");recordTimer.Start();ChatControls();
  byte[] wave=null;
  try { wave=await Task.Run(delegate{return job.Read(chatSound.Open,device,token);},token);
   token.ThrowIfCancellationRequested();StopAudio();ChatControls();Notice("Transcription sur ton PC…");
   return await ai.Transcribe(wave,token);
  } finally { if(wave!=null)Array.Clear(wave,0,wave.Length); }
 }
 /// <summary>
 /// Flow: optional listening cue, recording and transcription, a 650-character limit, then the
 /// route reply, the offline reply or the local AI. The local AI gets the trip context and history
 /// on the thread pool.
 /// </summary>
 private async void Ask(bool spoken,bool global=false) {
  if(activeQuestion!=null||closed)return;
  string question=Prompt.Text.Trim();if(!spoken&&question.Length==0)return;
  var work=activeQuestion=new CancellationTokenSource();usingGlobal=global;var token=work.Token;ChatControls();
  try {
   if(global){Notice("Attends le signal vocal avant de parler.");if(!await voice.Speak("Je t’écoute.")||voice.Muted)throw new ApiFailure("Signal vocal indisponible. Aucun envoi.");await Task.Delay(150,token);token.ThrowIfCancellationRequested();}
   if(spoken)question=await RecordQuestion(token);
   token.ThrowIfCancellationRequested();
   if(question.Length>650)throw new ApiFailure("Pose une question plus courte, en 650 caractères maximum.");
   Prompt.Text=question;
   string answer=dialogue.RouteReply(question,trip,prefs.Call);
   if(answer==null&&!Available) { answer=dialogue.Local(question,trip,prefs.Call); }
   else if(answer==null) {
      Notice(prefs.Call+" réfléchit sur ton PC…");
      var context=Dialogue.Context(trip,demo,prefs.Call);var history=dialogue.Messages(question);
      answer=await Task.Run(() => ai.Ask(context,history,token),token);
   }
   token.ThrowIfCancellationRequested();
   // The result is dropped if the session closed or the question was replaced or cancelled during
   // the await.
   if(closed||work!=activeQuestion)return;
   Prompt.Clear();dialogue.Remember(question,answer);Bubble("Toi",question,true);Bubble(prefs.Call,answer,false);
   // Markdown marks are stripped for speech. A 500-character answer is spoken as 447 characters
   // plus an ellipsis.
   string speech=answer.Replace("**","").Replace("#","").Replace("`","");if(speech.Length>450)speech=speech.Substring(0,447)+"…";
   // If an alert was spoken under 8 s ago and is still playing, the answer is not read over it.
   // Global questions are read after the alert ends; typed ones stay on screen.
   bool alertPlaying=voice.Busy&&clock.Elapsed.TotalSeconds-lastSpokenAlert<8;
   if(!alertPlaying)ReadAnswer(speech);
   else if(global)AfterAlert(speech);
   Notice(alertPlaying?"Réponse à l’écran pendant l’alerte.":voice.Muted?"Volume à zéro. La réponse reste affichée.":Available?"F8 pour répondre à la voix  ·  Entrée pour envoyer":"Réponse locale  ·  Hors ligne");
  } catch(Exception error){ if(!token.IsCancellationRequested&&!closed){Notice(error is ApiFailure||error is IOException?error.Message:error is OperationCanceledException?"Délai dépassé. Réessaie dans un instant.":error is HttpRequestException?"Moteur local indisponible. Vérifie le pack IA.":"Impossible de traiter cette question. Vérifie l’entrée et la connexion.",true); if(global){Prompt.Clear();if(!voice.Busy)ReadAnswer("Je n’ai pas pu répondre, réessaie.");}} }
  finally {
   // Only the question that is still current clears activeQuestion, resumes the mic and refreshes
   // the controls.
   if(work==activeQuestion){activeQuestion=null;usingGlobal=false;StopAudio();ChatControls();if(ChatVisible&&!closed&&!global)Prompt.Focus();}
   work.Dispose();
  }
 }
 /// <summary>
 /// Waits up to 80 × 150 ms = 12 s for speech to end. It reads the answer only if no newer question
 /// is running and the history was not cleared.
 /// </summary>
 private async void AfterAlert(string speech) { for(int i=0;i<80&&voice.Busy&&!closed;i++)await Task.Delay(150);if(!closed&&!voice.Busy&&activeQuestion==null&&dialogue.Count>0)ReadAnswer(speech); }
 /// <summary>
 /// A failed playback sets audioError and reports it in the chat. listenAfter is moved forward as
 /// after any other speech.
 /// </summary>
 private async void ReadAnswer(string speech) { if(await voice.Speak(speech)==false&&!closed){audioError=true;Notice("Lecture audio impossible. La réponse est affichée.",true);}listenAfter=clock.Elapsed.TotalSeconds+(voice.Muted?0:.35);}
}}
