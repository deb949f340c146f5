/*
 * Tests the updater's safety checks. A release description is rejected unless its payload carries
 * a valid signature from the built-in public key. Versions are compared number by number. A
 * downloaded installer must match the signed length and SHA-256 from the stream's current
 * position. Fetch is run against a local HttpListener serving fixed paths, to show the size cap
 * and that redirects are not followed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Velmevan.Media.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void ParseRefusesDescriptionsThePublisherDidNotSign()
        {
            // The payload is well-formed release JSON, so each failure below comes from the
            // signature or encoding check, not from the content.
            byte[] payload = Encoding.UTF8.GetBytes("{\"version\":\"9.0\",\"notes\":\"\",\"download\":\"https://127.0.0.1/setup.exe\",\"bytes\":1,\"sha256\":\"" + new string('0', 64) + "\"}");
            string unsigned = "{\"payload\":\"" + Convert.ToBase64String(payload) + "\"}";
            // With no signature field at all, Parse must refuse rather than trust the payload.
            Assert.Contains("could not be verified", Assert.Throws<CryptographicException>(() => UpdateManifest.Parse(unsigned, UpdateManifest.PublicKey())).Message);
            using (RSA other = RSA.Create())
            {
                // A valid RSA SHA-256 PKCS#1 signature made with an unrelated key must still fail
                // against the publisher key.
                string signature = Convert.ToBase64String(other.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                string signedByOther = unsigned.TrimEnd('}') + ",\"signature\":\"" + signature + "\"}";
                Assert.Contains("could not be verified", Assert.Throws<CryptographicException>(() => UpdateManifest.Parse(signedByOther, UpdateManifest.PublicKey())).Message);
            }
            // A payload that is not Base64 gives InvalidDataException rather than the signature
            // error.
            Assert.Throws<InvalidDataException>(() => UpdateManifest.Parse("{\"payload\":\"not base64!\"}", UpdateManifest.PublicKey()));
        }

        [Fact]
        public void IsNewerComparesNumbers()
        {
            // The parts are compared as numbers, so 10 beats 9 although "1.10" sorts first as
            // text. Equal numbers with a "+…" suffix count as not newer. A fourth numeric part
            // beats a "-beta" suffix. A part that is not numeric throws.
            Assert.True(UpdateManifest.IsNewer("1.10", "1.9.9"));
            Assert.False(UpdateManifest.IsNewer("1.2", "1.2.0+4f2a"));
            Assert.True(UpdateManifest.IsNewer("1.2.0.1", "1.2.0-beta"));
            Assert.Throws<FormatException>(() => UpdateManifest.IsNewer("1.x", "1.2.0"));
        }

        [Fact]
        public void VerifyInstallerChecksLengthAndHashFromThePosition()
        {
            // The first 8 bytes ("skipped|") come before the installer. The expected hash covers
            // only the 5 bytes "setup" from offset 8, so verification has to start at Position
            // rather than at 0.
            byte[] installer = Encoding.ASCII.GetBytes("skipped|setup");
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(installer, 8, 5)).Replace("-", "").ToLowerInvariant();
            using (MemoryStream stream = new MemoryStream(installer) { Position = 8 })
            {
                UpdateManifest.VerifyInstaller(stream, new UpdateRelease { Bytes = 5, Sha256 = hash });
                // After a successful check the stream is still open, so the caller can go on using
                // it.
                Assert.True(stream.CanRead);
                stream.Position = 8;
                // Only 5 bytes remain after position 8, so a signed length of 6 fails.
                Assert.Throws<InvalidDataException>(() => UpdateManifest.VerifyInstaller(stream, new UpdateRelease { Bytes = 6, Sha256 = hash }));
                stream.Position = 7;
                // From position 7 there are 6 bytes ("|setup"), so the length matches but the hash
                // does not, and the same message is given.
                var error = Assert.Throws<InvalidDataException>(() => UpdateManifest.VerifyInstaller(stream, new UpdateRelease { Bytes = 6, Sha256 = hash }));
                Assert.Equal("The downloaded installer does not match the signed update.", error.Message);
            }
        }

        [Fact]
        public async Task FetchKeepsToTheLimitAndRefusesRedirects()
        {
            // Binding to port 0 lets the system pick a free port. The listener is released so
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (HttpListener server = new HttpListener())
            using (CancellationTokenSource limit = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                Task.Run(delegate
                {
                    try
                    {
                        // Serves one request at a time until the listener is disposed. GetContext
                        // then throws, and the empty catch ends the task quietly.
                        while (true)
                        {
                            HttpListenerContext context = server.GetContext();
                            string path = context.Request.Url.AbsolutePath;
                            if (path == "/moved") { context.Response.StatusCode = 302; context.Response.RedirectLocation = "/small"; }
                            else
                            {
                                // "/small" returns 10 bytes and every other path 100. "/chunked"
                                // sends no Content-Length, so the size is only known while
                                // reading.
                                byte[] body = new byte[path == "/small" ? 10 : 100];
                                if (path == "/chunked") context.Response.SendChunked = true; else context.Response.ContentLength64 = body.Length;
                                context.Response.OutputStream.Write(body, 0, body.Length);
                            }
                            context.Response.Close();
                        }
                    }
                    catch (Exception) { }
                });
                // A limit of 50 bytes sits between the two body sizes. The 30-second token stops a
                // hung request from blocking the test.
                Func<string, Task<byte[]>> fetch = path => AppUpdater.Fetch(new Uri("http://127.0.0.1:" + port + path), 50, null, limit.Token);
                Assert.Equal(10, (await fetch("/small")).Length);
                // The declared length of 100 exceeds the limit, and the fetch is refused.
                await Assert.ThrowsAsync<InvalidDataException>(() => fetch("/sized"));
                // With no declared length, the limit must be enforced on the bytes actually read.
                await Assert.ThrowsAsync<InvalidDataException>(() => fetch("/chunked"));
                // The 302 comes back as an IOException naming the status rather than being
                // followed to "/small".
                Assert.Contains("HTTP 302", (await Assert.ThrowsAsync<IOException>(() => fetch("/moved"))).Message);
            }
        }
    }
}
