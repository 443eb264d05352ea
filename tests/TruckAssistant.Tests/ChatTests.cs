using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TruckAssistant.Tests {
    public class DialogueTests {
        public DialogueTests() { Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR"); }

        [Fact] public void ChatAnswersTripQuestionsDirectly() {
            var dialogue = new Dialogue();
            Assert.Equal("Tu roules à 76 km/h, régulateur à 80 km/h.", dialogue.RouteReply("Max, vitesse ?", Trip.Demo(0), "Max"));
            Assert.Equal("Il reste 850 m.", dialogue.RouteReply("distance restante", Trip.Demo(3), "Max"));
            Assert.Equal("Il te reste environ 96 km d’autonomie. Ce n’est pas assez pour arriver : prévois un arrêt à la pompe.", dialogue.RouteReply("autonomie", Trip.Demo(2), "Max"));
            Assert.Null(dialogue.RouteReply("Max, coupe le son", Trip.Demo(0), "Max"));
            Assert.Null(dialogue.RouteReply("raconte une blague", Trip.Demo(0), "Max"));
            Assert.Equal("Les données du camion sont indisponibles pour le moment.", dialogue.RouteReply("vitesse", null, "Max"));
        }

        [Fact] public void OfflineRepliesComeFromTheTrip() {
            var dialogue = new Dialogue();
            Assert.Equal(Trip.Demo(0).Summary(), dialogue.Local("Fais-moi un résumé", Trip.Demo(0), "Max"));
            Assert.Equal("Le camion est à l’arrêt.", dialogue.Local("Je roule vite ?", new Trip(), "Max"));
            Assert.Equal("Sans le pack IA, Max répond seulement sur le trajet : vitesse, distance, durée, autonomie ou bilan.", dialogue.Local("Raconte une blague", Trip.Demo(0), "Max"));
        }

        [Fact] public void HistoryIsBoundedAndEndsWithTheQuestion() {
            var dialogue = new Dialogue();
            for (int i = 0; i < 8; i++) dialogue.Remember("q" + i, "r" + i);
            Assert.Equal(6, dialogue.Count);
            object[] messages = dialogue.Messages("encore ?");
            Assert.Equal(13, messages.Length);
            Assert.Equal("q2", Field(messages[0], "content")); Assert.Equal("assistant", Field(messages[1], "role")); Assert.Equal("encore ?", Field(messages[12], "content"));
            dialogue.Clear(); Assert.Single(dialogue.Messages("x"));
            Assert.Contains("Données simulées : Tu roules à 105", Dialogue.Context(Trip.Demo(1), true, "Max"));
            Assert.EndsWith("Mode course.", Dialogue.Context(Trip.Demo(1), false, "Max"));
        }

        static object Field(object message, string name) { return message.GetType().GetProperty(name).GetValue(message); }
    }

    public class LocalEngineTests {
        // The AI pack laid out as Install leaves it, with the stand-in engines.
        internal static LocalPack Pack(bool models = true) {
            var pack = new LocalPack(Folder.New());
            Directory.CreateDirectory(Path.GetDirectoryName(pack.ChatPath)); Directory.CreateDirectory(Path.GetDirectoryName(pack.VoicePath));
            File.Copy(Folder.Built("llama-server.exe"), pack.ChatPath); File.Copy(Folder.Built("whisper-cli.exe"), pack.VoicePath);
            if (models) { File.WriteAllText(pack.Model, "modèle"); File.WriteAllText(pack.SpeechModel, "modèle"); File.WriteAllText(Path.Combine(pack.Root, "ready"), "ok"); }
            return pack;
        }

        [Fact] public void LocalEngineChatsWithTheTripContext() {
            using (var engine = new LocalEngine(Pack())) {
                Assert.True(engine.Ready);
                var dialogue = new Dialogue(); dialogue.Remember("Salut", "Bonjour !");
                string reply = engine.Ask(Dialogue.Context(Trip.Demo(0), true, "Max"), dialogue.Messages("On arrive quand ?"), CancellationToken.None).Result;
                Assert.StartsWith("Tu demandes : On arrive quand ?", reply);
                Assert.Contains("Autonomie estimée à 642 kilomètres.", reply);
                engine.CheckInstallation(CancellationToken.None).Wait();
            }
        }

        [Fact] public void SpokenQuestionIsRecordedAndTranscribed() {
            var question = new QuestionAudio();
            var device = new Device(Pcm.Spoken("bonjour max"));
            byte[] wav = question.Read(d => device, new InputDevice(InputDevice.DefaultId, "Micro"), CancellationToken.None);
            Assert.Equal(11 * 2 + 24, question.Frames); Assert.True(device.Closed);
            using (var engine = new LocalEngine(Pack()))
                Assert.Equal("bonjour max", engine.Transcribe(wav, CancellationToken.None).Result);
        }

        [Fact] public void RecordingStopsOnFinishCancelAndLimit() {
            var silent = new QuestionAudio();
            byte[] wav = silent.Read(d => new Device(new byte[0]), new InputDevice(3, "USB"), CancellationToken.None);
            Assert.Equal(400, silent.Frames); Assert.Equal(44 + 400 * 1600, wav.Length); Assert.Equal(36 + 400 * 1600, BitConverter.ToInt32(wav, 4));
            var finished = new QuestionAudio { Finish = true };
            Assert.Equal(44, finished.Read(d => new Device(new byte[0]), new InputDevice(3, "USB"), CancellationToken.None).Length);
            var token = new CancellationTokenSource(); token.Cancel();
            Assert.ThrowsAny<OperationCanceledException>(() => new QuestionAudio().Read(d => new Device(new byte[0]), new InputDevice(3, "USB"), token.Token));
            Assert.Throws<IOException>(() => new QuestionAudio().Read(d => new Device(new byte[0], 1000), new InputDevice(3, "USB"), CancellationToken.None));
        }

        [Fact] public void EngineFailuresBecomeMessages() {
            using (var engine = new LocalEngine(Pack()))
                Assert.Equal("Je n’ai pas compris. Réessaie plus près du micro.", Assert.Throws<AggregateException>(() => engine.Transcribe(new QuestionAudio { Finish = true }.Read(d => new Device(new byte[0]), new InputDevice(3, "USB"), CancellationToken.None), CancellationToken.None).Result).InnerException.Message);
            using (var engine = new LocalEngine(Pack(false))) {
                Assert.False(engine.Ready);
                Assert.Equal("Le moteur local n’a pas démarré. Vérifie Visual C++ x64 et le pack IA.", Assert.Throws<AggregateException>(() => engine.Ask("x", new object[0], CancellationToken.None).Result).InnerException.Message);
                Assert.IsType<ApiFailure>(Assert.Throws<AggregateException>(() => engine.Transcribe(new byte[44], CancellationToken.None).Result).InnerException);
            }
            Assert.Equal("Bonjour !", LocalEngine.Answer("{\"choices\":[{\"message\":{\"content\":\"<think>hmm</think> Bonjour !\"}}]}"));
            Assert.Throws<ApiFailure>(() => LocalEngine.Answer("{\"choices\":[{\"message\":{\"content\":\"<think>sans fin\"}}]}"));
            Assert.Throws<ApiFailure>(() => LocalEngine.Answer("{\"choices\":[]}"));
        }
    }
}
