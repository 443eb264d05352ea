/*
 * Captures 16 kHz, 16-bit mono microphone audio through winmm waveIn, feeds it to one of two
 * speech recognition paths, and loads and saves the driver's preferences. PcmInput keeps eight 50
 * ms buffers moving between the driver and its Read method. Capture.Run reads 1600-byte blocks
 * from whatever stream its open delegate returns and tracks the peak level. After EnableSegments,
 * Run also feeds SpeechSegments and publishes each finished phrase for TakePhrase.
 * SpeechBackend.Windows lets a Windows.Media session listen to the system default device and
 * watches only the Capture's stop state, while DesktopCommands takes phrases from the Capture and
 * recognises each one with System.Speech. Cancelling the Capture's token, through Dispose or the
 * end of Run, ends both recognition loops and closes the stream.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Windows.Foundation;
using Windows.Devices.Enumeration;
using Windows.Globalization;
using Windows.Media.Devices;
using Windows.Media.SpeechRecognition;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;
using SpeechRecognizer = Windows.Media.SpeechRecognition.SpeechRecognizer;

namespace TruckAssistant
{
    /// <summary>
    /// Every member is virtual, so a derived backend can replace the stream source, the device test
    /// or either recognition path.
    /// </summary>
    internal class SpeechBackend {
        public virtual Stream Open(InputDevice device) {
            return new PcmInput(device);
        }

        /// <summary>
        /// The Windows.Media path hears only the system default capture device, so a selection
        /// qualifies only when IsSystemInput confirms that it is that device.
        /// </summary>
        public virtual bool Matches(InputDevice device) {
            return device.IsSystemInput();
        }

        /// <summary>
        /// Blocks until the capture stops, the session completes or the default device changes. The
        /// session takes the audio itself; input supplies only the selected device, the stop state
        /// and the cancellation token.
        /// </summary>
        public virtual void Windows(Capture input, Phrases phrases, Action ready, Action<string, bool> result) {
            using (SpeechRecognizer speech = Microphone.Prepare(phrases)) {
                if (input.Stopped || !Matches(input.Device)) return;
                SpeechContinuousRecognitionSession session = speech.ContinuousRecognitionSession;
                // 0 while listening; 1 once the session has completed or this method has settled
                // it; 2 when the default capture device changed. Any non-zero value ends the wait
                // loop.
                int ended = 0;
                session.Completed += (sender, args) => Interlocked.Exchange(ref ended, 1);
                session.ResultGenerated += (sender, args) => {
                        if (input.Stopped || Volatile.Read(ref ended) != 0) return;
                        SpeechRecognitionResult value = args.Result;
                        // Unsuccessful or rejected results still reach result, with empty text;
                        // Low confidence sets the doubtful flag.
                        bool accepted = value.Status == SpeechRecognitionResultStatus.Success
                            && value.Confidence != SpeechRecognitionConfidence.Rejected;
                        result(accepted ? value.Text : "",
                            value.Confidence == SpeechRecognitionConfidence.Low);
                    };

                // Windows.Media ne fournit pas d’événement utile lorsqu’un pilote enlève le
                // micro USB pendant l’écoute. La session de reconnaissance est alors libérée
                // par Windows, mais la boucle de lecture reste parfaitement vivante : les
                // buffers envoyés sont simplement ignorés. On doit donc surveiller le
                // périphérique par défaut lui-même, indépendamment de l’état de la session.
                TypedEventHandler<object, DefaultAudioCaptureDeviceChangedEventArgs> deviceLost =
                    (sender, args) => Interlocked.Exchange(ref ended, 2);
                MediaDevice.DefaultAudioCaptureDeviceChanged += deviceLost;
                try {
                    // A check between each startup step lets a stop or a device loss skip the rest
                    // without calling ready.
                    if (input.Stopped || Volatile.Read(ref ended) != 0) return;
                    Microphone.WaitFor(session.StartAsync(), input.Cancellation);
                    if (input.Stopped || Volatile.Read(ref ended) != 0) return;
                    ready();
                    // Polls every 120 ms; WaitOne returns true as soon as the token is cancelled,
                    // which ends the loop at once.
                    while (!input.Stopped && Volatile.Read(ref ended) == 0)
                        if (input.Cancellation.WaitHandle.WaitOne(120)) break;
                } finally {
                    MediaDevice.DefaultAudioCaptureDeviceChanged -= deviceLost;
                    // Marks the session ended and cancels it only if it did not complete on its
                    // own. A previous value of 0 (stop) or 2 (device lost) leads to CancelAsync, a
                    // value of 1 does not. Cancellation errors are ignored because the recognizer
                    // is disposed right after.
                    if (Interlocked.Exchange(ref ended, 1) != 1) {
                        try { Microphone.WaitFor(session.CancelAsync(), CancellationToken.None); }
                        catch { }
                    }
                }
            }
        }

        // Reconnaissance de secours par System.Speech : chaque phrase découpée par
        // SpeechSegments est reconnue séparément avec la grammaire de bureau.
        public virtual void DesktopCommands(Capture input, Phrases phrases, Action ready, Action<string, bool> result) {
            using (SpeechRecognitionEngine engine = Microphone.PrepareDesktop(phrases)) {
                if (input.Stopped) return;
                // Must match the layout of the phrase bytes; PcmInput captures this same 16 kHz,
                // 16-bit mono format.
                SpeechAudioFormatInfo format = new SpeechAudioFormatInfo(
                    16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono);
                // Segmentation starts only here. Before this call, Capture uses blocks only for
                // the level, so earlier speech is never queued.
                input.EnableSegments();
                ready();
                while (!input.Stopped) {
                    byte[] data = input.TakePhrase();
                    // null means the capture has stopped.
                    if (data == null) break;
                    // TakePhrase hands this buffer to this call, so it is zeroed after use, even
                    // when recognition throws.
                    try {
                        using (MemoryStream stream = new MemoryStream(data, false)) {
                            // Each phrase is a finite stream, so Recognize returns at its end;
                            // SetInputToNull detaches the engine before the stream is disposed.
                            engine.SetInputToAudioStream(stream, format);
                            RecognitionResult value = engine.Recognize();
                            engine.SetInputToNull();
                            // A missing result is reported as empty text and flagged doubtful; a
                            // result under 0.44 confidence keeps its text but is also flagged
                            // doubtful.
                            if (!input.Stopped)
                                result(value == null ? "" : value.Text,
                                    value == null || value.Confidence < 0.44);
                        }
                    } finally { Array.Clear(data, 0, data.Length); }
                }
            }
        }
    }




    // Le pilote choisit son prénom et le mot de réveil : noms propres ou mots régionaux
    // souvent inconnus de la grammaire fr-CA. Ces valeurs restent locales et sont
    // filtrées par Valid avant de devenir des mots de la grammaire.
    internal sealed class Preferences {
        /// <summary>
        /// A null or empty path means the constructor keeps the defaults and Save reports success
        /// without writing.
        /// </summary>
        private readonly string file;
        /// <summary>
        /// Per-user file under local application data, meant to be passed to the constructor.
        /// </summary>
        public static string UserFile {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TruckAssistant", "preferences.txt");
            }
        }

        /// <summary>
        /// Trims, turns the typographic apostrophe into ASCII and collapses whitespace runs to one
        /// space, e.g. '  Grand   Nord ' becomes 'Grand Nord'; null becomes empty.
        /// </summary>
        public static string Clean(string name) {
            return Regex.Replace((name ?? "").Trim().Replace('’', '\''), @"\s+", " ");
        }

        /// <summary>
        /// Accepts 2 to 20 characters made of letter runs joined by a single space, apostrophe or
        /// hyphen: 'Grand-Nord' passes, while 'R2', 'a' and 'Nord-' fail.
        /// </summary>
        public static bool Valid(string word) {
            return word != null && word.Length >= 2 && word.Length <= 20
                && Regex.IsMatch(word, @"^\p{L}+(?:[ '-]\p{L}+)*$");
        }

        /// <summary>
        /// These defaults stay whenever the file, a line or a value is missing or rejected.
        /// </summary>
        public string Driver = "", Call = "Copilote", Speaker = "", Device = "";
        /// <summary>
        /// The constructor enforces these ranges on load: Level 0..100, Previous 1..100, Neural
        /// -1..1, Rate 80..125.
        /// </summary>
        public int Level = 50, Previous = 50, Neural = -1, Rate = 100;
        public bool Speed = true, Range = true, Arrival = true;
        public HudOptions Hud = new HudOptions();
        /// <summary>
        /// Reads key=value lines, splitting at the first '='. Only the value is cleaned, so the key
        /// must match exactly and 'volume = 50' is ignored. Files over 4096 bytes are skipped
        /// whole, unknown keys and out-of-range numbers leave the default, and a later line for the
        /// same key overrides an earlier one.
        /// </summary>
        public Preferences(string path = null) {
            file = path;
            if (string.IsNullOrEmpty(file)) return;
            // ReadAllLines reads the whole file before any parsing, so an I/O or access error
            // leaves every field at its default.
            try {
                if (!File.Exists(file) || new FileInfo(file).Length > 4096) return;
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) {
                    string[] pair = line.Split(new char[] { '=' }, 2);
                    if (pair.Length != 2) continue;
                    string value = Clean(pair[1]); int number;
                    switch (pair[0]) {
                    case "volume":
                        if (int.TryParse(value, out number) && number >= 0 && number <= 100)
                            Level = number;
                        break;
                    case "restore":
                        if (int.TryParse(value, out number) && number > 0 && number <= 100)
                            Previous = number;
                        break;
                    case "driver":
                        if (Valid(value)) Driver = value;
                        break;
                    case "call":
                        if (Valid(value)) Call = value;
                        break;
                    // Speaker and device names are stored as cleaned text, with no Valid check.
                    case "speaker":
                        Speaker = value;
                        break;
                    case "device":
                        Device = value;
                        break;
                    // Sûr par valeur : absent ou invalide garde l’option activée.
                    case "speed":
                        Speed = value != "0";
                        break;
                    case "range":
                        Range = value != "0";
                        break;
                    case "arrival":
                        Arrival = value != "0";
                        break;
                    case "hud":
                        Hud.Enabled = value != "0";
                        break;
                    case "naturalVoice":
                        if (int.TryParse(value, out number) && number >= -1 && number <= 1)
                            Neural = number;
                        break;
                    case "speechRate":
                        if (int.TryParse(value, out number) && number >= 80 && number <= 125)
                            Rate = number;
                        break;
                    case "hudFields":
                        // hudFields takes 1..63 and is stored with 64 added by bitwise OR, e.g. 5
                        // becomes 69; hudVisibleFields takes 1..2047 as given. Both set
                        // Hud.Fields, so the later line wins, and Save writes only
                        // hudVisibleFields.
                        if (int.TryParse(value, out number) && number >= 1 && number <= 63)
                            Hud.Fields = number | HudOptions.CruiseBit;
                        break;
                    case "hudVisibleFields":
                        if (int.TryParse(value, out number) && number >= 1 && number <= HudOptions.AllFields)
                            Hud.Fields = number;
                        break;
                    case "hudOrder":
                        Hud.ReadOrder(value);
                        break;
                    case "hudColors":
                        Hud.ReadColors(value);
                        break;
                    case "hudLight":
                        if (int.TryParse(value, out number) && number >= 0 && number <= 2)
                            Hud.Light = number;
                        break;
                    case "hudXY":
                        Hud.ReadPosition(value);
                        break;
                    case "hudTheme":
                        if (int.TryParse(value, out number) && number >= 0 && number <= 2)
                            Hud.Theme = number;
                        break;
                    case "hudLayout":
                        if (int.TryParse(value, out number) && number >= 0 && number <= 2)
                            Hud.Layout = number;
                        break;
                    case "hudDesktop":
                        // Unlike the flags above, only the exact value '1' turns this on.
                        Hud.Desktop = value == "1";
                        break;
                    case "hudAnchor":
                        if (int.TryParse(value, out number) && number >= 0 && number <= 5)
                            Hud.Anchor = number;
                        break;
                    case "hudSize":
                        if (int.TryParse(value, out number) && number >= 70 && number <= 150)
                            Hud.Size = number;
                        break;
                    case "hudOpacity":
                        if (int.TryParse(value, out number) && number >= 40 && number <= 100)
                            Hud.Opacity = number;
                        break;
                    }
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) {}
        }

        /// <summary>
        /// Writes every setting as one key=value line that the constructor reads back, creating the
        /// folder if needed, and returns false on an I/O or access error. hudXY is written empty
        /// unless Hud.Free is set, and that empty value goes to Hud.ReadPosition on load.
        /// </summary>
        public bool Save() {
            // Sans fichier : rien à enregistrer.
            if (string.IsNullOrEmpty(file)) return true;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllLines(file, new string[] {
                    "volume=" + Level,
                    "restore=" + Previous,
                    "driver=" + Driver,
                    "call=" + Call,
                    "speaker=" + Speaker,
                    "device=" + Device,
                    "speed=" + (Speed ? "1" : "0"),
                    "range=" + (Range ? "1" : "0"),
                    "arrival=" + (Arrival ? "1" : "0"),
                    "hud=" + (Hud.Enabled ? "1" : "0"),
                    "hudDesktop=" + (Hud.Desktop ? "1" : "0"),
                    "naturalVoice=" + Neural,
                    "speechRate=" + Rate,
                    "hudOrder=" + string.Join(",", Hud.Order),
                    "hudColors=" + string.Join(",", Hud.Colors),
                    "hudLight=" + Hud.Light,
                    "hudXY=" + (Hud.Free ? Hud.X + "," + Hud.Y : ""),
                    "hudVisibleFields=" + Hud.Fields,
                    "hudTheme=" + Hud.Theme,
                    "hudLayout=" + Hud.Layout,
                    "hudAnchor=" + Hud.Anchor,
                    "hudSize=" + Hud.Size,
                    "hudOpacity=" + Hud.Opacity
                }, Encoding.UTF8);
                return true;
            } catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }


    // winmm waveIn, with the structures laid out as the driver reads them.
    internal static class Native {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Caps {
            public ushort Manufacturer, Product; public uint Driver;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public uint Formats; public ushort Channels, Reserved;
        }
        [StructLayout(LayoutKind.Sequential)]
        public struct Format { public ushort Tag, Channels; public uint Rate, ByteRate; public ushort Align, Bits, Extra; }
        [StructLayout(LayoutKind.Sequential)]
        public struct Header { public IntPtr Data; public uint Length, Recorded; public IntPtr User; public uint Flags, Loops; public IntPtr Next, Reserved; }
        [DllImport("winmm.dll")] public static extern uint waveInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] public static extern uint waveInGetDevCapsW(UIntPtr id, out Caps caps, uint size);
        [DllImport("winmm.dll")] public static extern uint waveInOpen(out IntPtr handle, uint id, ref Format format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] public static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] public static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] public static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] public static extern uint waveInStart(IntPtr handle);
        [DllImport("winmm.dll")] public static extern uint waveInReset(IntPtr handle);
        [DllImport("winmm.dll")] public static extern uint waveInClose(IntPtr handle);
    }

    internal sealed class InputDevice {
        /// <summary>
        /// Id of the default entry; Enumerate numbers waveIn devices upward from 0, so listed
        /// devices do not reach this value.
        /// </summary>
        public const uint DefaultId = 0xffffffff;
        public readonly uint Id; public readonly string Name;
        public InputDevice(uint id, string name) { Id = id; Name = name; }
        /// <summary>
        /// Empty for the default entry, otherwise the device name. IsSystemInput counts devices by
        /// exact key to detect duplicate names.
        /// </summary>
        public string Key { get { return Id == DefaultId ? "" : Name; } }
        public override string ToString() { return Name; }

        /// <summary>
        /// Name of the current Windows default capture device, or 'Micro Windows' when none is set
        /// or the lookup throws.
        /// </summary>
        public static string WindowsName() {
            try {
                string id = MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Default);
                if (!string.IsNullOrEmpty(id))
                    return Voice.Finish(DeviceInformation.CreateFromIdAsync(id)).Name;
            } catch { }
            return "Micro Windows";
        }

        // Le moteur Windows.Media suit le périphérique par défaut de Windows. S’il
        // existe plusieurs périphériques avec le même nom, le nom seul ne prouve pas que la
        // sélection audio est celle du système.
        public bool IsSystemInput() {
            // The default entry counts as the system input without further checks.
            if (Id == DefaultId) return true;
            try {
                string id = MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Default);
                // The default and communications capture devices must be the same; otherwise the
                // selection is not treated as the system input.
                if (string.IsNullOrEmpty(id) || id != MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Communications))
                    return false;
                string name = Voice.Finish(DeviceInformation.CreateFromIdAsync(id)).Name;
                // The names compare ignoring case, and then exactly one waveIn entry may carry
                // this name: two microphones both named 'USB Audio' give a count of 2, so the
                // result is false. Any exception also yields false.
                return string.Equals(Name, name, StringComparison.OrdinalIgnoreCase)
                    && Enumerate(name).FindAll(x => x.Key == Name).Count == 1;
            } catch { return false; }
        }

        /// <summary>
        /// The default entry comes first, labelled with defaultName. Each waveIn index whose
        /// capability query succeeds follows with that index as its Id, so a failing index leaves a
        /// gap and list positions need not equal Ids.
        /// </summary>
        public static List<InputDevice> Enumerate(string defaultName) {
            List<InputDevice> result = new List<InputDevice> {
                new InputDevice(DefaultId, "Par défaut · " + defaultName)
            };
            for (uint i = 0; i < Native.waveInGetNumDevs(); i++) {
                Native.Caps caps;
                if (Native.waveInGetDevCapsW((UIntPtr)i, out caps,
                    (uint)Marshal.SizeOf(typeof(Native.Caps))) == 0u)
                    result.Add(new InputDevice(i, caps.Name));
            }
            return result;
        }
    }

    /// <summary>
    /// A read-only Stream over a waveIn capture; Dispose stops recording and frees the buffers.
    /// </summary>
    internal sealed class PcmInput : Stream {
        // waveIn : conserver des tampons plus longs ralentit la boucle qui rend la main à
        // l’arrêt. 50 ms suffisent amplement aux deux moteurs de reconnaissance.
        private const int Bytes = 1600;
        private static readonly uint headerSize = (uint)Marshal.SizeOf(typeof(Native.Header));
        private IntPtr handle;
        private readonly object gate = new object();
        /// <summary>
        /// Each entry is one allocation holding the Header struct followed by its 1600 data bytes,
        /// so freeing the pointer releases both.
        /// </summary>
        private readonly IntPtr[] headers = new IntPtr[8];
        /// <summary>
        /// prepared counts the headers that passed waveInPrepareHeader; index is the ring slot
        /// being drained and offset the bytes already copied from it.
        /// </summary>
        private int prepared, index, offset;
        /// <summary>
        /// Total bytes handed to callers, reported as Position.
        /// </summary>
        private long delivered;
        private volatile bool closed;

        /// <summary>
        /// PCM tag 1, 16 kHz mono, 16-bit: Align is 2 bytes per sample and ByteRate is 16000 × 2 =
        /// 32000.
        /// </summary>
        private static Native.Format Format() {
            return new Native.Format { Tag = 1, Channels = 1, Rate = 16000,
                ByteRate = 32000, Align = 2, Bits = 16 };
        }

        // Format mono 16 kHz 16 bits. En mode requête, waveInOpen vérifie seulement le
        // format sans ouvrir le périphérique : la sonde reste inaudible.
        internal static bool Supports(uint id) {
            Native.Format format = Format();
            IntPtr probe;
            return Native.waveInOpen(out probe, id, ref format,
                IntPtr.Zero, IntPtr.Zero, 1u) == 0u;
        }

        /// <summary>
        /// Opens the device, prepares and queues all eight buffers, then starts recording. Any
        /// failure runs Dispose to release whatever was set up, then rethrows.
        /// </summary>
        public PcmInput(InputDevice device) {
            try {
                // L’identifiant seul n’est pas une preuve : Windows peut réattribuer un indice
                // waveIn quand tout l’audio USB est réinitialisé. N’ouvrir que si la capacité
                // retrouvée correspond encore exactement au micro sélectionné.
                if (device.Id != InputDevice.DefaultId) {
                    Native.Caps capability;
                    if (Native.waveInGetDevCapsW((UIntPtr)device.Id, out capability, (uint)Marshal.SizeOf(typeof(Native.Caps))) !=
                        0u || capability.Name != device.Name)
                        throw new IOException("Entrée modifiée. Sélectionne à nouveau le micro.");
                }
                Native.Format format = Format();
                Require(Native.waveInOpen(out handle, device.Id, ref format, IntPtr.Zero,
                    IntPtr.Zero, 0u));
                for (int i = 0; i < headers.Length; i++) {
                    IntPtr data = Marshal.AllocHGlobal((int)headerSize + Bytes);
                    headers[i] = data;
                    var header = new Native.Header {
                        Data = IntPtr.Add(data, (int)headerSize), Length = Bytes
                    };
                    // The memory comes fresh from AllocHGlobal, so there is no previous structure
                    // to release.
                    Marshal.StructureToPtr(header, data, false);
                    // Chaque en-tête préparé est compté : Dispose ne défait que ceux-là.
                    Require(Native.waveInPrepareHeader(handle, data, headerSize));
                    prepared++;
                    Require(Native.waveInAddBuffer(handle, data, headerSize));
                }
                Require(Native.waveInStart(handle));
            } catch { Dispose(); throw; }
        }

        /// <summary>
        /// Turns any non-zero winmm result into an IOException carrying the code; Capture.Run
        /// passes that message on unchanged.
        /// </summary>
        private static void Require(uint code) {
            if (code != 0u)
                throw new IOException("Micro inaccessible (" + code + "). Vérifie les autorisations ou choisis une autre entrée.");
        }

        /// <summary>
        /// Maps the sample peak to 0..100 as 100 + 33.33·log10(peak/32768). Full scale gives 100, a
        /// peak of 3277 (−20 dBFS) gives 66, and peaks near −60 dBFS give 0. Casting to int before
        /// Math.Abs lets −32768 yield 32768.
        /// </summary>
        public static int Level(byte[] data, int start, int length) {
            // Le maximum de l’ensemble du bloc : moyenne ou valeur centrale masquent une
            // parole réelle lorsque plusieurs échantillons nuls entourent quelques crêtes.
            int peak = 0;
            // Steps one sample at a time; an odd trailing byte is ignored.
            for (int i = start; i + 1 < start + length; i += 2)
                peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(data, i)));
            // dBFS sur toute l’échelle de l’entrée ; le plancher élimine le souffle sans
            // effacer la voix de cycles courts visibles dans la bande de 50 ms.
            if (peak <= 32) return 0;
            return Math.Min(100, (int)(100 + 33.33 * Math.Log10(peak / 32768.0)));
        }

        /// <summary>
        /// Fills the whole request unless the stream closes or a packet read returns 0, so a caller
        /// asking for 1600 bytes gets 1600 while capture runs.
        /// </summary>
        public override int Read(byte[] data, int start, int count) {
            if (data == null) throw new ArgumentNullException("data");
            if (start < 0 || count < 0 || start > data.Length - count) throw new ArgumentOutOfRangeException();
            int copied = 0;
            while (copied < count && !closed) {
                int read = ReadPacket(data, start + copied, count - copied);
                if (read == 0) break;
                copied += read;
            }
            return copied;
        }

        // Lecture tampon par tampon : waveIn réutilise circulairement les mêmes en-têtes
        // d’origine. Il ne faut jamais conserver ni libérer `IntPtr.Add(...)`, un nouvel
        // en-tête provisoire rendrait le buffer à Windows et corromprait la capture.
        private int ReadPacket(byte[] data, int start, int count) {
            if (count == 0) return 0;
            int idle = 0;
            while (!closed) {
                lock (gate) {
                    if (closed) return 0;
                    IntPtr header = headers[index];
                    var current = (Native.Header)Marshal.PtrToStructure(header, typeof(Native.Header));
                    // Flag value 1 is winmm's WHDR_DONE: the driver has finished filling this
                    // buffer.
                    if ((current.Flags & 1u) != 0) {
                        // The recorded count is capped at the buffer size. With 1600 recorded,
                        // offset 0 and count 1000, this call copies 1000; the next copies the
                        // remaining 600 and requeues the buffer.
                        int available = Math.Min(count,
                            (int)Math.Min(current.Recorded, (uint)Bytes) - offset);
                        if (available > 0) {
                            Marshal.Copy(IntPtr.Add(current.Data, offset), data, start, available);
                            offset += available;
                            delivered += available;
                        }
                        // Un OS occupé peut livrer un tampon sans donnée : il doit quand même
                        // repartir à Windows. Sinon l’entrée se figerait.
                        if (offset >= (int)Math.Min(current.Recorded, (uint)Bytes)) {
                            // Requeuing the original header pointer returns the buffer to the
                            // driver; the ring then advances to the next slot in order.
                            Require(Native.waveInAddBuffer(handle, header, headerSize));
                            index = (index + 1) % headers.Length;
                            offset = 0;
                        }
                        if (available > 0) return available;
                    }
                }
                // About 600 polls of 5 ms, three seconds or more, without any data raise an
                // IOException.
                if (++idle > 600)
                    throw new IOException("Aucun flux du micro. Vérifie le câble et l’entrée sélectionnée.");
                Thread.Sleep(5);
            }
            return 0;
        }

        /// <summary>
        /// Runs once, under gate, so it cannot interleave with ReadPacket. waveInReset returns the
        /// queued buffers; they are then unprepared and the device is closed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            lock (gate) {
                if (closed) return;
                closed = true;
                if (handle != IntPtr.Zero) Native.waveInReset(handle);
                // Le pilote peut garder le tampon même après waveInReset : on ne le
                // libère que si waveInUnprepareHeader a réussi.
                for (int i = 0; i < headers.Length; i++) if (headers[i] != IntPtr.Zero) {
                    // Headers never prepared are freed directly; prepared ones are freed only
                    // after waveInUnprepareHeader returns 0.
                    if (i >= prepared || Native.waveInUnprepareHeader(handle, headers[i], headerSize)
                        == 0u) Marshal.FreeHGlobal(headers[i]);
                }
                if (handle != IntPtr.Zero) Native.waveInClose(handle);
                handle = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return !closed; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        /// <summary>
        /// Position counts the bytes delivered and cannot be set; Length is long.MaxValue because
        /// the stream has no defined end.
        /// </summary>
        public override long Position { get { return delivered; } set { throw new NotSupportedException(); } }
        public override long Length { get { return long.MaxValue; } }
        public override long Seek(long n, SeekOrigin o) { throw new NotSupportedException(); }
        public override void Flush() { }
        public override void SetLength(long n) { throw new NotSupportedException(); }
        public override void Write(byte[] data, int start, int count) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Owns one capture run: Run reads the stream, Dispose stops it, and phrases pass from Run to
    /// TakePhrase under gate with Monitor wait and pulse. Once its token is cancelled, a Capture
    /// stays stopped.
    /// </summary>
    internal sealed class Capture : IDisposable {
        /// <summary>
        /// Must equal the SpeechSegments block size, because Feed reads exactly 1600 bytes.
        /// </summary>
        public const int Block = 1600;
        public readonly InputDevice Device;
        private readonly object gate = new object(); readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly CancellationToken cancellation;
        /// <summary>
        /// source is set only while Run holds an open stream, so Dispose can close it; pending
        /// holds at most one unread phrase; maximum is the peak level since the last TakeLevel.
        /// </summary>
        private Stream source; private SpeechSegments segments; private byte[] pending; private int maximum;
        public CancellationToken Cancellation { get { return cancellation; } }
        public bool Stopped { get { return cancellation.IsCancellationRequested; } }
        /// <summary>
        /// Returns the highest level seen since the previous call and resets it to 0.
        /// </summary>
        public int TakeLevel() { return Interlocked.Exchange(ref maximum, 0); }
        public Capture(InputDevice device) { Device = device; cancellation = stop.Token; }

        // `open` fabrique le flux PCM ; bornes et défaillances prennent toutes le même chemin.
        public void Run(Func<InputDevice, Stream> open, Action ready, Action<string> failed) {
            byte[] block = new byte[Block];
            bool opened = false;
            try {
                if (Stopped) return;
                using (Stream stream = open(Device)) {
                    // Publishing the stream under gate and checking Stopped again lets a Dispose
                    // that ran during open end Run at once, with using closing the stream.
                    lock (gate) { if (Stopped) return; source = stream; }
                    while (!Stopped) {
                        int count = stream.Read(block, 0, Block);
                        if (Stopped) return;
                        // Seule une lecture complète d’un bloc est acceptée : une lecture
                        // courte signale un flux interrompu.
                        if (count != Block) throw new IOException("Signal interrompu. Vérifie le câble du micro et réactive-le.");
                        int level = PcmInput.Level(block, 0, count);
                        if (level > maximum) Interlocked.Exchange(ref maximum, level);
                        // ready fires only once, after the first full block shows that the device
                        // delivers audio.
                        if (!opened) { opened = true; ready(); }
                        lock (gate) {
                            if (Stopped) return;
                            // Without EnableSegments, the block serves only the level meter.
                            if (segments == null) continue;
                            byte[] phrase = segments.Feed(block);
                            if (phrase == null) continue;
                            // A phrase not yet taken is zeroed and replaced by the newer one;
                            // PulseAll wakes TakePhrase.
                            if (pending != null) Array.Clear(pending, 0, pending.Length);
                            pending = phrase;
                            Monitor.PulseAll(gate);
                        }
                    }
                }
            } catch (Exception err) {
                // Failures during a run go to failed: I/O messages pass through, access denial
                // gets a permissions hint, and other errors show their HRESULT. Nothing is
                // reported after a stop. The finally block always disposes, so every exit stops
                // the capture.
                if (!Stopped) failed(err is IOException ? err.Message
                    : err is UnauthorizedAccessException ? "Autorise l’accès au micro pour les applications de bureau."
                    : "Impossible d’ouvrir le micro (" + err.HResult.ToString("X8") + "). Vérifie l’entrée.");
            } finally { Array.Clear(block, 0, block.Length); Dispose(); }
        }

        // La couche native reste l’unique source PCM ; le moteur de secours active ce
        // détecteur de phrases.
        public void EnableSegments() {
            // Ignored after a stop, so a late call cannot leave a detector behind.
            lock (gate) if (!Stopped) segments = new SpeechSegments();
        }

        /// <summary>
        /// Drops the detector and any unread phrase, zeroing their audio; Dispose calls it while
        /// already holding gate.
        /// </summary>
        public void ClearSegments() {
            lock (gate) {
                if (segments != null) segments.Clear();
                segments = null;
                if (pending != null) Array.Clear(pending, 0, pending.Length);
                pending = null;
            }
        }

        // Retourne null lorsque la source est arrêtée : l’appelant sort sans consommer
        // d’autre audio. Chaque buffer de moteur appartient à son propre appel.
        public byte[] TakePhrase() {
            lock (gate) {
                while (!Stopped && pending == null) Monitor.Wait(gate);
                if (Stopped) return null;
                // Ownership passes to the caller, which clears the array after use; Run no longer
                // touches it.
                byte[] phrase = pending; pending = null;
                return phrase;
            }
        }

        /// <summary>
        /// Only the first call acts. The stream is disposed after gate is released; closing it
        /// makes a waiting Read return short, and Run then sees Stopped and exits.
        /// </summary>
        public void Dispose() {
            Stream stream;
            lock (gate) {
                if (Stopped) return;
                stop.Cancel();
                stream = source;
                source = null;
                ClearSegments();
                Monitor.PulseAll(gate);
            }
            if (stream != null) stream.Dispose();
        }
    }
}
