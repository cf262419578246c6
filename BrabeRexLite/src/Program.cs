using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace BrabeRex.Lite
{
    static class Program
    {
        public static readonly string SettingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brabeRex Launcher Lite");
        public static readonly string PreferencesPath = Path.Combine(SettingsFolder, "preferences.json");

        /// <summary>
        /// Arguments: --smoke starts without network work or hiding to the tray; --settings opens
        /// the settings tab, as the restart after a language change does; LiteUpdater.Argument
        /// with a process id and the installed exe's path installs a downloaded update.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool update = args.Length == 3 && args[0] == LiteUpdater.Argument;
            // A downloaded update runs from the settings folder; its libraries stand beside the
            // installed exe.
            if (update)
                AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e) { string path = Path.Combine(Path.GetDirectoryName(args[2]), new AssemblyName(e.Name).Name + ".dll"); return File.Exists(path) ? Assembly.LoadFrom(path) : null; };
            LauncherPreferences preferences;
            Exception preferenceError = null;
            try { preferences = LauncherPreferences.Load(PreferencesPath); }
            catch (Exception problem) { preferences = new LauncherPreferences(); preferenceError = problem; }
            UiText.Initialize(preferences.Language, CultureInfo.CurrentUICulture.Name);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (update)
            {
                try { LiteUpdater.Install(int.Parse(args[1], CultureInfo.InvariantCulture), args[2]); }
                catch (Exception problem) { MessageBox.Show(problem.Message, UiText.Get("Обновление Lite не завершено")); }
                return;
            }
            bool smoke = args.Contains("--smoke");
            bool restart;
            // The lock on a file in the settings folder keeps a second Lite from starting. Unlike
            // a named mutex, it also holds across processes under Mono.
            Directory.CreateDirectory(SettingsFolder);
            using (var instance = new FileStream(Path.Combine(SettingsFolder, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                try { instance.Lock(0, 1); }
                catch (IOException) { MessageBox.Show(UiText.Get("brabeRex Lite уже запущен."), "brabeRex Lite"); return; }
                using (var form = new LauncherForm(smoke, preferences, preferenceError))
                {
                    if (args.Contains("--settings")) form.SelectTab(2);
                    Application.Run(form);
                    restart = form.RestartForLanguage;
                }
            }
            if (restart)
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, (smoke ? "--smoke " : "") + "--settings") { UseShellExecute = false });
        }
    }
}
