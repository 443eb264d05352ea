/*
 * Speaks one line at a time and reports whether it played. When a neural speaker is selected,
 * NaturalPack renders the line first; if that fails, the chosen French Windows voice renders it
 * instead. Each render runs on the thread pool through blocking waits that give up after about ten
 * seconds, and the WAV stream plays through a fresh MediaPlayer for each line. Stop and every new
 * Speak bump a generation counter, and each Speak compares it after every await, so a superseded
 * line quietly returns true and leaves the shared player, completion and token fields to the newer
 * call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;

namespace TruckAssistant {
    // Neural voice, saying one line at a time. When the neural render fails,
    // the installed French Windows voices take over for that line.
    internal sealed class Voice {
        /// <summary>
        /// French voices only, with any voice whose display name contains Julie sorted first; empty
        /// when the voice list cannot be read.
        /// </summary>
        public readonly VoiceInformation[] Available;
        /// <summary>
        /// Index picks from Available; Neural is the NaturalPack speaker, with -1 meaning none;
        /// Rate is a percentage, 100 being normal speed.
        /// </summary>
        public int Index, Neural = -1, Rate = 100;
        /// <summary>
        /// True only when the current line's neural render failed and the Windows voice spoke it
        /// instead.
        /// </summary>
        public bool Fallback { get; private set; }

        public readonly NaturalPack Pack;
        CancellationTokenSource synth;
        readonly Func<MediaPlayer> createPlayer;
        MediaPlayer player;
        TaskCompletionSource<bool> completion;
        /// <summary>
        /// volume is a percentage; generation counts Stop calls and identifies the line in
        /// progress.
        /// </summary>
        int volume = 50, generation;

        public bool CanSpeak { get { return Available.Length > 0 || Neural >= 0; } }
        /// <summary>
        /// Clamps to 0..100, e.g. 130 becomes 100, and applies it at once to a line already playing
        /// as a 0..1 fraction.
        /// </summary>
        public int Volume { get { return volume; } set { volume = Math.Max(0, Math.Min(value, 100)); if (player != null) player.Volume = volume / 100d; } }
        public bool Muted { get { return volume == 0; } }
        public bool Busy { get; private set; }
        public string Name { get { if (Neural == 0) return "Jessica"; if (Neural == 1) return "Pierre"; return Available.Length == 0 ? "Choisir" : Available[Index].DisplayName.Replace("Microsoft ", ""); } }

        public Voice(Func<MediaPlayer> factory = null, NaturalPack pack = null) {
            Pack = pack ?? new NaturalPack(null);
            createPlayer = factory ?? (() => new MediaPlayer());
            try {
                Available = SpeechSynthesizer.AllVoices.Where(v => v.Language.StartsWith("fr-", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(v => v.DisplayName.Contains("Julie") ? 0 : 1).ToArray();
            } catch { Available = new VoiceInformation[0]; }
        }

        // Renders one line; returns once synthesis has finished.
        internal static SpeechSynthesisStream Render(VoiceInformation voice, string line, int rate = 100) {
            using (var tts = new SpeechSynthesizer()) { tts.Voice = voice;
                // A rate the engine rejects is ignored and the line keeps the default speed.
                if (rate != 100) try { tts.Options.SpeakingRate = rate / 100d; } catch { }
                return Finish(tts.SynthesizeTextToStreamAsync(line)); }
        }

        // A plain buffer, so another thread may speak with it.
        internal static InMemoryRandomAccessStream ToStream(byte[] wav) {
            var s = new InMemoryRandomAccessStream();
            try {
                using (var writer = new DataWriter(s)) {
                    writer.WriteBytes(wav);
                    // StoreAsync reports the bytes written, so a short write fails the conversion.
                    if ((long)Finish(writer.StoreAsync()) != wav.Length) throw new InvalidOperationException();
                    // Detaching keeps the stream open when the writer is disposed; the seek then
                    // rewinds so playback starts at the first byte.
                    writer.DetachStream();
                }
                s.Seek(0);
                return s;
            } catch { s.Dispose(); throw; }
        }

        // Never hang for a broken backend.
        internal static T Finish<T>(IAsyncOperation<T> operation) {
            try {
                // Polls every 20 ms up to 500 times, roughly ten seconds, then cancels and throws
                // TimeoutException; GetResults rethrows the error of a failed or cancelled
                // operation.
                for (int i = 0; i < 500 && operation.Status == AsyncStatus.Started; i++)
                    Thread.Sleep(20);
                if (operation.Status == AsyncStatus.Started) { operation.Cancel(); throw new TimeoutException(); }
                return operation.GetResults();
            } finally { if (operation.Status != AsyncStatus.Started) operation.Close(); }
        }


        public void Stop() {
            // Bumping the generation marks any Speak in flight as superseded; resolving its
            // completion with true lets that awaiting call resume and return at once.
            generation++;
            if (synth != null) { synth.Cancel(); synth = null; }
            if (player != null) player.Pause();
            player = null;
            if (completion != null) completion.TrySetResult(true);
            completion = null;
            Busy = false;
        }

        public Task<bool> Speak(string line) { return Speak(line, Neural, Index, Rate); }

        public async Task<bool> Speak(string line, int speaker, int index, int rate) {
            Stop();          // a line always cuts the one before
            Fallback = false;   // the flag belongs to this line only
            // A muted line counts as spoken.
            if (Muted) return true;
            if (speaker < 0 && Available.Length == 0) return false;
            // Local snapshot, compared with the field after each await.
            int generation = this.generation;
            var cancel = synth = new CancellationTokenSource();
            Busy = true;
            try {
                try {
                    IRandomAccessStream voice = null;
                    if (speaker >= 0) try {
                        voice = await Task.Run(() => ToStream(Pack.Render(line, speaker, rate, cancel.Token)));
                    } catch {
                        // A cancelled or superseded neural render ends quietly; otherwise the
                        // Windows voice at index retries the line and Fallback records it.
                        if (generation != this.generation || cancel.IsCancellationRequested) return true;
                        if (Available.Length == 0) return false;
                        Fallback = true;
                    }
                    // Also the direct path when no neural speaker is selected.
                    if (voice == null) voice = await Task.Run(() => Render(Available[index], line, rate));
                    using (voice) {
                        if (generation != this.generation || Muted) return true;
                        using (var source = MediaSource.CreateFromStream(voice, "audio/wav"))
                        using (var media = createPlayer()) {
                            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                            completion = done;
                            player = media;
                            // keep the line off the system media controls
                            media.CommandManager.IsEnabled = false;
                            media.Volume = volume / 100d;
                            media.MediaEnded += (o, e) => done.TrySetResult(true);
                            media.MediaFailed += (o, e) => done.TrySetResult(false);
                            media.Source = source;
                            media.Play();
                            // Waits for playback to end or fail, capped at 185 seconds; a timeout
                            // yields false unless the line was superseded meanwhile.
                            var ended = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(185)));
                            return generation != this.generation || ended == done.Task && done.Task.Result;
                        }
                    }
                } catch { return generation != this.generation; }
            } finally {
                // Only the current line clears the shared fields, so a superseded call that
                // finishes late cannot wipe the player of the line that replaced it.
                if (generation == this.generation) {
                    Busy = false; player = null; completion = null; synth = null;
                }
                cancel.Dispose();
            }
        }
    }
}
