/*
 * STAND-IN for the Windows Runtime contracts (Windows.winmd), built only where the real
 * Microsoft.Windows.SDK.Contracts package cannot be had (any OS but Windows). It holds just the
 * members that TruckAssistant calls, each doing the plain work it names so that the program's own
 * code runs on Mono:
 * - async operations wrap a Task and report Started, Completed, Canceled or Error;
 * - there is no Windows audio device: the default capture id is empty and never changes;
 * - the speech recognizer compiles its phrase list, starts and stops, but hears nothing;
 * - one French stand-in voice renders a quiet tone WAV whose length follows the text and rate;
 * - streams keep their bytes in memory, and the media player plays a WAV silently, raising
 *   MediaEnded after the duration its header gives, or MediaFailed for anything that is no WAV.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
    public interface IAsyncInfo { AsyncStatus Status { get; } void Cancel(); void Close(); }
    public interface IAsyncAction : IAsyncInfo { void GetResults(); }
    public interface IAsyncOperation<TResult> : IAsyncInfo { TResult GetResults(); }

    internal sealed class Operation<T> : IAsyncOperation<T>, IAsyncAction
    {
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly Task<T> task;
        public Operation(Func<CancellationToken, T> work) { task = Task.Run(() => work(cancel.Token), cancel.Token); }
        public AsyncStatus Status { get { return !task.IsCompleted ? AsyncStatus.Started : task.IsCanceled ? AsyncStatus.Canceled : task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed; } }
        public void Cancel() { cancel.Cancel(); }
        public void Close() { }
        public T GetResults()
        {
            if (Status == AsyncStatus.Started) throw new InvalidOperationException("Opération en cours.");
            try { return task.Result; } catch (AggregateException error) { throw error.InnerException; }
        }
        void IAsyncAction.GetResults() { GetResults(); }
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; private set; }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        public string Name { get; private set; }
        /// <summary>This machine has no Windows audio device, so no id resolves.</summary>
        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            return new Operation<DeviceInformation>(token => { throw new ArgumentException("Périphérique inconnu : " + deviceId); });
        }
    }
}

namespace Windows.Media.Devices
{
    public enum AudioDeviceRole { Default = 0, Communications = 1 }
    public sealed class DefaultAudioCaptureDeviceChangedEventArgs { }
    public static class MediaDevice
    {
        /// <summary>Empty: no Windows capture device exists here, so none is the default.</summary>
        public static string GetDefaultAudioCaptureId(AudioDeviceRole role) { return ""; }
        public static event TypedEventHandler<object, DefaultAudioCaptureDeviceChangedEventArgs> DefaultAudioCaptureDeviceChanged { add { } remove { } }
    }
}

namespace Windows.Media.SpeechRecognition
{
    public enum SpeechRecognitionResultStatus { Success = 0, GrammarCompilationFailure = 3, UserCanceled = 5, Unknown = 6 }
    public enum SpeechRecognitionConfidence { High = 0, Medium = 1, Low = 2, Rejected = 3 }
    public interface ISpeechRecognitionConstraint { }
    public sealed class SpeechRecognitionListConstraint : ISpeechRecognitionConstraint
    {
        public SpeechRecognitionListConstraint(IEnumerable<string> commands) { Commands = commands.ToList(); }
        public IList<string> Commands { get; private set; }
    }
    public sealed class SpeechRecognitionCompilationResult
    {
        internal SpeechRecognitionCompilationResult(SpeechRecognitionResultStatus status) { Status = status; }
        public SpeechRecognitionResultStatus Status { get; private set; }
    }
    public sealed class SpeechRecognitionResult
    {
        public SpeechRecognitionResultStatus Status { get; internal set; }
        public SpeechRecognitionConfidence Confidence { get; internal set; }
        public string Text { get; internal set; }
    }
    public sealed class SpeechContinuousRecognitionResultGeneratedEventArgs { public SpeechRecognitionResult Result { get; internal set; } }
    public sealed class SpeechContinuousRecognitionCompletedEventArgs { public SpeechRecognitionResultStatus Status { get; internal set; } }

    /// <summary>Starts and stops like the real session, but no audio engine stands behind it.</summary>
    public sealed class SpeechContinuousRecognitionSession
    {
        private int running;
        public event TypedEventHandler<SpeechContinuousRecognitionSession, SpeechContinuousRecognitionCompletedEventArgs> Completed;
        public event TypedEventHandler<SpeechContinuousRecognitionSession, SpeechContinuousRecognitionResultGeneratedEventArgs> ResultGenerated { add { } remove { } }
        public IAsyncAction StartAsync()
        {
            return new Operation<bool>(token => { if (Interlocked.Exchange(ref running, 1) == 1) throw new InvalidOperationException("Session déjà démarrée."); return true; });
        }
        public IAsyncAction CancelAsync()
        {
            return new Operation<bool>(token => {
                if (Interlocked.Exchange(ref running, 0) == 1 && Completed != null)
                    Completed(this, new SpeechContinuousRecognitionCompletedEventArgs { Status = SpeechRecognitionResultStatus.UserCanceled });
                return true;
            });
        }
    }

    public sealed class SpeechRecognizer : IDisposable
    {
        public SpeechRecognizer(Windows.Globalization.Language language) { Constraints = new List<ISpeechRecognitionConstraint>(); ContinuousRecognitionSession = new SpeechContinuousRecognitionSession(); }
        public IList<ISpeechRecognitionConstraint> Constraints { get; private set; }
        public SpeechContinuousRecognitionSession ContinuousRecognitionSession { get; private set; }
        /// <summary>A list constraint compiles when it holds at least one non-blank phrase.</summary>
        public IAsyncOperation<SpeechRecognitionCompilationResult> CompileConstraintsAsync()
        {
            var lists = Constraints.OfType<SpeechRecognitionListConstraint>().ToList();
            return new Operation<SpeechRecognitionCompilationResult>(token => new SpeechRecognitionCompilationResult(
                lists.Count > 0 && lists.All(x => x.Commands.Any(c => !string.IsNullOrWhiteSpace(c))) ? SpeechRecognitionResultStatus.Success : SpeechRecognitionResultStatus.GrammarCompilationFailure));
        }
        public void Dispose() { }
    }
}

namespace Windows.Media.SpeechSynthesis
{
    public sealed class VoiceInformation
    {
        internal VoiceInformation(string name, string language) { DisplayName = name; Language = language; }
        public string DisplayName { get; private set; }
        public string Language { get; private set; }
    }
    public sealed class SpeechSynthesizerOptions
    {
        private double rate = 1;
        /// <summary>0.5 to 6, as the real engine accepts; anything else throws.</summary>
        public double SpeakingRate { get { return rate; } set { if (value < 0.5 || value > 6) throw new ArgumentOutOfRangeException("value"); rate = value; } }
    }
    public sealed class SpeechSynthesisStream : MemoryRandomAccessStream
    {
        internal SpeechSynthesisStream(byte[] wav) { Data.Write(wav, 0, wav.Length); Data.Position = 0; }
    }
    public sealed class SpeechSynthesizer : IDisposable
    {
        public static IReadOnlyList<VoiceInformation> AllVoices { get { return new[] { new VoiceInformation("Voix de remplacement", "fr-CA") }; } }
        public SpeechSynthesizer() { Voice = AllVoices[0]; Options = new SpeechSynthesizerOptions(); }
        public VoiceInformation Voice { get; set; }
        public SpeechSynthesizerOptions Options { get; private set; }
        /// <summary>
        /// A 16 kHz mono 16-bit WAV holding a quiet 220 Hz tone: 60 ms a character at rate 1.
        /// </summary>
        public IAsyncOperation<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text)
        {
            double rate = Options.SpeakingRate;
            return new Operation<SpeechSynthesisStream>(token => {
                int samples = (int)(text.Length * 960 / rate);
                using (var stream = new MemoryStream())
                using (var w = new BinaryWriter(stream))
                {
                    w.Write("RIFF".ToCharArray()); w.Write(36 + samples * 2); w.Write("WAVEfmt ".ToCharArray());
                    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
                    w.Write("data".ToCharArray()); w.Write(samples * 2);
                    for (int i = 0; i < samples; i++) w.Write((short)(2000 * Math.Sin(2 * Math.PI * 220 * i / 16000)));
                    return new SpeechSynthesisStream(stream.ToArray());
                }
            });
        }
        public void Dispose() { }
    }
}

namespace Windows.Storage.Streams
{
    public interface IOutputStream : IDisposable { }
    public interface IRandomAccessStream : IOutputStream { void Seek(ulong position); }

    /// <summary>Shared body of the in-memory streams: the bytes stay in Data.</summary>
    public abstract class MemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly MemoryStream Data = new MemoryStream();
        public void Seek(ulong position) { Data.Position = (long)position; }
        public void Dispose() { Data.Dispose(); }
    }
    public sealed class InMemoryRandomAccessStream : MemoryRandomAccessStream { }

    public sealed class DataWriter : IDisposable
    {
        private MemoryRandomAccessStream stream;
        private readonly MemoryStream pending = new MemoryStream();
        public DataWriter(IOutputStream outputStream) { stream = (MemoryRandomAccessStream)outputStream; }
        public void WriteBytes(byte[] value) { pending.Write(value, 0, value.Length); }
        /// <summary>Moves the buffered bytes into the stream and reports how many were stored.</summary>
        public IAsyncOperation<uint> StoreAsync()
        {
            byte[] data = pending.ToArray(); pending.SetLength(0); var target = stream;
            return new Operation<uint>(token => { target.Data.Write(data, 0, data.Length); return (uint)data.Length; });
        }
        public IOutputStream DetachStream() { var detached = stream; stream = null; return detached; }
        public void Dispose() { if (stream != null) stream.Dispose(); stream = null; }
    }
}

namespace Windows.Media.Playback
{
    public interface IMediaPlaybackSource { }
    public sealed class MediaPlaybackCommandManager { public bool IsEnabled { get; set; } }
    public sealed class MediaPlayerFailedEventArgs { public string ErrorMessage { get; internal set; } }

    /// <summary>
    /// Plays silently: a valid WAV ends after the duration its header gives; anything else fails.
    /// </summary>
    public sealed class MediaPlayer : IDisposable
    {
        private Timer timer;
        public MediaPlayer() { CommandManager = new MediaPlaybackCommandManager(); Volume = 1; }
        public MediaPlaybackCommandManager CommandManager { get; private set; }
        public double Volume { get; set; }
        public IMediaPlaybackSource Source { get; set; }
        public event TypedEventHandler<MediaPlayer, object> MediaEnded;
        public event TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs> MediaFailed;
        public void Play()
        {
            Pause();
            var source = Source as Windows.Media.Core.MediaSource;
            double seconds = source == null ? -1 : source.Duration();
            if (seconds < 0) { if (MediaFailed != null) MediaFailed(this, new MediaPlayerFailedEventArgs { ErrorMessage = "Format non pris en charge." }); return; }
            timer = new Timer(delegate { if (MediaEnded != null) MediaEnded(this, null); }, null, (int)(seconds * 1000), Timeout.Infinite);
        }
        public void Pause() { if (timer != null) timer.Dispose(); timer = null; }
        public void Dispose() { Pause(); }
    }
}

namespace Windows.Media.Core
{
    public sealed class MediaSource : Windows.Media.Playback.IMediaPlaybackSource, IDisposable
    {
        private readonly byte[] data;
        private MediaSource(byte[] bytes) { data = bytes; }
        /// <summary>Copies the stream from its current position.</summary>
        public static MediaSource CreateFromStream(IRandomAccessStream stream, string contentType)
        {
            var memory = ((MemoryRandomAccessStream)stream).Data;
            return new MediaSource(memory.ToArray().Skip((int)memory.Position).ToArray());
        }
        /// <summary>Seconds of PCM that a RIFF/WAVE header announces, or -1 for anything else.</summary>
        internal double Duration()
        {
            if (data.Length < 44 || System.Text.Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return -1;
            int byteRate = BitConverter.ToInt32(data, 28), length = BitConverter.ToInt32(data, 40);
            return byteRate <= 0 || length < 0 ? -1 : (double)Math.Min(length, data.Length - 44) / byteRate;
        }
        public void Dispose() { }
    }
}
