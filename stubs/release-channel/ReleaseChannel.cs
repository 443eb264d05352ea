/*
 * STAND-IN for the Cloudflare Pages host of the player edition. Publish signs a release with the
 * private half of the project's key (PrivateKey.xml, kept only here) into version.json, in the form
 * that Cloud.Read and Releases.Verify check, and lays the installer beside it as TruckAssistant.exe.
 * Serve answers GET requests for the files of a folder over HTTPS, with the self-signed localhost
 * certificate localhost.pfx. This program is itself a release: version 1.9.0, and it exits 0 when
 * started with --test-demarrage, as the installer's start test expects.
 *   release-channel publish FOLDER INSTALLER VERSION NOTES
 *   release-channel serve FOLDER PORT
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TruckAssistant.Stubs {
    public static class ReleaseChannel {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        static string SignText(string text) {
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(File.ReadAllText(Path.Combine(Here, "PrivateKey.xml")));
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), "SHA256"));
            }
        }
        /// <summary>Returns the manifest "version|sha256|signature" written into version.json.</summary>
        public static string Publish(string folder, string installer, string version, string notes) {
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, "TruckAssistant.exe"); File.Copy(installer, target, true);
            string hash; using (var sha = SHA256.Create()) using (var input = File.OpenRead(target)) hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            string head = version + "|" + hash, manifest = head + "|" + SignText(head);
            string proof = SignText("TruckAssistant Pages\n" + manifest + "\n" + notes);
            var fields = new { signature = manifest, notes = notes, version = new Version(version).ToString(3), proof = proof };
            File.WriteAllText(Path.Combine(folder, "version.json"), new JavaScriptSerializer().Serialize(fields), new UTF8Encoding(false));
            return manifest;
        }
        /// <summary>Serves folder on 127.0.0.1:port (0 picks a free one) until the listener is stopped.</summary>
        public static TcpListener Serve(string folder, int port) {
            var certificate = new X509Certificate2(Path.Combine(Here, "localhost.pfx"), "essai");
            var listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
            new Thread(delegate() {
                while (true) {
                    TcpClient client; try { client = listener.AcceptTcpClient(); } catch (SocketException) { return; } catch (ObjectDisposedException) { return; }
                    ThreadPool.QueueUserWorkItem(delegate { try { Answer(client, certificate, folder); } catch (IOException) { } finally { client.Close(); } });
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
        static void Answer(TcpClient client, X509Certificate2 certificate, string folder) {
            using (var tls = new SslStream(client.GetStream())) {
                tls.AuthenticateAsServer(certificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
                var request = new StringBuilder(); int b;
                while (!request.ToString().EndsWith("\r\n\r\n") && (b = tls.ReadByte()) >= 0) request.Append((char)b);
                string[] line = request.ToString().Split(' ');
                string name = line.Length > 1 ? Uri.UnescapeDataString(line[1].TrimStart('/')) : "";
                string file = Path.Combine(folder, name);
                byte[] body = name != "" && name.IndexOfAny(new[] { '/', '\\' }) < 0 && File.Exists(file) ? File.ReadAllBytes(file) : null;
                string head = (body == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") + "\r\nContent-Length: " + (body == null ? 0 : body.Length)
                    + "\r\nContent-Type: " + (name.EndsWith(".json") ? "application/json" : "application/octet-stream") + "\r\nConnection: close\r\n\r\n";
                byte[] bytes = Encoding.ASCII.GetBytes(head); tls.Write(bytes, 0, bytes.Length);
                if (body != null) tls.Write(body, 0, body.Length);
                tls.Flush();
            }
        }
        static int Main(string[] args) {
            if (args.Length == 1 && args[0] == "--test-demarrage") return 0;
            if (args.Length == 5 && args[0] == "publish") { Console.WriteLine(Publish(args[1], args[2], args[3], args[4])); return 0; }
            if (args.Length == 3 && args[0] == "serve") { Serve(args[1], int.Parse(args[2])); Thread.Sleep(Timeout.Infinite); return 0; }
            Console.Error.WriteLine("release-channel publish FOLDER INSTALLER VERSION NOTES | serve FOLDER PORT"); return 2;
        }
    }
}
