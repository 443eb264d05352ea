/*
 * Turns microphone speech into Intent callbacks. Start opens the capture device on a worker
 * thread, then Listen runs a recognition backend on another thread: the Windows engine first, then
 * the desktop engine when that ends, fails or is bound to a different device. Recognised text
 * comes back through Result, which classifies it against Phrases and reports it. Every callback is
 * marshalled to the creating thread's dispatcher and dropped when session (bumped by Start and
 * Stop) or attempt (bumped by each Listen) no longer matches, so late events from a replaced
 * capture or engine are ignored.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Windows.Threading;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;
using SpeechRecognitionEngine = System.Speech.Recognition.SpeechRecognitionEngine;
using SpeechRecognizedEventArgs = System.Speech.Recognition.SpeechRecognizedEventArgs;
using Grammar = System.Speech.Recognition.Grammar;
using GrammarBuilder = System.Speech.Recognition.GrammarBuilder;
using Choices = System.Speech.Recognition.Choices;

namespace TruckAssistant {
    // Voice commands. Prefer Windows speech recognition, fall back to
    // desktop speech.
    internal sealed class Microphone {
        readonly Action<Intent> onIntent; readonly Action<string> onState;
        readonly SpeechBackend backend;
        /// <summary>
        /// session identifies the current Start–Stop cycle and attempt the current Listen run;
        /// posted callbacks compare against both.
        /// </summary>
        Capture capture; int attempt, session;

        /// <summary>
        /// Zero when no capture is open.
        /// </summary>
        public int Level { get { return capture == null ? 0 : capture.TakeLevel(); } }
        public bool Ready { get; private set; }
        public bool Active { get; private set; }
        public bool Starting { get; private set; }

        /// <summary>
        /// Captured at construction, so posted callbacks run on the thread that created the
        /// Microphone.
        /// </summary>
        readonly Dispatcher ui = Dispatcher.CurrentDispatcher;
        readonly Stopwatch clock = Stopwatch.StartNew();

        // "Copilote, bonjour" opens a window during which the plain verb
        // suffices ("bilan" after "bonjour") - so the conversation does not
        // have to repeat the name before every instruction.
        double followUntil = -1;

        public Microphone(Action<Intent> command, Action<string> state, SpeechBackend speech = null) { backend = speech ?? new SpeechBackend(); onIntent = command; onState = state; }

        internal static SpeechRecognizer Prepare(Phrases phrases) {
            var recognizer = new SpeechRecognizer(new Language("fr-FR"));
            try {
                recognizer.Constraints.Add(new SpeechRecognitionListConstraint(phrases.All));
                // Compilation is waited on synchronously with the same ten-second limit as speech
                // rendering; any status other than Success throws with the status name, and the
                // recognizer is disposed before rethrowing.
                var compile = Voice.Finish(recognizer.CompileConstraintsAsync());
                if (compile.Status != SpeechRecognitionResultStatus.Success) throw new InvalidOperationException(compile.Status.ToString());
                return recognizer;
            } catch { recognizer.Dispose(); throw; }
        }

        internal static void WaitFor(IAsyncAction action, CancellationToken cancel) {
            try {
                // Like Voice.Finish but for actions, and it also stops polling on cancellation; an
                // action still running at that point is cancelled and reported as
                // TimeoutException.
                for (int i = 0; i < 500 && action.Status == AsyncStatus.Started && !cancel.IsCancellationRequested; i++)
                    Thread.Sleep(20);
                if (action.Status == AsyncStatus.Started) { action.Cancel(); throw new TimeoutException(); }
                action.GetResults();
            } finally { if (action.Status != AsyncStatus.Started) action.Close(); }
        }

        // Desktop speech. Same grammar as Windows.
        internal static SpeechRecognitionEngine PrepareDesktop(Phrases phrases) {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            var engine = new SpeechRecognitionEngine(culture);
            try {
                var words = new GrammarBuilder { Culture = culture };
                // A single Choices list of all phrases, so the engine can only return one complete
                // phrase, never free text.
                words.Append(new Choices(phrases.All));
                engine.LoadGrammar(new Grammar(words));
                return engine;
            } catch { engine.Dispose(); throw; }
        }

        // Pure decision, so a misheard utterance stays testable.
        internal static Intent Classify(Phrases phrases, string text, bool unsure, bool followUp) {
            // Unsure results never use the bare forms, and among the opened phrases only trip
            // questions survive: volume, mute, repeat, greeting, chat and overlay commands drop to
            // None rather than being acted on from a doubtful hearing.
            var heard = phrases.Match(text, followUp && !unsure);
            if (unsure && (heard == Intent.Louder || heard == Intent.Mute || heard == Intent.Restore
                || heard == Intent.Quieter || heard == Intent.Repeat || heard == Intent.Hello
                || heard == Intent.Chat || heard == Intent.ShowHud || heard == Intent.HideHud))
                return Intent.None;
            return heard;
        }

        void Post(int id, Action callback) {
            // Once the dispatcher is shutting down, nothing is queued.
            if (ui.HasShutdownStarted) return;   // the window is closing
            ui.BeginInvoke((Action)(() => { if (id == session) callback(); }));
        }

        void Result(int id, int run, Phrases phrases, string text, bool unsure) {
            Post(id, () => {
                if (run != attempt || !Ready) return;   // a later attempt owns the microphone now
                var now = clock.Elapsed.TotalSeconds;
                var command = Classify(phrases, text, unsure, now < followUntil);
                if (command == Intent.None) { onState("Son détecté, commande non reconnue. Essaie « Copilote, bilan »."); return; }
                // A greeting opens a nine-second follow-up window and any other command closes it:
                // Hello at 100 s sets followUntil to 109, so bilan alone at 105 s is Report, while
                // at 110 s it is unrecognised.
                followUntil = command == Intent.Hello ? now + 9 : -1;
                onState("Compris  ·  « " + text + " »");
                onIntent(command);
            });
        }

        public void Start(string call, InputDevice device) {
            if (Active || Starting) return;
            var input = capture = new Capture(device);
            // A new session id turns every callback still queued from an earlier capture into a
            // no-op.
            int id = ++session;
            followUntil = -1;
            Starting = true;
            onState("Ouverture du micro…");
            // The capture opens on its own background thread with backend.Open; success switches
            // to Active and starts Listen with the Windows engine, and failure stops with the
            // message it reports.
            new Thread(() => input.Run(backend.Open,
                () => Post(id, () => {
                    // Stop may have disposed this capture between opening and this callback.
                    if (input.Stopped) return;
                    Starting = false; Active = true;
                    onState("Micro actif  ·  Préparation des commandes…");
                    Listen(id, input, call, new Phrases(call), true);
                }),
                message => Post(id, () => Stop(message)))) { IsBackground = true, Name = "TruckAssistant micro" }.Start();
        }

        void Listen(int id, Capture input, string call, Phrases phrases, bool windows, bool notDefault = false) {
            // A new attempt number invalidates the ready and result callbacks of any previous
            // engine run.
            int run = ++attempt;
            Ready = false;
            followUntil = -1;
            Action ready = () => Post(id, () => {
                if (run != attempt || input.Stopped) return;
                Ready = true;
                onState("À l’écoute  ·  Dis « " + call + ", bilan »");
            });
            Action<string, bool> result = (text, unsure) => Result(id, run, phrases, text, unsure);
            new Thread(() => {
                string reason = ""; bool mismatch = false;
                try {
                    if (input.Stopped) return;
                    if (windows) {
                        if (backend.Matches(input.Device)) backend.Windows(input, phrases, ready, result);
                        else mismatch = true;
                    } else backend.DesktopCommands(input, phrases, ready, result);
                } catch (Exception exception) { reason = exception.GetBaseException().HResult.ToString("X8"); } finally { if (!windows) input.ClearSegments(); }
                // Both a normal return and an exception from the backend lead here, unless the
                // capture was stopped.
                if (input.Stopped) return;
                Post(id, () => {
                    if (run != attempt || input.Stopped) return;
                    Ready = false;
                    if (windows) {
                        // the named default microphone is not the one Windows was handed;
                        // switch at once instead of announcing a retry that cannot succeed
                        if (!mismatch) onState("Micro actif  ·  Relance des commandes…");
                        // The Windows run ending always moves on to the desktop engine, carrying
                        // mismatch so that engine's final failure message can point at the
                        // default-device setting.
                        Listen(id, input, call, phrases, false, mismatch);
                    } else {
                        // both engines refused: no retry can succeed on this machine
                        attempt++;
                        onState(notDefault
                            ? "Micro actif  ·  Commandes indisponibles. Choisis cette entrée par défaut dans « Son Windows », puis réactive le micro."
                            : "Micro actif  ·  Commandes indisponibles. Vérifie la reconnaissance vocale française" + (reason.Length == 0 ? "." : " (" + reason + ").")); } });
            }) { IsBackground = true, Name = "TruckAssistant commandes" }.Start();
        }

        public void Stop(string message = "Micro désactivé") {
            // Bumping session drops every queued callback from the old capture, including its
            // Listen fallbacks, before the capture is disposed.
            session++;
            Starting = Active = Ready = false;
            var input = capture; capture = null;
            if (input != null) input.Dispose();
            onState(message);
        }
    }
}
