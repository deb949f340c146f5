/*
 * The signed release description that the updater downloads.
 * The envelope is JSON: "payload" holds the base64 of the UTF-8 release JSON (version, notes,
 * download, bytes, sha256) and "signature" the base64 RSA PKCS#1 v1.5 SHA-256 signature of
 * exactly those payload bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Velmevan.Media
{
    internal sealed class UpdateRelease
    {
        public string Version, Notes, Envelope, Sha256;
        public Uri Download;
        public long Bytes;
    }

    internal static class UpdateManifest
    {
        /// <summary>
        /// The publisher's key is not part of these sources, so there is no key to give and Parse
        /// refuses every description as unverified.
        /// </summary>
        public static RSA PublicKey() { return null; }

        public static UpdateRelease Parse(string envelope, RSA key)
        {
            byte[] payload, signature = null;
            try
            {
                Dictionary<string, object> outer = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(envelope);
                payload = Convert.FromBase64String((string)outer["payload"]);
                object signed;
                if (outer.TryGetValue("signature", out signed)) signature = Convert.FromBase64String((string)signed);
            }
            catch (Exception) { throw new InvalidDataException("The update description is malformed."); }
            // No field of the payload is read before the signature over its exact bytes checks out.
            if (key == null || signature == null || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException("The update description could not be verified.");
            UpdateRelease release = new UpdateRelease { Envelope = envelope };
            try
            {
                Dictionary<string, object> fields = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(new UTF8Encoding(false, true).GetString(payload));
                release.Version = (string)fields["version"];
                release.Notes = (string)fields["notes"];
                release.Download = new Uri((string)fields["download"], UriKind.Absolute);
                release.Bytes = Convert.ToInt64(fields["bytes"], CultureInfo.InvariantCulture);
                release.Sha256 = ((string)fields["sha256"]).ToLowerInvariant();
            }
            catch (Exception) { throw new InvalidDataException("The update description is malformed."); }
            if (!Regex.IsMatch(release.Version ?? "", @"\A[0-9]{1,9}(\.[0-9]{1,9}){0,3}\z") || release.Download.Scheme != Uri.UriSchemeHttps || release.Bytes <= 0 || !Regex.IsMatch(release.Sha256, @"\A[0-9a-f]{64}\z"))
                throw new InvalidDataException("The update description has an invalid field.");
            return release;
        }

        /// <summary>
        /// Compares dotted versions number by number, a missing number counting as 0, after
        /// dropping a "+…" or "-…" suffix. Example: 1.10 is newer than 1.9.9, and 1.2 is not newer
        /// than 1.2.0+build. A part that is not a number throws FormatException.
        /// </summary>
        public static bool IsNewer(string candidate, string current)
        {
            int[] a = Numbers(candidate), b = Numbers(current);
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        private static int[] Numbers(string version)
        {
            int end = version.IndexOfAny(new[] { '+', '-' });
            return Array.ConvertAll((end < 0 ? version : version.Substring(0, end)).Split('.'), part => int.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads from the current position to the end and compares the length and SHA-256 with the
        /// release; the stream is left open.
        /// </summary>
        public static void VerifyInstaller(Stream stream, UpdateRelease release)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = new byte[81920];
                long length = 0;
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { sha.TransformBlock(buffer, 0, read, null, 0); length += read; }
                sha.TransformFinalBlock(buffer, 0, 0);
                if (length != release.Bytes || BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() != release.Sha256) throw new InvalidDataException("The downloaded installer does not match the signed update.");
            }
        }
    }
}
