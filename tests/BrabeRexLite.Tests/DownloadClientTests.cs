/*
 * Tests DownloadClient against a TestCdn that serves one 16-byte file. The tests cover resuming
 * from a ".part" file next to the target and reusing a finished target without a new request. They
 * also check that a wrong hash or a body larger than the declared size is refused, and that the
 * part file is deleted in both cases.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    public class DownloadClientTests
    {
        readonly TestCdn cdn = new TestCdn();
        readonly string target = Path.Combine(TestCdn.Folder(), "file");
        readonly byte[] data = Encoding.ASCII.GetBytes("0123456789abcdef");
        readonly Uri source = new Uri("https://downloads.example/file");

        public DownloadClientTests()
        {
            cdn.Files[source.AbsoluteUri] = data;
        }

        Task Fetch(long size, string sha256)
        {
            // Each call builds its own client on the shared cdn, so cdn.Requests collects the
            // requests of every fetch in a test.
            using (var client = new DownloadClient(cdn)) return client.FetchAsync(source, target, size, sha256, CancellationToken.None, null);
        }

        [Fact]
        public async Task PartIsResumedAndAStagedFileReused()
        {
            // Six bytes already sit in the part file, so the fetch is expected to ask only for the
            // rest, starting at byte 6.
            File.WriteAllBytes(target + ".part", data.Take(6).ToArray());
            await Fetch(data.Length, TestCdn.Hash(data));
            Assert.Equal(data, File.ReadAllBytes(target));
            Assert.False(File.Exists(target + ".part"));
            await Fetch(data.Length, TestCdn.Hash(data));
            // Only one request is logged for both fetches. The first resumes from 6; the second
            // finds the finished target with the right hash and makes no request.
            Assert.Equal(new[] { "GET " + source.AbsoluteUri + " from 6" }, cdn.Requests);
        }

        [Fact]
        public async Task WrongHashDeletesThePart()
        {
            // The expected hash is that of a single byte, so the 16 downloaded bytes fail the
            // check. Neither the part file nor the target is left behind.
            await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(data.Length, TestCdn.Hash(new byte[] { 1 })));
            Assert.False(File.Exists(target + ".part"));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public async Task BytesBeyondTheSizeAreRefused()
        {
            // The declared size is 15 while the cdn sends 16 bytes, so the fetch stops with
            // "Response too large" and deletes the part file. SizeAsync refuses the same mismatch.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(data.Length - 1, TestCdn.Hash(data)));
            Assert.Equal("Response too large", error.Message);
            Assert.False(File.Exists(target + ".part"));
            using (var client = new DownloadClient(cdn))
                await Assert.ThrowsAsync<InvalidDataException>(() => client.SizeAsync(source, data.Length - 1, CancellationToken.None));
        }
    }
}
