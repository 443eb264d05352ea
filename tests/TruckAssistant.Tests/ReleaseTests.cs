using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using TruckAssistant.Stubs;
using Xunit;

namespace TruckAssistant.Tests {
    public class ReleaseTests {
        // Serves folder over HTTPS on a free loopback port; README's command trusts the certificate.
        internal static TcpListener Serve(string folder, out string url) {
            var listener = ReleaseChannel.Serve(folder, 0);
            url = "https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            return listener;
        }

        // A 1.9.0.0 program that writes its process id to pidFile, then sleeps forever.
        static string Hanging(string pidFile) {
            string folder = Folder.New();
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("bloque") { Version = new Version("1.9.0.0") }, AssemblyBuilderAccess.Save, folder);
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "1.9.0.0" }));
            assembly.DefineVersionInfoResource();
            var type = assembly.DefineDynamicModule("bloque", "bloque.exe").DefineType("Bloque");
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
            var il = main.GetILGenerator();
            il.Emit(OpCodes.Ldstr, pidFile); il.Emit(OpCodes.Call, typeof(Process).GetMethod("GetCurrentProcess")); il.Emit(OpCodes.Callvirt, typeof(Process).GetProperty("Id").GetGetMethod());
            il.Emit(OpCodes.Call, typeof(Convert).GetMethod("ToString", new[] { typeof(int) })); il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllText", new[] { typeof(string), typeof(string) }));
            il.Emit(OpCodes.Ldc_I4_M1); il.Emit(OpCodes.Call, typeof(Thread).GetMethod("Sleep", new[] { typeof(int) })); il.Emit(OpCodes.Ret);
            type.CreateType(); assembly.SetEntryPoint(main); assembly.Save("bloque.exe");
            return Path.Combine(folder, "bloque.exe");
        }

        [Fact] public void CheckFindsTheSignedNewerVersion() {
            string folder = Folder.New();
            string manifest = ReleaseChannel.Publish(folder, Folder.Built("release-channel.exe"), "1.9.0.0", "Nouvelles alertes.");
            var server = Serve(folder, out string url);
            try {
                string notes;
                Assert.Equal(manifest, Cloud.Read(Releases.Manifest(url).Result, out notes));
                Assert.Equal("Nouvelles alertes.", notes);
                Version next; Releases.Verify(manifest, out next);
                Assert.True(next > Releases.Current); Assert.Equal("1.9.0", next.ToString(3));
            } finally { server.Stop(); }
        }

        [Fact] public void TamperedAnnouncementsAreRefused() {
            string folder = Folder.New();
            string manifest = ReleaseChannel.Publish(folder, Folder.Built("release-channel.exe"), "1.9.0.0", "Notes");
            string json = File.ReadAllText(Path.Combine(folder, "version.json"));
            Assert.Equal("Signature de mise à jour refusée.", Assert.Throws<ApiFailure>(() => Cloud.Read(json.Replace("1.9.0.0|", "1.9.1.0|").Replace("\"1.9.0\"", "\"1.9.1\""), out string notes)).Message);
            Assert.Equal("Annonce non authentifiée.", Assert.Throws<ApiFailure>(() => Cloud.Read(json.Replace("Notes", "Autres"), out string notes)).Message);
            Assert.Equal("Annonce invalide.", Assert.Throws<ApiFailure>(() => Cloud.Read(json.Replace("\"1.9.0\"", "\"1.9.1\""), out string notes)).Message);
            Assert.Equal("Descriptif de version invalide.", Assert.Throws<ApiFailure>(() => Releases.Verify(manifest.Replace("1.9.0.0", "1.9.0"), out Version v)).Message);
        }

        [Fact] public void ChannelAddressMustBeAPagesHost() {
            Assert.Equal("https://essai.pages.dev/", Releases.Normalize("  https://essai.pages.dev// "));
            Assert.Equal("", Releases.Normalize("  "));
            Assert.Throws<ApiFailure>(() => Releases.Normalize("http://essai.pages.dev"));
            Assert.Throws<ApiFailure>(() => Releases.Normalize("https://essai.pages.dev.exemple.com"));
            Assert.True(Cloud.IsPages("https://Essai.PAGES.dev/x")); Assert.False(Cloud.IsPages("http://essai.pages.dev/"));
        }

        [Fact] public void SignedReleaseIsInstalledWithABackup() {
            string folder = Folder.New(), exe = Assembly.GetAssembly(typeof(Releases)).Location, backup = exe + ".previous";
            string manifest = ReleaseChannel.Publish(folder, Folder.Built("release-channel.exe"), "1.9.0.0", "Notes");
            byte[] original = File.ReadAllBytes(exe);
            var server = Serve(folder, out string url);
            try {
                Releases.Install(url, manifest).Wait();
                Assert.Equal(LocalPack.Hash(Path.Combine(folder, "TruckAssistant.exe")), LocalPack.Hash(exe));
                Assert.Equal(original, File.ReadAllBytes(backup));
                Assert.Equal("Cette version est déjà installée.", Assert.Throws<AggregateException>(() => Releases.Install(url, ReleaseChannel.Publish(folder, Folder.Built("release-channel.exe"), "1.8.1.0", "Notes")).Wait()).InnerException.Message);
                // A release whose start test never ends is refused, and its process does not outlive the check.
                string pid = Path.Combine(Folder.New(), "pid");
                Assert.Equal("Test de démarrage échoué. Version actuelle conservée.", Assert.Throws<AggregateException>(() => Releases.Install(url, ReleaseChannel.Publish(folder, Hanging(pid), "1.9.0.0", "Notes")).Wait()).InnerException.Message);
                Assert.Throws<ArgumentException>(() => Process.GetProcessById(int.Parse(File.ReadAllText(pid))));
            } finally { server.Stop(); File.WriteAllBytes(exe, original); File.Delete(backup); }
        }
    }
}
