/*
 * Supplies the test doubles shared by the suites: an in-memory HTTP handler with a signing key, a
 * hashing helper and fresh temporary folders. Parallel test runs are disabled for the assembly
 * because tests change process-wide state such as the BRABEREX_CDN variable and the UiText
 * language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrabeRex.Lite.Tests
{
    /// <summary>
    /// Serves files by URL to a DownloadClient or CdnReader, with HEAD and "bytes=N-" ranges, and
    /// records each request. Signs documents the way the CDN serves them, with a key of its own.
    /// </summary>
    sealed class TestCdn : HttpMessageHandler
    {
        /// <summary>
        /// Keys are absolute URIs, so they must match the escaped form the client requests.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Each instance makes its own key, which lets tests prove that a document signed elsewhere
        /// is refused.
        /// </summary>
        public readonly RSA Key = RSA.Create();
        public string PublicKey { get { return Key.ToXmlString(false); } }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Only the start of the first range is read, which is enough for "bytes=N-" resumes.
            var range = request.Headers.Range == null ? null : request.Headers.Range.Ranges.First().From;
            Requests.Add(request.Method + " " + request.RequestUri.AbsoluteUri + (range == null ? "" : " from " + range));
            byte[] body;
            if (!Files.TryGetValue(request.RequestUri.AbsoluteUri, out body))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new ByteArrayContent(new byte[0]) });
            // A range skips N bytes and answers 206. For example, from 3 on a 5-byte file returns
            // the last 2 bytes.
            var response = new HttpResponseMessage(range == null ? HttpStatusCode.OK : HttpStatusCode.PartialContent) { Content = new ByteArrayContent(body.Skip((int)(range ?? 0)).ToArray()) };
            // HEAD gets an empty body but reports the full size in Content-Length.
            if (request.Method == HttpMethod.Head) response.Content = new ByteArrayContent(new byte[0]) { Headers = { ContentLength = body.Length } };
            return Task.FromResult(response);
        }

        public string Sign(JObject document)
        {
            var payload = Encoding.UTF8.GetBytes(document.ToString());
            // Signs the exact UTF-8 bytes carried in the payload, using SHA-256 with PKCS#1
            // padding, and base64-encodes both parts.
            return new JObject { ["payload"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(Key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) }.ToString();
        }

        public static string Hash(byte[] data)
        {
            // Produces lowercase hex with no separators, matching the sha256 fields in manifests.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static string Folder()
        {
            // A new GUID folder per call keeps tests from seeing each other's files.
            var path = Path.Combine(Path.GetTempPath(), "braberex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
