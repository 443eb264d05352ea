using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace TruckAssistant.Tests {
    public class NeuralVoiceTests {
        // The voice pack laid out as Install leaves it, with the stand-in piper.
        static NaturalPack Pack(bool model = true) {
            var pack = new NaturalPack(Folder.New());
            File.Copy(Folder.Built("piper.exe"), Path.Combine(pack.Root, "piper.exe"));
            if (model) File.WriteAllText(Path.Combine(pack.Root, "upmc.onnx"), "modèle");
            File.WriteAllText(Path.Combine(pack.Root, "upmc.onnx.json"), "{}"); File.WriteAllText(Path.Combine(pack.Root, "tested"), "ok");
            Directory.CreateDirectory(Path.Combine(pack.Root, "espeak-ng-data"));
            return pack;
        }

        [Fact] public void NeuralVoiceRendersAndSpeaks() {
            var pack = Pack(); Assert.True(pack.Ready);
            byte[] wav = pack.Render("Bonjour, bonne route !", 0, 100, CancellationToken.None);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4)); Assert.Equal(22050, BitConverter.ToInt32(wav, 24));
            Assert.True(pack.Render("Bonjour, bonne route !", 0, 80, CancellationToken.None).Length > wav.Length);
            Assert.NotEqual(wav, pack.Render("Bonjour, bonne route !", 1, 100, CancellationToken.None));
            var voice = new Voice(null, pack) { Neural = 1, Volume = 80 };
            Assert.True(voice.Speak("Bonjour").Result); Assert.False(voice.Fallback); Assert.Equal("Pierre", voice.Name);
        }

        [Fact] public void BrokenPackFallsBackToTheSystemVoice() {
            var pack = Pack(false);
            Assert.Equal("Synthèse Piper indisponible.", Assert.Throws<ApiFailure>(() => pack.Render("Bonjour", 0, 100, CancellationToken.None)).Message);
            var voice = new Voice(null, pack) { Neural = 0 };
            Assert.True(voice.Speak("Bonjour").Result); Assert.True(voice.Fallback);
            voice.Volume = 0; Assert.True(voice.Muted); Assert.True(voice.Speak("Bonjour").Result);
            Assert.Throws<ArgumentOutOfRangeException>(() => NaturalPack.Arguments(2, 100));
            Assert.Throws<ApiFailure>(() => NaturalPack.Wave(new byte[4000]));
        }

        [Fact] public void TextIsSpelledOutForJessicaOnly() {
            Assert.Equal("Arrivée à 14 heures 5 minutes, encore 3 virgule 5 kilomètres à 90 kilomètres par heure, 20 pour cent.", NaturalPack.SpokenText("Arrivée à 14h05, encore 3,5 km à 90km/h, 20 %.", 0));
            Assert.Equal("1 heure", NaturalPack.SpokenText("1:00", 0));
            Assert.Equal("14h05  3,5 km", NaturalPack.SpokenText("14h05\r\n3,5 km", 1));
            Assert.Equal("--model upmc.onnx --config upmc.onnx.json --espeak_data espeak-ng-data --speaker 1 --length_scale 0.800 --output_raw", NaturalPack.Arguments(1, 125));
        }
    }

    public class AiPackTests {
        const string Digest = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        static string Release(string name, string digest = "sha256:" + Digest, string tag = "b13170", string project = "llama.cpp") {
            return "{\"tag_name\":\"" + tag + "\",\"assets\":[{\"name\":\"" + name + "\",\"digest\":\"" + digest + "\",\"browser_download_url\":\"https://github.com/ggml-org/" + project + "/releases/download/" + tag + "/" + name + "\"}]}";
        }

        [Fact] public void EngineAssetIsChosenByNameAndDigest() {
            Assert.Equal(new[] { "https://github.com/ggml-org/llama.cpp/releases/download/b13170/llama-b13170-bin-win-cpu-x64.zip", Digest }, LocalPack.Asset(Release("llama-b13170-bin-win-cpu-x64.zip"), "llama.cpp", "b13170"));
            Assert.Equal(Digest, LocalPack.Asset(Release("whisper-bin-x64.zip", tag: "b5907", project: "whisper.cpp"), "whisper.cpp", "b5907")[1]);
            Assert.Throws<ApiFailure>(() => LocalPack.Asset(Release("whisper-cuda-bin-x64.zip", tag: "b5907", project: "whisper.cpp"), "whisper.cpp", "b5907"));
            Assert.Throws<ApiFailure>(() => LocalPack.Asset(Release("llama-b13170-bin-win-cpu-x64.zip", "sha1:abc"), "llama.cpp", "b13170"));
            Assert.Equal("Version du moteur inattendue.", Assert.Throws<ApiFailure>(() => LocalPack.Asset(Release("x.zip"), "llama.cpp", "b1")).Message);
        }

        [Fact] public void ExtractTakesTheEngineItsLibrariesAndLicence() {
            string dir = Folder.New(), archive = Path.Combine(dir, "moteur.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
                foreach (var name in new[] { "build/bin/whisper-cli.exe", "build/bin/ggml.dll", "LICENSE", "build/bin/main.exe" }) using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
            string exe = Path.Combine(dir, "parole", "whisper-cli.exe");
            LocalPack.Extract(archive, exe);
            Assert.Equal(new[] { "LICENSE", "ggml.dll", "whisper-cli.exe" }, Directory.GetFiles(Path.GetDirectoryName(exe)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("Moteur Windows introuvable dans l’archive.", Assert.Throws<ApiFailure>(() => LocalPack.Extract(archive, Path.Combine(dir, "texte", "llama-server.exe"))).Message);
        }

        [Fact] public void DownloadsAreCheckedBeforeTheyReplaceTheFile() {
            string served = Folder.New(), dir = Folder.New(), dest = Path.Combine(dir, "base.bin");
            File.WriteAllText(Path.Combine(served, "base.bin"), "modèle vocal");
            string hash = LocalPack.Hash(Path.Combine(served, "base.bin"));
            var server = ReleaseTests.Serve(served, out string url);
            try {
                using (var http = new HttpClient()) {
                    var messages = new System.Collections.Generic.List<string>();
                    LocalPack.Fetch(http, url + "base.bin", hash, dest, 1000, "3/4", new SyncProgress(messages), CancellationToken.None).Wait();
                    Assert.Equal(hash, LocalPack.Hash(dest)); Assert.Equal("3/4  ·  Vérification SHA-256…", messages[messages.Count - 1]);
                    Assert.Equal("Fichier incomplet ou modifié. Relance le téléchargement.", Assert.Throws<AggregateException>(() => LocalPack.Fetch(http, url + "base.bin", Digest, dest, 1000, "3/4", new SyncProgress(messages), CancellationToken.None).Wait()).InnerException.Message);
                    Assert.Equal("Fichier trop volumineux. Installation arrêtée.", Assert.Throws<AggregateException>(() => LocalPack.Fetch(http, url + "base.bin", Digest, dest, 5, "3/4", new SyncProgress(messages), CancellationToken.None).Wait()).InnerException.Message);
                    Assert.Equal(hash, LocalPack.Hash(dest)); Assert.Single(Directory.GetFiles(dir));
                }
            } finally { server.Stop(); }
        }

        sealed class SyncProgress : IProgress<string> {
            readonly System.Collections.Generic.List<string> list; public SyncProgress(System.Collections.Generic.List<string> list) { this.list = list; }
            public void Report(string value) { lock (list) list.Add(value); }
        }
    }
}
