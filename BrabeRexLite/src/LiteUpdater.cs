using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace BrabeRex.Lite
{
    /// <summary>
    /// Lite's own update: Prepare reads the signed update document and downloads a newer exe,
    /// Start runs it with the arguments that Program hands to Install, and Install, in the new
    /// exe, puts it in place of the installed one.
    /// </summary>
    public sealed class LiteUpdater
    {
        public const string Argument = "--install-update";
        private readonly string key;
        private readonly string folder;
        private readonly Func<HttpMessageHandler> handler;
        private string downloaded;

        public static string CurrentVersion
        {
            get { return typeof(LiteUpdater).Assembly.GetName().Version.ToString(3); }
        }

        public LiteUpdater(string keyXml, string folder = null, Func<HttpMessageHandler> handler = null)
        {
            key = keyXml;
            this.folder = folder ?? Program.SettingsFolder;
            this.handler = handler;
        }

        /// <summary>
        /// False when the published version is not newer than this one; otherwise downloads the
        /// exe (resumable, hash-checked) and gives true.
        /// </summary>
        public async Task<bool> Prepare(CancellationToken token, Action<string> progress)
        {
            string signed;
            using (var http = handler == null ? new CdnReader() : new CdnReader(handler()))
            {
                signed = await http.ReadAsync("https://launcher.example/lite/update.json", 64 * 1024, token).ConfigureAwait(false);
            }
            var update = SignedJson.Read(signed, key);
            Version version;
            if (!Version.TryParse(Rules.Text(update["version"]), out version))
            {
                throw new InvalidDataException("Invalid Lite version");
            }
            if (version <= Version.Parse(CurrentVersion))
            {
                return false;
            }
            var source = Rules.Cdn(Rules.Text(update["url"]), false);
            long size = Rules.Integer(update["size"], 256L * 1024 * 1024);
            var sha256 = Rules.Hash(update["sha256"]);
            var target = FileInspection.Resolve(folder, "BrabeRexLite-" + version + ".exe");
            using (var download = handler == null ? new DownloadClient() : new DownloadClient(handler()))
            {
                await download.FetchAsync(source, target, size, sha256, token, n => progress(UiText.Get("Обновление Lite: ") + version + " — " + n + " / " + size)).ConfigureAwait(false);
            }
            downloaded = target;
            return true;
        }

        /// <summary>
        /// Starts the downloaded exe with this process's id and the installed exe's path.
        /// </summary>
        public void Start()
        {
            using (var current = Process.GetCurrentProcess())
            {
                var installed = Assembly.GetEntryAssembly().Location;
                Process.Start(new ProcessStartInfo(downloaded, Argument + " " + current.Id + " \"" + installed + "\"") { UseShellExecute = false });
            }
        }

        /// <summary>
        /// Runs in the new exe: waits for the old process to end, refuses an update that is not
        /// newer than the installed exe, swaps this exe in, keeping the old one until the new one
        /// stands, and starts it.
        /// </summary>
        public static void Install(int process, string installed)
        {
            try
            {
                using (var old = Process.GetProcessById(process))
                {
                    // Polled, since Mono's WaitForExit does not wait for a process it did not start.
                    for (var deadline = DateTime.UtcNow.AddSeconds(30); !old.HasExited; Thread.Sleep(200))
                    {
                        if (DateTime.UtcNow > deadline)
                        {
                            throw new IOException(UiText.Get("Старый Lite ещё работает."));
                        }
                    }
                }
            }
            catch (ArgumentException)
            {
                // The old process has already ended.
            }
            var self = typeof(LiteUpdater).Assembly;
            if (self.GetName().Version <= AssemblyName.GetAssemblyName(installed).Version)
            {
                throw new InvalidDataException(UiText.Get("Обновление не новее установленной версии Lite."));
            }
            var staged = installed + ".new";
            var backup = installed + ".old";
            File.Copy(self.Location, staged, true);
            File.Replace(staged, installed, backup);
            File.Delete(backup);
            Process.Start(new ProcessStartInfo(installed) { UseShellExecute = false });
        }
    }
}
