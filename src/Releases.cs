/*
 * Updates the player edition from a stored Cloudflare Pages channel. Normalize validates the
 * channel address, which Save and Channel keep in a file beside the executable. Manifest fetches
 * the version descriptor text, and Install, given that text, checks its RSA signature against an
 * embedded public key and downloads the executable through LocalPack.Fetch with the descriptor's
 * hash. The staged file is checked, run in test mode, checked again, swapped in with a backup and
 * relaunched. Any mismatch throws ApiFailure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TruckAssistant {
    internal static class Releases {
        internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        internal static readonly Version Current = Assembly.GetExecutingAssembly().GetName().Version;
        private const string ChannelFile = "canal.txt";
        internal const string Player = "TruckAssistant.exe";
        internal const string Edition = "Joueurs";
        /// <summary>
        /// Trims whitespace and trailing slashes, and returns "" for blank input to mean no
        /// channel. Anything but a bare lowercase https pages.dev host throws. A valid host gets
        /// exactly one trailing slash so file names can be appended.
        /// </summary>
        internal static string Normalize(string input) {
            var u = input.Trim().TrimEnd('/');
            if (u == "") return "";
            if (!Regex.IsMatch(u, @"\Ahttps://[a-z0-9-]+\.pages\.dev\z")) throw new ApiFailure("Adresse Cloudflare Pages invalide. Extrais à nouveau le ZIP Joueurs.");
            return u + "/";
        }
        internal static string Channel() {
            var f = Path.Combine(Root, ChannelFile);
            return File.Exists(f) ? Normalize(File.ReadAllText(f)) : "";
        }
        internal static void Save(string url) { File.WriteAllText(Path.Combine(Root, ChannelFile), url, new UTF8Encoding(false)); }
        internal static string PublicKey() { using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("PublicKey.xml"))) { return reader.ReadToEnd(); } }
        /// <summary>
        /// The descriptor is version|sha256 hex|base64 signature. The version needs four parts,
        /// because Revision is -1 otherwise. The signature covers the first two fields joined by
        /// "|", so changing either one fails verification. Returns the expected hash.
        /// </summary>
        internal static string Verify(string text, out Version version) {
            var p = text.Trim().Split('|');
            if (p.Length != 3 || !Version.TryParse(p[0], out version) || version.Revision < 0 || !Regex.IsMatch(p[1], "^[a-f0-9]{64}$")) throw new ApiFailure("Descriptif de version invalide.");
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(PublicKey()); if (!rsa.VerifyData(Encoding.ASCII.GetBytes(p[0] + "|" + p[1]), "SHA256", Convert.FromBase64String(p[2]))) throw new ApiFailure("Signature de mise à jour refusée."); }
            return p[1];
        }
        internal static HttpClient Client() {
            Cloud.SecureTransport();
            // With redirects disabled, a redirect status fails EnsureSuccessStatusCode instead of
            // being followed to another host.
            var client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
            client.Timeout = TimeSpan.FromSeconds(35);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("TruckAssistant/" + Current.ToString(3));
            // Buffered responses over 16384 bytes fail, which is ample for the descriptor text.
            client.MaxResponseContentBufferSize = 16384;
            return client;
        }
        internal static async Task<string> Manifest(string url) { using (var client = Client()) using (var response = await client.GetAsync(url + "version.json")) { response.EnsureSuccessStatusCode(); if (response.RequestMessage.RequestUri.Scheme != "https") throw new ApiFailure("Connexion non sécurisée."); return await response.Content.ReadAsStringAsync(); } }
        internal static void CheckBinary(string path, string manifest, Version installed) { Version version; if (Verify(manifest, out version) != LocalPack.Hash(path) || version <= installed || FileVersionInfo.GetVersionInfo(path).FileVersion != version.ToString()) throw new ApiFailure("Version incorrecte ou fichier incomplet."); }
        internal static async Task Install(string url, string manifest) {
            Version version; var expected = Verify(manifest, out version);
            if (version <= Current) throw new ApiFailure("Cette version est déjà installée.");
            var exe = Assembly.GetExecutingAssembly().Location;
            var stage = Path.Combine(Root, "TruckAssistant-" + Guid.NewGuid().ToString("N") + ".exe");
            var backup = exe + ".previous";
            try {
                // Limits the whole download to two minutes; the token source is disposed once
                // Fetch finishes.
                var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                try { using (var client = Client()) await LocalPack.Fetch(client, url + Player, expected, stage, 16000000, "Application", new Progress<string>(), timeout.Token); } finally { timeout.Dispose(); }
                CheckBinary(stage, manifest, Current);
                // The staged copy must exit with code 0 within 20000 ms when started with the test
                // flag; one still running then is killed so the staged file can be deleted.
                Action test = delegate() {
                    var process = Process.Start(new ProcessStartInfo(stage, "--test-demarrage") { UseShellExecute = false, CreateNoWindow = true });
                    try { if (!process.WaitForExit(20000) || process.ExitCode != 0) throw new ApiFailure("Test de démarrage échoué. Version actuelle conservée."); }
                    finally { LocalEngine.Stop(process); process.Dispose(); }
                };
                await Task.Run(test);
                // Checks again after the test, so the file swapped in still matches the signed
                // hash.
                CheckBinary(stage, manifest, Current);
                // Moves the staged file over the running executable and keeps the old one as
                // .previous. The stage path then no longer exists, so the cleanup below skips it.
                File.Replace(stage, exe, backup);
                // If relaunching fails, the backup is restored over the new executable and the
                // error is rethrown.
                try { if (Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Root }) == null) throw new ApiFailure("Relance impossible."); }
                catch { File.Replace(backup, exe, null); throw; }
            }
            finally { if (File.Exists(stage)) { try { File.Delete(stage); } catch { } } }
        }
    }
}
