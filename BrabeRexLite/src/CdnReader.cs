/*
 * Downloads a text document over HTTP with a byte cap and a 30-second limit per call, and returns
 * it as strictly decoded UTF-8. One HttpClient is built per instance and reused by every ReadAsync
 * call until Dispose. The client's own timeout is switched off, so each call's linked cancellation
 * source is the only deadline. Caller cancellation, the timer and a stalled body read all end in
 * the same OperationCanceledException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrabeRex.Lite
{
    public sealed class CdnReader : IDisposable
    {
        private readonly HttpClient client;

        /// <summary>
        /// The default handler neither follows redirects nor decompresses. A 3xx answer therefore
        /// reaches the status check and fails, and a compressed body is refused by the
        /// Content-Encoding check instead of being inflated.
        /// </summary>
        public CdnReader()
            : this(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None,
            })
        {
        }

        public CdnReader(HttpMessageHandler handler)
        {
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("brabeRex-Lite/" + LiteUpdater.CurrentVersion);
        }

        /// <summary>
        /// The URL is passed through Rules.Cdn first, and maxBytes must lie in 1..67108864 (64
        /// MiB).
        /// </summary>
        public async Task<string> ReadAsync(string url, int maxBytes, CancellationToken token)
        {
            var uri = Rules.Cdn(url, false);
            if (maxBytes < 1 || maxBytes > 64 * 1024 * 1024)
            {
                throw new ArgumentOutOfRangeException("maxBytes");
            }
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                attempt.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // against the cap. The registration disposes the response when the token
                    // fires, which ends a body read that is blocked.
                    using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false))
                    using (attempt.Token.Register(response.Dispose))
                    {
                        if (response.StatusCode != System.Net.HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0)
                        {
                            throw new InvalidDataException("Unexpected HTTP response: " + (int)response.StatusCode);
                        }
                        // A missing Content-Length compares as false, so this early rejection
                        // applies only to declared sizes; the loop below enforces the cap either
                        // way.
                        if (response.Content.Headers.ContentLength > maxBytes)
                        {
                            throw new InvalidDataException("Response too large");
                        }
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new MemoryStream())
                        {
                            var buffer = new byte[65536];
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, attempt.Token).ConfigureAwait(false)) != 0)
                            {
                                // The cap is checked before writing, so output never exceeds
                                // maxBytes. With a cap of 100000 and 98304 bytes held, a 2000-byte
                                // read gives 100304 and throws.
                                if (output.Length + read > maxBytes)
                                {
                                    throw new InvalidDataException("Response too large");
                                }
                                output.Write(buffer, 0, read);
                            }
                            attempt.Token.ThrowIfCancellationRequested();
                            // The throwing UTF8Encoding turns invalid byte sequences into an
                            // exception instead of replacement characters.
                            return new UTF8Encoding(false, true).GetString(output.ToArray());
                        }
                    }
                }
                catch (Exception) when (attempt.IsCancellationRequested)
                {
                    // Any failure seen after the token fired, including errors from the disposed
                    // response, is reported as cancellation; failures without cancellation pass
                    // through unchanged.
                    throw new OperationCanceledException("Network request cancelled or timed out", attempt.Token);
                }
            }
        }
        public void Dispose()
        {
            client.Dispose();
        }
    }
}
