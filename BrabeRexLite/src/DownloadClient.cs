using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace BrabeRex.Lite
{
    /// <summary>
    /// Resumable, hash-checked downloads. Follows CdnReader's rules: only a plain 200 (206 for a
    /// Range request) with no content encoding is read, and each attempt has a time limit.
    /// </summary>
    public sealed class DownloadClient : IDisposable
    {
        private readonly HttpClient client;

        public DownloadClient()
            : this(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.None,
            })
        {
        }

        public DownloadClient(HttpMessageHandler handler)
        {
            client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("brabeRex-Lite/" + LiteUpdater.CurrentVersion);
        }

        /// <summary>
        /// A target that already has the size and hash is kept. Otherwise the body goes to
        /// target.part, resumed with a Range request while the part is shorter than size, and the
        /// part becomes target only once size and hash match; a part that fails is deleted.
        /// Progress gets the running byte count.
        /// </summary>
        public async Task FetchAsync(Uri source, string target, long size, string sha256, CancellationToken token, Action<long> progress)
        {
            if (await MatchesAsync(target, size, sha256, token).ConfigureAwait(false))
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            var part = target + ".part";
            var existing = new FileInfo(part);
            // A part as long as the file is only checked; a shorter one is resumed and a longer
            // one starts over.
            if (!existing.Exists || existing.Length != size)
            {
                await ReceiveAsync(source, part, existing.Exists && existing.Length < size ? existing.Length : 0, size, token, progress).ConfigureAwait(false);
            }
            if (!await MatchesAsync(part, size, sha256, token).ConfigureAwait(false))
            {
                File.Delete(part);
                throw new InvalidDataException("Downloaded file does not match its hash: " + source.AbsolutePath);
            }
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(part, target);
        }

        /// <summary>
        /// The remote size from a HEAD request, refused above maxBytes.
        /// </summary>
        public async Task<long> SizeAsync(Uri source, long maxBytes, CancellationToken token)
        {
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                attempt.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    using (var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, source), HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false))
                    {
                        Check(response, HttpStatusCode.OK);
                        long? length = response.Content.Headers.ContentLength;
                        if (length == null || length > maxBytes)
                        {
                            throw new InvalidDataException("Response too large");
                        }
                        return length.Value;
                    }
                }
                catch (Exception) when (attempt.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Network request cancelled or timed out", attempt.Token);
                }
            }
        }

        private static async Task<bool> MatchesAsync(string path, long size, string sha256, CancellationToken token)
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length == size && await FileInspection.HashAsync(path, token).ConfigureAwait(false) == sha256;
        }

        private static void Check(HttpResponseMessage response, HttpStatusCode expected)
        {
            if (response.StatusCode != expected || response.Content.Headers.ContentEncoding.Count != 0)
            {
                throw new InvalidDataException("Unexpected HTTP response: " + (int)response.StatusCode);
            }
        }

        /// <summary>
        /// 206 appends to the part, 200 starts it over. The 30 second limit runs again for every
        /// block, so a slow but moving download is not cut off.
        /// </summary>
        private async Task ReceiveAsync(Uri source, string part, long offset, long size, CancellationToken token, Action<long> progress)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, source);
            if (offset > 0)
            {
                request.Headers.Range = new RangeHeaderValue(offset, null);
            }
            bool tooLarge = false;
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                attempt.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false))
                    using (attempt.Token.Register(response.Dispose))
                    {
                        Check(response, offset > 0 && response.StatusCode == HttpStatusCode.PartialContent ? HttpStatusCode.PartialContent : HttpStatusCode.OK);
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            offset = 0;
                        }
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[65536];
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, attempt.Token).ConfigureAwait(false)) != 0)
                            {
                                if (offset + read > size)
                                {
                                    tooLarge = true;
                                    break;
                                }
                                output.Write(buffer, 0, read);
                                offset += read;
                                progress?.Invoke(offset);
                                attempt.CancelAfter(TimeSpan.FromSeconds(30));
                            }
                            attempt.Token.ThrowIfCancellationRequested();
                            output.Flush(true);
                        }
                    }
                }
                catch (Exception) when (attempt.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Network request cancelled or timed out", attempt.Token);
                }
            }
            if (tooLarge)
            {
                File.Delete(part);
                throw new InvalidDataException("Response too large");
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
