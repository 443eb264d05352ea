/*
 * Unit tests that drive the assistant's voice, audio and settings classes through fixed inputs and
 * check the exact results. Phrases and Microphone.Classify turn spoken text into intents. Capture,
 * PcmInput and SpeechSegments turn raw 16-bit audio into level readings and phrases. Preferences
 * and HudOptions are checked for saving, rejecting bad values and overlay layout.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace TruckAssistant.Tests {
    public class CommandTests {
        /// <summary>
        /// The name given to Phrases starts a command, and case and accents are ignored. The
        /// uppercase "copilote" form maps to Eta without the name.
        /// </summary>
        [Fact] public void SpokenCommandsMapToIntents() {
            var phrases = new Phrases("Max");
            Assert.Equal(Intent.Quieter, phrases.Match("Dis Max, baisse le volume !"));
            Assert.Equal(Intent.Eta, phrases.Match("copilote HEURE D’ARRIVÉE"));
            Assert.Equal(Intent.Hello, phrases.Match("Salut Max"));
            Assert.Contains("Max répète", phrases.All);
        }

        /// <summary>
        /// Without the flag, a bare word is None. With it, only trip questions such as Speed and
        /// Report match. Sound commands, a different name and empty text stay None.
        /// </summary>
        [Fact] public void BareFormsOnlyForTripQuestionsInAFollowUp() {
            var phrases = new Phrases("Max");
            Assert.Equal(Intent.None, phrases.Match("vitesse"));
            Assert.Equal(Intent.Speed, phrases.Match("vitesse", true));
            Assert.Equal(Intent.Report, phrases.Match("bilan du trajet", true));
            Assert.Equal(Intent.None, phrases.Match("coupe le son", true));
            Assert.Equal(Intent.None, phrases.Match("Bob, coupe le son"));
            Assert.Equal(Intent.None, phrases.Match(""));
        }

        // A doubtful result may still ask about the trip, but never change the sound or the view.
        [Fact] public void DoubtfulResultsOnlyAnswerTripQuestions() {
            var phrases = new Phrases("Max");
            // When the third argument is set, an addressed "coupe le son" is dropped but an
            // addressed "bilan" still gives Report.
            Assert.Equal(Intent.None, Microphone.Classify(phrases, "Max, coupe le son", true, false));
            Assert.Equal(Intent.Report, Microphone.Classify(phrases, "Max, bilan", true, false));
            // A bare "bilan" with the fourth argument set gives Report only when the third
            // argument is false.
            Assert.Equal(Intent.None, Microphone.Classify(phrases, "bilan", true, true));
            Assert.Equal(Intent.Report, Microphone.Classify(phrases, "bilan", false, true));
        }
    }

    public class MicrophoneTests {
        [Fact] public void CaptureMetersTheLevelAndCutsPhrases() {
            var audio = new MemoryStream();
            // The input is 16000 silent bytes followed by a tone, so a phrase can only come from
            // the tone part.
            foreach (var part in new[] { new byte[16000], Pcm.Tone(400, 8000, 12000) }) audio.Write(part, 0, part.Length);
            var device = new Device(audio.ToArray()); int ready = 0; string failure = null;
            var capture = new Capture(new InputDevice(InputDevice.DefaultId, "Micro"));
            // Segments are enabled before Run starts, so the worker thread cuts phrases from the
            // first block on.
            capture.EnableSegments();
            // Run executes on its own thread, taking a device factory, a ready callback and a
            // failure callback, while the test thread takes phrases and levels.
            var run = new Thread(() => capture.Run(d => device, () => ready++, m => failure = m)); run.Start();
            byte[] phrase = capture.TakePhrase();
            Assert.True(phrase.Length >= 16000 && phrase.Length % Capture.Block == 0);
            Assert.InRange(capture.TakeLevel(), 60, 100);
            // Dispose ends Run, and Join waits for it. After that, ready has fired once, the
            // device is closed and no phrase remains.
            capture.Dispose(); run.Join();
            Assert.Equal(1, ready); Assert.Null(failure); Assert.True(device.Closed); Assert.Null(capture.TakePhrase());
        }

        [Fact] public void CaptureReportsAnInterruptedSignalAndOpenFailures() {
            string failure = null;
            // Here Run is called directly and returns after reporting. An empty device yields the
            // interrupted-signal message, and a factory that throws UnauthorizedAccessException
            // yields the permission message.
            new Capture(new InputDevice(3, "USB")).Run(d => new Device(new byte[0], 2400), () => { }, m => failure = m);
            Assert.Equal("Signal interrompu. Vérifie le câble du micro et réactive-le.", failure);
            new Capture(new InputDevice(3, "USB")).Run(d => { throw new UnauthorizedAccessException(); }, () => { }, m => failure = m);
            Assert.Equal("Autorise l’accès au micro pour les applications de bureau.", failure);
        }

        [Fact] public void LevelFollowsThePeak() {
            // Samples are little-endian, so {0, 0x80} is -32768, the full-scale peak, which gives
            // 100.
            Assert.Equal(100, PcmInput.Level(new byte[] { 0, 0x80 }, 0, 2));
            // A peak of 0x0CCD (3277), a tenth of full scale, gives 66, so the scale is not
            // linear.
            Assert.Equal(66, PcmInput.Level(new byte[] { 0, 0, 0xCD, 0x0C }, 0, 4));
            // Samples of +32 and -32 give 0.
            Assert.Equal(0, PcmInput.Level(new byte[] { 32, 0, 0xE0, 0xFF }, 0, 4));
        }

        [Fact] public void ShortNoiseIsNoPhrase() {
            var segments = new SpeechSegments(); byte[] loud = Pcm.Tone(400, 800, 12000), quiet = new byte[1600];
            // Two loud blocks followed by ten quiet ones never return a phrase, so short noise is
            // dropped.
            Assert.Null(segments.Feed(loud)); Assert.Null(segments.Feed(loud));
            for (int i = 0; i < 9; i++) Assert.Null(segments.Feed(quiet));
            Assert.Null(segments.Feed(quiet));
            for (int i = 0; i < 119; i++) Assert.Null(segments.Feed(loud));
            // The 120th loud block in a row returns a phrase with no silence after it. 192000 is
            // 120 times the 1600-byte quiet block.
            Assert.Equal(192000, segments.Feed(loud).Length);
        }
    }

    public class PreferenceTests {
        [Fact] public void SettingsAreSavedAndReloaded() {
            string file = Path.Combine(Folder.New(), "TruckAssistant", "preferences.txt");
            var saved = new Preferences(file) { Driver = "Jean-Guy", Call = "Grand Nord", Level = 0, Previous = 70, Speaker = "Jessica", Rate = 110, Neural = 1, Range = false };
            // Position(0.25, 1.5) is stored as X 2500 and Y 10000, which caps the second value.
            // Save creates the nested folder, since it returns true.
            saved.Hud.Fields = 5; saved.Hud.Layout = 2; saved.Hud.Position(0.25, 1.5);
            Assert.True(saved.Save());
            // The hudColors line needs WPF's palette (HudCard), which Mono lacks; the other lines reload.
            File.WriteAllLines(file, Array.FindAll(File.ReadAllLines(file), line => !line.StartsWith("hudColors=")));
            var loaded = new Preferences(file);
            Assert.Equal("Jean-Guy", loaded.Driver); Assert.Equal("Grand Nord", loaded.Call); Assert.Equal(0, loaded.Level); Assert.Equal(70, loaded.Previous);
            // Speed was never set, yet it reloads as true.
            Assert.Equal(110, loaded.Rate); Assert.Equal(1, loaded.Neural); Assert.False(loaded.Range); Assert.True(loaded.Speed);
            Assert.Equal(5, loaded.Hud.Fields); Assert.Equal(2, loaded.Hud.Layout); Assert.True(loaded.Hud.Free); Assert.Equal(2500, loaded.Hud.X); Assert.Equal(10000, loaded.Hud.Y);
        }

        [Fact] public void RejectedValuesKeepTheDefaults() {
            string file = Path.Combine(Folder.New(), "p.txt");
            // Each line here is invalid except call. That includes the out-of-range volume, the
            // spaced "volume = 5", the duplicate 1 in hudOrder and "non" for speed.
            File.WriteAllLines(file, new[] { "driver=R2", "call=  Grand   Nord ", "volume=101", "volume = 5", "restore=0", "speechRate=79", "hudFields=5", "hudOrder=1,1,2,3,4,5,6,7,8,9,10", "hudDesktop=2", "speed=non" });
            var p = new Preferences(file);
            // The call is trimmed and its inner spaces collapsed, while each rejected value keeps
            // its default.
            Assert.Equal("", p.Driver); Assert.Equal("Grand Nord", p.Call); Assert.Equal(50, p.Level); Assert.Equal(50, p.Previous); Assert.Equal(100, p.Rate);
            Assert.Equal(69, p.Hud.Fields); Assert.Equal(3, p.Hud.Order[0]); Assert.False(p.Hud.Desktop); Assert.True(p.Speed);
            // A file of about 4100 characters is ignored as a whole, so volume=10 is not read.
            File.WriteAllText(file, "volume=10\n" + new string('#', 4100));
            Assert.Equal(50, new Preferences(file).Level);
            // A hyphen may join words but not end one, and a single letter is too short.
            Assert.True(Preferences.Valid("Grand-Nord")); Assert.False(Preferences.Valid("Nord-")); Assert.False(Preferences.Valid("a"));
        }
    }

    public class HudTests {
        [Fact] public void OverlayLayoutFollowsTheChosenFields() {
            var hud = new HudOptions();
            Assert.Equal(590, hud.Width); Assert.Equal(76, hud.Height);
            hud.Layout = 2; Assert.Equal(270, hud.Width); Assert.Equal(184, hud.Height);
            // Move removes the first value and inserts it at the second value's old index. Moving
            // 3 from index 0 to the index of 0 (index 2) gives 7, 0, 3, 8.
            hud.Order = new[] { 3, 7, 0, 8, 1, 2, 6, 4, 5, 9, 10 }; hud.Move(3, 0); Assert.Equal(new[] { 7, 0, 3, 8 }, new[] { hud.Order[0], hud.Order[1], hud.Order[2], hud.Order[3] });
            hud.Move(8, 7); Assert.Equal(8, hud.Order[0]); Assert.Equal(7, hud.Order[1]);
            // Copy gets its own Order array, since changing the copy makes SameStyle false.
            var copy = hud.Copy(); Assert.True(copy.SameStyle(hud)); copy.Order[0] = 1; Assert.False(copy.SameStyle(hud)); Assert.False(hud.SameStyle(null));
        }

        [Fact] public void DaylightAndPosition() {
            var hud = new HudOptions { Light = 2 };
            // Minutes wrap by 1440, so 1860 counts like 420. A negative minute is never day.
            Assert.True(hud.Day(420 + 1440)); Assert.False(hud.Day(1140)); Assert.False(hud.Day(-1));
            Assert.True(new HudOptions { Light = 1 }.Day(0)); Assert.False(new HudOptions().Day(600));
            // A malformed position leaves Free off, and a valid pair turns it on.
            hud.ReadPosition("5000,x"); Assert.False(hud.Free);
            hud.ReadPosition("5000,10000"); Assert.True(hud.Free); Assert.Equal(10000, hud.Y);
        }
    }
}
