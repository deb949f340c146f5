/*
 * The signed release description that the updater downloads.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Velmevan.Media
{
    internal sealed class UpdateRelease
    {
        public string Version, Notes, Envelope;
        public Uri Download;
        public long Bytes;
    }

    internal static class UpdateManifest
    {
        public static RSA PublicKey() { throw new NotImplementedException(); }
        public static UpdateRelease Parse(string envelope, RSA key) { throw new NotImplementedException(); }
        public static bool IsNewer(string candidate, string current) { throw new NotImplementedException(); }
        public static void VerifyInstaller(Stream stream, UpdateRelease release) { throw new NotImplementedException(); }
    }
}
