/*
 * Checks that launcher preferences survive a save and load through a JSON file, that a malformed
 * file is refused, and that interface text follows the chosen language.
 */
using System.IO;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    public class PreferencesTests
    {
        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            var path = Path.Combine(TestCdn.Folder(), "preferences.json");
            new LauncherPreferences { Language = "en", GameLocale = "enGB", CloseToTray = false, ClearCache = false }.Save(path);
            // The second save replaces the whole file rather than merging into it. The check below
            // expects CloseToTray and ClearCache back at true even though the first save set them
            // to false.
            new LauncherPreferences { Language = "ru", GameLocale = "ruRU", MinimizeToTray = false }.Save(path);
            var read = LauncherPreferences.Load(path);
            Assert.Equal(new object[] { "ru", "ruRU", true, false, true, true }, new object[] { read.Language, read.GameLocale, read.CloseToTray, read.MinimizeToTray, read.ClearCache, read.CheckUpdates });
            // A string where a boolean belongs must make Load throw, not fall back to defaults.
            File.WriteAllText(path, "{\"language\": \"de\", \"clearCache\": \"no\"}");
            Assert.Throws<InvalidDataException>(() => LauncherPreferences.Load(path));
        }

        [Fact]
        public void InterfaceLanguageFollowsThePreference()
        {
            // UiText is process-wide state, so the finally block restores Russian for tests that
            // compare against UiText.Get.
            try
            {
                // With "auto" and a ru-RU culture the Russian source text comes back unchanged,
                // while an explicit "en" translates it.
                UiText.Initialize("auto", "ru-RU");
                Assert.Equal("Обновить", UiText.Get("Обновить"));
                UiText.Initialize("en", "ru-RU");
                Assert.Equal("Update", UiText.Get("Обновить"));
            }
            finally { UiText.Initialize("ru", null); }
        }
    }
}
