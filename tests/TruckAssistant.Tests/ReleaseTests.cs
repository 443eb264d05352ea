using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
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
            } finally { server.Stop(); File.WriteAllBytes(exe, original); File.Delete(backup); }
        }
    }
}
