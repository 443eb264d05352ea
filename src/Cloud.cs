/*
 * Reads a signed release announcement from a JSON object whose keys and values are all strings. It
 * first checks the manifest in the "signature" key with Releases.Verify, then the note length and
 * version, then an RSA SHA-256 proof over the manifest and notes. Helpers switch the process to
 * TLS 1.2 and accept only https URLs on pages.dev hosts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TruckAssistant
{
    internal static class Cloud
    {
        internal static void SecureTransport()
        {
            // A protocol value of zero leaves the setting as it is; any other value is replaced by
            // TLS 1.2 alone.
            if (ServicePointManager.SecurityProtocol != 0)
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        internal static bool IsPages(string url)
        {
            Uri uri;
            // The host must end in ".pages.dev", compared without regard to case.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host.EndsWith(".pages.dev", StringComparison.OrdinalIgnoreCase);
        }

        internal static string Read(string data, out string notes)
        {
            // The Dictionary indexer throws KeyNotFoundException when any key read below is
            // absent.
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(data);
            Version version;
            var manifest = values["signature"];
            Releases.Verify(manifest, out version);
            notes = values["notes"];
            if (notes == null || notes.Length > 700 || version.ToString(3) != values["version"])
                throw new ApiFailure("Annonce invalide.");
            using (var key = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the machine's key container.
                key.PersistKeyInCsp = false;
                key.FromXmlString(Releases.PublicKey());
                if (!key.VerifyData(Message(manifest, notes), "SHA256", Convert.FromBase64String(values["proof"])))
                    throw new ApiFailure("Annonce non authentifiée.");
            }
            return manifest;
        }

        private static byte[] Message(string manifest, string notes)
        {
            // The signed bytes are UTF-8 of a fixed first line, then the manifest, then the notes,
            // joined by "\n".
            return Encoding.UTF8.GetBytes("TruckAssistant Pages\n" + manifest + "\n" + notes);
        }
    }
}
