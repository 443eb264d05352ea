/*
 * Installs a local Piper speech engine with a French voice model and renders text through it.
 * Install downloads the engine archive and the model along with expected SHA-256 values. It then
 * checks the voice configuration against a hash, unpacks the engine and test-renders both
 * speakers. Only after that does it write the marker that Ready requires. Render starts piper.exe
 * for each line, writes the text normalised by SpokenText to its input, and wraps the raw PCM it
 * returns with Wave.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TruckAssistant
{
internal class NaturalPack
{
    internal const string Release = "https://github.com/rhasspy/piper/releases/download/2023.11.14-2/piper_windows_amd64.zip";
    internal const string ModelUrl = "https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/fr/fr_FR/upmc/medium/fr_FR-upmc-medium.onnx";
    private const string ZipHash = "f3c58906402b24f3a96d92145f58acba6d86c9b5db896d207f78dc80811efcea";
    private const string ModelHash = "9abb3800c199148897a9ed64e100d224f3de83579f100044174ad19418f1786f";
    private const string ConfigHash = "056da7a509bfbaf845abe1711e0f5a87765c265cc35d6bcd117eea998c45fac2";
    /// <summary>
    /// Install directory; every engine, model and marker path is derived from it.
    /// </summary>
    internal readonly string Root;
    private string Exe { get { return Path.Combine(Root, "piper.exe"); } }
    private string Model { get { return Path.Combine(Root, "upmc.onnx"); } }
    private string Marker { get { return Path.Combine(Root, "tested"); } }
    public NaturalPack(string dir = null)
    {
        Root = dir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TruckAssistant", "voix-10");
    }
    /// <summary>
    /// Install writes the marker last, so a partial or failed install reports not ready even when
    /// the other files exist.
    /// </summary>
    public virtual bool Ready { get { return File.Exists(Marker) && File.Exists(Exe) && File.Exists(Model) && File.Exists(Model + ".json") && Directory.Exists(Path.Combine(Root, "espeak-ng-data")); } }
    /// <summary>
    /// Each line is trimmed and the lines are joined before hashing, so indentation and CRLF versus
    /// LF endings do not change the result.
    /// </summary>
    internal static bool ValidConfig(string text)
    {
        var lines = text.Split('\n');
        string compact = string.Concat(lines.Select(x => x.Trim()));
        using (var hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(compact))).Replace("-", "").ToLowerInvariant() == ConfigHash;
    }
    /// <summary>
    /// The directory holding the single piper.exe entry becomes the prefix. Only entries under it
    /// are extracted, with the prefix stripped, so the engine lands directly in dir. For example,
    /// with piper/piper.exe, the entry piper/espeak-ng-data/x is written to dir\espeak-ng-data\x.
    /// </summary>
    internal static void Unpack(string archive, string dir)
    {
        string root = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        using (var zip = ZipFile.OpenRead(archive))
        {
            var piper = zip.Entries.Where(x => x.Name == "piper.exe").ToArray();
            if (piper.Length != 1) throw new ApiFailure("Moteur Piper absent.");
            string prefix = piper[0].FullName.Substring(0, piper[0].FullName.Length - "piper.exe".Length);
            long total = 0;
            foreach (var e in zip.Entries)
            {
                // Entries with an empty Name are directory entries and are skipped, as are entries
                // outside the prefix.
                if (e.Name == "" || !e.FullName.StartsWith(prefix, StringComparison.Ordinal)) continue;
                string relative = e.FullName.Substring(prefix.Length).Replace('/', '\\');
                // Rooted paths, drive letters and dot segments are refused. The resolved path must
                // then still start with root, and the running total of declared entry sizes may
                // not pass 180,000,000 bytes.
                if (relative.StartsWith("\\") || relative.Contains(":") || relative.Split('\\').Any(s => s == ".." || s == ".")) throw new ApiFailure("Chemin de voix invalide.");
                string output = Path.GetFullPath(Path.Combine(root, relative));
                if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase) || (total += e.Length) > 180000000) throw new ApiFailure("Archive de voix invalide.");
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                e.ExtractToFile(output, true);
            }
        }
    }
    public async Task Install(IProgress<string> progress, CancellationToken cancel)
    {
        // Tls12 is added only when a protocol set is configured; zero, the system default, is left
        // unchanged.
        if (ServicePointManager.SecurityProtocol != 0) ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Directory.CreateDirectory(Root);
        // The lock is opened with no sharing, so a second install against the same directory fails
        // here instead of writing the same files.
        using (var installation = File.Open(Path.Combine(Root, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        using (var handler = new HttpClientHandler { UseCookies = false })
        using (var http = new HttpClient(handler))
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TruckAssistant/1.0");
            http.Timeout = TimeSpan.FromMinutes(8);
            string archive = Path.Combine(Root, "piper.zip");
            await LocalPack.Fetch(http, Release, ZipHash, archive, 30000000, "1/3  Piper", progress, cancel).ConfigureAwait(false);
            await LocalPack.Fetch(http, ModelUrl, ModelHash, Model, 90000000, "2/3  Jessica et Pierre", progress, cancel).ConfigureAwait(false);
            progress.Report("3/3  Configuration du français…");
            string config;
            using (var response = await http.GetAsync("https://huggingface.co/rhasspy/piper-voices/resolve/v1.0.0/fr/fr_FR/upmc/medium/fr_FR-upmc-medium.onnx.json", cancel).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // Checks the scheme of the final request, after any redirects.
                if (response.RequestMessage.RequestUri.Scheme != "https") throw new ApiFailure("Connexion non sécurisée.");
                config = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            // The config is limited to 30,000 characters and must match the expected hash before
            // anything is unpacked.
            if (config.Length > 30000 || !ValidConfig(config)) throw new ApiFailure("Configuration de voix non reconnue.");
            cancel.ThrowIfCancellationRequested();
            // Removing the marker before files change keeps Ready false until this run completes.
            if (File.Exists(Marker)) File.Delete(Marker);
            Unpack(archive, Root);
            File.WriteAllText(Model + ".json", config, new UTF8Encoding(false));
            // Render throws on failed or empty synthesis, which stops the install before the
            // marker is written; the archive is deleted only after success.
            for (int speaker = 0; speaker < 2; speaker++) { progress.Report("Vérification locale de " + (speaker == 0 ? "Jessica" : "Pierre") + "…"); Render("Bonjour, bonne route !", speaker, 100, cancel); }
            cancel.ThrowIfCancellationRequested();
            File.WriteAllText(Marker, "UPMC v1.0.0");
            File.Delete(archive);
        }
    }
    /// <summary>
    /// Line breaks and NUL become spaces for both speakers, because Render sends the text as one
    /// newline-terminated line; all other rewriting applies to speaker 0 only. Times are spelled
    /// out first, then decimal commas: "14h05" becomes "14 heures 5 minutes", "1:00" becomes "1
    /// heure" and "3,5" becomes "3 virgule 5".
    /// </summary>
    internal static string SpokenText(string line, int speaker)
    {
        string text = line.Replace('\r', ' ').Replace('\n', ' ').Replace('\0', ' ');
        if (speaker != 0) return text;
        text = text.Replace('’', '\'').Replace("…", ".");
        text = Regex.Replace(text, "\\s+", " ").Trim();
        text = Regex.Replace(text, "\\b([01]?\\d|2[0-3])(?: *h *|:)([0-5]\\d)\\b", m =>
        {
            int h = int.Parse(m.Groups[1].Value), min = int.Parse(m.Groups[2].Value);
            return h + (h == 1 ? " heure" : " heures") + (min == 0 ? "" : " " + min + (min == 1 ? " minute" : " minutes"));
        });
        text = Regex.Replace(text, "(?<=\\d),(?=\\d)", " virgule ");
        // km/h is tried before km so speed units are not cut short: "90km/h" becomes "90
        // kilomètres par heure".
        text = Regex.Replace(text, "(?<=\\d) *(km/h\\b|km\\b|min\\b|%)", m => { switch (m.Groups[1].Value) { case "km/h": return " kilomètres par heure"; case "km": return " kilomètres"; case "min": return " minutes"; default: return " pour cent"; } });
        return text;
    }
    /// <summary>
    /// rate must be 80 to 125 and becomes the length scale 100 / rate, formatted with the invariant
    /// culture so the separator is a dot: 125 gives 0.800 and 80 gives 1.250. Speaker 0 gets extra
    /// settings. --output_raw makes Piper write bare samples, which Wave then wraps.
    /// </summary>
    internal static string Arguments(int speaker, int rate)
    {
        if (speaker < 0 || speaker > 1 || rate < 80 || rate > 125) throw new ArgumentOutOfRangeException();
        return "--model upmc.onnx --config upmc.onnx.json --espeak_data espeak-ng-data"
            + " --speaker " + speaker + " --length_scale " + (100.0 / rate).ToString("0.000", CultureInfo.InvariantCulture)
            + (speaker == 0 ? " --noise_w 0.70 --noise_scale 0.50 --sentence_silence 0.22" : "") + " --output_raw";
    }
    /// <summary>
    /// Rejects output that is too short, has an odd byte count or is all zeros. The 44-byte header
    /// declares uncompressed mono PCM at 22050 samples per second and 16 bits, so the byte rate is
    /// 44100 and each frame is 2 bytes. The RIFF size, 36 plus the data length, counts everything
    /// after the first 8 bytes.
    /// </summary>
    internal static byte[] Wave(byte[] pcm)
    {
        if (pcm.Length < 2204 || pcm.Length % 2 != 0 || !pcm.Any(b => b != 0)) throw new ApiFailure("Synthèse vocale vide ou incomplète.");
        using (var stream = new MemoryStream())
        using (var w = new BinaryWriter(stream))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Length); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length); w.Write(pcm);
            return stream.ToArray();
        }
    }
    /// <summary>
    /// Runs one Piper process per call at below-normal priority where allowed. A linked token fires
    /// after 22 seconds or on caller cancellation and kills the process, which ends the blocking
    /// read. Caller cancellation then surfaces as OperationCanceledException, while a timeout or a
    /// non-zero exit code becomes ApiFailure.
    /// </summary>
    public virtual byte[] Render(string line, int speaker, int rate, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var info = new ProcessStartInfo(Exe, Arguments(speaker, rate)) { WorkingDirectory = Root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = new Process { StartInfo = info })
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                if (!process.Start()) throw new ApiFailure("Piper indisponible.");
                try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                timeout.CancelAfter(22000);
                using (timeout.Token.Register(() => { try { if (!process.HasExited) process.Kill(); } catch { } }))
                    try
                    {
                        process.ErrorDataReceived += (_, __) => { };
                        // Standard error is drained asynchronously and discarded, so a full error
                        // pipe cannot stall the process while its output is read.
                        process.BeginErrorReadLine();
                        byte[] sentence = Encoding.UTF8.GetBytes(SpokenText(line, speaker) + "\n");
                        // Closing the input after the single line signals end of text to Piper.
                        using (var input = process.StandardInput.BaseStream) input.Write(sentence, 0, sentence.Length);
                        using (var output = new MemoryStream())
                        {
                            byte[] buffer = new byte[32768]; var s = process.StandardOutput.BaseStream; int n;
                            // Reads until Piper closes its output and refuses more than 8,000,000
                            // bytes; the finally block kills the process if it is still running,
                            // for example after that limit throws.
                            while ((n = s.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + n > 8000000) throw new ApiFailure("Phrase trop longue."); output.Write(buffer, 0, n); }
                            process.WaitForExit(); cancel.ThrowIfCancellationRequested();
                            if (timeout.IsCancellationRequested || process.ExitCode != 0) throw new ApiFailure("Synthèse Piper indisponible.");
                            return Wave(output.ToArray());
                        }
                    }
                    finally { try { if (!process.HasExited) process.Kill(); } catch { } }
            }
        }
    }
}
}
